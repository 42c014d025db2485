/*
 * Patches Ferram Aerospace Research's static VehicleVoxel.VoxelSetup once at game startup, through
 * a Harmony transpiler that turns one instruction found by FindQuota into a constant zero. Awake
 * runs the same search on the unpatched IL first, and patches only when it matches and the
 * "far-geometry" startup option is on. Any exception leaves the method unpatched and logs a
 * warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Quamevik.FarVoxelPool {
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed partial class Bootstrap : MonoBehaviour {
        /// <summary>
        /// True when VoxelSetup was found without existing patches and its IL matched. It stays
        /// true even if the startup option then skips the patch.
        /// </summary>
        public static bool Available { get; private set; }

        void Awake() {
            try {
                Type voxel = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(assembly => assembly.GetName().Name == "FerramAerospaceResearch")
                    ?.GetType("FerramAerospaceResearch.FARPartGeometry.VehicleVoxel");
                if (voxel == null) return;

                MethodInfo target = voxel.GetMethod(
                    "VoxelSetup",
                    BindingFlags.Static | BindingFlags.Public,
                    null, Type.EmptyTypes, null);
                // A method that already has Harmony patches of any kind is left alone.
                if (target == null || Harmony.GetPatchInfo(target) != null) return;

                Available = FindQuota(PatchProcessor.GetOriginalInstructions(target), voxel) >= 0;
                if (!Available || !Menu.StartupOptions.Enabled("far-geometry")) return;

                MethodInfo replacement = typeof(Bootstrap).GetMethod(
                    nameof(RentOnDemand), BindingFlags.Static | BindingFlags.NonPublic);
                new Harmony("StockOverEngineering.FAR.VoxelPool")
                    .Patch(target, transpiler: new HarmonyMethod(replacement));
            }
            catch (Exception error) {
                // Reset here because an exception thrown by the option check or by Patch comes
                // after Available was set true.
                Available = false;
                Debug.LogWarning("[QUAMEVIK FAR] Voxel pool kept its original initialization: " + error.Message);
            }
        }

        static IEnumerable<CodeInstruction> RentOnDemand(IEnumerable<CodeInstruction> instructions,
                                                         MethodBase __originalMethod) {
            List<CodeInstruction> code = instructions.ToList();
            int quota = FindQuota(code, __originalMethod.DeclaringType);
            if (quota >= 0) {
                // The located instruction now pushes the constant 0. Its operand is cleared
                // because ldc.i4.0 takes none.
                code[quota].opcode = OpCodes.Ldc_I4_0;
                code[quota].operand = null;
                Debug.Log("[QUAMEVIK FAR] Voxel chunks allocated on demand.");
            }
            // If the search fails, the IL is returned unchanged.
            return code;
        }
    }
}
