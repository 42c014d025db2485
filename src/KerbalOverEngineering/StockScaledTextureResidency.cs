/*
 * Takes large stock textures out of material slots while no active renderer uses them, and puts
 * them back just before the game can draw or spawn something that needs them. Each `retired` entry
 * records one removed texture, the material slots it came from and the renderers that own those
 * slots. Harmony prefixes on map view, body spawn, city LOD, facility, sphere, quality-swap and
 * effect spawns restore the matching entries, and a `Camera.onPreCull` handler restores any entry
 * whose owner is active. Restore gets a texture from a pending GPU upload, from the engine by
 * instance ID, or by reading and rebuilding the indexed byte range. `Arm` starts a coroutine that
 * waits for a settled scene and runs `CaptureAndRetire` for the current body. The static `current`
 * routes every static patch callback to the one live instance, and `Dispose` clears it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Upgradeables;
using Debug = UnityEngine.Debug;

internal sealed partial class StockScaledTextureResidency
{
    const string Log = "[QUAMEVIK Stock Scaled Residency] ";
    /// <summary>
    /// Non-public engine method found by reflection and null if absent; `Restore` invokes it with a
    /// retired texture's original instance ID to get the engine's own copy back, and the
    /// constructor throws when an enabled feature needs it and it is missing.
    /// </summary>
    static readonly MethodInfo NativeReload = AccessTools.DeclaredMethod(typeof(UnityEngine.Object),
        "ForceLoadFromInstanceID");
    /// <summary>
    /// Non-public engine check invoked on each candidate texture; a texture becomes a scenery,
    /// terrain or variant candidate only when this returns true.
    /// </summary>
    static readonly MethodInfo PersistentCheck = AccessTools.DeclaredMethod(typeof(UnityEngine.Object),
        "IsPersistent");
    /// <summary>
    /// The single live instance that the static Harmony callbacks act on; it is null before
    /// construction finishes and after `Dispose`, and each callback checks for null, so the patches
    /// do nothing then.
    /// </summary>
    static StockScaledTextureResidency current;
    readonly MonoBehaviour host;
    /// <summary>
    /// Only definitions whose source file and byte range passed `HasStockTextureSource`.
    /// </summary>
    readonly StockScaledTextureDefinition[] index;
    readonly HashSet<string> indexedNames;
    readonly bool gasIndexed;
    Harmony replacementHooks;
    Harmony kopernicusHooks;
    CelestialBody gasBody;
    Renderer gasRenderer;
    bool gasFailed;
    /// <summary>
    /// Null whenever terrain replacement is off; `GasCanRetire` needs a non-empty value before it
    /// lets a format 3 gas giant definition be retired.
    /// </summary>
    string gasRgba { get { return replacement != null ? replacement.GasRgba() : null; } }
    readonly GameObject waterEffectPrefab;
    /// <summary>
    /// Count of retired entries flagged `WaterEffect`; `Restore` decrements it, and
    /// `BeforeWaterEffect` returns at once when it is zero.
    /// </summary>
    int retiredWaterTextures;
    readonly StockPqsMapPrewarm pqsMapPrewarm;
    bool armed;
    bool leaving;
    CelestialBody scannedBody;
    /// <summary>
    /// Incremented each time an entry leaves `retired`; `AfterSceneReady` compares it before and
    /// after a scan so that a scan during which anything was restored does not mark the body as
    /// scanned.
    /// </summary>
    int textureRevision;
    readonly List<Retired> retired = new List<Retired>();
    /// <summary>
    /// Instance IDs of textures that `Restore` created itself, from a gas upload or a rebuild from
    /// indexed bytes.
    /// </summary>
    readonly HashSet<int> rebuiltIds = new HashSet<int>();
    /// <summary>
    /// Each setting is read once at construction, and only the exact value "1" turns a feature on;
    /// any other value or a missing setting leaves it off.
    /// </summary>
    readonly bool nativeProbe = RalnotraStockTextureSettings.Get(
        "QUAMEVIK_STOCK_SCALED_NATIVE_PROBE") == "1";
    readonly bool sceneryEnabled = RalnotraStockTextureSettings.Get(
        "QUAMEVIK_STOCK_SCENERY_EVICTION") == "1";
    readonly bool facilitiesEnabled = RalnotraStockTextureSettings.Get(
        "QUAMEVIK_STOCK_FACILITY_EVICTION") == "1";
    readonly bool detachedCities = RalnotraStockTextureSettings.Get(
        "QUAMEVIK_STOCK_LANDMARK_EVICTION") == "1";
    readonly bool qualityVariants = RalnotraStockTextureSettings.Get(
        "QUAMEVIK_STOCK_QUALITY_EVICTION") == "1";
    readonly bool facilityVariants = RalnotraStockTextureSettings.Get(
        "QUAMEVIK_STOCK_FACILITY_VARIANTS") == "1";
    readonly bool facilityMasks = RalnotraStockTextureSettings.Get(
        "QUAMEVIK_STOCK_FACILITY_MASKS") == "1";
    readonly bool facilityEffects = RalnotraStockTextureSettings.Get(
        "QUAMEVIK_STOCK_FACILITY_EFFECTS") == "1";
    readonly bool slicedScenery = RalnotraStockTextureSettings.Get(
        "QUAMEVIK_STOCK_SLICED_SCENERY") == "1";
    /// <summary>
    /// For each sphere whose terrain the replacement reports it owns, the PQSMod doing so;
    /// `BeforeAssignQuad` checks it and restores that sphere's terrain textures once the mod is
    /// gone or disabled.
    /// </summary>
    readonly Dictionary<PQS, PQSMod> terrainGates = new Dictionary<PQS, PQSMod>();
    /// <summary>
    /// -1 never equals a real revision, so `FlightReady` re-arms until one scan has completed.
    /// </summary>
    int scannedRevision = -1;
    /// <summary>
    /// -1 never equals `Time.frameCount`, so the first `ProtectDraws` and the first
    /// `PrepareOwnerGraph` after a reset always do their work.
    /// </summary>
    int protectedFrame = -1;
    int ownerFrame = -1;
    /// <summary>
    /// Flat owner graph built by `PrepareOwnerGraph`: each retired entry owns the range
    /// `OwnerOffset` up to `OwnerEnd` in `ownerEdges`, and each edge is an index into the parallel
    /// `ownerRenderers`, `ownerObjects` and `ownerStamps` arrays.
    /// </summary>
    int[] ownerEdges = new int[0];
    int[] ownerStamps = new int[0];
    Renderer[] ownerRenderers = new Renderer[0];
    GameObject[] ownerObjects = new GameObject[0];
    /// <summary>
    /// Last logged graph sizes, so the size line is written only when a rebuild changes them.
    /// </summary>
    int reportedOwnerCount = -1;
    int reportedEdgeCount = -1;
    /// <summary>
    /// Set on scene load, map entry and scene switch; the next `ProtectDraws` then rescans all
    /// renderers through `RefreshOwners` before checking owners.
    /// </summary>
    bool topologyDirty;
    /// <summary>
    /// Set by `RefreshOwners`, and by `Restore` once enough edges are released; `PrepareOwnerGraph`
    /// rebuilds the flat arrays only while this is true.
    /// </summary>
    bool ownerGraphDirty;
    /// <summary>
    /// Advances by 2 once per frame so its low bit is always clear; a stamp whose upper bits equal
    /// it is current for this frame, and the stamp's low bit caches whether that owner is active.
    /// </summary>
    int ownerEpoch;
    /// <summary>
    /// Edges that belong to entries already removed from `retired`; when they reach a third of
    /// `ownerEdges`, `Restore` schedules a rebuild.
    /// </summary>
    int releasedEdges;
    /// <summary>
    /// The warm roles name the entries `WarmLandmarkFrame` is restoring one per frame; they are set
    /// only when some retired entry has one of the roles.
    /// </summary>
    string landmarkWarmRole;
    string rocWarmRole;
    string facilityWarmRole;
    string waterWarmRole;
    /// <summary>
    /// The pins record the body most recently queued for warming, even when nothing needed
    /// restoring; `WarmNextOrbit` clears them once `landmarkPinUntil` passes.
    /// </summary>
    string landmarkPin;
    string rocPin;
    string facilityPin;
    string waterPin;
    CelestialBody pinBody;
    /// <summary>
    /// Compared against `Time.realtimeSinceStartup`, so game time warp does not shorten the pin.
    /// </summary>
    float landmarkPinUntil;
    /// <summary>
    /// Statistics for the current warm run, reset by `QueueLandmarkWarm` and logged by
    /// `WarmLandmarkFrame` when the run ends.
    /// </summary>
    int landmarkWarmFrames;
    int landmarkWarmCount;
    double landmarkWarmPeakMs;
    bool replacedTerrain { get { return replacement != null; } }
    bool initialSpaceCenterRetirement { get { return replacement != null && replacement.InitialSpaceCenterReady(); } }
    /// <summary>
    /// Read once at construction; it is set to null when the terrain hooks cannot be installed,
    /// which also turns `replacedTerrain`, gas uploads and the space centre retirement off.
    /// </summary>
    RalnotraTextureReplacement replacement = RalnotraTextureReplacement.Current;

    /// <summary>
    /// The order matters: definitions are filtered first, then core and feature patches are
    /// applied, then optional adapters that fall back on failure, and only at the end is `current`
    /// set, the events registered and the first scan armed. A missing reflection member that an
    /// enabled feature needs throws before `current` is set.
    /// </summary>
    internal StockScaledTextureResidency(MonoBehaviour host, Harmony harmony,
        string indexPath)
    {
        this.host = host;
        // Definitions whose source cannot be checked are dropped here, so their textures are never
        // retired.
        index = StockScaledTextureDefinition.Load(indexPath)
            .Where(HasStockTextureSource).ToArray();
        indexedNames = new HashSet<string>(index.Select(definition => definition.Name),
            StringComparer.Ordinal);
        gasIndexed = index.Any(entry => entry.IsGasGiant);
        // A gas giant entry can end up in `Restore` without an upload, and the engine reload is
        // then its only way back, so it is required.
        if (gasIndexed && NativeReload == null)
        {
            throw new MissingMethodException("Stock gas giant requires native fallback");
        }
        // Map entry forces a gas giant warm and a renderer rescan; map exit re-arms the scan.
        harmony.Patch(AccessTools.DeclaredMethod(typeof(MapView), "EnterMapView"),
            postfix: new HarmonyMethod(typeof(StockScaledTextureResidency), "EnterMap"));
        harmony.Patch(AccessTools.DeclaredMethod(typeof(MapView), "ExitMapView"),
            postfix: new HarmonyMethod(typeof(StockScaledTextureResidency), "ExitMap"));
        // A prefix, so a body's indexed textures are back in place before `SpawnBody` builds it.
        harmony.Patch(AccessTools.DeclaredMethod(typeof(PSystemManager), "SpawnBody"),
            new HarmonyMethod(typeof(StockScaledTextureResidency), "BeforeSpawn"));
        if (sceneryEnabled)
        {
            if (NativeReload == null || PersistentCheck == null)
            {
                throw new MissingMethodException("Stock scenery requires native asset identity");
            }
            // Prefixes that run before a city LOD is switched, so its textures are restored before
            // it becomes visible.
            harmony.Patch(AccessTools.DeclaredMethod(typeof(PQSCity.LODRange), "SetActive"),
                new HarmonyMethod(typeof(StockScaledTextureResidency), "BeforeCity"));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(PQSCity2.LodObject), "SetActive"),
                new HarmonyMethod(typeof(StockScaledTextureResidency), "BeforeCity2"));
            // Restores the terrain scatter role for the body the control names when its sphere
            // starts.
            harmony.Patch(AccessTools.DeclaredMethod(typeof(PQSROCControl), "OnSphereStarted"),
                new HarmonyMethod(typeof(StockScaledTextureResidency), "BeforeRocs"));
            if (facilitiesEnabled || facilityVariants)
            {
                // Vanilla spawns the selected prefab here.
                harmony.Patch(AccessTools.DeclaredMethod(
                    typeof(UpgradeableObject.UpgradeLevel), "Spawn"),
                    new HarmonyMethod(typeof(StockScaledTextureResidency), "BeforeFacility"));
            }
            // When a sphere is enabled, its body's facility and landmark roles are restored first.
            if (facilitiesEnabled || detachedCities)
            {
                harmony.Patch(AccessTools.DeclaredMethod(typeof(PQS), "EnableSphere"),
                    new HarmonyMethod(typeof(StockScaledTextureResidency), "BeforeSphere"));
            }
            if (facilitiesEnabled && facilityEffects)
            {
                harmony.Patch(AccessTools.DeclaredMethod(typeof(DestructibleBuilding), "spawnVFX"),
                    new HarmonyMethod(typeof(StockScaledTextureResidency), "BeforeBuildingEffect"));
            }
            // This setting is read directly instead of into a field; `waterEffectPrefab` is
            // non-null only when the setting is on and the prefab exists, and that non-null value
            // also turns on landmark warming and orbit checks.
            if (RalnotraStockTextureSettings.Get("QUAMEVIK_STOCK_WATER_EFFECTS") == "1")
            {
                waterEffectPrefab = AssetBase.GetPrefab("WaterFX");
                if (waterEffectPrefab != null)
                {
                    harmony.Patch(AccessTools.DeclaredMethod(
                        typeof(ModuleSurfaceFX), "GetSurfaceFX"),
                        new HarmonyMethod(typeof(StockScaledTextureResidency), "BeforeWaterEffect"));
                }
            }
        }
        if (replacement != null)
        {
            // A separate Harmony ID, so these patches can be removed on their own if the terrain
            // adapter fails.
            replacementHooks = new Harmony(harmony.Id + ".terrain-replacement");
            try
            {
                // The replacement's fallback path needs both reflection members.
                if (NativeReload == null || PersistentCheck == null)
                {
                    throw new MissingMemberException("Stock terrain fallback contract");
                }
                replacementHooks.Patch(AccessTools.DeclaredMethod(typeof(PQS), "AssignQuad"),
                    new HarmonyMethod(typeof(StockScaledTextureResidency), "BeforeAssignQuad"));
                // A finalizer runs even when the patched method throws, so a failed quad build is
                // still seen by `CheckReplacementQuad`.
                replacementHooks.Patch(replacement.QuadBuilt, finalizer:
                    new HarmonyMethod(typeof(StockScaledTextureResidency), "CheckReplacementQuad"));
            }
            catch (Exception exception)
            {
                // Any failure removes the hooks already applied and turns terrain replacement off
                // for the rest of this instance's life; the rest of construction continues.
                replacementHooks.UnpatchAll(replacementHooks.Id);
                replacementHooks = null;
                replacement = null;
                Debug.LogError("[RALNOTRA Stock Texture Residency] Terrain adapter: " + exception);
            }
        }
        // Both features retire textures that have no index definition, so restoring them depends
        // on the engine reload and the persistence check.
        if (qualityVariants || facilityMasks)
        {
            if (NativeReload == null || PersistentCheck == null)
            {
                throw new MissingMemberException("Stock quality material identity");
            }
            harmony.Patch(AccessTools.DeclaredMethod(
                typeof(MaterialBasedOnGraphicsSetting), "ApplyMaterials"),
                new HarmonyMethod(typeof(StockScaledTextureResidency), "BeforeQualitySwap"));
        }
        // The prewarm adapter is installed only when terrain replacement is active and the
        // on-demand handler type can be found by name.
        if (replacedTerrain && AccessTools.TypeByName(
            "Kopernicus.OnDemand.PQSMod_OnDemandHandler") != null)
        {
            kopernicusHooks = new Harmony(harmony.Id + ".kopernicus-pqs");
            try
            {
                pqsMapPrewarm = new StockPqsMapPrewarm(kopernicusHooks);
            }
            catch (Exception exception)
            {
                // On failure its own patches are removed and `pqsMapPrewarm` stays null, which
                // turns off its branches in `Update`, `WarmNextOrbit` and `SceneSwitch`.
                kopernicusHooks.UnpatchAll(kopernicusHooks.Id);
                kopernicusHooks = null;
                Debug.LogError("[RALNOTRA Stock Texture Residency] Kopernicus adapter: " + exception);
            }
        }
        if (replacedTerrain)
        {
            StockPqsFarBuildBudget.Install();
        }
        if (sceneryEnabled)
        {
            GameEvents.onVesselSOIChanged.Add(BodyChanged);
        }
        current = this;
        Camera.onPreCull += ProtectDraws;
        SceneManager.sceneLoaded += SceneLoaded;
        GameEvents.onLevelWasLoadedGUIReady.Add(SpaceCenterReady);
        GameEvents.onFlightReady.Add(FlightReady);
        // The first scan waits in a coroutine for a ready scene, so arming here does not retire
        // anything at once.
        Arm();
    }

    /// <summary>
    /// Accepts a definition only if `Source` is a bare file name with no directory part, `Offset`
    /// is non-negative, `Length` is positive, and the file under `Application.dataPath` is long
    /// enough. Example: a 1000-byte file with `Length` 400 passes for `Offset` 600 (1000 - 400 =
    /// 600 &gt;= 600) and fails for `Offset` 601. Any failure logs a warning and returns false, so
    /// that texture stays resident.
    /// </summary>
    static bool HasStockTextureSource(StockScaledTextureDefinition entry)
    {
        if (Path.GetFileName(entry.Source) == entry.Source && entry.Offset >= 0
            && entry.Length > 0)
        {
            var file = new FileInfo(Path.Combine(Application.dataPath, entry.Source));
            if (file.Exists && file.Length - entry.Length >= entry.Offset)
            {
                return true;
            }
        }
        Debug.LogWarning("[QUAMEVIK Stock Scaled Residency] kept original texture; source range " +
            "differs: " + entry.Name);
        return false;
    }

    /// <summary>
    /// Map view may show any body, so owners are rescanned on the next pre-cull and the gas giant
    /// is warmed with `force` set.
    /// </summary>
    static void EnterMap()
    {
        if (current != null)
        {
            current.topologyDirty = true;
            if (current.gasIndexed)
            {
                current.WarmGasGiant(true);
            }
        }
    }

    /// <summary>
    /// Leaving map view makes `CanScan` possible again, so a new scan is armed.
    /// </summary>
    static void ExitMap()
    {
        if (current != null)
        {
            current.Arm();
        }
    }

    /// <summary>
    /// Restores every entry with a binding for this body name before the body is spawned.
    /// </summary>
    static void BeforeSpawn(PSystemBody body)
    {
        if (current != null && body != null && body.celestialBody != null)
        {
            current.RestoreBody(body.celestialBody.bodyName);
        }
    }

    /// <summary>
    /// Only activation matters; deactivation draws nothing, so it restores nothing.
    /// </summary>
    static void BeforeCity(PQSCity.LODRange __instance, bool active)
    {
        if (current != null && active)
        {
            current.RestoreRoots(__instance.renderers, "city LOD");
            current.RestoreRoots(__instance.objects, "city LOD");
        }
    }

    static void BeforeCity2(PQSCity2.LodObject __instance, bool active)
    {
        if (current != null && active)
        {
            current.RestoreRoots(__instance.objects, "city LOD");
        }
    }

    /// <summary>
    /// Builds the same "roc:" role string that `QueueLandmarkWarm` and `WarmLandmarkFrame` use.
    /// </summary>
    static void BeforeRocs(PQSROCControl __instance)
    {
        if (current != null && !string.IsNullOrEmpty(__instance.currentCBName))
        {
            current.RestoreRole("roc:" + __instance.currentCBName);
        }
    }

    /// <summary>
    /// Restores any scenery or facility-variant entry whose material appears anywhere under the
    /// prefab about to be spawned, including inactive children.
    /// </summary>
    static void BeforeFacility(UpgradeableObject.UpgradeLevel __instance)
    {
        if (current != null && __instance.facilityPrefab != null)
        {
            current.RestoreRoots(new[] { __instance.facilityPrefab }, "facility spawn");
        }
    }

    /// <summary>
    /// `__0` is the patched method's first argument taken by position; the effect's whole object
    /// tree is checked before it spawns.
    /// </summary>
    static void BeforeBuildingEffect(VFXSequencer __0)
    {
        if (current != null && __0 != null)
        {
            current.RestoreRoots(new[] { __0.gameObject }, "building effect spawn");
        }
    }

    /// <summary>
    /// `__1` is the second argument taken by position; only spawns of the exact prefab captured in
    /// the constructor restore anything. The loop runs backward because `Restore` removes the entry
    /// at `index`, which leaves the lower indices still to be visited unchanged.
    /// </summary>
    static void BeforeWaterEffect(GameObject __1)
    {
        if (current == null || current.retiredWaterTextures == 0
            || __1 != current.waterEffectPrefab)
        {
            return;
        }
        for (int index = current.retired.Count - 1; index >= 0; index--)
        {
            if (current.retired[index].WaterEffect)
            {
                current.Restore(index, "water effect spawn");
            }
        }
    }

    /// <summary>
    /// Returns at once while nothing is retired; otherwise the body is found from the sphere's
    /// parent objects and its facility and landmark roles are restored.
    /// </summary>
    static void BeforeSphere(PQS __instance)
    {
        if (current == null || current.retired.Count == 0)
        {
            return;
        }
        CelestialBody body = __instance.GetComponentInParent<CelestialBody>();
        if (body != null)
        {
            current.RestoreRole("facility:" + body.bodyName);
            current.RestoreRole("landmark:" + body.bodyName);
        }
    }

    /// <summary>
    /// Only spheres recorded in `terrainGates` are checked. A gate that has been destroyed or
    /// disabled means the replacement no longer draws that sphere, so the stock terrain textures
    /// must be back before the quad is assigned.
    /// </summary>
    static void BeforeAssignQuad(PQS __instance)
    {
        if (current == null)
        {
            return;
        }
        PQSMod gate;
        if (current.terrainGates.TryGetValue(__instance, out gate))
        {
            if (gate == null || !gate.modEnabled ||
            !gate.isActiveAndEnabled)
            {
                current.RestoreTerrain(__instance);
            }
        }
    }

    /// <summary>
    /// `__exception` is non-null only when the replacement's quad build threw; that sphere's
    /// terrain textures are then restored. The finalizer returns nothing, so the exception itself
    /// still propagates.
    /// </summary>
    static void CheckReplacementQuad(PQSMod __instance, Exception __exception)
    {
        if (current != null && __exception != null)
        {
            current.RestoreTerrain(__instance.sphere);
        }
    }

    /// <summary>
    /// Runs before the component applies its materials. For each swap it works out which material
    /// will be chosen at the current terrain shader quality, and restores every entry with a slot
    /// in that material that is a quality variant or whose slot is a scenery template. The first
    /// two checks only allow an early return when no such entry can exist.
    /// </summary>
    static void BeforeQualitySwap(MaterialBasedOnGraphicsSetting __instance)
    {
        if (current == null || __instance.materialSwaps == null)
        {
            return;
        }
        bool facilityEligible = current.facilityMasks && current.retired.Any(item =>
            item.SceneryRoles != null);
        bool qualityEligible = current.retired.Any(item => item.QualityVariant);
        if (!facilityEligible && !qualityEligible)
        {
            return;
        }
        int graphicsQuality = GameSettings.TERRAIN_SHADER_QUALITY;
        foreach (var swap in __instance.materialSwaps)
        {
            Material selected = SelectedQuality(swap, graphicsQuality);
            if (selected == null)
            {
                continue;
            }
            for (int index = current.retired.Count - 1; index >= 0; index--)
            {
                Retired item = current.retired[index];
                if (item.Slots.Any(slot => slot.Material == selected && (
                    item.QualityVariant || slot.StockSceneryTemplate)))
                {
                    current.Restore(index, "stock quality change");
                }
            }
        }
    }

    /// <summary>
    /// Picks the highest tier the quality level allows that has a material, then falls back tier by
    /// tier. Example: quality 2 with no high material gives the medium one; quality 5 acts like 3;
    /// 0 or below gives the low one, which may itself be null.
    /// </summary>
    static Material SelectedQuality(MaterialBasedOnGraphicsSetting.MaterialSwapInformation swap,
        int quality)
    {
        if (swap == null)
        {
            return null;
        }
        if (quality >= 3 && swap.ultraQualityMaterial != null)
        {
            return swap.ultraQualityMaterial;
        }
        if (quality >= 2 && swap.highQualityMaterial != null)
        {
            return swap.highQualityMaterial;
        }
        if (quality >= 1 && swap.mediumQualityMaterial != null)
        {
            return swap.mediumQualityMaterial;
        }
        return swap.lowQualityMaterial;
    }

    /// <summary>
    /// The gate is removed first, so `BeforeAssignQuad` stops checking this sphere; every entry
    /// tagged with the sphere is then restored.
    /// </summary>
    void RestoreTerrain(PQS sphere)
    {
        terrainGates.Remove(sphere);
        for (int index = retired.Count - 1; index >= 0; index--)
        {
            if (retired[index].TerrainSpheres != null &&
                retired[index].TerrainSpheres.Contains(sphere))
            {
                Restore(index, "stock terrain fallback");
            }
        }
    }

    /// <summary>
    /// Only the active vessel's changes count: its new body is queued for warming and a scan is
    /// armed for it.
    /// </summary>
    void BodyChanged(GameEvents.HostedFromToAction<Vessel, CelestialBody> change)
    {
        if (change.host == FlightGlobals.ActiveVessel)
        {
            QueueLandmarkWarm(change.to);
            Arm();
        }
    }

    /// <summary>
    /// Called before a scene change. `leaving` stops `Arm` and ends waiting coroutines, and every
    /// warm and pin is cleared. Which entries are restored depends on the destination: to the
    /// tracking station, gas giant and terrain entries are restored but scenery stays retired; to
    /// the space centre, only home-body terrain is restored; to flight, nothing here; any other
    /// scene restores everything.
    /// </summary>
    internal void SceneSwitch(GameScenes destination)
    {
        StockPqsFarBuildBudget.Clear();
        bool spaceCenter = destination == GameScenes.SPACECENTER;
        leaving = true;
        topologyDirty = true;
        if (destination != GameScenes.FLIGHT)
        {
            scannedBody = null;
        }
        landmarkWarmRole = null;
        rocWarmRole = null;
        facilityWarmRole = null;
        waterWarmRole = null;
        landmarkPin = null;
        rocPin = null;
        facilityPin = null;
        waterPin = null;
        pinBody = null;
        if (pqsMapPrewarm != null)
        {
            pqsMapPrewarm.Cue(null);
        }
        // Gas giant entries stay retired only for flight and the space centre.
        if (gasIndexed && destination != GameScenes.FLIGHT && !spaceCenter)
        {
            for (int index = retired.Count - 1; index >= 0; index--)
            {
                if (retired[index].GasGiant)
                {
                    Restore(index, "gas giant scene change");
                }
            }
        }
        if (replacedTerrain && spaceCenter)
        {
            CelestialBody home = FlightGlobals.GetHomeBody();
            if (home != null && home.pqsController != null)
            {
                RestoreTerrain(home.pqsController);
            }
        }
        else if (replacedTerrain && destination != GameScenes.FLIGHT)
        {
            for (int index = retired.Count - 1; index >= 0; index--)
            {
                if (retired[index].TerrainSpheres != null)
                {
                    Restore(index, "terrain scene change");
                }
            }
            // With every terrain entry restored the gates have nothing left to guard, and the next
            // scan records them again.
            terrainGates.Clear();
        }
        if (destination != GameScenes.FLIGHT &&
            destination != GameScenes.SPACECENTER &&
            destination != GameScenes.TRACKSTATION)
        {
            RestoreAll("unsupported scene " + destination);
        }
    }

    void SceneLoaded(UnityEngine.SceneManagement.Scene scene, LoadSceneMode mode)
    {
        topologyDirty = true;
    }

    /// <summary>
    /// Handles only the first space centre visit: terrain replacement must report it ready, and
    /// nothing may be retired yet. Clearing `leaving`, which `SceneSwitch` set, is what lets `Arm`
    /// start the scan.
    /// </summary>
    void SpaceCenterReady(GameScenes scene)
    {
        if (!initialSpaceCenterRetirement || scene != GameScenes.SPACECENTER ||
            retired.Count != 0)
        {
            return;
        }
        leaving = false;
        Debug.Log("[QUAMEVIK Stock Scaled Residency] preparing first space center");
        Arm();
    }

    /// <summary>
    /// Flight is ready, so `leaving` is cleared; a new scan is armed only if the last completed one
    /// was for another body or textures have been restored since.
    /// </summary>
    void FlightReady()
    {
        leaving = false;
        if (scannedBody != FlightGlobals.currentMainBody || scannedRevision != textureRevision)
        {
            Arm();
        }
    }

    /// <summary>
    /// Stops all event handlers and removes the optional adapter patches. The main Harmony patches
    /// stay in place, but with `current` null their static callbacks do nothing.
    /// </summary>
    internal void Dispose()
    {
        leaving = true;
        Camera.onPreCull -= ProtectDraws;
        SceneManager.sceneLoaded -= SceneLoaded;
        GameEvents.onLevelWasLoadedGUIReady.Remove(SpaceCenterReady);
        GameEvents.onFlightReady.Remove(FlightReady);
        if (sceneryEnabled)
        {
            GameEvents.onVesselSOIChanged.Remove(BodyChanged);
        }
        if (replacementHooks != null)
        {
            replacementHooks.UnpatchAll(replacementHooks.Id);
        }
        if (kopernicusHooks != null)
        {
            kopernicusHooks.UnpatchAll(kopernicusHooks.Id);
        }
        current = null;
    }

    /// <summary>
    /// Runs each frame in flight: first the gas giant check, then every eighth frame
    /// (`(Time.frameCount &amp; 7) == 0`, for example frames 0, 8, 16) the upcoming orbit check,
    /// then one landmark warm step. Background reads are then trimmed and topped up to two.
    /// </summary>
    internal void Update()
    {
        if (gasIndexed && !leaving && HighLogic.LoadedSceneIsFlight)
        {
            WarmGasGiant(false);
        }
        if ((detachedCities || facilityMasks || pqsMapPrewarm != null || replacedTerrain ||
            waterEffectPrefab != null) &&
            !leaving && HighLogic.LoadedSceneIsFlight &&
            (Time.frameCount & 7) == 0)
        {
            WarmNextOrbit();
        }
        if (landmarkWarmRole != null && !leaving && HighLogic.LoadedSceneIsFlight)
        {
            WarmLandmarkFrame();
        }
        if (!nativeProbe)
        {
            PrepareOwnerGraph();
            int reads = 0;
            // A visual setting can remove the renderer that owned a pending read.
            foreach (Retired item in retired)
            {
                // A finished read whose entry no longer has an active owner is dropped, so its
                // bytes are not held; `BeginVisibleReads` can start it again later.
                if (item.Read != null && item.Read.IsCompleted && !HasActiveOwner(item))
                {
                    item.Read = null;
                }
                if (item.Read != null)
                {
                    ++reads;
                }
            }
            BeginVisibleReads(reads);
        }
    }

    /// <summary>
    /// Targets the next orbit patch's body when the patch starts within a window that grows with
    /// time warp. Example: at 100x warp the 4-second window becomes 400 seconds, so a patch
    /// starting 300 seconds ahead targets its body. Expired pins are cleared, and the prewarm and
    /// terrain adapters are cued with the target, which may be null.
    /// </summary>
    void WarmNextOrbit()
    {
        Vessel vessel = FlightGlobals.ActiveVessel;
        Orbit next = vessel == null || vessel.orbit == null ? null : vessel.orbit.nextPatch;
        CelestialBody target = null;
        if (next != null && next.referenceBody != null && next.referenceBody != vessel.mainBody)
        {
            double delta = next.StartUT - Planetarium.GetUniversalTime();
            // Kerbin with facility masks gets a longer lead time, matching its longer pin in
            // `QueueLandmarkWarm`.
            double seconds = facilityMasks && next.referenceBody.bodyName == "Kerbin"
                ? 12d : 4d;
            double window = seconds * Math.Max(1f, TimeWarp.CurrentRate);
            if (delta >= 0d && delta <= window)
            {
                target = next.referenceBody;
            }
        }
        if (target != null && landmarkWarmRole == null)
        {
            QueueLandmarkWarm(target);
        }
        if (facilityMasks || waterEffectPrefab != null)
        {
            // A pin expires only when nothing is targeted and no warm is running. If the pinned
            // body is not the current one, a scan is armed so that textures warmed for a body the
            // vessel did not reach can be retired again.
            if (target == null && landmarkWarmRole == null && pinBody != null &&
                Time.realtimeSinceStartup >= landmarkPinUntil)
            {
                if (pinBody != FlightGlobals.currentMainBody)
                {
                    Arm();
                }
                pinBody = null;
                landmarkPin = null;
                rocPin = null;
                facilityPin = null;
                waterPin = null;
            }
        }
        if (pqsMapPrewarm != null)
        {
            pqsMapPrewarm.Cue(target);
        }
        if (replacement != null)
        {
            replacement.CueTerrain(target);
        }
    }

    /// <summary>
    /// Returns true once the destination is ready: there is no gas giant concern, or the gas giant
    /// entries are all restored, and the landmark warm for that body is not still running. The call
    /// itself queues the warm, and it returns true when nothing is live or the body is null.
    /// </summary>
    internal static bool PrepareLandmarkDestination(CelestialBody body)
    {
        if (current == null || body == null)
        {
            return true;
        }
        current.QueueLandmarkWarm(body);
        // The gas check applies only to a body named "Jool" or one whose reference body is;
        // `WarmGasGiant(true)` returns true only when no gas giant entry is left retired.
        bool gasReady = !current.gasIndexed ||
            (!body.bodyName.Equals("Jool", StringComparison.Ordinal) &&
            (body.referenceBody == null || !body.referenceBody.bodyName.Equals(
            "Jool", StringComparison.Ordinal))) || current.WarmGasGiant(true);
        return gasReady && current.landmarkWarmRole != "landmark:" + body.bodyName;
    }

    /// <summary>
    /// Looks the renderer up by name on first use and caches it. The result is positive infinity
    /// when the renderer, scaled camera or its camera is missing, which both blocks retirement and
    /// counts as large enough to restore.
    /// </summary>
    float GasAngularSize()
    {
        if (gasRenderer == null)
        {
            gasBody = FlightGlobals.GetBodyByName("Jool");
            if (gasBody != null && gasBody.scaledBody != null)
            {
                gasRenderer = gasBody.scaledBody.GetComponent<Renderer>();
            }
        }
        ScaledCamera camera = ScaledCamera.Instance;
        return gasRenderer == null || camera == null || camera.cam == null
            ? float.PositiveInfinity
            : ScaledSpaceFader.GetAngularSize(
                gasRenderer.transform, gasRenderer, camera.cam);
    }

    /// <summary>
    /// Retirement needs the angular size below 0.25 while restoring starts at 0.4, so sizes between
    /// the two keep whatever state the texture is already in. A format 3 definition also needs
    /// `gasRgba`, and any earlier gas failure blocks retirement for good.
    /// </summary>
    bool GasCanRetire(StockScaledTextureDefinition definition)
    {
        return !gasFailed && GasAngularSize() < 0.25f &&
            (definition.Format != 3 || !string.IsNullOrEmpty(gasRgba));
    }

    /// <summary>
    /// Returns true only when no gas giant entry remains in `retired`. Each call acts on the last
    /// gas giant entry it finds and then returns false. Without replacement the restore is
    /// synchronous. With replacement an upload is started once the body is forced, mapped or large,
    /// and the entry is restored when the upload completes.
    /// </summary>
    bool WarmGasGiant(bool force)
    {
        for (int index = retired.Count - 1; index >= 0; index--)
        {
            Retired item = retired[index];
            if (!item.GasGiant)
            {
                continue;
            }
            if (replacement == null)
            {
                if (force || MapView.MapIsEnabled || GasAngularSize() >= 0.4f)
                {
                    Restore(index, "gas giant prewarm");
                }
                return false;
            }
            if (item.GasRequest == null)
            {
                if (!force && !MapView.MapIsEnabled && GasAngularSize() < 0.4f)
                {
                    return false;
                }
                try
                {
                    // The upload runs over later frames; this call only starts it.
                    StartGasRequest(item);
                    return false;
                }
                catch (Exception exception)
                {
                    // A failed start blocks later gas retirements and falls through to the restore
                    // below in the same call.
                    gasFailed = true;
                    Debug.LogWarning("[QUAMEVIK Stock Scaled Residency] gas giant prewarm failed: " +
                        exception.GetBaseException().Message);
                }
            }
            if (item.GasRequest == null || item.GasRequest.Complete())
            {
                Restore(index, "gas giant prewarm");
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// Does nothing unless a landmark, facility-mask or water feature is on. The pins are set on
    /// every new body, even when nothing needs warming, so `WarmNextOrbit` can judge the pin later.
    /// The warm roles and counters are set only when some retired entry carries one of the body's
    /// roles.
    /// </summary>
    void QueueLandmarkWarm(CelestialBody body)
    {
        if ((!detachedCities && !facilityMasks && waterEffectPrefab == null) || body == null)
        {
            return;
        }
        string role = "landmark:" + body.bodyName;
        if (role == landmarkWarmRole)
        {
            return;
        }
        string rocRole = "roc:" + body.bodyName;
        string facilityRole = facilityMasks ? "facility:" + body.bodyName : null;
        // The water role exists only for bodies with an ocean.
        string waterRole = waterEffectPrefab != null && body.ocean
            ? "water:" + body.bodyName : null;
        landmarkPin = role;
        rocPin = rocRole;
        facilityPin = facilityRole;
        waterPin = waterRole;
        pinBody = body;
        landmarkPinUntil = Time.realtimeSinceStartup +
            (facilityMasks && body.bodyName == "Kerbin" ? 16f : 8f);
        if (!retired.Any(item => HasRole(item, role) || HasRole(item, rocRole)
            || HasRole(item, facilityRole) || HasRole(item, waterRole)))
        {
            return;
        }
        landmarkWarmRole = role;
        rocWarmRole = rocRole;
        facilityWarmRole = facilityRole;
        waterWarmRole = waterRole;
        landmarkWarmFrames = 0;
        landmarkWarmCount = 0;
        landmarkWarmPeakMs = 0d;
    }

    static bool HasRole(Retired item, string role)
    {
        return item.SceneryRoles != null && item.SceneryRoles.Contains(role);
    }

    /// <summary>
    /// Restores at most one matching entry per call, searching from the end, so a large warm is
    /// spread over frames and the worst single frame is recorded. When nothing matches, the totals
    /// are logged and the warm ends. The reason label prefers roc, then facility, then water, then
    /// landmark.
    /// </summary>
    void WarmLandmarkFrame()
    {
        for (int index = retired.Count - 1; index >= 0; index--)
        {
            bool roc = HasRole(retired[index], rocWarmRole);
            bool facility = HasRole(retired[index], facilityWarmRole);
            bool water = HasRole(retired[index], waterWarmRole);
            if (roc || facility || water || HasRole(retired[index], landmarkWarmRole))
            {
                var timer = Stopwatch.StartNew();
                Restore(index, roc ? "ROC prewarm" :
                    facility ? "facility prewarm" :
                    water ? "water prewarm" : "landmark prewarm");
                ++landmarkWarmCount;
                ++landmarkWarmFrames;
                landmarkWarmPeakMs = Math.Max(
                    landmarkWarmPeakMs, timer.Elapsed.TotalMilliseconds);
                return;
            }
        }
        Debug.Log("[QUAMEVIK Stock Scaled Residency] " + landmarkWarmRole + " prewarmed=" +
            landmarkWarmCount + " frames=" + landmarkWarmFrames +
            " peakFrameWorkMs=" + landmarkWarmPeakMs.ToString("F2"));
        landmarkWarmRole = null;
        rocWarmRole = null;
        facilityWarmRole = null;
        waterWarmRole = null;
    }

    /// <summary>
    /// Resetting both frame markers forces the next `ProtectDraws` to run again this frame and
    /// advances the epoch, so cached owner stamps from earlier in the frame are recomputed.
    /// </summary>
    internal static void OnOwnerEnabled()
    {
        if (current != null)
        {
            current.protectedFrame = -1;
            current.ownerFrame = -1;
            if (!current.nativeProbe)
            {
                current.PrepareOwnerGraph();
                current.BeginVisibleReads(current.retired.Count(
                    item => item.Read != null));
            }
        }
    }

    /// <summary>
    /// Starts background reads for indexed, non-gas entries that have an active owner, until
    /// `reads` in flight reaches two, so their bytes are often ready before `Restore` needs them.
    /// </summary>
    void BeginVisibleReads(int reads)
    {
        foreach (Retired item in retired)
        {
            if (reads >= 2)
            {
                break;
            }
            if (item.Definition != null && !item.GasGiant && item.Read == null &&
                HasActiveOwner(item))
            {
                item.BeginRead();
                ++reads;
            }
        }
    }

    /// <summary>
    /// Runs before each camera culls. After the first run in a frame it returns at once unless the
    /// topology changed. Owners are rescanned only when something is retired, and any entry with an
    /// active owner is restored before this camera draws.
    /// </summary>
    void ProtectDraws(Camera camera)
    {
        if (!topologyDirty && protectedFrame == Time.frameCount)
        {
            return;
        }
        protectedFrame = Time.frameCount;
        if (topologyDirty && retired.Count != 0)
        {
            topologyDirty = false;
            RefreshOwners();
        }
        PrepareOwnerGraph();
        if (!nativeProbe)
        {
            BeginVisibleReads(retired.Count(item => item.Read != null));
        }
        for (int index = retired.Count - 1; index >= 0; index--)
        {
            Retired item = retired[index];
            if (HasActiveOwner(item))
            {
                Restore(index, "renderer " + camera.name);
            }
        }
    }

    /// <summary>
    /// A rebuild lays each entry's owners out as one contiguous edge range and shares renderer
    /// slots across entries. Example: entry A owned by r1 and r2, entry B by r2 and r3, gives
    /// renderers [r1, r2, r3] and edges [0, 1, 1, 2], with A at 0 to 2 and B at 2 to 4. `seen`
    /// drops a renderer listed by two slots of the same entry.
    /// </summary>
    void PrepareOwnerGraph()
    {
        if (ownerGraphDirty)
        {
            var rendererIndex = new Dictionary<Renderer, int>();
            var edges = new List<int>();
            var renderers = new List<Renderer>();
            var objects = new List<GameObject>();
            var seen = new HashSet<Renderer>();
            foreach (Retired item in retired)
            {
                item.OwnerOffset = edges.Count;
                seen.Clear();
                foreach (Slot slot in item.Slots)
                {
                    foreach (Renderer renderer in slot.Owners)
                    {
                        if (renderer == null || !seen.Add(renderer))
                        {
                            continue;
                        }
                        int index;
                        if (!rendererIndex.TryGetValue(renderer, out index))
                        {
                            index = renderers.Count;
                            rendererIndex.Add(renderer, index);
                            renderers.Add(renderer);
                            objects.Add(renderer.gameObject);
                        }
                        edges.Add(index);
                    }
                }
                item.OwnerEnd = edges.Count;
            }
            ownerEdges = edges.ToArray();
            ownerRenderers = renderers.ToArray();
            ownerObjects = objects.ToArray();
            // New stamps are all zero; the epoch advance just below lifts the epoch to at least 2,
            // so every zero stamp reads as stale.
            ownerStamps = new int[ownerRenderers.Length];
            releasedEdges = 0;
            ownerGraphDirty = false;
            ownerFrame = -1;
            if (ownerRenderers.Length != reportedOwnerCount ||
                ownerEdges.Length != reportedEdgeCount)
            {
                reportedOwnerCount = ownerRenderers.Length;
                reportedEdgeCount = ownerEdges.Length;
                // `hotBytes` counts the two int arrays; `ownerRefBytes` counts one renderer and
                // one game object reference per owner.
                Debug.Log("[QUAMEVIK Stock Scaled Residency] ownerGraph renderers=" +
                    reportedOwnerCount + " edges=" + reportedEdgeCount +
                    " hotBytes=" + (4 * (reportedOwnerCount + reportedEdgeCount)) +
                    " ownerRefBytes=" + (2 * IntPtr.Size * reportedOwnerCount));
            }
        }
        if (ownerFrame != Time.frameCount)
        {
            ownerFrame = Time.frameCount;
            ownerEpoch += 2;
        }
    }

    /// <summary>
    /// A stamp is recomputed at most once per epoch for each renderer, however many entries share
    /// it. Example: with epoch 6, a stamp of 7 is a cached active owner, 6 a cached inactive one,
    /// and 4 is stale and gets rechecked. An owner counts as active when its object is active in
    /// the hierarchy and the renderer is enabled.
    /// </summary>
    bool HasActiveOwner(Retired item)
    {
        for (int edge = item.OwnerOffset; edge < item.OwnerEnd; ++edge)
        {
            int owner = ownerEdges[edge];
            int stamp = ownerStamps[owner];
            if ((stamp & ~1) != ownerEpoch)
            {
                GameObject gameObject = ownerObjects[owner];
                Renderer renderer = ownerRenderers[owner];
                stamp = ownerEpoch;
                if (gameObject != null && gameObject.activeInHierarchy &&
                    renderer != null && renderer.enabled)
                {
                    stamp |= 1;
                }
                ownerStamps[owner] = stamp;
            }
            if ((stamp & 1) != 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Clears and refills each slot's owner set from every loaded renderer, including inactive ones
    /// and assets. Slots that share a material share one lookup list, so each renderer's materials
    /// are matched once. A scan taking 8 ms or more is logged, and the graph is marked for rebuild.
    /// </summary>
    void RefreshOwners()
    {
        var timer = Stopwatch.StartNew();
        var slotsByMaterial = new Dictionary<Material, List<Slot>>();
        var materials = new List<Material>();
        foreach (Retired item in retired)
        {
            foreach (Slot slot in item.Slots)
            {
                if (slot.Material == null)
                {
                    continue;
                }
                List<Slot> slots;
                if (!slotsByMaterial.TryGetValue(slot.Material, out slots))
                {
                    slots = new List<Slot>();
                    slotsByMaterial.Add(slot.Material, slots);
                }
                slots.Add(slot);
                slot.Owners.Clear();
            }
        }
        foreach (Renderer renderer in Resources.FindObjectsOfTypeAll<Renderer>())
        {
            if (renderer == null)
            {
                continue;
            }
            renderer.GetSharedMaterials(materials);
            foreach (Material material in materials)
            {
                List<Slot> slots;
                if (material != null && slotsByMaterial.TryGetValue(material, out slots))
                {
                    foreach (Slot slot in slots)
                    {
                        slot.Owners.Add(renderer);
                    }
                }
            }
        }
        if (timer.Elapsed.TotalMilliseconds >= 8d)
        {
            Debug.Log("[QUAMEVIK Stock Scaled Residency] ownerRefreshMs=" +
                timer.Elapsed.TotalMilliseconds.ToString("F1"));
        }
        ownerGraphDirty = true;
    }

    /// <summary>
    /// Matches bindings that begin with the body name and a dot, compared ordinally. Example:
    /// "Duna" matches "Duna.Prop", but "Dun" does not. Entries without a definition are skipped.
    /// </summary>
    void RestoreBody(string body)
    {
        for (int index = retired.Count - 1; index >= 0; index--)
        {
            if (retired[index].Definition != null &&
                retired[index].Definition.Bindings.Any(binding =>
                binding.StartsWith(body + ".", StringComparison.Ordinal)))
            {
                Restore(index, "spawn " + body);
            }
        }
    }

    /// <summary>
    /// Exact, case-sensitive role match, for example "facility:Kerbin".
    /// </summary>
    void RestoreRole(string role)
    {
        for (int index = retired.Count - 1; index >= 0; index--)
        {
            if (retired[index].SceneryRoles != null &&
                retired[index].SceneryRoles.Contains(role))
            {
                Restore(index, role);
            }
        }
    }

    /// <summary>
    /// Returns early when nothing retired is scenery or a facility variant. Otherwise it gathers
    /// every shared material under the roots, inactive children included, and restores those
    /// entries that have a slot in one of them.
    /// </summary>
    void RestoreRoots(GameObject[] roots, string reason)
    {
        if (roots == null || !retired.Any(item => item.SceneryRoles != null ||
            item.FacilityVariant))
        {
            return;
        }
        var materials = new HashSet<Material>();
        foreach (GameObject root in roots)
        {
            if (root != null)
            {
                foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
                {
                    materials.UnionWith(renderer.sharedMaterials);
                }
            }
        }
        for (int index = retired.Count - 1; index >= 0; index--)
        {
            if ((retired[index].SceneryRoles != null || retired[index].FacilityVariant) &&
                retired[index].Slots.Any(slot => materials.Contains(slot.Material)))
            {
                Restore(index, reason);
            }
        }
    }

    void RestoreAll(string reason)
    {
        if (retired.Count == 0)
        {
            return;
        }
        var timer = Stopwatch.StartNew();
        // Taken before the loop empties the list, so the log reports how many were restored.
        int count = retired.Count;
        for (int index = retired.Count - 1; index >= 0; index--)
        {
            Restore(index, reason);
        }
        Debug.Log("[QUAMEVIK Stock Scaled Residency] restored=" + count +
            " reason=" + reason + " totalMs=" + timer.Elapsed.TotalMilliseconds.ToString("F1"));
    }

    /// <summary>
    /// Removes `retired[index]` in every branch that returns. If no slot is both still owned by
    /// this entry and still empty, the entry is only dropped, with no texture loaded. Otherwise a
    /// texture is taken from, in order: a gas upload, the engine reload for persistent non-indexed
    /// or probed kinds, or a blocking read and rebuild of the indexed bytes. It is then written
    /// into the slots that are still owned and empty.
    /// </summary>
    void Restore(int index, string reason)
    {
        Retired item = retired[index];
        if (!item.Slots.Any(slot => CanRestore(slot, item)))
        {
            retired.RemoveAt(index);
            ++textureRevision;
            if (item.WaterEffect)
            {
                --retiredWaterTextures;
            }
            releasedEdges += item.OwnerEnd - item.OwnerOffset;
            return;
        }
        var timer = Stopwatch.StartNew();
        Texture texture = null;
        string source = "indexed";
        double readMs = 0d;
        // With replacement active, a non-persistent gas giant that has no upload yet starts one
        // here, so the next block can collect it.
        if (replacement != null && item.GasGiant && !item.Persistent &&
            item.GasRequest == null)
        {
            StartGasRequest(item);
        }
        if (item.GasRequest != null)
        {
            Texture2D created = null;
            try
            {
                created = item.GasRequest.GetTexture();
                created.name = item.Name;
                // The upload must reproduce the recorded descriptor, stay non-readable and have
                // the format recorded when it started; any mismatch is treated as a failure.
                if (!item.Matches(created) || created.isReadable ||
                    created.graphicsFormat != item.GasFormat)
                {
                    throw new InvalidOperationException(
                        "Gas giant texture descriptor changed");
                }
                item.Sampler.Apply(created);
                texture = created;
                rebuiltIds.Add(created.GetInstanceID());
                source = "asynchronous GPU";
            }
            catch (Exception exception)
            {
                // The failed texture is destroyed, and `gasFailed` stops further gas retirements;
                // the entry goes on to the engine fallback.
                UnityEngine.Object.Destroy(created);
                gasFailed = true;
                Debug.LogWarning("[QUAMEVIK Stock Scaled Residency] gas giant restore failed: " +
                    exception.GetBaseException().Message);
            }
            item.GasRequest = null;
        }
        if (texture == null && (item.GasGiant || nativeProbe ||
            item.SceneryRoles != null || item.TerrainSpheres != null ||
            item.QualityVariant || item.FacilityVariant) &&
            NativeReload != null && item.Persistent)
        {
            try
            {
                // The engine's copy is accepted only if it matches the recorded name, size, mips,
                // type and depth, is not readable, and has the sampler's format.
                var candidate = NativeReload.Invoke(
                    null, new object[] { item.OriginalId }) as Texture;
                if (item.Matches(candidate) && !candidate.isReadable &&
                    candidate.graphicsFormat == item.Sampler.GraphicsFormat)
                {
                    texture = candidate;
                    source = "engine";
                }
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogWarning("[QUAMEVIK Stock Scaled Residency] native lookup failed: " +
                    exception.InnerException.Message);
            }
        }
        if (texture == null)
        {
            // A gas giant or definition-less entry has no byte range to rebuild from, so reaching
            // here is an error.
            if (item.GasGiant)
            {
                throw new InvalidOperationException("Unable to recover gas giant texture " +
                    item.Name);
            }
            if (item.Definition == null)
            {
                throw new InvalidOperationException("Unity failed to restore stock scenery texture " +
                    item.Name);
            }
            item.BeginRead();
            // Blocks until the read finishes. `readMs` is measured from the start of `Restore`, so
            // it includes the earlier attempts.
            byte[] bytes = item.Read.GetAwaiter().GetResult();
            readMs = timer.Elapsed.TotalMilliseconds;
            item.Read = null;
            texture = item.Definition.Rebuild(item.Sampler, bytes);
            rebuiltIds.Add(texture.GetInstanceID());
        }
        foreach (Slot slot in item.Slots)
        {
            if (CanRestore(slot, item))
            {
                slot.Material.SetTexture(slot.Property, texture);
            }
        }
        retired.RemoveAt(index);
        ++textureRevision;
        if (item.WaterEffect)
        {
            --retiredWaterTextures;
        }
        releasedEdges += item.OwnerEnd - item.OwnerOffset;
        // Example: with 30 edges a rebuild is scheduled once 10 have been released; emptying
        // `retired` always schedules one.
        if (retired.Count == 0 || releasedEdges >= ownerEdges.Length / 3)
        {
            ownerGraphDirty = true;
        }
        Debug.Log("[QUAMEVIK Stock Scaled Residency] restored " + item.Name +
            " reason=" + reason + " readyMs=" + timer.Elapsed.TotalMilliseconds.ToString("F1") +
            " waitMs=" + readMs.ToString("F1") + " source=" + source);
    }

    /// <summary>
    /// Hands the definition's source range, dimensions and format to the replacement, and records
    /// the format the upload will produce so `Restore` can check it.
    /// </summary>
    void StartGasRequest(Retired item)
    {
        StockScaledTextureDefinition definition = item.Definition;
        RalnotraTextureUpload request = replacement.RequestGas(definition.Source, definition.Width, definition.Height,
            definition.Mips, definition.Format, definition.Offset, definition.Length, item.Sampler.GraphicsFormat, gasRgba);
        item.GasRequest = request;
        item.GasFormat = request.Format;
    }

    /// <summary>
    /// Ownership is decided by `StockTextureSlotOwnership`, and a slot must also be empty, so a
    /// texture that something else has put there is never overwritten.
    /// </summary>
    static bool CanRestore(Slot slot, Retired item)
    {
        return StockTextureSlotOwnership.Owns(slot.Material, slot.Property, item) &&
            slot.Material.GetTexture(slot.Property) == null;
    }

    /// <summary>
    /// `armed` allows one scan coroutine at a time, and `leaving` blocks new ones during a scene
    /// change.
    /// </summary>
    void Arm()
    {
        if (armed || leaving)
        {
            return;
        }
        armed = true;
        host.StartCoroutine(AfterSceneReady());
    }

    IEnumerator AfterSceneReady()
    {
        // Waits for a ready flight scene outside map view, or the first space centre; `leaving`
        // also ends the wait, and `CanScan` then rejects the body.
        yield return new WaitUntil(() => leaving ||
            ((HighLogic.LoadedSceneIsFlight && FlightGlobals.ready &&
            !MapView.MapIsEnabled) ||
            (initialSpaceCenterRetirement &&
            HighLogic.LoadedScene == GameScenes.SPACECENTER)));
        // Let asynchronous terrain, atmosphere and mesh initialization settle.
        yield return new WaitForEndOfFrame();
        // Called again, so the wait spans two frame ends.
        yield return new WaitForEndOfFrame();
        bool spaceCenter = HighLogic.LoadedScene == GameScenes.SPACECENTER;
        CelestialBody body = spaceCenter ? FlightGlobals.GetHomeBody() : FlightGlobals.currentMainBody;
        try
        {
            // Waits while the far build budget still has pending work for this body's sphere.
            while (CanScan(body) && StockPqsFarBuildBudget.HasPending(body.pqsController))
            {
                yield return null;
            }
            if (CanScan(body))
            {
                int revisionBefore = textureRevision;
                // Pumped by hand so the inner `finally` can dispose it if this coroutine ends
                // early.
                IEnumerator scan = CaptureAndRetire(body);
                try
                {
                    while (scan.MoveNext())
                    {
                        yield return scan.Current;
                    }
                    // Only a flight scan that finished with no restore during it, and whose body
                    // is still scannable, is remembered for `FlightReady`.
                    if (!spaceCenter && CanScan(body) && revisionBefore == textureRevision)
                    {
                        scannedBody = body;
                        scannedRevision = revisionBefore;
                    }
                }
                finally
                {
                    var disposable = scan as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
            }
        }
        finally
        {
            // Cleared in every exit path, so `Arm` works again; if the main body changed during
            // the scan, a new one is armed, which `Arm` ignores while `leaving`.
            armed = false;
            if (!spaceCenter && body != FlightGlobals.currentMainBody)
            {
                Arm();
            }
        }
    }

    /// <summary>
    /// In flight the body must be the current main body outside map view; in the first space centre
    /// it must be the home body.
    /// </summary>
    bool CanScan(CelestialBody body)
    {
        return !leaving && body != null && ((HighLogic.LoadedSceneIsFlight && FlightGlobals.ready &&
            !MapView.MapIsEnabled && body == FlightGlobals.currentMainBody) ||
            (initialSpaceCenterRetirement && HighLogic.LoadedScene == GameScenes.SPACECENTER &&
            body == FlightGlobals.GetHomeBody()));
    }

    /// <summary>
    /// Returns every tier material that no swap selects at the current quality. A material selected
    /// by any one swap counts as used, even if other swaps list it in a tier they would not pick.
    /// </summary>
    static HashSet<Material> FindUnusedQualityMaterials()
    {
        var selected = new HashSet<Material>();
        var unused = new HashSet<Material>();
        int quality = GameSettings.TERRAIN_SHADER_QUALITY;
        foreach (MaterialBasedOnGraphicsSetting setting in
            Resources.FindObjectsOfTypeAll<MaterialBasedOnGraphicsSetting>())
        {
            if (setting == null || setting.materialSwaps == null)
            {
                continue;
            }
            foreach (var swap in setting.materialSwaps)
            {
                if (swap == null)
                {
                    continue;
                }
                selected.Add(SelectedQuality(swap, quality));
                unused.Add(swap.lowQualityMaterial);
                unused.Add(swap.mediumQualityMaterial);
                unused.Add(swap.highQualityMaterial);
                unused.Add(swap.ultraQualityMaterial);
            }
        }
        unused.ExceptWith(selected);
        unused.RemoveWhere(material => material == null);
        return unused;
    }

    /// <summary>
    /// Adds each evictable, persistent texture from these materials as a quality or facility
    /// variant. A texture already in `candidates` keeps its earlier flags. With no definition, such
    /// an entry can only come back through the engine reload.
    /// </summary>
    static void AddVariantAssets(Dictionary<int, Retired> candidates,
        IEnumerable<Material> materials, bool facility)
    {
        var properties = new List<int>();
        foreach (Material material in materials)
        {
            material.GetTexturePropertyNameIDs(properties);
            foreach (int property in properties)
            {
                Texture texture = material.GetTexture(property);
                if (!CanEvictTexture(texture))
                {
                    continue;
                }
                int id = texture.GetInstanceID();
                if (!candidates.ContainsKey(id) &&
                    (bool)PersistentCheck.Invoke(null, new object[] { texture }))
                {
                    candidates.Add(id, new Retired(null, texture) {
                        QualityVariant = !facility, FacilityVariant = facility });
                }
            }
        }
    }

    /// <summary>
    /// Maps each material used only by facility levels that are neither selected nor instantiated
    /// to the prefab renderers that use it. Any material also used by a live level is removed. A
    /// facility whose selected level is out of range is skipped entirely.
    /// </summary>
    static Dictionary<Material, HashSet<Renderer>> FindUnusedFacilityMaterials()
    {
        var used = new HashSet<Material>();
        var unused = new Dictionary<Material, HashSet<Renderer>>();
        var materials = new List<Material>();
        foreach (UpgradeableFacility facility in Resources.FindObjectsOfTypeAll<UpgradeableFacility>())
        {
            if (facility == null || facility.UpgradeLevels == null)
            {
                continue;
            }
            UpgradeableObject.UpgradeLevel[] levels = facility.UpgradeLevels;
            int selected = facility.FacilityLevel;
            if (selected < 0 || selected >= levels.Length)
            {
                continue;
            }
            for (int level = 0; level < levels.Length; level++)
            {
                UpgradeableObject.UpgradeLevel upgrade = levels[level];
                if (upgrade == null || upgrade.facilityPrefab == null)
                {
                    continue;
                }
                bool live = level == selected || upgrade.facilityInstance != null;
                foreach (Renderer renderer in
                    upgrade.facilityPrefab.GetComponentsInChildren<Renderer>(true))
                {
                    renderer.GetSharedMaterials(materials);
                    foreach (Material material in materials)
                    {
                        if (material == null)
                        {
                            continue;
                        }
                        if (live)
                        {
                            used.Add(material);
                        }
                        else
                        {
                            HashSet<Renderer> renderers;
                            if (!unused.TryGetValue(material, out renderers))
                            {
                                renderers = new HashSet<Renderer>();
                                unused.Add(material, renderers);
                            }
                            renderers.Add(renderer);
                        }
                    }
                }
            }
        }
        foreach (Material material in used)
        {
            unused.Remove(material);
        }
        return unused;
    }

    /// <summary>
    /// Also fills `terrainGates`. Materials from each live replaced sphere and from each body
    /// prototype's PQS are mapped to the live sphere that would use them. Materials used by the
    /// active stock body's sphere are excluded, so its terrain stays resident.
    /// </summary>
    Dictionary<Material, HashSet<PQS>> FindReplacedTerrainMaterials(CelestialBody activeStockBody)
    {
        var result = new Dictionary<Material, HashSet<PQS>>();
        foreach (CelestialBody body in FlightGlobals.Bodies)
        {
            PQS sphere = body.pqsController;
            if (sphere == null)
            {
                continue;
            }
            PQSMod owner = replacement.TerrainOwner(sphere);
            if (owner == null)
            {
                continue;
            }
            terrainGates[sphere] = owner;
            AddSurfaceMaterials(result, sphere, sphere);
        }
        foreach (PSystemBody source in Resources.FindObjectsOfTypeAll<PSystemBody>())
        {
            if (source == null || source.celestialBody == null || source.pqsVersion == null)
            {
                continue;
            }
            CelestialBody live = FlightGlobals.GetBodyByName(source.celestialBody.bodyName);
            if (live != null && live.pqsController != null &&
                terrainGates.ContainsKey(live.pqsController))
            {
                AddSurfaceMaterials(result, source.pqsVersion, live.pqsController);
            }
        }
        if (activeStockBody != null && activeStockBody.pqsController != null)
        {
            PQS active = activeStockBody.pqsController;
            foreach (Material material in result.Where(pair => pair.Value.Contains(active))
                .Select(pair => pair.Key).ToArray())
            {
                result.Remove(material);
            }
        }
        return result;
    }

    /// <summary>
    /// The six surface material slots of a sphere, any of which may be null.
    /// </summary>
    static Material[] SurfaceMaterials(PQS sphere)
    {
        return new[] { sphere.surfaceMaterial, sphere.fallbackMaterial,
            sphere.lowQualitySurfaceMaterial, sphere.mediumQualitySurfaceMaterial,
            sphere.highQualitySurfaceMaterial, sphere.ultraQualitySurfaceMaterial };
    }

    static void AddSurfaceMaterials(Dictionary<Material, HashSet<PQS>> result, PQS source,
        PQS consumer)
    {
        foreach (Material material in SurfaceMaterials(source))
        {
            if (material == null)
            {
                continue;
            }
            HashSet<PQS> consumers;
            if (!result.TryGetValue(material, out consumers))
            {
                consumers = new HashSet<PQS>();
                result.Add(material, consumers);
            }
            consumers.Add(consumer);
        }
    }

    /// <summary>
    /// A texture already in `candidates` gains spheres only if it is already a terrain entry; a new
    /// texture must pass the persistence check to be added.
    /// </summary>
    static void AddTerrainAssets(Dictionary<int, Retired> candidates,
        Dictionary<Material, HashSet<PQS>> materials)
    {
        var properties = new List<int>();
        foreach (KeyValuePair<Material, HashSet<PQS>> pair in materials)
        {
            pair.Key.GetTexturePropertyNameIDs(properties);
            foreach (int property in properties)
            {
                Texture texture = pair.Key.GetTexture(property);
                if (!CanEvictTexture(texture))
                {
                    continue;
                }
                int id = texture.GetInstanceID();
                Retired existing;
                if (candidates.TryGetValue(id, out existing))
                {
                    if (existing.TerrainSpheres != null)
                    {
                        existing.TerrainSpheres.UnionWith(pair.Value);
                    }
                }
                else if ((bool)PersistentCheck.Invoke(null, new object[] { texture }))
                {
                    candidates.Add(id, new Retired(null, texture) {
                        TerrainSpheres = new HashSet<PQS>(pair.Value) });
                }
            }
        }
    }

    /// <summary>
    /// Only non-readable 2D textures or 2D arrays whose larger side is at least 512 qualify.
    /// Example: 1024x256 qualifies, 256x256 does not.
    /// </summary>
    static bool CanEvictTexture(Texture texture)
    {
        return texture != null && !texture.isReadable &&
            (texture is Texture2D || texture is Texture2DArray) &&
            Math.Max(texture.width, texture.height) >= 512;
    }

    internal static HashSet<Material> GetParallaxMaterials()
    {
        RalnotraTextureReplacement active = RalnotraTextureReplacement.Current;
        return active != null ? active.ProtectedMaterials() : new HashSet<Material>();
    }

    /// <summary>
    /// Assigns the scenery roles of each swap component's mesh renderer to all four of its tier
    /// materials. A material that appears on any component without scenery roles goes into
    /// `external` and is removed from the result, even if another component gave it roles.
    /// </summary>
    static Dictionary<Material, HashSet<string>> FindSceneryVariants(
        Dictionary<Renderer, HashSet<string>> scenery, out HashSet<Material> external)
    {
        var variants = new Dictionary<Material, HashSet<string>>();
        external = new HashSet<Material>();
        foreach (MaterialBasedOnGraphicsSetting setting in
            Resources.FindObjectsOfTypeAll<MaterialBasedOnGraphicsSetting>())
        {
            if (setting == null || setting.materialSwaps == null)
            {
                continue;
            }
            MeshRenderer renderer = setting.GetComponent<MeshRenderer>();
            HashSet<string> roles = null;
            if (renderer != null)
            {
                scenery.TryGetValue(renderer, out roles);
            }
            foreach (var swap in setting.materialSwaps)
            {
                if (swap == null)
                {
                    continue;
                }
                foreach (Material material in new[] { swap.lowQualityMaterial,
                    swap.mediumQualityMaterial, swap.highQualityMaterial,
                    swap.ultraQualityMaterial })
                {
                    if (material == null)
                    {
                        continue;
                    }
                    if (roles == null)
                    {
                        external.Add(material);
                    }
                    else
                    {
                        HashSet<string> materialRoles;
                        if (!variants.TryGetValue(material, out materialRoles))
                        {
                            materialRoles = new HashSet<string>();
                            variants.Add(material, materialRoles);
                        }
                        materialRoles.UnionWith(roles);
                    }
                }
            }
        }
        foreach (Material material in external)
        {
            variants.Remove(material);
        }
        return variants;
    }

    bool ReplacedByParallax(string binding)
    {
        return replacement != null && replacement.ReplacesScaledSlot(binding);
    }

    /// <summary>
    /// Marks as external any candidate registered in the game database, and any slot's texture that
    /// sits in a live sphere's surface material without being tagged for that sphere. `CanRetire`
    /// rejects every external texture.
    /// </summary>
    static void RejectExternalOwners(Dictionary<int, Retired> candidates,
        Dictionary<Material, List<Slot>> slotsByMaterial)
    {
        foreach (GameDatabase.TextureInfo info in GameDatabase.Instance.databaseTexture)
        {
            Retired item;
            if (info != null && info.texture != null &&
                candidates.TryGetValue(info.texture.GetInstanceID(), out item))
            {
                item.External = true;
            }
        }
        foreach (CelestialBody body in FlightGlobals.Bodies)
        {
            PQS sphere = body.pqsController;
            if (sphere == null)
            {
                continue;
            }
            foreach (Material material in SurfaceMaterials(sphere))
            {
                List<Slot> slots;
                if (material == null || !slotsByMaterial.TryGetValue(material, out slots))
                {
                    continue;
                }
                foreach (Slot slot in slots)
                {
                    if (slot.Texture.TerrainSpheres == null ||
                        !slot.Texture.TerrainSpheres.Contains(sphere))
                    {
                        slot.Texture.External = true;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Runs as a coroutine and yields whenever 6 ms of work has passed. Renderer roles are merged
    /// into the variant roles per material. Any material holding a role for `currentBody` (ending
    /// with ":" and the name) is skipped, so the current body's scenery stays resident. Only
    /// non-readable Texture2D of side 512 or more qualifies; arrays are not taken here.
    /// </summary>
    static IEnumerator AddScenery(Dictionary<int, Retired> candidates,
        Dictionary<Renderer, HashSet<string>> scenery,
        Dictionary<Material, HashSet<string>> sceneryVariants, string currentBody)
    {
        var timer = Stopwatch.StartNew();
        var roles = sceneryVariants == null
            ? new Dictionary<Material, HashSet<string>>()
            : new Dictionary<Material, HashSet<string>>(sceneryVariants);
        var materials = new List<Material>();
        foreach (KeyValuePair<Renderer, HashSet<string>> entry in scenery)
        {
            if (timer.Elapsed.TotalMilliseconds >= 6d)
            {
                yield return null;
                timer.Restart();
            }
            if (entry.Key == null)
            {
                continue;
            }
            entry.Key.GetSharedMaterials(materials);
            foreach (Material material in materials)
            {
                if (material == null)
                {
                    continue;
                }
                HashSet<string> materialRoles;
                if (!roles.TryGetValue(material, out materialRoles))
                {
                    materialRoles = new HashSet<string>();
                    roles.Add(material, materialRoles);
                }
                materialRoles.UnionWith(entry.Value);
            }
        }
        var properties = new List<int>();
        foreach (KeyValuePair<Material, HashSet<string>> entry in roles)
        {
            if (timer.Elapsed.TotalMilliseconds >= 6d)
            {
                yield return null;
                timer.Restart();
            }
            if (entry.Key == null || entry.Value.Any(role =>
                role.EndsWith(":" + currentBody, StringComparison.Ordinal)))
            {
                continue;
            }
            entry.Key.GetTexturePropertyNameIDs(properties);
            foreach (int property in properties)
            {
                Texture2D texture = entry.Key.GetTexture(property) as Texture2D;
                if (texture == null || texture.isReadable ||
                    Math.Max(texture.width, texture.height) < 512)
                {
                    continue;
                }
                int id = texture.GetInstanceID();
                Retired existing;
                if (candidates.TryGetValue(id, out existing))
                {
                    if (existing.SceneryRoles != null)
                    {
                        existing.SceneryRoles.UnionWith(entry.Value);
                    }
                }
                else if ((bool)PersistentCheck.Invoke(null, new object[] { texture }))
                {
                    candidates.Add(id, new Retired(null, texture) {
                        SceneryRoles = new HashSet<string>(entry.Value) });
                }
            }
        }
    }

    /// <summary>
    /// One material property that held a retired texture, and the renderers found to draw with that
    /// material.
    /// </summary>
    sealed class Slot
    {
        internal readonly Retired Texture;
        internal readonly Material Material;
        internal readonly int Property;
        internal readonly HashSet<Renderer> Owners = new HashSet<Renderer>();
        internal bool StockGasTemplate;
        internal bool StockSceneryTemplate;

        internal Slot(Retired texture, Material material, int property)
        {
            Texture = texture;
            Material = material;
            Property = property;
        }

        /// <summary>
        /// Accepts the renderer as an owner only if it fits the texture's kind, checked in order:
        /// facility variant, quality variant, terrain, scenery, then indexed bindings. Any renderer
        /// that does not fit marks the whole texture external, so it cannot be retired.
        /// </summary>
        internal void AddOwner(Renderer renderer, int materialIndex,
            Dictionary<Renderer, HashSet<string>> scenery,
            Dictionary<Material, HashSet<Renderer>> unusedFacilities)
        {
            if (Texture.FacilityVariant)
            {
                HashSet<Renderer> levels = unusedFacilities[Material];
                if (levels.Contains(renderer))
                {
                    Owners.Add(renderer);
                }
                else
                {
                    Texture.External = true;
                }
                return;
            }
            if (Texture.QualityVariant)
            {
                MaterialBasedOnGraphicsSetting quality =
                    renderer.GetComponent<MaterialBasedOnGraphicsSetting>();
                if (quality != null && quality.materialSwaps != null && quality.materialSwaps.Any(
                    swap => swap != null && swap.materialToBeSwappedIndex == materialIndex &&
                    (swap.lowQualityMaterial == Material ||
                    swap.mediumQualityMaterial == Material ||
                    swap.highQualityMaterial == Material ||
                    swap.ultraQualityMaterial == Material)))
                {
                    Owners.Add(renderer);
                }
                else
                {
                    Texture.External = true;
                }
                return;
            }
            if (Texture.TerrainSpheres != null)
            {
                // A terrain owner must be a quad of one of the tagged spheres; the blocking
                // object's name is kept for reporting.
                var quad = renderer.GetComponent<PQ>();
                if (quad != null && Texture.TerrainSpheres.Contains(
                    quad.sphereRoot))
                {
                    Owners.Add(renderer);
                }
                else
                {
                    Texture.External = true;
                    Texture.TerrainBlocker = renderer.gameObject.name;
                }
                return;
            }
            if (Texture.SceneryRoles != null)
            {
                HashSet<string> roles;
                // The renderer's roles must all lie within the texture's roles, so a texture
                // shared with scenery outside those roles is never retired.
                if (scenery.TryGetValue(renderer, out roles) && roles.IsSubsetOf(
                    Texture.SceneryRoles))
                {
                    Owners.Add(renderer);
                }
                else
                {
                    Texture.External = true;
                }
                return;
            }
            GameObject renderObject = renderer.gameObject;
            GameObject stockRoot = renderObject.transform.root.gameObject;
            bool prefabAsset = !renderObject.scene.IsValid();
            bool persistentDeactivator = renderObject.scene.name == "DontDestroyOnLoad" &&
                stockRoot.name == "__deactivator";
            bool maskDeactivator = renderObject.scene.name == "DontDestroyOnLoad" &&
                stockRoot.name == "_UIMaster";
            bool persistentGas = Texture.GasGiant &&
                renderObject.scene.name == "DontDestroyOnLoad" &&
                stockRoot.name == "scaledSpace";
            foreach (string binding in Texture.Definition.Bindings)
            {
                // A binding is split at its last dot into body and property; example "Body.Prop"
                // gives body "Body" and property "Prop". The property must be this slot's, and the
                // renderer must be a prefab asset rooted at the body, a persistent object named
                // after the body under "__deactivator" or, for gas giants, "scaledSpace", or a
                // "(Clone)" of it under "_UIMaster".
                int dot = binding.LastIndexOf('.');
                string stockBody = binding.Substring(0, dot);
                int property = Shader.PropertyToID(binding.Substring(dot + 1));
                if (property == Property && (
                    (prefabAsset && stockRoot.name == stockBody) ||
                    ((persistentDeactivator || persistentGas) && renderObject.name == stockBody) ||
                    (maskDeactivator && renderObject.name == stockBody + "(Clone)")))
                {
                    Owners.Add(renderer);
                    return;
                }
            }
            Texture.External = true;
        }
    }

    /// <summary>
    /// One texture taken out of its slots, with a snapshot of its descriptor for checking
    /// replacements, its slots, its range in the owner graph, and any pending read or gas upload.
    /// </summary>
    sealed class Retired
    {
        internal readonly StockScaledTextureDefinition Definition;
        internal readonly StockTextureSampler Sampler;
        internal readonly int OriginalId;
        internal readonly string Name;
        internal HashSet<string> SceneryRoles;
        internal HashSet<PQS> TerrainSpheres;
        internal string TerrainBlocker;
        internal bool QualityVariant;
        internal bool FacilityVariant;
        internal bool WaterEffect;
        internal bool GasGiant { get { return Definition != null && Definition.IsGasGiant; } }
        private readonly int width;
        private readonly int height;
        private readonly int mips;
        private readonly Type textureType;
        private readonly int arrayDepth;
        /// <summary>
        /// Kept so that `CanRetire` can check each slot still holds exactly this texture.
        /// </summary>
        internal UnityEngine.Texture Original;
        internal bool External;
        internal bool Persistent;
        internal readonly List<Slot> Slots = new List<Slot>();
        internal int OwnerOffset;
        internal int OwnerEnd;
        internal Task<byte[]> Read;
        internal RalnotraTextureUpload GasRequest;
        internal GraphicsFormat GasFormat;

        /// <summary>
        /// Records the original's identity, size, mips, type and array depth before it is removed;
        /// the original must not be null.
        /// </summary>
        internal Retired(StockScaledTextureDefinition definition, UnityEngine.Texture original)
        {
            Definition = definition;
            Sampler = new StockTextureSampler(original);
            OriginalId = original.GetInstanceID();
            Name = original.name;
            width = original.width;
            height = original.height;
            mips = original.mipmapCount;
            textureType = original.GetType();
            var array = original as Texture2DArray;
            arrayDepth = array == null ? 0 : array.depth;
            Original = original;
        }

        internal bool Matches(UnityEngine.Texture texture)
        {
            return texture != null && texture.name == Name && texture.width == width &&
                texture.height == height && texture.mipmapCount == mips &&
                texture.GetType() == textureType &&
                (arrayDepth == 0 || ((Texture2DArray)texture).depth == arrayDepth);
        }

        /// <summary>
        /// Starts a new read only if none exists or the last one faulted or was cancelled, so a
        /// finished read is reused. It needs a definition.
        /// </summary>
        internal void BeginRead()
        {
            if (Read == null || Read.IsFaulted || Read.IsCanceled)
            {
                Read = Definition.Read(CancellationToken.None);
            }
        }

        /// <summary>
        /// Retirable only when every slot still holds the original in a live material and has an
        /// owner (or belongs to a kind that needs none), the texture is not external, it has at
        /// least one slot, and no owner is visible now.
        /// </summary>
        internal bool CanRetire()
        {
            bool bindingValid = Slots.All(slot =>
                (TerrainSpheres != null || QualityVariant || FacilityVariant ||
                slot.StockGasTemplate || slot.StockSceneryTemplate || slot.Owners.Count != 0) &&
                slot.Material != null &&
                slot.Material.GetTexture(slot.Property) == Original);
            return bindingValid && !External && Slots.Count != 0 && !Visible();
        }

        /// <summary>
        /// True when any owner renderer is enabled and its object is active in the hierarchy.
        /// </summary>
        internal bool Visible()
        {
            return Slots.SelectMany(slot => slot.Owners).Any(owner =>
                owner != null && owner.enabled && owner.gameObject.activeInHierarchy);
        }
    }
}
