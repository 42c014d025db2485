/*
 * Keeps a registry of boolean options keyed by exact, case-sensitive strings, each paired with a
 * callback that puts a new value into effect. Apply stores a value only after its callback reports
 * success. Settings separately answers whether a named behaviour is enabled, and returns true for
 * one fixed key only.
 */
using System;
using System.Collections.Generic;

namespace KerbalOverEngineering.Options
{
    /// <summary>Options that can be switched at runtime; each key may be registered only once.</summary>
    public static class LiveOptions
    {
        private sealed class Entry
        {
            internal bool Value;
            internal Func<bool, bool> Apply;
        }

        private static readonly Dictionary<string, Entry> entries =
            new Dictionary<string, Entry>(StringComparer.Ordinal);

        public static void Register(string key, bool initial, Func<bool, bool> apply)
        {
            // Empty keys, missing callbacks and repeated keys are rejected rather than overwriting
            // an existing entry.
            if (string.IsNullOrEmpty(key) || apply == null || entries.ContainsKey(key))
                throw new InvalidOperationException("Invalid live option registration: " + key);
            entries.Add(key, new Entry { Value = initial, Apply = apply });
        }

        public static void Unregister(string key) { entries.Remove(key); }
        public static bool IsAvailable(string key) { return entries.ContainsKey(key); }

        public static bool TryGet(string key, out bool value)
        {
            Entry entry;
            if (entries.TryGetValue(key, out entry)) { value = entry.Value; return true; }
            value = false;
            return false;
        }

        public static bool Apply(string key, bool value)
        {
            Entry entry;
            if (!entries.TryGetValue(key, out entry)) return false;
            // Requesting the value already held succeeds without calling the callback.
            if (entry.Value == value) return true;
            try
            {
                // A false result or a thrown exception leaves the stored value unchanged; for
                // example, Apply(k, true) on an entry at false whose callback throws returns
                // false, and TryGet still gives false.
                if (!entry.Apply(value)) return false;
                entry.Value = value;
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public static class Settings
    {
        public static bool Enabled(string key) { return key == "Stock.PropellantGaugeLookup"; }
    }
}
