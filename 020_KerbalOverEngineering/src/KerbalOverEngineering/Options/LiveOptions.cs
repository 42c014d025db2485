/*
 * Keeps a process-wide table of named boolean options, each paired with a callback that applies a
 * new value to the running game. Callers register a key once, then read it with TryGet or change
 * it with Apply. Apply stores the new value only when the callback accepts it.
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
            // Keys are compared ordinally, so they are case-sensitive, and registering the same
            // key twice throws.
            if (string.IsNullOrEmpty(key) || apply == null || entries.ContainsKey(key)) throw new InvalidOperationException("Invalid live option registration: " + key);
            entries.Add(key, new Entry { Value = initial, Apply = apply });
        }
        public static void Unregister(string key) { entries.Remove(key); }
        public static bool IsAvailable(string key) { return entries.ContainsKey(key); }
        public static bool TryGet(string key, out bool value)
        {
            Entry entry;
            if (entries.TryGetValue(key, out entry)) { value = entry.Value; return true; }
            value = false; return false;
        }
        public static bool Apply(string key, bool value)
        {
            Entry entry;
            if (!entries.TryGetValue(key, out entry)) return false;
            // Setting the current value again succeeds without calling the callback. A false
            // return or any exception leaves the stored value unchanged.
            if (entry.Value == value) return true;
            try
            {
                if (!entry.Apply(value)) return false;
                entry.Value = value;
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}
