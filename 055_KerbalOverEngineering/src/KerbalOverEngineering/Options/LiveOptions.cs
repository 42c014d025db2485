/*
 * Keeps a process-wide table of named on/off switches, each paired with a gate function that must
 * accept a change before it is recorded. A key is registered once with its starting value, then
 * read with TryGet or changed through Apply, and Unregister drops it. Keys compare by ordinal
 * string.
 */
using System;
using System.Collections.Generic;

namespace KerbalOverEngineering.Options {
	public static class LiveOptions {
		sealed class Entry { internal bool Value; internal Func<bool, bool> Apply; }
		static readonly Dictionary<string, Entry> entries =
			new Dictionary<string, Entry>(StringComparer.Ordinal);

		public static void Register(string key, bool initial, Func<bool, bool> apply) {
			if (string.IsNullOrEmpty(key) || apply == null || entries.ContainsKey(key))
				throw new InvalidOperationException("Invalid live option registration: " + key);
			entries.Add(key, new Entry { Value = initial, Apply = apply });
		}

		public static void Unregister(string key) { entries.Remove(key); }
		public static bool IsAvailable(string key) { return entries.ContainsKey(key); }

		public static bool TryGet(string key, out bool value) {
			Entry e;
			if (entries.TryGetValue(key, out e)) { value = e.Value; return true; }
			value = false; return false;
		}

		// Returns false if the gate refused or threw; the requested
		// value is then not recorded.
		public static bool Apply(string key, bool value) {
			Entry e;
			if (!entries.TryGetValue(key, out e)) return false;
			// Asking for the value already held succeeds without calling the gate.
			if (e.Value == value) return true;
			try {
				if (!e.Apply(value)) return false;
				e.Value = value;
				return true;
			} catch (Exception) { return false; }
		}
	}
}
