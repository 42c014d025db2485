/*
 * Releases memory kept alive by destroyed flight objects after leaving flight. Just before a scene
 * change from flight, RememberFlight records weak references to each loaded vessel in the active
 * scene, its aero worker fence and every part module. Once that same scene has unloaded,
 * AfterUnload visits the entries whose Unity objects were destroyed. It nulls their snapshot back
 * links, reflected fields and lists, so leftover managed references no longer hold whole part
 * graphs. Field lists are bound once in Awake, and only for one exact build of the assembly
 * declaring Vessel.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Expansions.Serenity;
using HarmonyLib;
using KSP.UI.Screens;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace StockOverEngineering
{
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public sealed class RetiredFlightMemory : MonoBehaviour
    {
        /// <summary>
        /// Filled by RememberFlight and emptied after each matching unload, so these lists hold
        /// only the latest departure.
        /// </summary>
        private readonly List<DepartingVessel> departing = new List<DepartingVessel>();
        private readonly List<WeakReference> departingModules = new List<WeakReference>();
        /// <summary>
        /// Reflected reference-type fields bound in Awake. They are set to null on released
        /// vessels, parts, part graphs, variants and modules respectively.
        /// </summary>
        private readonly List<FieldInfo> fields = new List<FieldInfo>();
        private readonly List<FieldInfo> partFields = new List<FieldInfo>();
        private readonly List<FieldInfo> partGraphFields = new List<FieldInfo>();
        private readonly List<FieldInfo> variantFields = new List<FieldInfo>();
        private readonly List<FieldInfo> moduleFields = new List<FieldInfo>();
        private static readonly string[] VesselFields =
        {
            "_fi", "referenceTransformPart", "referenceTransformPartRecall", "mapObject",
            "orbitTargeter", "discoveryInfo", "orbitDriver", "orbitRenderer",
            "patchedConicSolver", "patchedConicRenderer", "lastBody", "flightPlanNode",
            "vesselValues", "VesselDeltaV", "_suspensionLoadBalancer", "connection", "crew"
        };
        private FieldInfo stageIconView;
        private FieldInfo stageInfoBoxes;
        /// <summary>
        /// Handle of the flight scene recorded on departure; null when no unload is pending.
        /// </summary>
        private int? flightScene;
        private bool subscribed;
        /// <summary>
        /// Only reported in the unload log line.
        /// </summary>
        private bool communityOwnsVesselUnload;

        private void Awake()
        {
            // Runs before the build check, so the skybox patch is installed even when the rest of
            // this component is not.
            ParallaxSkyboxLifetime.Install();
            // Field names are bound only for this exact module version id. Any other build
            // destroys the component before it subscribes, which leaves OnDestroy a no-op.
            if (typeof(Vessel).Module.ModuleVersionId
                != new Guid("4b449f28-41f8-4227-adfa-ad3149c8fdba"))
            {
                UnityEngine.Object.Destroy(this);
                return;
            }
            BindFields(typeof(Vessel), VesselFields, fields);
            BindFields(typeof(Part), new[] { "fields", "modules", "events", "actions" },
                partFields);
            BindFields(typeof(Part), new[]
            {
                "attachNodes", "srfAttachNode", "topNode", "crossfeedPartSet",
                "simulationCrossfeedPartSet", "ptd", "cachedModules", "cachedModuleLists",
                "bodyLiftOnlyProvider", "variants", "baseVariant", "OnEditorAttach",
                "protoModuleCrew", "partValues", "fxGroups", "dragCubes", "effects"
            }, partGraphFields);
            BindFields(typeof(PartVariant), new[] { "attachNodes", "srfAttachNode" },
                variantFields);
            BindFields(typeof(PartModule), new[] { "fields", "events", "actions" },
                moduleFields);
            stageIconView = AccessTools.DeclaredField(typeof(ProtoStageIcon), "stageIcon");
            stageInfoBoxes = AccessTools.DeclaredField(typeof(ProtoStageIcon), "infoBoxes");
            DontDestroyOnLoad(gameObject);
            GameEvents.onGameSceneLoadRequested.Add(RememberFlight);
            SceneManager.sceneUnloaded += AfterUnload;
            subscribed = true;
        }

        /// <summary>
        /// Names that are missing, readonly or of value type are skipped, since every bound field
        /// is later written with null.
        /// </summary>
        private static void BindFields(Type owner, string[] names, List<FieldInfo> result)
        {
            foreach (string name in names)
            {
                FieldInfo field = owner.GetField(name, BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.Instance);
                if (field != null && !field.IsInitOnly && !field.FieldType.IsValueType)
                    result.Add(field);
            }
        }

        /// <summary>
        /// Records whether a postfix declared by the type named below sits on Vessel.Unload.
        /// </summary>
        private void Start()
        {
            MethodInfo unload = AccessTools.DeclaredMethod(typeof(Vessel), "Unload");
            Patches patches = unload == null ? null : Harmony.GetPatchInfo(unload);
            if (patches == null)
                return;
            foreach (Patch patch in patches.Postfixes)
            {
                Type owner = patch.PatchMethod.DeclaringType;
                if (owner != null && owner.FullName == "KSPCommunityFixes.Performance.MemoryLeaks")
                    communityOwnsVesselUnload = true;
            }
        }

        /// <summary>
        /// Runs on every scene load request but acts only in flight. Weak references keep the
        /// recording from holding vessels and modules alive. Parts and modules whose back
        /// references point elsewhere are skipped.
        /// </summary>
        private void RememberFlight(GameScenes destination)
        {
            if (!HighLogic.LoadedSceneIsFlight || FlightGlobals.fetch == null)
                return;
            Scene active = SceneManager.GetActiveScene();
            departing.Clear();
            departingModules.Clear();
            // Lets AfterUnload ignore every other scene that unloads.
            flightScene = active.handle;
            foreach (Vessel vessel in FlightGlobals.VesselsLoaded)
            {
                if (vessel == null || vessel.gameObject.scene.handle != active.handle)
                    continue;
                departing.Add(new DepartingVessel
                {
                    Vessel = new WeakReference(vessel),
                    Far = FlightModRetirement.CaptureFarWorker(vessel)
                });
                if (vessel.parts == null)
                    continue;
                foreach (Part part in vessel.parts)
                {
                    if (part == null || part.Modules == null
                        || !ReferenceEquals(part.vessel, vessel))
                        continue;
                    foreach (PartModule module in part.Modules)
                    {
                        if (module != null && ReferenceEquals(module.part, part))
                            departingModules.Add(new WeakReference(module));
                    }
                }
            }
        }

        /// <summary>
        /// Each pass handles only objects Unity has destroyed while a managed reference survived;
        /// live objects are left untouched.
        /// </summary>
        private void AfterUnload(Scene scene)
        {
            if (flightScene != scene.handle)
                return;
            // Cleared first, so a later unload with the same handle does nothing.
            flightScene = null;
            int vessels = 0;
            int parts = 0;
            int modules = 0;
            int partGraphs = 0;
            int variantGraphs = 0;
            int stageViews = 0;
            try
            {
                foreach (WeakReference reference in departingModules)
                {
                    PartModule module = reference.Target as PartModule;
                    // Continues only for a destroyed module whose part field is already null.
                    if (ReferenceEquals(module, null) || module != null || module.part != null)
                        continue;
                    ProtoPartModuleSnapshot snapshot = module.snapshot;
                    if (snapshot != null && ReferenceEquals(snapshot.moduleRef, module))
                        snapshot.moduleRef = null;
                    module.snapshot = null;
                    foreach (FieldInfo field in moduleFields)
                        field.SetValue(module, null);
                    if (module.GetType() == typeof(ModuleCommand))
                        module.part = null;
                    modules++;
                }
                foreach (DepartingVessel entry in departing)
                {
                    Vessel vessel = entry.Vessel.Target as Vessel;
                    // Only a vessel whose native object is destroyed but whose managed object
                    // remains is released.
                    if (ReferenceEquals(vessel, null) || vessel != null)
                        continue;
                    // If any part is still alive, the whole vessel is left intact.
                    if (vessel.parts != null && vessel.parts.Exists(part => part != null))
                        continue;
                    // Without a fence the worker counts as done. When the fence does not report
                    // finished, parts get only the stock release, and their stage views, variants
                    // and graph fields stay untouched.
                    bool workerDone = entry.Far == null || entry.Far.HasFinished();
                    if (vessel.parts != null)
                    {
                        foreach (Part part in vessel.parts)
                        {
                            // Only destroyed parts that still name this vessel are released.
                            if (ReferenceEquals(part, null) || part != null
                                || !ReferenceEquals(part.vessel, vessel))
                                continue;
                            ReleaseStockPart(part);
                            parts++;
                            if (!workerDone)
                                continue;
                            stageViews += DetachStageViews(part);
                            if (DetachVariant(part))
                                variantGraphs++;
                            foreach (FieldInfo field in partGraphFields)
                                field.SetValue(part, null);
                            partGraphs++;
                        }
                    }
                    ReleaseStockVessel(vessel);
                    vessels++;
                }
                // Registry pruning and the coroutine run after the stock release, even when no
                // vessel matched.
                FlightModRetirement.AfterFlightUnload();
                StartCoroutine(FlightModRetirement.RetireWaterfallWindow());
                Debug.Log("[QUAMEVIK Flight Retirement] stock vessels=" + vessels
                    + " parts=" + parts + " modules=" + modules
                    + " partGraphs=" + partGraphs + " variantGraphs=" + variantGraphs
                    + " KSPCFUnload=" + communityOwnsVesselUnload
                    + " stageViews=" + stageViews);
            }
            finally
            {
                // Emptied even when a release throws, so no weak reference carries over to the
                // next flight.
                departing.Clear();
                departingModules.Clear();
            }
        }

        /// <summary>
        /// The snapshot's back link is cleared only when it points at this part, so a snapshot
        /// linked to a different part keeps that link.
        /// </summary>
        private void ReleaseStockPart(Part part)
        {
            ProtoPartSnapshot snapshot = part.protoPartSnapshot;
            if (snapshot != null && ReferenceEquals(snapshot.partRef, part))
                snapshot.partRef = null;
            part.protoPartSnapshot = null;
            foreach (FieldInfo field in partFields)
                field.SetValue(part, null);
        }

        /// <summary>
        /// Returns true only when the variant's node fields were cleared. It refuses a variant with
        /// no attach nodes or one shared with the prefab's base variant. It also refuses any
        /// variant whose stack or surface nodes belong to another part or still hold an attached
        /// part.
        /// </summary>
        private bool DetachVariant(Part part)
        {
            PartVariant variant = part.baseVariant;
            if (variant == null || variant.AttachNodes == null || variant.AttachNodes.Count == 0)
                return false;
            Part prefab = part.partInfo == null ? null : part.partInfo.partPrefab;
            if (prefab != null && ReferenceEquals(prefab.baseVariant, variant))
                return false;
            foreach (AttachNode node in variant.AttachNodes)
            {
                if (node == null || !ReferenceEquals(node.owner, part) || node.attachedPart != null)
                    return false;
            }
            AttachNode surface = variant.SrfAttachNode;
            if (surface != null
                && (!ReferenceEquals(surface.owner, part) || surface.attachedPart != null))
                return false;
            foreach (FieldInfo field in variantFields)
                field.SetValue(variant, null);
            return true;
        }

        /// <summary>
        /// Counts each link to a destroyed stage view it removes: at most one for the icon, plus
        /// one per destroyed info box. A missing reflected field skips its part of the work.
        /// </summary>
        private int DetachStageViews(Part part)
        {
            ProtoStageIcon proto = part.stackIcon;
            if (proto == null || !ReferenceEquals(proto.Part, part))
                return 0;
            int detached = 0;
            StageIcon icon = proto.StageIcon;
            // A null comparison with a non-null reference means the StageIcon was destroyed.
            if (stageIconView != null && icon == null && !ReferenceEquals(icon, null)
                && ReferenceEquals(icon.ProtoIcon, proto))
            {
                stageIconView.SetValue(proto, null);
                detached++;
            }
            List<ProtoStageIconInfo> boxes = stageInfoBoxes == null
                ? null : stageInfoBoxes.GetValue(proto) as List<ProtoStageIconInfo>;
            if (boxes != null)
            {
                foreach (ProtoStageIconInfo box in boxes)
                {
                    if (box != null && ReferenceEquals(box.ProtoIcon, proto)
                        && box.infoBoxRef == null && !ReferenceEquals(box.infoBoxRef, null))
                    {
                        box.infoBoxRef = null;
                        detached++;
                    }
                }
            }
            return detached;
        }

        /// <summary>
        /// Clears the proto vessel's back link only when it points here. It then drops the vessel's
        /// part, module and resource lists and every bound vessel field.
        /// </summary>
        private void ReleaseStockVessel(Vessel vessel)
        {
            if (vessel.protoVessel != null && ReferenceEquals(vessel.protoVessel.vesselRef, vessel))
                vessel.protoVessel.vesselRef = null;
            vessel.parts = null;
            vessel.rootPart = null;
            vessel.vesselModules = null;
            vessel.protoVessel = null;
            vessel.resourcePartSet = null;
            vessel.simulationResourcePartSet = null;
            vessel.crossfeedSets = null;
            vessel.simulationCrossfeedSets = null;
            foreach (FieldInfo field in fields)
                field.SetValue(vessel, null);
        }

        /// <summary>
        /// Unsubscribes only what Awake subscribed.
        /// </summary>
        private void OnDestroy()
        {
            if (!subscribed)
                return;
            GameEvents.onGameSceneLoadRequested.Remove(RememberFlight);
            SceneManager.sceneUnloaded -= AfterUnload;
            departing.Clear();
            departingModules.Clear();
        }

        /// <summary>
        /// One recorded vessel: a weak reference plus its fence, which is null when no aero worker
        /// module was found.
        /// </summary>
        private sealed class DepartingVessel
        {
            internal WeakReference Vessel;
            internal FlightModRetirement.FarWorkerFence Far;
        }
    }
}
