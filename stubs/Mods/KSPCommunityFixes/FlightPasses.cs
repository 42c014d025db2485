// Stand-in for KSPCommunityFixes' patch base (BasePatch with its override table and the shared
// override transpiler) and its flight patches: FlightIntegratorPerf's replacements of the
// integrator's sun and body area, and OptimizedModuleRaycasts' surface-effect override, engine
// exhaust transpiler and solar line-of-sight prefix. They are applied at loading under the owner
// KSPCommunityFixes.
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace KSPCommunityFixes
{
    public abstract partial class BasePatch
    {
        /// <summary>A method whose body is replaced by patchMethod (instance first, then its arguments).</summary>
        public sealed class OverrideInfo
        {
            public MethodInfo patchMethod;
            public OverrideInfo(MethodInfo patchMethod) { this.patchMethod = patchMethod; }
        }

        protected static Dictionary<MethodBase, OverrideInfo> overrides = new Dictionary<MethodBase, OverrideInfo>();

        protected static void AddOverride(Harmony harmony, MethodBase target, System.Type patchType, string patchName)
        {
            overrides[target] = new OverrideInfo(AccessTools.DeclaredMethod(patchType, patchName));
            harmony.Patch(target, transpiler: new HarmonyMethod(typeof(BasePatch), nameof(OverrideTranspiler)));
        }

        /// <summary>Replaces the body with a call to the registered override.</summary>
        static IEnumerable<CodeInstruction> OverrideTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            MethodInfo patch = overrides[__originalMethod].patchMethod;
            for (int i = 0; i < patch.GetParameters().Length; i++) yield return new CodeInstruction(OpCodes.Ldarg, (short)i);
            yield return new CodeInstruction(OpCodes.Call, patch);
            yield return new CodeInstruction(OpCodes.Ret);
        }
    }

    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class FlightPatchLoader : MonoBehaviour
    {
        private void Awake()
        {
            var harmony = new Harmony("KSPCommunityFixes");
            Performance.FlightIntegratorPerf.Apply(harmony);
            Performance.OptimizedModuleRaycasts.Apply(harmony);
        }
    }
}

namespace KSPCommunityFixes.Performance
{
    public class FlightIntegratorPerf : BasePatch
    {
        internal static void Apply(Harmony harmony)
        {
            System.Type fi = typeof(FlightIntegrator), self = typeof(FlightIntegratorPerf);
            AddOverride(harmony, AccessTools.DeclaredMethod(fi, "GetSunArea", new[] { typeof(PartThermalData) }),
                self, nameof(FlightIntegrator_GetSunArea_Override));
            AddOverride(harmony, AccessTools.DeclaredMethod(fi, "GetBodyArea", new[] { typeof(PartThermalData) }),
                self, nameof(FlightIntegrator_GetBodyArea_Override));
        }

        static double FlightIntegrator_GetSunArea_Override(FlightIntegrator fi, PartThermalData ptd) =>
            FacingArea(ptd.part, fi.sunVector) * ptd.sunAreaMultiplier;

        static double FlightIntegrator_GetBodyArea_Override(FlightIntegrator fi, PartThermalData ptd) =>
            FacingArea(ptd.part, -fi.vessel.upAxis) * ptd.bodyAreaMultiplier;

        /// <summary>Sum of the cube faces turned toward the direction, each by its cosine.</summary>
        static double FacingArea(Part part, Vector3 direction)
        {
            if (part.DragCubes.None) return 0d;
            Vector3 local = part.partTransform.InverseTransformDirection(direction);
            float[] area = part.DragCubes.areaOccluded;
            return (local.x > 0f ? area[0] * local.x : area[1] * -local.x)
                + (local.y > 0f ? area[2] * local.y : area[3] * -local.y)
                + (local.z > 0f ? area[4] * local.z : area[5] * -local.z);
        }
    }

    public class OptimizedModuleRaycasts : BasePatch
    {
        const int ExhaustMask = 1 | 1 << 19;

        internal static void Apply(Harmony harmony)
        {
            System.Type self = typeof(OptimizedModuleRaycasts);
            AddOverride(harmony, AccessTools.DeclaredMethod(typeof(ModuleSurfaceFX), "Update"), self, nameof(ModuleSurfaceFX_Update_Override));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(ModuleEngines), "EngineExhaustDamage"),
                transpiler: new HarmonyMethod(self, nameof(ModuleEngines_EngineExhaustDamage_Transpiler)));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(ModuleDeployableSolarPanel), "CalculateTrackingLOS"),
                prefix: new HarmonyMethod(self, nameof(ModuleDeployableSolarPanel_CalculateTrackingLOS_Prefix)));
        }

        /// <summary>No ray at all while the engine gives no thrust.</summary>
        static void ModuleSurfaceFX_Update_Override(ModuleSurfaceFX fx)
        {
            if (!HighLogic.LoadedSceneIsFlight || !GameSettings.SURFACE_FX || fx.trf == null || fx.engineModule == null) return;
            fx.fxScale = fx.engineModule.GetCurrentThrust() / fx.engineModule.GetMaxThrust() * fx.fxMax;
            fx.raycastHit = fx.fxScale > 0f && Physics.Raycast(fx.trf.position, fx.trf.forward, out fx.hitInfo, fx.maxDistance, 1073774592);
            fx.hit = fx.raycastHit ? ModuleSurfaceFX.SurfaceType.Terrain : ModuleSurfaceFX.SurfaceType.None;
            fx.distance = fx.raycastHit ? fx.hitInfo.distance : 0f;
            fx.ScaledFX = fx.raycastHit ? fx.fxScale * Mathf.Pow(1f - fx.distance / fx.maxDistance, fx.falloff) : 0f;
            if (fx.raycastHit) fx.UpdateSrfFX(fx.hitInfo);
        }

        /// <summary>Exhaust rays only look at parts (layer 0) and not at EVA kerbals.</summary>
        static IEnumerable<CodeInstruction> ModuleEngines_EngineExhaustDamage_Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction instruction in instructions) {
                if (instruction.opcode == OpCodes.Ldc_I4 && (int)instruction.operand == ExhaustMask) instruction.operand = 1;
                yield return instruction;
            }
        }

        /// <summary>A panel without a pivot is never blocked.</summary>
        static bool ModuleDeployableSolarPanel_CalculateTrackingLOS_Prefix(ModuleDeployableSolarPanel __instance, ref string __1, ref bool __result)
        {
            if (__instance.secondaryTransform != null) return true;
            __1 = "";
            __result = true;
            return false;
        }
    }
}
