/*
 * Keeps a registry of named on/off options, each holding its current value and a callback that
 * applies a change. Register rejects empty keys, null callbacks and duplicate keys. Apply returns
 * false for an unknown key or for a callback that returns false or throws, and in those cases the
 * stored value stays as it was.
 */
using System;
using System.Collections.Generic;

namespace KerbalOverEngineering.Options
{
	public static class LiveOptions
	{
		private sealed class Entry { internal bool Value; internal Func<bool, bool> Apply; }
		private static readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
		public static void Register(string key, bool initial, Func<bool, bool> apply)
		{
			if (string.IsNullOrEmpty(key) || apply == null || entries.ContainsKey(key)) throw new InvalidOperationException("Invalid live option registration: " + key);
			entries.Add(key, new Entry { Value = initial, Apply = apply });
		}
		public static void Unregister(string key) { entries.Remove(key); }
		public static bool IsAvailable(string key) { return entries.ContainsKey(key); }
		public static bool TryGet(string key, out bool value) { Entry entry; if (entries.TryGetValue(key, out entry)) { value = entry.Value; return true; } value = false; return false; }
		public static bool Apply(string key, bool value)
		{
			Entry entry; if (!entries.TryGetValue(key, out entry)) return false;
			// When the value is already current, the callback is skipped and the call counts as a
			// success.
			if (entry.Value == value) return true;
			try { if (!entry.Apply(value)) return false; entry.Value = value; return true; }
			catch (Exception) { return false; }
		}
	}
}
