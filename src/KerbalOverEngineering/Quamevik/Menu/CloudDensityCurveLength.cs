/*
 * Makes EVE's raymarched cloud volume ask an AnimationCurve for its key count through the length
 * getter instead of through the keys array. TryInstall looks up the four-argument
 * EvaluateDensityValue in the given assembly and returns quietly if the method is missing or any
 * Harmony owner has already patched it. Otherwise it registers Rewrite as a transpiler. If the IL
 * is not the expected shape, the patch under this owner id is removed and the original method
 * keeps running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Quamevik.Menu
{
    // EVE only needs to know whether the density curve has keys. Unity returns a fresh
    // keyframe array for that length probe, so replace it with a native getter.
    internal static class CloudDensityCurveLength
    {
        private const string Owner = "StockOverEngineering.Eve.DensityCurveLength";

        internal static void TryInstall(System.Reflection.Assembly atmosphere)
        {
            var volumeType = atmosphere.GetType("Atmosphere.CloudsRaymarchedVolume", false);
            var method = volumeType == null ? null
                : AccessTools.DeclaredMethod(volumeType, "EvaluateDensityValue",
                    new[] { typeof(int), typeof(float), typeof(float), typeof(float) });
            // Any existing patch info means another owner already changed this IL, so the rewrite
            // is not stacked on code it did not check.
            if (method == null || Harmony.GetPatchInfo(method) != null) return;

            var harmony = new Harmony(Owner);
            try
            {
                // Harmony runs Rewrite while applying the patch, so a NotSupportedException from a
                // changed IL shape arrives in the catch below.
                harmony.Patch(method, transpiler: new HarmonyMethod(
                    typeof(CloudDensityCurveLength), nameof(Rewrite)));
                Debug.Log("[QUAMEVIK EVE Curve Bake] Reads the density curve key count without an array copy.");
            }
            catch (Exception error)
            {
                harmony.UnpatchAll(Owner);
                Debug.LogWarning("[QUAMEVIK EVE Curve Bake] Density curve key count uses the original path: "
                    + error.Message);
            }
        }

        internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> input)
        {
            var code = input.Select(item => new CodeInstruction(item)).ToList();
            var keys = typeof(AnimationCurve).GetProperty("keys").GetGetMethod();
            var length = typeof(AnimationCurve).GetProperty("length").GetGetMethod();
            // Single throws unless exactly one keys-getter call exists, so zero or duplicate reads
            // abort the install.
            var index = Enumerable.Range(0, code.Count)
                .Single(i => code[i].Calls(keys));

            // EVE only branches on whether the curve is non-empty; nothing else reads the new array.
            if (index + 2 >= code.Count
                || code[index + 1].opcode != OpCodes.Ldlen
                || (code[index + 2].opcode != OpCodes.Brtrue_S
                    && code[index + 2].opcode != OpCodes.Brtrue)
                || code[index].blocks.Count != 0
                || code[index + 1].blocks.Count != 0
                || code[index + 1].labels.Count != 0)
                throw new NotSupportedException("EVE no longer reads only whether the density curve is empty.");

            // Only the call target changes, so the curve receiver stays on the stack. length
            // pushes an int, and brtrue branches on a non-zero count just as it did on a non-zero
            // array length: three keys give 3 either way.
            code[index].operand = length;
            // The ldlen becomes a nop rather than being removed, which keeps every later index and
            // label position unchanged.
            code[index + 1].opcode = OpCodes.Nop;
            code[index + 1].operand = null;
            return code;
        }
    }
}
