/*
 * Holds boolean options in memory by key, each paired with a callback that must accept a change
 * before the new value is stored. Keys are registered once, read through TryGet, changed through
 * Apply and dropped with Unregister.
 */
using System;
using System.Collections.Generic;

namespace KerbalOverEngineering.Options
{
    // Small in-session registry for runtime option state. It never writes settings.
    public static class LiveOptions
    {
        private sealed class Entry { internal bool Value; internal Func<bool, bool> Apply; }
        private static readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.Ordinal);

        public static void Register(string key, bool initial, Func<bool, bool> apply)
        {
            // A repeat key throws, so each key keeps one entry until Unregister.
            if (string.IsNullOrEmpty(key) || apply == null || entries.ContainsKey(key)) throw new InvalidOperationException("Invalid live option registration: " + key);
            entries.Add(key, new Entry { Value = initial, Apply = apply });
        }

        public static void Unregister(string key) { entries.Remove(key); }
        public static bool IsAvailable(string key) { return entries.ContainsKey(key); }
        public static bool TryGet(string key, out bool value) { Entry entry; if (entries.TryGetValue(key, out entry)) { value = entry.Value; return true; } value = false; return false; }

        public static bool Apply(string key, bool value)
        {
            Entry entry;
            if (!entries.TryGetValue(key, out entry)) return false;
            // An unchanged value succeeds without calling the callback; a false result or
            // exception leaves the stored value untouched.
            if (entry.Value == value) return true;
            try { if (!entry.Apply(value)) return false; entry.Value = value; return true; }
            catch (Exception) { return false; }
        }
    }
}
