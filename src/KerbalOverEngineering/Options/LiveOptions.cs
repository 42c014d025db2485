/*
 * Keeps a registry of boolean options keyed by ordinal string, each pairing a current value with a
 * callback that applies a new one. Apply records a value only after its callback accepts it, so
 * the stored value follows the last successful apply.
 */
namespace KerbalOverEngineering.Options {
    using System;
    using System.Collections.Generic;

    public static class LiveOptions {
        private static readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.Ordinal);

        public static void Register(string key, bool initial, Func<bool, bool> apply) {
            // A duplicate key, empty key or null callback throws instead of replacing an existing
            // entry.
            if (string.IsNullOrEmpty(key) || apply == null || entries.ContainsKey(key)) {
                throw new InvalidOperationException("Invalid live option registration: " + key);
            }
            entries.Add(key, new Entry { Value = initial, Apply = apply });
        }

        public static void Unregister(string key) {
            entries.Remove(key);
        }

        public static bool IsAvailable(string key) {
            return entries.ContainsKey(key);
        }

        public static bool TryGet(string key, out bool value) {
            Entry entry;
            if (entries.TryGetValue(key, out entry)) {
                value = entry.Value;
                return true;
            }
            // The return value tells a missing key apart from a stored false.
            value = false;
            return false;
        }

        public static bool Apply(string key, bool value) {
            Entry entry;
            if (!entries.TryGetValue(key, out entry)) {
                return false;
            }
            // An unchanged value returns without calling the callback, so callbacks only see real
            // changes.
            if (entry.Value == value) {
                return true;
            }
            try {
                // If the callback returns false or throws, Value stays as before: with false
                // stored, a rejected Apply(key, true) returns false and TryGet still yields false.
                if (!entry.Apply(value)) {
                    return false;
                }
                entry.Value = value;
                return true;
            } catch (Exception) {
                return false;
            }
        }

        private sealed class Entry {
            internal bool Value;
            internal Func<bool, bool> Apply;
        }
    }
}
