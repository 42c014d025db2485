/*
 * Checks two methods of FAR's FARAeroPartModule against stored IL fingerprints and, where one
 * matches, replaces part of its IL with a call into FarForceAtoms. Install(Assembly) finds the
 * type and both methods, and the private Install runs the fingerprint check and applies the
 * Harmony transpiler of the same name. Both transpilers begin their replacement with Output, so
 * the called atom's first two arguments are addresses of the module's force and torque fields. A
 * transpiler that meets an unexpected instruction shape throws, and only that method's patch is
 * removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Quamevik.Menu
{
    /// <summary>Rewrites the exact FAR force sequences into numeric kernel entries.</summary>
    internal static class FarForceKernels
    {
        private const string Owner = "ralnotra.far.force-kernels";

        /// <summary>Installs each verified numeric kernel individually from FAR's assembly.</summary>
        internal static void Install(Assembly assembly)
        {
            Type module = assembly.GetType(
                "FerramAerospaceResearch.FARAeroComponents.FARAeroPartModule", false);
            // A missing method comes back null and Matches rejects it, so each method is patched
            // or left alone on its own.
            if (module == null) return;
            MethodInfo accumulate = AccessTools.DeclaredMethod(module, "AddLocalForceAndTorque",
                new[] { typeof(Vector3), typeof(Vector3), typeof(Vector3) });
            MethodInfo pressure = AccessTools.DeclaredMethod(module, "ApplyForces", Type.EmptyTypes);
            Install(accumulate, "Accumulate", "7A814B56715B9286AD25A8EB735B38D7BECC62AA980953A5FF7BE84C219C51F8");
            Install(pressure, "ScalePressure", "1CA01A5229C79275784A11C1D3D62864C6AFD5F92DED8EC610E2A25939B3F705");
        }

        /// <summary>
        /// The rewrite string names both the transpiler in this class and the suffix of a
        /// per-method Harmony id, so UnpatchAll in the catch removes only this method's patch and
        /// keeps a patch that already succeeded.
        /// </summary>
        private static void Install(MethodInfo target, string rewrite, string fingerprint)
        {
            // A method whose IL hash differs from the fingerprint stays unpatched, and nothing is
            // logged.
            if (!MethodContract.Matches(target, fingerprint)) return;
            string identity = "ralnotra.far.force-kernels." + rewrite;
            var harmony = new Harmony(identity);
            try
            {
                harmony.Patch(target, transpiler: new HarmonyMethod(
                    typeof(FarForceKernels), rewrite));
                Debug.Log("[RALNOTRA FAR] Installed " + target.Name + " numeric kernel.");
            }
            catch (Exception error)
            {
                harmony.UnpatchAll(identity);
                Debug.LogWarning("[RALNOTRA FAR] Retained " + target.Name + ": " + error);
            }
        }

        /// <summary>Rewrites the centre-of-pressure force accumulation.</summary>
        private static IEnumerable<CodeInstruction> Accumulate(
            IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            Type module = original.DeclaringType;
            var input = instructions.ToList();
            // The original must start by loading the third argument and then CoMOffset through the
            // call's result. Any branch target or exception block anywhere in the body is
            // rejected, because the whole body is replaced.
            if (input.Count < 4 || input[0].opcode != OpCodes.Ldarg_3 ||
                input[1].opcode != OpCodes.Ldarg_0 || input[2].opcode != OpCodes.Call ||
                !input[3].LoadsField(AccessTools.Field(typeof(Part), "CoMOffset"), false) ||
                input.Any(instruction => instruction.labels.Count != 0 || instruction.blocks.Count != 0))
                throw new InvalidOperationException("Unexpected FAR force accumulation flow.");
            // The new straight-line body pushes the force and torque addresses, the first two
            // arguments and the four reused original instructions, so FarForceAtoms.Accumulate
            // gets six values, and then returns. All other original instructions are dropped.
            return Output(module).Concat(new[]
            {
                new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Ldarg_2),
                input[0], input[1], input[2], input[3],
                new CodeInstruction(OpCodes.Call,
                    AccessTools.DeclaredMethod(typeof(FarForceAtoms), "Accumulate")),
                new CodeInstruction(OpCodes.Ret)
            }).ToArray();
        }

        /// <summary>Replaces FAR's pressure/lift force computation with a call that applies the drag and lift scalars.</summary>
        private static IEnumerable<CodeInstruction> ScalePressure(
            IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            Type module = original.DeclaringType;
            FieldInfo direction = AccessTools.Field(module, "partLocalVelNorm");
            FieldInfo torque = AccessTools.Field(module, "partLocalTorque");
            var input = instructions.ToList();
            // The replaced range starts at the ldarg.0 just before the first load of
            // partLocalVelNorm. With no such load FindIndex gives -1, start becomes -2, and the
            // check throws.
            int start = input.FindIndex(instruction => instruction.LoadsField(direction, false)) - 1;
            if (start < 0 || input[start].opcode != OpCodes.Ldarg_0)
                throw new InvalidOperationException("Missing FAR pressure entry.");
            // The range ends at the first store to partLocalTorque after start, inclusive. Labels
            // are allowed only on the first instruction, which hands them to the replacement; a
            // label or block inside would leave a branch into removed code.
            int completion = input.FindIndex(start + 1,
                instruction => instruction.StoresField(torque));
            if (completion <= start || input[start].blocks.Count != 0 ||
                input.Skip(start + 1).Take(completion - start).Any(instruction =>
                    instruction.labels.Count != 0 || instruction.blocks.Count != 0))
                throw new InvalidOperationException("Unexpected FAR pressure control flow.");
            MethodInfo partGetter = AccessTools.PropertyGetter(typeof(PartModule), "part");
            // The replacement pushes the force and torque addresses, this.partLocalVelNorm, and
            // the part's dragScalar and bodyLiftScalar, then calls FarForceAtoms.ScalePressure
            // with those five values.
            CodeInstruction[] scale = Output(module).Concat(new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldfld, direction),
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Call, partGetter),
                new CodeInstruction(OpCodes.Ldfld, AccessTools.Field(typeof(Part), "dragScalar")),
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Call, partGetter),
                new CodeInstruction(OpCodes.Ldfld, AccessTools.Field(typeof(Part), "bodyLiftScalar")),
                new CodeInstruction(OpCodes.Call,
                    AccessTools.DeclaredMethod(typeof(FarForceAtoms), "ScalePressure"))
            }).ToArray();
            scale[0].labels.AddRange(input[start].labels);
            // Example: start 10 and completion 40 remove the 31 instructions 10 through 40 and
            // insert the sequence at index 10; code on either side keeps its order.
            input.RemoveRange(start, completion - start + 1);
            input.InsertRange(start, scale);
            return input;
        }

        /// <summary>
        /// This is an iterator, so each use builds new CodeInstruction objects and the two
        /// transpilers never share instances.
        /// </summary>
        private static IEnumerable<CodeInstruction> Output(Type type)
        {
            yield return new CodeInstruction(OpCodes.Ldarg_0);
            yield return new CodeInstruction(OpCodes.Ldflda, AccessTools.Field(type, "partLocalForce"));
            yield return new CodeInstruction(OpCodes.Ldarg_0);
            yield return new CodeInstruction(OpCodes.Ldflda, AccessTools.Field(type, "partLocalTorque"));
        }
    }
}
