/*
 * Swaps the HasModelMatrixChanged call inside Scatterer's UpdateVesselRendererMotionModes for a
 * tolerance comparison from ScattererMotionKernel. Awake runs once at startup. It records
 * UnavailableReason when Scatterer's temporal type is absent and honours the
 * scatterer-motion-matrices option. It then checks the comparison method against a stored contract
 * value and confirms that neither method is already patched before installing ReplaceComparison.
 * Any failure unpatches this id and keeps the message. The transpiler picks a kernel entry point
 * from the pointer size, the matrix size and the shape of the argument loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Quamevik.Menu
{
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class ScattererMotionMatrices : MonoBehaviour
    {
        const string PatchId = "StockOverEngineering.Scatterer.MotionMatrix";
        /// <summary>
        /// Stays null when the patch installs or the option is off; it holds a message when
        /// Scatterer lacks the type or installation throws.
        /// </summary>
        internal static string UnavailableReason { get; private set; }
        void Awake()
        {
            Harmony harmony = null;
            try
            {
                var temporal = AccessTools.TypeByName("Scatterer.TemporalAntiAliasing");
                if (temporal == null)
                {
                    UnavailableReason = "Requires Scatterer temporal anti-aliasing.";
                    return;
                }
                if (!StartupOptions.Enabled("scatterer-motion-matrices")) return;
                var update = AccessTools.DeclaredMethod(temporal, "UpdateVesselRendererMotionModes",
                    Type.EmptyTypes);
                var compare = AccessTools.DeclaredMethod(temporal, "HasModelMatrixChanged",
                    new[] { typeof(Matrix4x4), typeof(Matrix4x4) });
                // Every mismatch throws, so the catch records a single reason and neither method
                // is left patched.
                if (update == null
                    || !MethodContract.Matches(compare, "A73349575F9DB746355D38A7244F5671653BE07C8817A8FCB7C03C5509425CA2")
                    || Harmony.GetPatchInfo(update) != null
                    || Harmony.GetPatchInfo(compare) != null)
                    throw new NotSupportedException("A different Scatterer vessel-motion path is active.");
                harmony = new Harmony(PatchId);
                harmony.Patch(update, transpiler: new HarmonyMethod(
                    typeof(ScattererMotionMatrices), nameof(ReplaceComparison)));
                Debug.Log("[QUAMEVIK Scatterer Motion] Uses direct matrix field comparisons.");
            }
            catch (Exception error)
            {
                // harmony is still null when the throw came before it was created, and then there
                // is nothing to unpatch.
                if (harmony != null) harmony.UnpatchAll(PatchId);
                UnavailableReason = error.Message;
                Debug.LogWarning("[QUAMEVIK Scatterer Motion] " + error.Message);
            }
            finally { StartupOptions.Disarm(this); }
        }

        /// <summary>
        /// unsafe is needed only because sizeof on Matrix4x4 requires an unsafe context.
        /// </summary>
        static unsafe IEnumerable<CodeInstruction> ReplaceComparison(
            IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            var compare = AccessTools.DeclaredMethod(original.DeclaringType, "HasModelMatrixChanged",
                new[] { typeof(Matrix4x4), typeof(Matrix4x4) });
            var code = instructions.Select(instruction => new CodeInstruction(instruction)).ToList();
            // Single throws unless exactly one comparison call exists. This instruction object is
            // edited in place, so its position and labels survive.
            var call = code.Single(instruction => instruction.Calls(compare));
            var name = "TranslationFirst";
            // The TranslationAndBits kernels are used only in a 64-bit process where the matrix is
            // exactly sixteen 4-byte floats. Anything else falls back to the field-by-field
            // TranslationFirst.
            if (IntPtr.Size == 8 && sizeof(Matrix4x4) == 64)
            {
                name = "TranslationAndBits";
                int index = code.IndexOf(call);
                // The expected shape places a Matrix4x4 local at index-3, the owning object load
                // at index-2, and an ldfld of a Matrix4x4 field on a class at index-1. Labels or
                // blocks on the last three would let other paths reach those loads, so in that
                // case the by-value kernel is kept.
                if (index >= 3
                    && code[index - 3].opcode == OpCodes.Ldloc_S
                    && code[index - 3].operand is LocalBuilder left
                    && left.LocalType == typeof(Matrix4x4)
                    && code[index - 1].opcode == OpCodes.Ldfld
                    && code[index - 1].operand is FieldInfo right
                    && right.FieldType == typeof(Matrix4x4)
                    && !right.DeclaringType.IsValueType
                    && !right.IsInitOnly
                    && code.Skip(index - 2).Take(3).All(step =>
                        step.labels.Count == 0 && step.blocks.Count == 0))
                {
                    // Loading addresses instead of values turns both arguments into managed
                    // references matching TranslationAndBitsByReference. The class-owner and
                    // non-readonly checks let ldflda use the same object reference that ldfld did.
                    code[index - 3].opcode = OpCodes.Ldloca_S;
                    code[index - 1].opcode = OpCodes.Ldflda;
                    name = "TranslationAndBitsByReference";
                }
            }
            // Only the operand changes, so the chosen kernel must accept exactly what the IL now
            // pushes.
            call.operand = AccessTools.DeclaredMethod(
                typeof(ScattererMotionKernel), name);
            return code;
        }
    }

    internal static partial class ScattererMotionKernel
    {
        /// <summary>
        /// Absolute difference above which a component counts as changed: 1.0 against 1.000005 is
        /// equal, while 1.0 against 1.00002 differs.
        /// </summary>
        const float Tolerance = 0.00001f;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static bool Differs(float a, float b)
        {
            // Testing the signed delta against both bounds avoids an absolute-value call. A NaN
            // delta fails both tests and therefore counts as unchanged.
            float delta = a - b;
            return delta > Tolerance || delta < -Tolerance;
        }

        /// <summary>
        /// The translation column (m03, m13, m23) is compared first and the result returns at the
        /// first differing component, so a change in position ends the test within three
        /// comparisons.
        /// </summary>
        internal static bool TranslationFirst(Matrix4x4 a, Matrix4x4 b)
        {
            return Differs(a.m03, b.m03) || Differs(a.m13, b.m13)
                || Differs(a.m23, b.m23) || Differs(a.m00, b.m00)
                || Differs(a.m10, b.m10) || Differs(a.m20, b.m20)
                || Differs(a.m30, b.m30) || Differs(a.m01, b.m01)
                || Differs(a.m11, b.m11) || Differs(a.m21, b.m21)
                || Differs(a.m31, b.m31) || Differs(a.m02, b.m02)
                || Differs(a.m12, b.m12) || Differs(a.m22, b.m22)
                || Differs(a.m32, b.m32) || Differs(a.m33, b.m33);
        }

        /// <summary>
        /// Takes both matrices by value and forwards references to those copies, so the unrewritten
        /// call shape reaches the same kernel as the by-reference one.
        /// </summary>
        internal static bool TranslationAndBits(Matrix4x4 a, Matrix4x4 b)
            => TranslationAndBitsByReference(ref a, ref b);
    }
}
