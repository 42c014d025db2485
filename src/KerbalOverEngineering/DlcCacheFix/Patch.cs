/*
 * Redirects the game's DLC bundle loading to the verified LZ4 cache. Apply transpiles the MoveNext
 * of the loader's LoadAssetBundle, so its one ComputeHash call and one LoadFromMemory call go
 * through ComputeHash and LoadBundle here. Configure starts a single background task that
 * fingerprints GameData, creates Store and validates its entries. LoadBundle uses the cache only
 * after that task succeeds. Counters and tick totals record hits, fallbacks and timings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Threading.Tasks;
using HarmonyLib;
using KerbalOverEngineering.Options;
using UnityEngine;
#pragma warning disable 0419

namespace DlcCacheFix
{
    public static class Patch
    {
        const string Id = "local.kerbaloverengineering.dlc-lz4-cache";
        static Harmony harmony;
        /// <summary>
        /// Carries one digest from ComputeHash to the next LoadBundle on the same thread; both
        /// methods clear it, so a digest is not carried over to a later bundle.
        /// </summary>
        [ThreadStatic] static byte[] digest;
        public static CacheStore Store;
        public static Task Preparation;
        public static string ModsFingerprint;
        public static long CacheHits, RawLoads, RejectedCaches;
        /// <summary>
        /// Tick totals are Stopwatch ticks, and dividing by TimerFrequency gives seconds:
        /// 20,000,000 ticks at 10,000,000 per second is 2 s.
        /// </summary>
        public static long HashTicks, ValidationTicks, CacheLoadTicks, RawLoadTicks;
        public static long WarmedCaches, WarmupTicks, WarmupFailures;
        public static readonly long TimerFrequency = Stopwatch.Frequency;
        static readonly Guid Supported = new Guid("4b449f28-41f8-4227-adfa-ad3149c8fdba");
        static readonly MethodInfo Hash = typeof(HashAlgorithm).GetMethod("ComputeHash", new[] { typeof(byte[]) });
        static readonly MethodInfo Load = typeof(AssetBundle).GetMethod("LoadFromMemory", new[] { typeof(byte[]) });

        public static void Configure()
        {
            // The first call wins. Root and Unity version are read on the calling thread, so the
            // task body uses only captured strings.
            if (Preparation != null) return;
            string root = KSPUtil.ApplicationRootPath;
            string engine = Application.unityVersion;
            Preparation = Task.Factory.StartNew(() =>
            {
                long start = Stopwatch.GetTimestamp();
                try
                {
                    ModsFingerprint = ModFingerprint.Compute(Path.Combine(root, "GameData"));
                    Store = new CacheStore(Path.Combine(root, "KerbalOverEngineering-cache/DLC-LZ4-v2"),
                        engine + "|mods=" + ModsFingerprint);
                    WarmedCaches = Store.WarmExisting();
                }
                catch (Exception) { WarmupFailures++; throw; }
                finally { WarmupTicks = Stopwatch.GetTimestamp() - start; }
            });
        }

        public static void Apply()
        {
            if (!Settings.Enabled("Stock.DlcLz4Cache")) return;
            if (harmony != null) return;
            // A mismatched module version id throws; Bootstrap logs that as the fix being
            // disabled.
            if (typeof(ModuleEngines).Assembly.ManifestModule.ModuleVersionId != Supported)
                throw new NotSupportedException("Unsupported KSP DLC loader.");
            Configure();
            Type owner = typeof(ModuleEngines).Assembly.GetType("Expansions.BundleLoader+<LoadAssetBundle>d__16", true);
            MethodInfo move = AccessTools.DeclaredMethod(owner, "MoveNext");
            Harmony patch = new Harmony(Id);
            try
            {
                patch.Patch(move, transpiler: new HarmonyMethod(typeof(Patch), "Transpile") { priority = Priority.Last });
            }
            catch
            {
                // Removes this id's patches from the method before rethrowing, so nothing under
                // this id stays on it.
                patch.Unpatch(move, HarmonyPatchType.All, Id);
                throw;
            }
            harmony = patch;
            UnityEngine.Debug.Log("[DlcCacheFix] Loaded 1.0.0: original integrity hash retained; verified LZ4 cache or original-buffer fallback.");
        }

        public static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> source)
        {
            List<CodeInstruction> code = source.Select(c => new CodeInstruction(c)).ToList();
            int hashes = 0, loads = 0, hashIndex = -1, loadIndex = -1;
            for (int i = 0; i < code.Count; i++)
            {
                // The swaps keep the stack shape: the HashAlgorithm instance and byte array
                // already pushed for the virtual call become ComputeHash's two arguments, and
                // LoadBundle takes the same byte array as LoadFromMemory.
                if (code[i].Calls(Hash)) { code[i].opcode = OpCodes.Call; code[i].operand = typeof(Patch).GetMethod("ComputeHash"); hashes++; hashIndex = i; }
                if (code[i].Calls(Load)) { code[i].opcode = OpCodes.Call; code[i].operand = typeof(Patch).GetMethod("LoadBundle"); loads++; loadIndex = i; }
            }
            if (hashes != 1 || loads != 1 || hashIndex >= loadIndex)
                throw new NotSupportedException("The DLC loader no longer has the expected hash and bundle-load calls.");
            // No label, exception block, branch or return may sit between the two calls, so a
            // completed hash is followed by the load within one MoveNext step on one thread; the
            // thread-static handoff relies on this.
            for (int i = hashIndex + 1; i <= loadIndex; i++)
                if (code[i].labels.Count != 0 || code[i].blocks.Count != 0 || code[i].opcode.FlowControl == FlowControl.Branch ||
                    code[i].opcode.FlowControl == FlowControl.Cond_Branch || code[i].opcode.FlowControl == FlowControl.Return)
                    throw new NotSupportedException("DLC hash/load path can yield or branch.");
            return code;
        }

        public static byte[] ComputeHash(HashAlgorithm algorithm, byte[] data)
        {
            // Cleared first, so a throwing hash leaves no digest behind.
            digest = null;
            long start = Stopwatch.GetTimestamp();
            try { return digest = algorithm.ComputeHash(data); }
            finally { HashTicks += Stopwatch.GetTimestamp() - start; }
        }

        public static AssetBundle LoadBundle(byte[] original)
        {
            byte[] hashed = digest; digest = null;
            string cache;
            // Never waits: until preparation succeeds, or when the digest is not 16 bytes, the
            // bundle loads from the original buffer.
            if (Preparation != null && Preparation.IsCompleted && !Preparation.IsFaulted &&
                            Store != null && hashed != null && hashed.Length == 16)
            {
                // Keep lookup wholly inside this MoveNext step. Asynchronous
                // preparation may write/replace files independently.
                long start = Stopwatch.GetTimestamp();
                bool found = Store.TryResolve(CacheStore.Hex(hashed), out cache);
                ValidationTicks += Stopwatch.GetTimestamp() - start;
                if (found)
                {
                    start = Stopwatch.GetTimestamp();
                    try
                    {
                        AssetBundle result = AssetBundle.LoadFromFile(cache);
                        if (result != null) { CacheHits++; return result; }
                    }
                    catch (UnityException e)
                    { UnityEngine.Debug.LogWarning("[DlcCacheFix] Cache rejected: " + e.Message); }
                    finally { CacheLoadTicks += Stopwatch.GetTimestamp() - start; }
                    // Reached when LoadFromFile returned null or threw a UnityException; the
                    // original buffer is then used.
                    RejectedCaches++;
                }
            }
            long rawStart = Stopwatch.GetTimestamp();
            try { RawLoads++; return AssetBundle.LoadFromMemory(original); }
            finally { RawLoadTicks += Stopwatch.GetTimestamp() - rawStart; }
        }
    }
}
