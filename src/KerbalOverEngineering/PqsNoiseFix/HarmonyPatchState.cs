/*
 * Reaches Harmony's private static map from patched methods to their stored patch bytes, but only
 * after the running Harmony assembly's module version id and file SHA-256 both match fixed values.
 * Validate then gates a caller-supplied full check, running it only when a tracked method's stored
 * byte-array reference differs from the last snapshot, and re-snapshotting after it passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using HarmonyLib;

namespace PqsNoiseFix
{
    // Accepts only the exact observed bytes of the hosting Harmony assembly.
    // The exact method object and the exact managed-byte array identity are checked
    // on every call; validation of the entire dictionary happens only after that changes.
    internal sealed class HarmonyPatchState
    {
        private readonly Dictionary<MethodBase, byte[]> state;
        private MethodBase[] keys;
        private byte[][] versions;
        public long FastChecks;
        public long FullChecks;
        private HarmonyPatchState(Dictionary<MethodBase, byte[]> state) { this.state = state; }

        public static HarmonyPatchState Bind(string assemblyFile = null)
        {
            try
            {
                var harmonyAssembly = typeof(Harmony).Assembly;
                // Either mismatch, or any exception below, yields null so callers get no state
                // object.
                if (harmonyAssembly.ManifestModule.ModuleVersionId != new Guid("212c5fc0-752a-439c-8523-73c986c00088")) return null;
                using (var sha256 = SHA256.Create())
                using (var stream = File.OpenRead(assemblyFile ?? harmonyAssembly.Location))
                    if (BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "").ToLowerInvariant() != "19ce60ac3280f72ec1751d36a40cb7e2fece2934df8345969dc7feb83bd633e4") return null;
                var sharedStateType = harmonyAssembly.GetType("HarmonyLib.HarmonySharedState", true);
                var stateField = sharedStateType.GetField("state", BindingFlags.Static | BindingFlags.NonPublic);
                if (stateField == null || stateField.FieldType != typeof(Dictionary<MethodBase, byte[]>)) return null;
                // The field value is the live dictionary reference, so later reads see Harmony's
                // current entries.
                return new HarmonyPatchState((Dictionary<MethodBase, byte[]>)stateField.GetValue(null));
            }
            catch { return null; }
        }

        public bool Validate(Func<bool> fullCheck, Func<MethodBase[]> trackedMethods)
        {
            lock (state)
            {
                // A null snapshot, on the first call or after a failed full check, forces the full
                // check.
                bool changed = keys == null;
                if (!changed)
                {
                    for (int i = 0; i < keys.Length; i++)
                    {
                        // A missing entry reads as null, so removing a patch counts as a change
                        // unless the snapshot was null too.
                        state.TryGetValue(keys[i], out byte[] value);
                        if (!ReferenceEquals(value, versions[i])) { changed = true; break; }
                    }
                }
                if (!changed) { FastChecks++; return true; }
                FullChecks++;
                // Dropping the snapshot makes every later call repeat the full check until one
                // passes.
                if (!fullCheck()) { keys = null; versions = null; return false; }
                keys = trackedMethods().Distinct().ToArray(); versions = new byte[keys.Length][];
                // Absent methods record null, matching what TryGetValue gives on the fast path.
                for (int i = 0; i < keys.Length; i++) state.TryGetValue(keys[i], out versions[i]);
                return true;
            }
        }
    }
}
