/*
 * Replaces selected stock flight-physics methods with Harmony patches owned by this mod, and keeps
 * a fixed-step counter. At the main menu, Ownership checks a startup option and the game
 * assembly's identity. It then maps each integrator target to a static FlightPipeline method of
 * matching signature and activates four independent groups: integrator, surface effects, engine
 * exhaust and solar panels. A group goes ahead only if every patch already on its targets is one
 * that CommunityRoutes recognises. Recognised patches are removed, the mod's own patch is applied
 * and verified as the only one left, and any failure rolls the group back to the earlier patches.
 * FlightClock.Step gives other code a per-physics-step sequence number.
 */
using System.Collections;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Quamevik.FlightPasses
{
    /// <summary>Counts physics steps, advancing once per fixed update.</summary>
    internal static class FlightClock
    {
        /// <summary>
        /// Starts at 0 and becomes 1 as soon as Run is started, because the first increment happens
        /// before the first yield.
        /// </summary>
        internal static long Step { get; private set; }

        /// <summary>
        /// Endless coroutine: each resume after WaitForFixedUpdate adds one, so Step changes once
        /// per physics step while the host MonoBehaviour is alive. The single wait object is reused
        /// on every iteration.
        /// </summary>
        internal static IEnumerator Run()
        {
            WaitForFixedUpdate wait = new WaitForFixedUpdate();
            while (true)
            {
                Step++;
                yield return wait;
            }
        }
    }

    /// <summary>
    /// Takes over the reviewed stock flight-physics entry points. Patches from the recognised community
    /// fixes are removed and restored on failure; any other existing patch makes the affected group defer.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public sealed class Ownership : MonoBehaviour
    {
        /// <summary>
        /// Harmony id for every patch this class applies; it is also used to confirm ownership and
        /// to undo only this mod's patches.
        /// </summary>
        const string Owner = "StockOverEngineering.FlightPasses";

        /// <summary>
        /// One patch found on a target, kept with its kind so it can be unpatched and later
        /// re-applied with Restore.
        /// </summary>
        sealed class Previous
        {
            internal MethodBase Target;
            internal Patch Patch;
            internal HarmonyPatchType Kind;
        }

        /// <summary>
        /// Decides whether an existing patch on a target is one of a fixed set of KSPCommunityFixes
        /// patches, so that it may be removed. With no such assembly loaded, nothing is recognised.
        /// </summary>
        sealed class CommunityRoutes
        {
            const string Integrator = "KSPCommunityFixes.Performance.FlightIntegratorPerf";
            const string Raycasts = "KSPCommunityFixes.Performance.OptimizedModuleRaycasts";
            readonly Assembly assembly;
            /// <summary>
            /// Static field read on BasePatch; it is expected to hold a dictionary from patched
            /// method to an override record.
            /// </summary>
            readonly FieldInfo overrides;

            internal CommunityRoutes(Assembly assembly)
            {
                this.assembly = assembly;
                System.Type patch = assembly?.GetType("KSPCommunityFixes.BasePatch");
                if (patch != null) { overrides = AccessTools.DeclaredField(patch, "overrides"); }
            }

            /// <summary>
            /// Accepts a patch only if its method lives in the community assembly and matches the
            /// expected type and name for the target. Example: for FlightIntegrator.Integrate the
            /// base name is "FlightIntegrator_Integrate_"; a transpiler named OverrideTranspiler on
            /// BasePatch is accepted if overrides maps Integrate to a record whose patchMethod is
            /// FlightIntegrator_Integrate_Override on the integrator class.
            /// </summary>
            internal bool Recognizes(Previous entry)
            {
                MethodInfo existing = entry.Patch.PatchMethod;
                if (assembly == null || existing.Module.Assembly != assembly) { return false; }

                System.Type target = entry.Target.DeclaringType;
                string name = target.Name + "_" + entry.Target.Name + "_";

                // Engine and solar-panel targets are patched directly: a transpiler named
                // ModuleEngines_EngineExhaustDamage_Transpiler, or a prefix named
                // ModuleDeployableSolarPanel_CalculateTrackingLOS_Prefix, declared on the raycast
                // class.
                if (target == typeof(ModuleEngines) || target == typeof(ModuleDeployableSolarPanel))
                {
                    HarmonyPatchType kind =
                        target == typeof(ModuleEngines) ? HarmonyPatchType.Transpiler : HarmonyPatchType.Prefix;
                    return entry.Kind == kind && existing.Name == name + kind
                        && existing.DeclaringType?.FullName == Raycasts;
                }

                // Every other target must be patched through the shared override transpiler. Each
                // check in this chain short-circuits, so a missing field, entry or method rejects
                // the patch instead of throwing.
                if (entry.Kind != HarmonyPatchType.Transpiler
                    || existing.Name != "OverrideTranspiler"
                    || existing.DeclaringType?.FullName != "KSPCommunityFixes.BasePatch"
                    || !(overrides?.GetValue(null) is System.Collections.IDictionary replacements)
                    || !replacements.Contains(entry.Target)
                    || !(replacements[entry.Target] is object replacement)
                    || !(AccessTools.DeclaredField(replacement.GetType(), "patchMethod")?
                        .GetValue(replacement) is MethodInfo reviewed)
                    || reviewed.Module.Assembly != assembly) { return false; }

                // Surface-effect overrides are expected on the raycast class, all integrator
                // overrides on the integrator class.
                string declaring = target == typeof(ModuleSurfaceFX) ? Raycasts : Integrator;
                return reviewed.DeclaringType?.FullName == declaring && reviewed.Name == name + "Override";
            }
        }

        /// <summary>
        /// Expected module version id of the assembly that holds Part; any other build makes Awake
        /// throw before anything is patched.
        /// </summary>
        static readonly System.Guid Stock = new System.Guid("4b449f28-41f8-4227-adfa-ad3149c8fdba");
        /// <summary>
        /// Maps each replaced stock method to its FlightPipeline implementation; Body reads it
        /// inside the transpiler, so an entry must exist before its target is patched.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<MethodBase, MethodInfo> bodies
            = new System.Collections.Generic.Dictionary<MethodBase, MethodInfo>();

        void Awake()
        {
            // With the physics option off, the addon does nothing beyond the Disarm call.
            if (!Menu.StartupOptions.Enabled("physics")) { Menu.StartupOptions.Disarm(this); return; }
            try
            {
                if (typeof(Part).Module.ModuleVersionId != Stock)
                { throw new System.NotSupportedException("Unreviewed KSP gameplay assembly"); }

                // SingleOrDefault returns null when the assembly is absent and throws if more than
                // one assembly has that name, which sends Awake to its catch block.
                Assembly community = System.Linq.Enumerable.SingleOrDefault(
                    System.AppDomain.CurrentDomain.GetAssemblies(),
                    a => a.GetName().Name == "KSPCommunityFixes");
                // Each Register resolves the stock method and its replacement up front; any
                // missing method throws here, before any patch is touched.
                Register(typeof(VesselPrecalculate), "CalculatePhysicsStats",
                    nameof(FlightPipeline.CalculateVessel));
                Register(typeof(FlightIntegrator), "Integrate",
                    nameof(FlightPipeline.IntegratePart), typeof(Part));
                Register(typeof(FlightIntegrator), "UpdateAerodynamics", nameof(FlightPipeline.UpdateAero), typeof(Part));
                Register(typeof(FlightIntegrator), "UpdateMassStats",
                    nameof(FlightPipeline.ApplyMassDistribution));
                Register(typeof(FlightIntegrator), "UpdateOcclusionSolar",
                    nameof(FlightPipeline.EvaluateSolarVisibility));
                Register(typeof(FlightIntegrator), "UpdateOcclusionBody",
                    nameof(FlightPipeline.EvaluateBodyVisibility));
                Register(typeof(FlightIntegrator), "UpdateOcclusionConvection",
                    nameof(FlightPipeline.EvaluateConvectionVisibility));
                Register(typeof(FlightIntegrator), "PrecalcRadiation",
                    nameof(FlightPipeline.PrepareRadiation), typeof(PartThermalData));
                Register(typeof(FlightIntegrator), "GetSunArea", nameof(FlightPipeline.SolarProjectedArea),
                    typeof(PartThermalData));
                Register(typeof(FlightIntegrator), "GetBodyArea", nameof(FlightPipeline.BodyProjectedArea),
                    typeof(PartThermalData));

                // Only the ten integrator targets registered so far go into this array; the
                // surface-effects target is registered after it, so it becomes a separate group.
                MethodBase[] routes = System.Linq.Enumerable.ToArray(bodies.Keys);
                MethodInfo surface = Register(typeof(ModuleSurfaceFX), "Update",
                    nameof(FlightPipeline.UpdateSurfaceFx));
                // Exhaust and solar targets are only looked up, not registered: they get
                // RayQueries patches rather than a Body transpiler.
                MethodInfo exhaust = Find(typeof(ModuleEngines), "EngineExhaustDamage", System.Type.EmptyTypes);
                MethodInfo solar = Find(typeof(ModuleDeployableSolarPanel), "CalculateTrackingLOS",
                    new System.Type[] { typeof(Vector3), typeof(string).MakeByRefType() });
                // The object persists across scenes, so the scene-load handler and the clock
                // coroutine keep running after the main menu.
                DontDestroyOnLoad(gameObject);
                GameEvents.onGameSceneLoadRequested.Add(Reset);
                StartCoroutine(FlightClock.Run());

                CommunityRoutes upstream = new CommunityRoutes(community);
                Harmony harmony = new Harmony(Owner);
                int owned = 0, replaced = 0;
                // Each group decides and rolls back on its own, so a skipped or failed group
                // leaves the others unaffected; owned and replaced add up only the groups that
                // succeed.
                ActivateGroup("integrator", routes, upstream, harmony, exhaust, solar, ref owned, ref replaced);
                ActivateGroup("surface effects", new MethodInfo[] { surface }, upstream, harmony, exhaust, solar,
                    ref owned, ref replaced);
                ActivateGroup("engine exhaust", new MethodInfo[] { exhaust }, upstream, harmony, exhaust, solar,
                    ref owned, ref replaced);
                ActivateGroup("solar panels", new MethodInfo[] { solar }, upstream, harmony, exhaust, solar,
                    ref owned, ref replaced);
                Debug.Log("[QUAMEVIK FlightPasses] Removed " + replaced + " upstream callbacks from reviewed targets.");
                Debug.Log("[QUAMEVIK FlightPasses] Owned " + owned + " reviewed entry points.");
            }
            catch (System.Exception exception)
            {
                Debug.LogWarning("[QUAMEVIK FlightPasses] Existing patches retained: " + exception);
                // Only this component is destroyed; OnDestroy then unsubscribes Reset if it was
                // already added.
                Destroy(this);
            }
        }

        void OnDestroy() => GameEvents.onGameSceneLoadRequested.Remove(Reset);

        /// <summary>
        /// On every scene load request, calls the reset hooks of FlightPipeline and RayQueries.
        /// </summary>
        void Reset(GameScenes scene)
        {
            FlightPipeline.ResetForceFrame();
            RayQueries.Reset();
        }

        /// <summary>
        /// Matches by declaring type, name and exact parameter types, and throws instead of
        /// returning null.
        /// </summary>
        static MethodInfo Find(System.Type type, string name, System.Type[] args)
        {
            return AccessTools.DeclaredMethod(type, name, args)
                ?? throw new System.MissingMethodException(type.Name, name);
        }

        /// <summary>
        /// The implementation must be a static FlightPipeline method whose parameters are the
        /// target's declaring type followed by the target's own parameters. Example:
        /// Integrate(Part) maps to IntegratePart(FlightIntegrator, Part). That shape lets Body pass
        /// the instance as the first argument.
        /// </summary>
        static MethodInfo Register(System.Type type, string target, string implementation,
            params System.Type[] args)
        {
            MethodInfo method = Find(type, target, args);
            MethodInfo body = AccessTools.DeclaredMethod(typeof(FlightPipeline), implementation,
                System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Concat(new[] { type }, args)));
            // A matching return type keeps the call in Body stack-balanced with the original
            // method's signature.
            if (body == null || !body.IsStatic || body.ReturnType != method.ReturnType)
            { throw new System.MissingMethodException(typeof(FlightPipeline).Name, implementation); }
            // Dictionary.Add throws if the same target is registered twice.
            bodies.Add(method, body);
            return method;
        }

        static System.Collections.Generic.IEnumerable<Previous> Existing(MethodBase target)
        {
            // A method with no Harmony patches returns null info and yields nothing.
            Patches info = Harmony.GetPatchInfo(target);
            if (info == null) { yield break; }
            foreach (Patch patch in info.Prefixes)
            { yield return new Previous { Target = target, Patch = patch, Kind = HarmonyPatchType.Prefix }; }
            foreach (Patch patch in info.Postfixes)
            { yield return new Previous { Target = target, Patch = patch, Kind = HarmonyPatchType.Postfix }; }
            foreach (Patch patch in info.Transpilers)
            { yield return new Previous { Target = target, Patch = patch, Kind = HarmonyPatchType.Transpiler }; }
            foreach (Patch patch in info.Finalizers)
            { yield return new Previous { Target = target, Patch = patch, Kind = HarmonyPatchType.Finalizer }; }
        }

        static void Restore(Previous old)
        {
            // Rebuilds the patch with its original priority and before/after ordering, so Harmony
            // sorts it as it did before removal.
            HarmonyMethod method = new HarmonyMethod(old.Patch.PatchMethod)
            {
                priority = old.Patch.priority,
                before = old.Patch.before,
                after = old.Patch.after,
                debug = old.Patch.debug
            };
            // Re-applied under the patch's own owner id, so it keeps that owner and not this mod's
            // id.
            new Harmony(old.Patch.owner).Patch(old.Target,
                prefix: old.Kind == HarmonyPatchType.Prefix ? method : null,
                postfix: old.Kind == HarmonyPatchType.Postfix ? method : null,
                transpiler: old.Kind == HarmonyPatchType.Transpiler ? method : null,
                finalizer: old.Kind == HarmonyPatchType.Finalizer ? method : null);
        }

        static void ActivateGroup(string name, MethodBase[] targets, CommunityRoutes upstream,
            Harmony harmony, MethodBase exhaust, MethodBase solar, ref int owned, ref int replaced)
        {
            // Collected once up front; the same array drives the check, the removal and the
            // rollback.
            Previous[] previous = System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.SelectMany(targets, Existing));
            // A single unrecognised patch makes the whole group defer before anything is changed.
            foreach (Previous old in previous)
            {
                if (!upstream.Recognizes(old))
                {
                    Debug.LogWarning("[QUAMEVIK FlightPasses] Skipped " + name + ": existing patch on "
                        + old.Target);
                    return;
                }
            }
            System.Collections.Generic.List<Previous> removed =
                new System.Collections.Generic.List<Previous>();
            System.Collections.Generic.List<MethodBase> touched =
                new System.Collections.Generic.List<MethodBase>();
            try
            {
                foreach (Previous old in previous)
                {
                    // Unpatch by method removes that specific patch whatever its owner; each one
                    // is recorded only after removal succeeds, so rollback restores exactly what
                    // was taken off.
                    harmony.Unpatch(old.Target, old.Patch.PatchMethod);
                    removed.Add(old);
                }
                foreach (MethodBase target in targets)
                {
                    // Recorded before patching, so a target whose Patch call throws is still
                    // cleared during rollback.
                    touched.Add(target);
                    // Targets are matched by reference against the exhaust and solar methods;
                    // everything else gets the generic Body transpiler.
                    if (target == exhaust)
                    {
                        harmony.Patch(target, transpiler: new HarmonyMethod(
                            typeof(RayQueries), nameof(RayQueries.Exhaust)));
                    }
                    else if (target == solar)
                    {
                        harmony.Patch(target, prefix: new HarmonyMethod(
                            typeof(RayQueries), nameof(RayQueries.Solar)));
                    }
                    else
                    {
                        harmony.Patch(target, transpiler: new HarmonyMethod(
                            typeof(Ownership), nameof(Body)));
                    }
                    // After patching, exactly one patch owned by Owner must remain; anything else,
                    // such as a patch added in the meantime, counts as a failed transfer.
                    Previous[] current = System.Linq.Enumerable.ToArray(Existing(target));
                    if (current.Length != 1 || current[0].Patch.owner != Owner)
                    {
                        throw new System.InvalidOperationException("Flight patch ownership did not transfer: "
                            + target);
                    }
                }
            }
            catch (System.Exception exception)
            {
                // Rollback first removes every patch this mod put on the touched targets.
                foreach (MethodBase target in touched)
                { harmony.Unpatch(target, HarmonyPatchType.All, Owner); }
                // Removed patches are re-applied in ascending original patch index.
                foreach (Previous old in System.Linq.Enumerable.OrderBy(removed, p => p.Patch.index))
                { Restore(old); }
                Debug.LogWarning("[QUAMEVIK FlightPasses] Restored " + name + ": " + exception);
                return;
            }
            // Totals change only when the whole group has transferred.
            owned += targets.Length;
            replaced += removed.Count;
        }

        /// <summary>
        /// Discards the original instructions and emits a body that forwards every argument to the
        /// registered FlightPipeline method and returns its result.
        /// </summary>
        static System.Collections.Generic.IEnumerable<CodeInstruction> Body(
            System.Collections.Generic.IEnumerable<CodeInstruction> _, MethodBase __originalMethod)
        {
            // __originalMethod is the target being patched, which Register has already put in the
            // dictionary.
            MethodInfo patch = bodies[__originalMethod];
            // One ldarg per pipeline parameter; argument 0 is the instance for an instance target,
            // matching the pipeline method's first parameter.
            for (int i = 0; i < patch.GetParameters().Length; i++)
            { yield return new CodeInstruction(OpCodes.Ldarg, (short)i); }
            yield return new CodeInstruction(OpCodes.Call, patch);
            yield return new CodeInstruction(OpCodes.Ret);
        }
    }
}
