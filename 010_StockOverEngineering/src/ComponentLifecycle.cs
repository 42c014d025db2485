/*
 * Uses Harmony hooks on stock flight components so that objects created alongside them are torn
 * down when their owner goes, and counts each release for a log line written on quit.
 * FlightAuxiliaryLifetime pairs a creation hook with a destroy finalizer for the map view's orbit
 * material, a crew hatch tooltip and the alarm audio controller, carrying the created object
 * between the two through weak tables or private fields. FlightManagedLifetime is a one-shot
 * component that patches inventory start and integrator destruction, then removes itself. Both
 * installers check their targets before patching and undo their own patches if any step throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using KSP.UI.Screens;
using KSP.UI.TooltipTypes;
using Quamevik.Menu;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace StockOverEngineering
{
    internal static class FlightAuxiliaryLifetime
    {
        /// <summary>
        /// Harmony id for every patch here, so a failed install can remove exactly these patches.
        /// </summary>
        private const string Owner = "StockOverEngineering.Stock.FlightAuxiliaryLifetime";
        /// <summary>
        /// The only foreign Harmony owner tolerated on the two map view targets.
        /// </summary>
        private const string MapCallbacks = "ralnotra.research.scene-callback-lifetime";
        /// <summary>
        /// Weak keys, so an entry never keeps a destroyed map view alive; holds only a material
        /// assigned by that view's Awake.
        /// </summary>
        private static readonly ConditionalWeakTable<
            MapView, Material> OrbitMaterials =
            new ConditionalWeakTable<MapView, Material>();
        private static readonly ConditionalWeakTable<
            CrewHatchController, Tooltip_Text> HatchTooltips =
            new ConditionalWeakTable<CrewHatchController, Tooltip_Text>();
        /// <summary>
        /// Private AudioSource field of the alarm audio controller, resolved and type-checked once
        /// for AlarmDestroyed.
        /// </summary>
        private static FieldInfo audioSource;
        private static int orbitReleased;
        private static int tooltipReleased;
        private static int alarmReleased;

        /// <summary>
        /// Resolves all targets and the audio field before any Patch call, so a missing or
        /// foreign-patched member fails before a hook is live.
        /// </summary>
        internal static void Install()
        {
            Harmony harmony = new Harmony(Owner);
            try
            {
                MethodInfo orbitStart = Target(typeof(MapView), "Awake", MapCallbacks);
                MethodInfo orbitStop = Target(typeof(MapView), "OnDestroy", MapCallbacks);
                MethodInfo tooltipStart = Target(typeof(CrewHatchController), "get_CrewHatchTooltip");
                MethodInfo tooltipStop = Target(typeof(CrewHatchController), "OnDestroy");
                MethodInfo alarmStop = Target(typeof(AlarmClockScenario), "OnDestroy", "StockOverEngineering.FlightCallbackLifetime");
                audioSource = AccessTools.DeclaredField(
                    typeof(AlarmClockScenarioAudio), "audioSource");
                // AlarmDestroyed casts this field's value to AudioSource without checking again.
                if (audioSource == null || audioSource.FieldType != typeof(AudioSource))
                {
                    throw new InvalidOperationException("Stock alarm audio source is unavailable");
                }
                Type patch = typeof(FlightAuxiliaryLifetime);
                // Prefix and postfix share the pre-Awake material through Harmony's __state.
                harmony.Patch(orbitStart, new HarmonyMethod(patch, "BeforeMapAwake"),
                    new HarmonyMethod(patch, "AfterMapAwake"));
                // Finalizers run even when the original OnDestroy throws, so cleanup still
                // happens.
                harmony.Patch(orbitStop, finalizer: new HarmonyMethod(patch, "MapDestroyed"));
                harmony.Patch(tooltipStart, transpiler: new HarmonyMethod(patch, "TrackTooltip"));
                harmony.Patch(tooltipStop, finalizer: new HarmonyMethod(patch, "HatchDestroyed"));
                harmony.Patch(alarmStop, finalizer: new HarmonyMethod(patch, "AlarmDestroyed"));
                // Subscribed only after every patch succeeded.
                Application.quitting += Report;
                Debug.Log("[StockOverEngineering] flight-auxiliary-lifetime Installed");
            }
            catch (Exception exception)
            {
                // Removes only patches under this id, leaving other owners' patches intact.
                harmony.UnpatchAll(Owner);
                Debug.LogWarning("[StockOverEngineering] flight-auxiliary-lifetime unavailable: " + exception);
            }
        }

        /// <summary>
        /// Throws if the method is not declared on the type or if any existing patch owner differs
        /// from compatibleOwner; with it left null, any existing patch owner causes the throw.
        /// </summary>
        private static MethodInfo Target(Type type, string name,
            string compatibleOwner = null)
        {
            MethodInfo method = AccessTools.DeclaredMethod(type, name);
            if (method == null)
            {
                throw new NotSupportedException(type.Name + "." + name + " unavailable");
            }
            // GetPatchInfo yields null for an unpatched method, which passes straight through.
            Patches patch = Harmony.GetPatchInfo(method);
            if (patch != null)
            {
                foreach (string patchOwner in patch.Owners)
                {
                    if (patchOwner != compatibleOwner)
                    {
                        throw new NotSupportedException(type.Name + "." + name +
                            " already patched");
                    }
                }
            }
            return method;
        }

        private static void BeforeMapAwake(MapView __instance, out Material __state)
        {
            __state = __instance.orbitLinesMaterial;
        }

        private static void AfterMapAwake(MapView __instance, Material __state)
        {
            Material material = __instance.orbitLinesMaterial;
            // Example: if Awake left the field unchanged or set it to the shared static material,
            // nothing is recorded, so only a per-instance material is ever retired.
            if (material != null && material != __state &&
                material != MapView.OrbitLinesMaterialStatic)
            {
                OrbitMaterials.Add(__instance, material);
            }
        }

        /// <summary>
        /// Retires the recorded material unless it is the shared static one or the one
        /// MapView.fetch still uses.
        /// </summary>
        private static Exception MapDestroyed(MapView __instance, Exception __exception)
        {
            Material material;
            if (OrbitMaterials.TryGetValue(__instance, out material))
            {
                OrbitMaterials.Remove(__instance);
                if (material != MapView.OrbitLinesMaterialStatic &&
                    (MapView.fetch == null ||
                        MapView.fetch.orbitLinesMaterial != material))
                {
                    FlightResourceLifetime.RetireMaterial(material);
                    orbitReleased++;
                }
            }
            // Returning the incoming exception keeps the original outcome; returning null would
            // swallow it.
            return __exception;
        }

        /// <summary>
        /// Rewrites the tooltip getter so each store into crewHatchTooltip is followed by
        /// RememberTooltip(this, this.crewHatchTooltip); stfld has already consumed its operands,
        /// so the added four instructions leave the stack as they found it.
        /// </summary>
        private static IEnumerable<CodeInstruction> TrackTooltip(
            IEnumerable<CodeInstruction> source)
        {
            FieldInfo tooltips = AccessTools.DeclaredField(
                typeof(CrewHatchController), "crewHatchTooltip");
            MethodInfo remember = AccessTools.DeclaredMethod(
                typeof(FlightAuxiliaryLifetime), "RememberTooltip");
            List<CodeInstruction> code = new List<CodeInstruction>();
            int stores = 0;
            foreach (CodeInstruction instruction in source)
            {
                code.Add(instruction);
                if (instruction.opcode == OpCodes.Stfld &&
                    Equals(instruction.operand, tooltips))
                {
                    // The first this is the owner argument; the second feeds the ldfld that
                    // reloads the stored tooltip.
                    code.Add(new CodeInstruction(OpCodes.Ldarg_0));
                    code.Add(new CodeInstruction(OpCodes.Ldarg_0));
                    code.Add(new CodeInstruction(OpCodes.Ldfld, tooltips));
                    code.Add(new CodeInstruction(OpCodes.Call, remember));
                    stores++;
                }
            }
            // Any count but one means the getter's shape differs, so the throw makes Install roll
            // back.
            if (stores != 1)
            {
                throw new NotSupportedException("Unexpected stock hatch tooltip allocation");
            }
            return code;
        }

        private static void RememberTooltip(CrewHatchController owner,
            Tooltip_Text tooltip)
        {
            if (tooltip == null)
            {
                return;
            }
            // ConditionalWeakTable.Add throws on an existing key, so the earlier entry is removed
            // first and the newest tooltip wins.
            HatchTooltips.Remove(owner);
            HatchTooltips.Add(owner, tooltip);
        }

        private static Exception HatchDestroyed(CrewHatchController __instance,
            Exception __exception)
        {
            Tooltip_Text tooltip;
            if (HatchTooltips.TryGetValue(__instance, out tooltip))
            {
                HatchTooltips.Remove(__instance);
                // Unity's overloaded comparison treats an already-destroyed tooltip as null, so it
                // is neither destroyed again nor counted.
                if (tooltip != null)
                {
                    UnityEngine.Object.Destroy(tooltip.gameObject);
                    tooltipReleased++;
                }
            }
            return __exception;
        }

        /// <summary>
        /// ___audioController is Harmony's injection of the scenario's private audioController
        /// field.
        /// </summary>
        private static Exception AlarmDestroyed(AlarmClockScenario __instance,
            AlarmClockScenarioAudio ___audioController, Exception __exception)
        {
            // Cleans up only if this scenario is still the registered instance or the static
            // controller points elsewhere, leaving a controller used by a newer scenario alone.
            if (___audioController != null &&
                (AlarmClockScenario.Instance == __instance ||
                    AlarmClockScenario.AudioController != ___audioController))
            {
                AudioSource source = (AudioSource)audioSource.GetValue(___audioController);
                if (source != null)
                {
                    UnityEngine.Object.Destroy(source);
                }
                UnityEngine.Object.Destroy(___audioController);
                alarmReleased++;
            }
            return __exception;
        }

        private static void Report()
        {
            Debug.Log("[StockOverEngineering] flight-auxiliary-lifetime orbit=" +
                orbitReleased + " tooltip=" + tooltipReleased + " alarms=" +
                alarmReleased);
        }
    }

    /// <summary>
    /// Start installs the managed-lifetime hooks when the loading option is on; the static state
    /// and subscriptions outlive the component.
    /// </summary>
    public sealed class FlightManagedLifetime : MonoBehaviour
    {
        private const string Owner = "StockOverEngineering.Stock.FlightManagedLifetime";
        /// <summary>
        /// Weak references, so tracking never keeps a crew inventory alive; swept on each scene
        /// unload.
        /// </summary>
        private static readonly List<WeakReference> Inventories =
            new List<WeakReference>();
        /// <summary>
        /// Bound Remove methods of static per-integrator tables in other assemblies, each returning
        /// whether an entry went.
        /// </summary>
        private static readonly List<Func<FlightIntegrator, bool>> DropScratch =
            new List<Func<FlightIntegrator, bool>>();
        private static int inventoriesReleased;
        private static int cacheReleased;

        private void Start()
        {
            if (!StartupOptions.Enabled("loading"))
            {
                StartupOptions.Disarm(this);
                return;
            }
            Harmony harmony = new Harmony(Owner);
            try
            {
                // Installs only against one exact build of the assembly holding
                // ModuleInventoryPart, identified by module version id.
                if (typeof(ModuleInventoryPart).Module.ModuleVersionId !=
                    new Guid("4b449f28-41f8-4227-adfa-ad3149c8fdba"))
                {
                    throw new NotSupportedException(
                        "Managed flight lifecycle has not been reviewed for this assembly");
                }
                MethodInfo inventorySave = AccessTools.DeclaredMethod(
                    typeof(ModuleInventoryPart), "OnStart",
                    new[] { typeof(PartModule.StartState) });
                MethodInfo integratorReset = AccessTools.DeclaredMethod(
                    typeof(FlightIntegrator), "OnDestroy");
                // Both targets must exist and have no patches from any owner.
                foreach (MethodInfo target in new[] { inventorySave, integratorReset })
                {
                    if (target == null || Harmony.GetPatchInfo(target) != null)
                    {
                        throw new NotSupportedException(
                            "Managed flight lifecycle callback unavailable or already patched");
                    }
                }
                // Feature assemblies that are not loaded are skipped, so the cache count can be
                // zero; GetType with throwOnError makes a loaded one lacking its type abort the
                // install.
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    string name = assembly.GetName().Name;
                    if (name == "ThermalOcclusionFeature")
                    {
                        BindScratch(assembly.GetType("ThermalOcclusionFeature", true), "Work");
                    }
                    if (name == "ShockBatchPlanFeature")
                    {
                        BindScratch(assembly.GetType("ShockBatchPlanFeature", true), "Sessions");
                    }
                }
                Type patch = typeof(FlightManagedLifetime);
                harmony.Patch(inventorySave,
                    postfix: new HarmonyMethod(patch, "RememberInventory"));
                harmony.Patch(integratorReset, finalizer: new HarmonyMethod(patch,
                    "ForgetIntegrator"));
                SceneManager.sceneUnloaded += SceneUnloaded;
                Application.quitting += Report;
                Debug.Log("[StockOverEngineering] flight-managed-lifetime Installed; caches=" +
                    DropScratch.Count);
            }
            catch (Exception exception)
            {
                // Drops any table bindings made before the failure together with the patches.
                harmony.UnpatchAll(Owner);
                DropScratch.Clear();
                Debug.LogWarning("[StockOverEngineering] flight-managed-lifetime unavailable: " +
                    exception);
            }
            // Reached on success and failure alike.
            Destroy(this);
        }

        /// <summary>
        /// Binds the static non-public table's Remove(FlightIntegrator) as a delegate closed over
        /// that table; a null table or a Remove not returning bool aborts the install.
        /// </summary>
        private static void BindScratch(Type owner, string name)
        {
            FieldInfo field = owner.GetField(name,
                BindingFlags.Static | BindingFlags.NonPublic);
            object table = field == null ? null : field.GetValue(null);
            if (table == null)
            {
                throw new NotSupportedException(owner.Name + " scratch table unavailable");
            }
            MethodInfo remove = table.GetType().GetMethod(
                "Remove", new[] { typeof(FlightIntegrator) });
            if (remove == null || remove.ReturnType != typeof(bool))
            {
                throw new NotSupportedException(owner.Name + " scratch table changed");
            }
            DropScratch.Add((Func<FlightIntegrator, bool>)Delegate.CreateDelegate(
                typeof(Func<FlightIntegrator, bool>), table, remove));
        }

        /// <summary>
        /// Postfix on OnStart; records only modules of exactly ModuleInventoryPart, not subclasses,
        /// that have a kerbal reference.
        /// </summary>
        private static void RememberInventory(ModuleInventoryPart __instance)
        {
            if (__instance.kerbalReference != null &&
                __instance.GetType() == typeof(ModuleInventoryPart))
            {
                Inventories.Add(new WeakReference(__instance));
            }
        }

        private static void SceneUnloaded(Scene scene)
        {
            // Walks backwards so RemoveAt does not shift entries not yet visited.
            for (int index = Inventories.Count - 1; index >= 0; --index)
            {
                ModuleInventoryPart inventory = Inventories[index].Target
                    as ModuleInventoryPart;
                // Unity's overloaded != reports a destroyed object as null, so this holds for a
                // collected target and for a destroyed but still referenced module; live modules
                // stay listed.
                if (!(inventory != null))
                {
                    Inventories.RemoveAt(index);
                    // Only a module still present as a managed object gets OnDestroy called.
                    if (!object.ReferenceEquals(inventory, null))
                    {
                        inventory.OnDestroy();
                        inventoriesReleased++;
                    }
                }
            }
        }

        /// <summary>
        /// Removes the destroyed integrator from every bound table. Example: with both tables bound
        /// and only one holding it, cacheReleased rises by one.
        /// </summary>
        private static Exception ForgetIntegrator(FlightIntegrator __instance,
            Exception __exception)
        {
            foreach (Func<FlightIntegrator, bool> forget in DropScratch)
            {
                if (forget(__instance))
                {
                    cacheReleased++;
                }
            }
            return __exception;
        }

        /// <summary>
        /// Logs both release totals once on quit.
        /// </summary>
        private static void Report()
        {
            Debug.Log("[StockOverEngineering] flight-managed-lifetime inventories=" +
                inventoriesReleased + " caches=" + cacheReleased);
        }
    }
}
