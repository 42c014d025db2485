/*
 * Releases materials, cameras, colliders, tooltips, audio and managed leftovers of flight objects
 * once their owners are destroyed. FlightResourceLifetime starts once at the main menu and
 * installs Harmony patches that record each runtime part's cloned materials, the overlay camera
 * and PQS mesh colliders. Retired materials and dormant colliders go through one deferred
 * coroutine, ReleaseResources, which destroys only materials no renderer still uses. Its Start
 * then installs FlightAuxiliaryLifetime, which feeds map orbit materials into that queue through
 * RetireMaterial and destroys hatch tooltips and orphaned alarm audio directly.
 * FlightManagedLifetime separately handles destroyed crew inventories and integrator entries in
 * optional feature tables, and each installed piece logs its release counts when the application
 * quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using KSP.UI.TooltipTypes;
using UnityEngine;
using UnityEngine.SceneManagement;
using Quamevik.Menu;

namespace StockOverEngineering
{
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public sealed class FlightResourceLifetime : MonoBehaviour
    {
        private const string Owner = "StockOverEngineering.Stock.FlightResourceLifetime";
        private static FlightResourceLifetime instance;
        /// <summary>
        /// Cloned materials per part; the weak table lets a collected part drop its entry without
        /// this code having to remove it.
        /// </summary>
        private static readonly ConditionalWeakTable<Part, HashSet<Material>> Owned = new ConditionalWeakTable<Part, HashSet<Material>>();
        /// <summary>
        /// Materials waiting for ReleaseResources; an entry stays here while any renderer still
        /// uses it.
        /// </summary>
        private static readonly HashSet<Material> Pending = new HashSet<Material>();
        /// <summary>
        /// Instance IDs of quad colliders seen at the last scene change request; only these
        /// colliders may be destroyed.
        /// </summary>
        private static readonly HashSet<int> PreviousColliders = new HashSet<int>();
        private static readonly HashSet<PQ> PendingQuads = new HashSet<PQ>();
        /// <summary>
        /// scheduled stops a second cleanup coroutine from starting while one is waiting;
        /// trackColliders is set only when the collider patch was installed.
        /// </summary>
        private static bool scheduled, trackColliders;
        private static int materialsReleased, camerasReleased, collidersReleased;
        private void Awake()
        {
            // When the loading option is off, the component disarms and nothing is patched.
            if (!StartupOptions.Enabled("loading"))
            {
                StartupOptions.Disarm(this);
                return;
            }
            try
            {
                // Harmony must be loaded from GameData before Install touches any HarmonyLib type.
                Assembly.LoadFrom(Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "000_Harmony", "0Harmony.dll"));
                instance = this;
                // The instance hosts the cleanup coroutine, so it has to survive scene loads.
                DontDestroyOnLoad(this);
                GameEvents.onGameSceneLoadRequested.Add(BeginSceneChange);
                Install();
                Debug.Log("[StockOverEngineering] flight-resource-lifetime Installed");
                Application.quitting += Report;
            }
            catch (Exception e)
            {
                // Undo the scene handler so a failed install leaves no callback pointing at a
                // destroyed component.
                if (GameEvents.onGameSceneLoadRequested != null)
                    GameEvents.onGameSceneLoadRequested.Remove(BeginSceneChange);
                instance = null;
                Debug.LogWarning("[StockOverEngineering] flight-resource-lifetime unavailable: " + e);
                Destroy(this);
            }
        }
        private void Start()
        {
            // Only the instance that finished Awake installs the auxiliary patches, so a failed or
            // disarmed Awake skips them.
            if (instance == this) FlightAuxiliaryLifetime.Install();
        }
        private static void Install()
        {
            // Any game assembly whose module version ID differs from this fixed value is refused
            // before a single patch is applied.
            if (typeof(Part).Module.ModuleVersionId != new Guid("4b449f28-41f8-4227-adfa-ad3149c8fdba"))
                throw new NotSupportedException("Flight resource ownership has not been reviewed for this assembly");

            var materials = AccessTools.DeclaredMethod(typeof(ModulePartVariants), "OnAwake");
            var partDestroy = AccessTools.DeclaredMethod(typeof(Part), "OnDestroy");
            var overlayDestroy = AccessTools.DeclaredMethod(typeof(FlightVesselOverlays), "OnDestroy");
            var colliderDestroy = AccessTools.DeclaredMethod(typeof(PQSMod_QuadMeshColliders), "OnQuadDestroy");
            var harmony = new Harmony(Owner);
            Type type = typeof(FlightResourceLifetime);
            try
            {
                // The material transpiler and the part finalizer are installed together or not at
                // all, since the recorded sets are only released by the finalizer.
                if (FlightPatchOwnership.Available(materials, "part variant materials")
                    && FlightPatchOwnership.Available(partDestroy, "part teardown"))
                {
                    harmony.Patch(materials, transpiler: new HarmonyMethod(type, "TrackRendererMaterials"),
                        postfix: new HarmonyMethod(type, "RememberBaseVariant"));
                    harmony.Patch(partDestroy, finalizer: new HarmonyMethod(type, "PartDestroyed"));
                }
                if (FlightPatchOwnership.Available(overlayDestroy, "overlay camera"))
                    harmony.Patch(overlayDestroy, prefix: new HarmonyMethod(type, "RememberCamera"),
                        finalizer: new HarmonyMethod(type, "ReleaseCamera"));
                trackColliders = FlightPatchOwnership.Available(colliderDestroy, "PQS collider");
                if (trackColliders)
                    harmony.Patch(colliderDestroy, postfix: new HarmonyMethod(type, "RetireCollider"));
            }
            catch
            {
                // Remove whatever was patched under this owner before rethrowing, so Awake's catch
                // sees a clean state.
                harmony.UnpatchAll(Owner);
                throw;
            }
        }
        /// <summary>
        /// True only in the flight scene and for parts that are not their own prefab; a part with
        /// no partInfo counts as runtime.
        /// </summary>
        private static bool OwnsRuntimePart(Part part) => part != null && HighLogic.LoadedSceneIsFlight
            && (part.partInfo == null || !ReferenceEquals(part.partInfo.partPrefab, part));
        /// <summary>
        /// Rewrites each Renderer.material read in ModulePartVariants.OnAwake into
        /// ReadRendererMaterial(renderer, this), pushing this as a second argument after the
        /// renderer already on the stack.
        /// </summary>
        private static IEnumerable<CodeInstruction> TrackRendererMaterials(IEnumerable<CodeInstruction> source)
        {
            var access = AccessTools.PropertyGetter(typeof(Renderer), "material");
            var replacement = AccessTools.DeclaredMethod(typeof(FlightResourceLifetime), "ReadRendererMaterial");
            var output = new List<CodeInstruction>();
            int sites = 0;
            foreach (var original in source)
            {
                var instruction = new CodeInstruction(original);
                if (instruction.Calls(access))
                {
                    var moduleReference = new CodeInstruction(OpCodes.Ldarg_0);
                    // Labels and exception blocks move to the inserted ldarg_0 so branches still
                    // land at the start of the rewritten sequence.
                    moduleReference.labels.AddRange(instruction.labels);
                    moduleReference.blocks.AddRange(instruction.blocks);
                    instruction.labels.Clear();
                    instruction.blocks.Clear();
                    output.Add(moduleReference);
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                    sites++;
                }
                output.Add(instruction);
            }
            // Exactly five reads are expected; any other count throws, Install unpatches and
            // rethrows, and Awake reports the module unavailable.
            if (sites != 5) throw new InvalidOperationException("Unexpected ModulePartVariants material access");
            return output;
        }
        private static Material ReadRendererMaterial(Renderer renderer, ModulePartVariants module)
        {
            // Outside flight or on a prefab the read passes straight through and nothing is
            // recorded.
            if (!OwnsRuntimePart(module.part)) return renderer.material;
            // Only a material that differs from the previous shared one is
            // a clone owned by this part.
            Material shared = renderer.sharedMaterial;
            Material material = renderer.material;
            if (material != null && material != shared)
                Owned.GetOrCreateValue(module.part).Add(material);
            return material;
        }
        /// <summary>
        /// Postfix adding every non-null base variant material of a runtime part to that part's
        /// owned set.
        /// </summary>
        private static void RememberBaseVariant(ModulePartVariants __instance)
        {
            var part = __instance.part;
            if (!OwnsRuntimePart(part) || part.baseVariant == null) return;
            var materials = Owned.GetOrCreateValue(part);
            foreach (var material in part.baseVariant.Materials)
                if (material != null) materials.Add(material);
        }
        /// <summary>
        /// Finalizer, so it runs even when OnDestroy throws, and it passes the original exception
        /// through unchanged.
        /// </summary>
        private static Exception PartDestroyed(Part __instance, Exception __exception)
        {
            HashSet<Material> materials;
            if (!Owned.TryGetValue(__instance, out materials)) return __exception;
            // Removing the entry first means a repeated teardown finds nothing to queue a second
            // time.
            Owned.Remove(__instance);
            Pending.UnionWith(materials);
            ScheduleCleanup();
            return __exception;
        }
        private static void ScheduleCleanup()
        {
            // Without a live instance there is no coroutine host, so queued items simply wait for
            // a later call.
            if (scheduled || instance == null) return;
            scheduled = true;
            instance.StartCoroutine(ReleaseResources());
        }
        /// <summary>
        /// Entry point for FlightAuxiliaryLifetime.MapDestroyed, letting orbit materials get the
        /// same renderer check before release.
        /// </summary>
        internal static void RetireMaterial(Material material)
        {
            if (material == null) return;
            Pending.Add(material);
            ScheduleCleanup();
        }
        private static IEnumerator ReleaseResources()
        {
            // Wait one frame before releasing retired resources.
            yield return null;
            // Cleared after the frame wait, so requests during that frame share this run and later
            // ones start a new run.
            scheduled = false;
            foreach (var quad in PendingQuads)
            {
                // A quad is skipped unless its collider is still dormant and was recorded before
                // the last scene change request.
                if (quad == null || !IsDormant(quad.meshCollider) || !PreviousColliders.Contains(quad.meshCollider.GetInstanceID()))
                    continue;
                var collider = quad.meshCollider;
                // The field is cleared before destroying, so the quad never holds a destroyed
                // collider.
                quad.meshCollider = null;
                DestroyImmediate(collider);
                collidersReleased++;
            }
            PendingQuads.Clear();
            // Drops entries Unity has already destroyed, which compare equal to null.
            Pending.RemoveWhere(material => material == null);
            if (Pending.Count == 0) yield break;
            var sharedMaterials = new HashSet<Material>(Pending);
            var rendererMaterials = new List<Material>();
            // FindObjectsOfTypeAll includes inactive renderers, so a material used anywhere is
            // kept. Example: Pending holds A and B and a renderer uses A; B is destroyed and A
            // stays pending.
            foreach (Renderer renderer in Resources.FindObjectsOfTypeAll<Renderer>())
            {
                if (renderer == null) continue;
                rendererMaterials.Clear();
                renderer.GetSharedMaterials(rendererMaterials);
                sharedMaterials.ExceptWith(rendererMaterials);
                // When every pending material is still in use, nothing is destroyed and all of
                // them wait for the next run.
                if (sharedMaterials.Count == 0) yield break;
            }
            foreach (Material material in sharedMaterials)
            {
                Pending.Remove(material);
                if (material == null) continue;
                Destroy(material);
                materialsReleased++;
            }
        }
        /// <summary>
        /// Dormant means disabled with no mesh and no physics material assigned.
        /// </summary>
        private static bool IsDormant(MeshCollider collider) => collider != null
            && !collider.enabled && collider.sharedMesh == null && collider.sharedMaterial == null;
        private void BeginSceneChange(GameScenes destination)
        {
            // Release retired materials and record the colliders that exist
            // before the scene changes.
            if (Pending.Count != 0) ScheduleCleanup();
            // Collider tracking is skipped entirely when the collider patch was not installed.
            if (!trackColliders) return;
            PreviousColliders.Clear();
            // Snapshot of colliders before the scene changes; dormant ones are queued now, and
            // RetireCollider can queue recorded ones later.
            foreach (PQ quad in Resources.FindObjectsOfTypeAll<PQ>())
            {
                if (quad == null || quad.meshCollider == null) continue;
                PreviousColliders.Add(quad.meshCollider.GetInstanceID());
                if (IsDormant(quad.meshCollider)) PendingQuads.Add(quad);
            }
            if (PendingQuads.Count != 0) ScheduleCleanup();
        }
        /// <summary>
        /// Postfix on OnQuadDestroy; __0 is its first argument, the quad, queued only if its
        /// collider is dormant and was in the last snapshot.
        /// </summary>
        private static void RetireCollider(PQ __0)
        {
            if (__0 != null && IsDormant(__0.meshCollider)
                && PreviousColliders.Contains(__0.meshCollider.GetInstanceID()))
            {
                PendingQuads.Add(__0);
                ScheduleCleanup();
            }
        }
            /// <summary>
            /// Prefix capturing the camera before the original OnDestroy runs, so the finalizer has
            /// it whatever that method does.
            /// </summary>
            private static void RememberCamera(FlightVesselOverlays __instance, out Camera __state) => __state = __instance.overlayCamera;
        private static Exception ReleaseCamera(Camera __state, Exception __exception)
        {
            // The camera's whole GameObject is destroyed, not just the component.
            if (__state != null) { Destroy(__state.gameObject); camerasReleased++; }
            return __exception;
        }
        private static void Report() => Debug.Log("[StockOverEngineering] flight-resource-lifetime materials=" + materialsReleased + " cameras=" + camerasReleased + " colliders=" + collidersReleased + " pending=" + Pending.Count);
    }
    // Releases flight objects that outlive their owners: map orbit
    // materials, hatch tooltips and alarm audio.
    internal static class FlightAuxiliaryLifetime
    {
        private const string Owner = "StockOverEngineering.Stock.FlightAuxiliaryLifetime";
        /// <summary>
        /// The only other Harmony owners allowed to share the map and alarm targets.
        /// </summary>
        private const string MapCallbacks = "ralnotra.research.scene-callback-lifetime", AlarmCallbacks = "StockOverEngineering.FlightCallbackLifetime";
        private static readonly ConditionalWeakTable<MapView, Material> OrbitMaterials = new ConditionalWeakTable<MapView, Material>();
        private static readonly ConditionalWeakTable<CrewHatchController, Tooltip_Text> HatchTooltips = new ConditionalWeakTable<CrewHatchController, Tooltip_Text>();
        /// <summary>
        /// Reflected private field of AlarmClockScenarioAudio; Install checks that it holds an
        /// AudioSource.
        /// </summary>
        private static FieldInfo audioSource;
        private static int orbitReleased, tooltipReleased, alarmReleased;
        internal static void Install()
        {
            var harmony = new Harmony(Owner);
            // Any missing or foreign-patched target or changed field throws, and everything
            // patched under this owner is removed.
            try
            {
                MethodInfo mapAwake = Target(typeof(MapView), "Awake", MapCallbacks), mapDestroy = Target(typeof(MapView), "OnDestroy", MapCallbacks);
                MethodInfo tooltip = Target(typeof(CrewHatchController), "get_CrewHatchTooltip"), hatchDestroy = Target(typeof(CrewHatchController), "OnDestroy");
                MethodInfo alarmDestroy = Target(typeof(AlarmClockScenario), "OnDestroy", AlarmCallbacks);
                audioSource = AccessTools.DeclaredField(typeof(AlarmClockScenarioAudio), "audioSource");
                if (audioSource == null || audioSource.FieldType != typeof(AudioSource)) throw new InvalidOperationException("Stock alarm audio source is unavailable");
                Type type = typeof(FlightAuxiliaryLifetime);
                harmony.Patch(mapAwake, prefix: new HarmonyMethod(type, "BeforeMapAwake"), postfix: new HarmonyMethod(type, "AfterMapAwake"));
                harmony.Patch(mapDestroy, finalizer: new HarmonyMethod(type, "MapDestroyed"));
                harmony.Patch(tooltip, transpiler: new HarmonyMethod(type, "TrackTooltip"));
                harmony.Patch(hatchDestroy, finalizer: new HarmonyMethod(type, "HatchDestroyed"));
                harmony.Patch(alarmDestroy, finalizer: new HarmonyMethod(type, "AlarmDestroyed"));
                Application.quitting += Report;
                Debug.Log("[StockOverEngineering] flight-auxiliary-lifetime Installed");
            }
            catch (Exception e)
            {
                harmony.UnpatchAll(Owner);
                Debug.LogWarning("[StockOverEngineering] flight-auxiliary-lifetime unavailable: " + e);
            }
        }
        /// <summary>
        /// Returns the declared method, throwing when it is missing or already patched by any owner
        /// other than compatibleOwner; with no compatible owner, any existing patch rejects it.
        /// </summary>
        private static MethodInfo Target(Type type, string name, string compatibleOwner = null)
        {
            var method = AccessTools.DeclaredMethod(type, name);
            if (method == null) throw new NotSupportedException(type.Name + "." + name + " unavailable");
            var patch = Harmony.GetPatchInfo(method);
            if (patch != null) foreach (var owner in patch.Owners)
                if (owner != compatibleOwner) throw new NotSupportedException(type.Name + "." + name + " already patched");
            return method;
        }
        /// <summary>
        /// Prefix recording the orbit material held before Awake, handed to the postfix through
        /// __state.
        /// </summary>
        private static void BeforeMapAwake(MapView __instance, out Material __state) => __state = __instance.orbitLinesMaterial;
        private static void AfterMapAwake(MapView __instance, Material __state)
        {
            Material material = __instance.orbitLinesMaterial;
            // Only a material newly created by Awake that is not the shared static one is tracked
            // for this view.
            if (material != null && material != __state && material != MapView.OrbitLinesMaterialStatic) OrbitMaterials.Add(__instance, material);
        }
        private static Exception MapDestroyed(MapView __instance, Exception __exception)
        {
            Material material;
            if (OrbitMaterials.TryGetValue(__instance, out material))
            {
                OrbitMaterials.Remove(__instance);
                // Kept if it is the static material or still assigned to the current MapView;
                // otherwise it is queued, not destroyed here.
                if (material != MapView.OrbitLinesMaterialStatic && (MapView.fetch == null || MapView.fetch.orbitLinesMaterial != material))
                {
                    FlightResourceLifetime.RetireMaterial(material);
                    orbitReleased++;
                }
            }
            return __exception;
        }
        /// <summary>
        /// After the single store to crewHatchTooltip, emits RememberTooltip(this,
        /// this.crewHatchTooltip) so the tooltip just created is recorded.
        /// </summary>
        private static IEnumerable<CodeInstruction> TrackTooltip(IEnumerable<CodeInstruction> source)
        {
            var field = AccessTools.DeclaredField(typeof(CrewHatchController), "crewHatchTooltip");
            var replacement = AccessTools.DeclaredMethod(typeof(FlightAuxiliaryLifetime), "RememberTooltip");
            var output = new List<CodeInstruction>();
            int sites = 0;
            foreach (var instruction in source)
            {
                output.Add(instruction);
                if (instruction.opcode == OpCodes.Stfld && Equals(instruction.operand, field))
                {
                    output.Add(new CodeInstruction(OpCodes.Ldarg_0));
                    output.Add(new CodeInstruction(OpCodes.Ldarg_0));
                    output.Add(new CodeInstruction(OpCodes.Ldfld, field));
                    output.Add(new CodeInstruction(OpCodes.Call, replacement));
                    sites++;
                }
            }
            // Exactly one store is expected; any other count aborts the auxiliary install.
            if (sites != 1) throw new NotSupportedException("Unexpected stock hatch tooltip allocation");
            return output;
        }
        private static void RememberTooltip(CrewHatchController owner, Tooltip_Text tooltip)
        {
            if (tooltip == null) return;
            // ConditionalWeakTable.Add throws on an existing key, so any earlier entry is removed
            // first and the newest tooltip replaces it.
            HatchTooltips.Remove(owner);
            HatchTooltips.Add(owner, tooltip);
        }
        private static Exception HatchDestroyed(CrewHatchController __instance, Exception __exception)
        {
            Tooltip_Text tooltip;
            if (HatchTooltips.TryGetValue(__instance, out tooltip))
            {
                HatchTooltips.Remove(__instance);
                // Destroys the tooltip's GameObject, not only the component.
                if (tooltip != null) { UnityEngine.Object.Destroy(tooltip.gameObject); tooltipReleased++; }
            }
            return __exception;
        }
        /// <summary>
        /// ___audioController is the scenario's private field injected by Harmony.
        /// </summary>
        private static Exception AlarmDestroyed(AlarmClockScenario __instance, AlarmClockScenarioAudio ___audioController, Exception __exception)
        {
            // Release when the scenario being destroyed is the current instance, or when the
            // static audio controller is a different object and this one is orphaned.
            if (___audioController != null && (AlarmClockScenario.Instance == __instance || AlarmClockScenario.AudioController != ___audioController))
            {
                AudioSource source = (AudioSource)audioSource.GetValue(___audioController);
                if (source != null) UnityEngine.Object.Destroy(source);
                // The AudioSource and the controller component are both destroyed; counting
                // happens once per controller.
                UnityEngine.Object.Destroy(___audioController);
                alarmReleased++;
            }
            return __exception;
        }
        private static void Report() => Debug.Log("[StockOverEngineering] flight-auxiliary-lifetime orbit=" + orbitReleased + " tooltip=" + tooltipReleased + " alarms=" + alarmReleased);
    }
    // Releases crew inventories and integrator scratch entries that remain
    // after their flight objects are gone.
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public sealed class FlightManagedLifetime : MonoBehaviour
    {
        private const string Owner = "StockOverEngineering.Stock.FlightManagedLifetime";
        private static readonly List<WeakReference> Inventories = new List<WeakReference>();
        private static readonly List<Func<FlightIntegrator, bool>> DropScratch = new List<Func<FlightIntegrator, bool>>();
        private static int inventoriesReleased, cacheReleased;
        private void Start()
        {
            // Same option gate as the resource module; when off, nothing is patched and the
            // component stays disarmed.
            if (!StartupOptions.Enabled("loading"))
            {
                StartupOptions.Disarm(this);
                return;
            }
            var harmony = new Harmony(Owner);
            try
            {
                // Refused unless the game assembly's module version ID matches the fixed value,
                // before any patching.
                if (typeof(ModuleInventoryPart).Module.ModuleVersionId != new Guid("4b449f28-41f8-4227-adfa-ad3149c8fdba"))
                    throw new NotSupportedException("Managed flight lifecycle has not been reviewed for this assembly");
                var inventoryStart = AccessTools.DeclaredMethod(typeof(ModuleInventoryPart), "OnStart", new[] { typeof(PartModule.StartState) });
                var integratorDestroy = AccessTools.DeclaredMethod(typeof(FlightIntegrator), "OnDestroy");
                // Bind the scratch tables of the optional feature assemblies
                // that are loaded.
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    string name = assembly.GetName().Name;
                    // GetType with throwOnError true makes a loaded feature assembly with a
                    // missing type abort the whole install.
                    if (name == "ThermalOcclusionFeature") BindScratch(assembly.GetType("ThermalOcclusionFeature", true), "Work");
                    if (name == "ShockBatchPlanFeature") BindScratch(assembly.GetType("ShockBatchPlanFeature", true), "Sessions");
                }
                Type type = typeof(FlightManagedLifetime);
                // The integrator finalizer is installed only when at least one table was bound;
                // otherwise the bound list is emptied.
                if (DropScratch.Count != 0 && FlightPatchOwnership.Available(integratorDestroy, "integrator scratch"))
                    harmony.Patch(integratorDestroy, finalizer: new HarmonyMethod(type, "ForgetIntegrator"));
                else DropScratch.Clear();
                if (FlightPatchOwnership.Available(inventoryStart, "crew inventory"))
                {
                    harmony.Patch(inventoryStart, postfix: new HarmonyMethod(type, "RememberInventory"));
                    // Crew inventories are scanned after every scene unload, only when the
                    // inventory patch was installed.
                    SceneManager.sceneUnloaded += SceneUnloaded;
                }
                Application.quitting += Report;
                Debug.Log("[StockOverEngineering] flight-managed-lifetime Installed; caches=" + DropScratch.Count);
            }
            catch (Exception e)
            {
                harmony.UnpatchAll(Owner);
                DropScratch.Clear();
                Debug.LogWarning("[StockOverEngineering] flight-managed-lifetime unavailable: " + e);
            }
            // The component only hosts startup, so it is destroyed on every path past the option
            // check while the static patches and handlers stay.
            Destroy(this);
        }
        /// <summary>
        /// Binds a closed delegate to Remove(FlightIntegrator) on the feature's private static
        /// table, requiring that Remove to return bool.
        /// </summary>
        private static void BindScratch(Type owner, string name)
        {
            var field = owner.GetField(name, BindingFlags.NonPublic | BindingFlags.Static);
            object storage = field == null ? null : field.GetValue(null);
            if (storage == null) throw new NotSupportedException(owner.Name + " scratch table unavailable");
            var remove = storage.GetType().GetMethod("Remove", new[] { typeof(FlightIntegrator) });
            if (remove == null || remove.ReturnType != typeof(bool)) throw new NotSupportedException(owner.Name + " scratch table changed");
            DropScratch.Add((Func<FlightIntegrator, bool>)Delegate.CreateDelegate(typeof(Func<FlightIntegrator, bool>), storage, remove));
        }
        private static void RememberInventory(ModuleInventoryPart __instance)
        {
            // Only exact ModuleInventoryPart instances belonging to a kerbal are tracked, weakly,
            // so tracking never keeps one alive.
            if (__instance.kerbalReference != null && __instance.GetType() == typeof(ModuleInventoryPart)) Inventories.Add(new WeakReference(__instance));
        }
        private static void SceneUnloaded(Scene scene)
        {
            // Walks backwards so RemoveAt never shifts entries not yet visited.
            for (int i = Inventories.Count - 1; i >= 0; i--)
            {
                var inventory = Inventories[i].Target as ModuleInventoryPart;
                // Live inventories are kept; Unity's null comparison is also true for a destroyed
                // object that is still reachable.
                if (inventory != null) continue;
                Inventories.RemoveAt(i);
                // A collected entry has a null Target and is only removed; a destroyed but
                // reachable one gets OnDestroy. Example: two entries, one collected and one
                // destroyed, count one release.
                if (!ReferenceEquals(inventory, null)) { inventory.OnDestroy(); inventoriesReleased++; }
            }
        }
        private static Exception ForgetIntegrator(FlightIntegrator __instance, Exception __exception)
        {
            // Each bound table's Remove runs, and only a true result, meaning an entry existed, is
            // counted.
            foreach (var drop in DropScratch) if (drop(__instance)) cacheReleased++;
            return __exception;
        }
        private static void Report() => Debug.Log("[StockOverEngineering] flight-managed-lifetime inventories=" + inventoriesReleased + " caches=" + cacheReleased);
    }
}
