/*
 * Defers loading a Parallax body's scatter textures while the active vessel and camera are far
 * from that body, then loads and binds them as the vessel approaches and releases them again after
 * it has stayed far long enough. Harmony hooks on ScatterManager and ScatterRenderer drive this.
 * BeginBody chooses a body while stock loading runs, EndBody captures its texture slots, preloads
 * are suppressed until the finalizer clears initialising, and BeforeCull moves the body through
 * its stages once per frame. The static fields active, initialising, requesting and
 * switchingSceneFrame are the state these hooks share, and at most one body is managed at a time.
 * Awake also installs optional sub-features chosen by settings.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using KSPTextureLoader;
using Parallax;
using Parallax.Scaled_System;
using UnityEngine;

[KSPAddon(KSPAddon.Startup.Instantly, true)]
public sealed class QuamevikScatterResidency : MonoBehaviour
{
    /// <summary>
    /// Harmony id for the main patch set; the sub-feature instances append a suffix to it, so
    /// UnpatchAll(Owner) in Awake's catch leaves their patches alone.
    /// </summary>
    private const String Owner = "quamevik.experimental.parallax-scatter-residency";
    /// <summary>
    /// Resolved once; Awake refuses to install when it is null, and StartLoading calls it by
    /// reflection on each renderer of the managed body.
    /// </summary>
    private static readonly MethodInfo Preload = AccessTools.DeclaredMethod(typeof(ScatterRenderer), "PreloadTextures");
    /// <summary>
    /// Handles taken out of a body's loaded set while still loading; Update disposes each one after
    /// it reports IsComplete.
    /// </summary>
    private static readonly List<KSPTextureLoader.TextureHandle> closingLoads =
        new List<KSPTextureLoader.TextureHandle>();
    /// <summary>
    /// The single body being managed: set only by BeginBody, and cleared on unload, on manager
    /// destruction, or when BeforePreload returns it to stock.
    /// </summary>
    private static BodyTextures active;
    /// <summary>
    /// True from BeginBody until the DominantBodyLoaded finalizer runs; while set, BeforePreload
    /// skips stock preloading for the managed body.
    /// </summary>
    private static bool initialising;
    /// <summary>
    /// True only while StartLoading invokes Preload itself, so BeforePreload lets those calls
    /// through.
    /// </summary>
    private static bool requesting;
    /// <summary>
    /// Frame of the last scene-load request; BeforeCull ignores culls in that frame.
    /// </summary>
    private static int switchingSceneFrame = -1;
    private Boolean installed;
    private ParallaxFarTextureResidency farResidency;
    private ParallaxDistantMips distantMips;
    private ParallaxScatterShaderPrewarm shaderPrewarm;
    /// <summary>
    /// Set only when the stock-scaled setting is non-empty and prewarm setup did not throw; lets
    /// the static CueFromStock reach this instance.
    /// </summary>
    private static QuamevikScatterResidency provider;

    /// <summary>
    /// Does nothing unless an instance registered itself and shader prewarm was enabled.
    /// </summary>
    internal static void CueFromStock(CelestialBody target)
    {
        if (provider != null && provider.shaderPrewarm != null)
            provider.shaderPrewarm.Cue(target);
    }

    /// <summary>
    /// Installs nothing unless the setting is "1". A missing method throws, the catch removes every
    /// patch under Owner, and installed stays false.
    /// </summary>
    private void Awake()
    {
        if (ParallaxSettings.Get("QUAMEVIK_PARALLAX_SCATTER_RESIDENCY") != "1")
            return;

        var harmony = new Harmony(Owner);
        try
        {
            // Checked before any patch so nothing is applied when the method StartLoading depends
            // on is absent.
            if (Preload == null)
                throw new MissingMethodException("Parallax.ScatterRenderer", "PreloadTextures");
            // Prefix, postfix and finalizer on DominantBodyLoaded; as a finalizer,
            // FinishInitialising also runs when stock loading throws, so initialising cannot stay
            // set.
            Patch(harmony, typeof(ScatterManager), "DominantBodyLoaded", new[] {typeof(String), typeof(Boolean)},
                "BeginBody", "EndBody", "FinishInitialising");
            Patch(harmony, typeof(ScatterManager), "DominantBodyUnloaded", new[] {typeof(String), typeof(Boolean)}, "UnloadBody");
            Patch(harmony, typeof(ScatterManager), "OnDestroy", Type.EmptyTypes, "DestroyManager");
            Patch(harmony, typeof(ScatterManager), "OnCameraPreCull", new[] {typeof(Camera)}, "BeforeCull");
            Patch(harmony, typeof(ScatterRenderer), "PreloadMaterialTextures", new[] {typeof(MaterialParams).MakeByRefType()}, "BeforePreload");
            // The skybox hook runs when a prepared pack exists or the environment variable is "1";
            // the prefix may replace extraction and the finalizer restores the texture limit.
            if (StockGalaxyCubemap.PreparedPack != null || Environment.GetEnvironmentVariable("QUAMEVIK_PARALLAX_SKYBOX_TEXTURE_LIMIT") == "1")
                Patch(harmony, typeof(SkyboxControl), "ExtractSkyboxFrom", new[] {typeof(GameObject)}, "CaptureTextureLimit", null, "RestoreTextureLimit");
            if (ParallaxSettings.Get("QUAMEVIK_PARALLAX_STOCK_TEXTURE_AUDIT") == "1")
                ParallaxStockTextureAudit.Install(harmony);
            if (ParallaxSettings.Get("QUAMEVIK_PARALLAX_UV_POOL_LIMIT") == "1")
                ParallaxUvPoolLimit.Install();
            // Subscribed before installed is set, so OnDestroy removes the handler only when it
            // was added.
            GameEvents.onGameSceneLoadRequested.Add(SceneSwitch);
            DontDestroyOnLoad(gameObject);
            installed = true;
            Debug.Log("[QUAMEVIK Scatter Residency] Installed");
            String stockIndex = ParallaxSettings.Get("QUAMEVIK_STOCK_SCALED_EVICTION_INDEX");
            // Stock-scaled features use their own Harmony id, so a failure here unpatches only
            // that set and leaves the main patches in place.
            if (!String.IsNullOrEmpty(stockIndex))
            {
                var shaderHarmony = new Harmony(Owner + ".stock-scaled");
                try
                {
                    if (ParallaxSettings.Get("QUAMEVIK_PARALLAX_SCATTER_SHADER_PREWARM") == "1")
                        shaderPrewarm = new ParallaxScatterShaderPrewarm(shaderHarmony);
                    provider = this;
                }
                catch (Exception error)
                {
                    shaderHarmony.UnpatchAll(shaderHarmony.Id);
                    if (shaderPrewarm != null)
                    {
                        shaderPrewarm.Dispose();
                        shaderPrewarm = null;
                    }
                    Debug.LogException(error);
                }
            }
            String distantIndex = ParallaxSettings.Get("QUAMEVIK_PARALLAX_DISTANT_MIPS");
            // A non-empty distant-mips index takes precedence; far eviction is considered only
            // when that index is empty, and it patches through the main instance.
            if (!String.IsNullOrEmpty(distantIndex))
            {
                var distantHarmony = new Harmony(Owner + ".distant-mips");
                try { distantMips = new ParallaxDistantMips(this, distantHarmony, distantIndex); }
                catch (Exception error)
                {
                    distantHarmony.UnpatchAll(distantHarmony.Id);
                    Debug.LogException(error);
                }
            }
            else if (ParallaxSettings.Get("QUAMEVIK_PARALLAX_FAR_EVICTION") == "1")
                farResidency = new ParallaxFarTextureResidency(harmony);
            if (ParallaxSettings.Get("QUAMEVIK_PARALLAX_RELEASED_BINDINGS") == "1")
                ParallaxReleasedTextureBindings.Install(harmony);
        }
        catch (Exception error)
        {
            harmony.UnpatchAll(Owner);
            Debug.LogException(error);
        }
    }

    /// <summary>
    /// Records the frame so BeforeCull skips culls during the scene change, then clears per-scene
    /// state in the sub-features.
    /// </summary>
    private void SceneSwitch(GameScenes scene)
    {
        switchingSceneFrame = Time.frameCount;
        if (shaderPrewarm != null)
            shaderPrewarm.Clear();
        if (farResidency != null)
            farResidency.SceneSwitch();
        if (distantMips != null)
            distantMips.SceneSwitch();
    }

    /// <summary>
    /// Harmony prefix: __0 is the GameObject argument and __state carries the current limit to the
    /// finalizer; returning false skips ExtractSkyboxFrom when TryUse installed or reused a cube.
    /// </summary>
    private static bool CaptureTextureLimit(GameObject __0, out int __state)
    {
        __state = QualitySettings.masterTextureLimit;
        return !StockGalaxyCubemap.TryUse(__0);
    }

    /// <summary>
    /// Finalizer, so it runs even if extraction throws; it logs only when the limit changed, for
    /// example "1 restored to 0".
    /// </summary>
    private static void RestoreTextureLimit(int __state)
    {
        int current = QualitySettings.masterTextureLimit;
        if (current == __state)
            return;
        QualitySettings.masterTextureLimit = __state;
        Debug.Log("[QUAMEVIK Parallax] Skybox texture limit " + current + " restored to " + __state);
    }

    private void Update()
    {
        if (shaderPrewarm != null)
            shaderPrewarm.WarmOne();
        if (distantMips != null)
            distantMips.UpdateTerrain();
        // Walks backwards so RemoveAt does not shift entries not yet visited.
        for (int index = closingLoads.Count - 1; index >= 0; index--)
            if (closingLoads[index].IsComplete) { closingLoads[index].Dispose(); closingLoads.RemoveAt(index); }
    }

    private void OnDestroy()
    {
        if (provider == this)
            provider = null;
        if (installed)
            GameEvents.onGameSceneLoadRequested.Remove(SceneSwitch);
        if (shaderPrewarm != null)
            shaderPrewarm.Dispose();
        if (farResidency != null)
            farResidency.Dispose();
        if (distantMips != null)
            distantMips.Dispose();
    }

    /// <summary>
    /// Throws MissingMethodException when the type does not declare the exact signature; a null
    /// hook name yields a null HarmonyMethod, so no hook of that kind is added.
    /// </summary>
    private static void Patch(Harmony harmony, Type type, String name, Type[] arguments, String prefix,
        String postfix = null, String finalizer = null)
    {
        MethodInfo method = AccessTools.DeclaredMethod(type, name, arguments);
        if (method == null)
            throw new MissingMethodException(type.FullName, name);
        harmony.Patch(method, Hook(prefix), Hook(postfix), null, Hook(finalizer));
    }

    private static HarmonyMethod Hook(String name)
    {
        return name == null ? null : new HarmonyMethod(typeof(QuamevikScatterResidency), name);
    }

    /// <summary>
    /// Defers only the first load of a body in flight, when no other body is active, no textures
    /// are loaded yet and the body has a PQS and fast scatters. Example: radiusMax 606000, radius
    /// 600000, one fixed scatter at altitude 10000 with range 5000 gives outerRadius 610000 and
    /// range 5000; if the nearer of vessel and camera is 700000 from the centre, the gap is 85000,
    /// which CanBeginDormant then judges.
    /// </summary>
    private static void BeginBody(ScatterManager __instance, String bodyName, Boolean isRestart)
    {
        if (isRestart || active != null || !HighLogic.LoadedSceneIsFlight)
            return;
        ParallaxScatterBody definition;
        if (!ConfigLoader.parallaxScatterBodies.TryGetValue(bodyName, out definition) ||
            definition.loadedTextures.Count != 0)
            return;

        CelestialBody body = FlightGlobals.GetBodyByName(bodyName);
        if (body == null || body.pqsController == null || definition.fastScatters.Length == 0)
            return;
        double outerRadius = body.pqsController.radiusMax;
        double range = 0.0;
        foreach (Scatter scatter in definition.fastScatters)
        {
            DistributionParams distribution = scatter.distributionParams;
            range = System.Math.Max(range, distribution.range);
            if (distribution.fixedAltitude)
                outerRadius = System.Math.Max(outerRadius, body.Radius + distribution.placementAltitude);
        }
        // Rejects a zero or negative range, an outer radius below the surface, and values that
        // Finite rejects.
        if (range <= 0.0 || outerRadius < body.Radius || !ScatterResidencyPolicy.Finite(range) || !ScatterResidencyPolicy.Finite(outerRadius))
            return;

        var state = new BodyTextures(__instance, body, definition, outerRadius, range);
        Vessel vessel = FlightGlobals.ActiveVessel;
        if (vessel == null || vessel.mainBody != body || !state.TryGap(vessel, out double gap) ||
            !ScatterResidencyPolicy.CanBeginDormant(gap))
            return;
        active = state;
        initialising = true;
    }

    /// <summary>
    /// Prewarm's Finish runs for every body; bindings are captured only for the manager BeginBody
    /// deferred.
    /// </summary>
    private static void EndBody(ScatterManager __instance, String bodyName)
    {
        ParallaxScatterShaderPrewarm.Finish(bodyName);
        if (!initialising || active == null || active.Manager != __instance)
            return;
        active.CaptureBindings();
        active.Log("deferred " + active.Bindings.Count + " material slots");
    }

    private static void FinishInitialising()
    {
        initialising = false;
    }

    /// <summary>
    /// On a restart, original textures are put back (only if Resident); otherwise unfinished loads
    /// move to closingLoads. Either way active is cleared without unloading textures.
    /// </summary>
    private static void UnloadBody(ScatterManager __instance, String bodyName, Boolean isRestart)
    {
        if (active == null || active.Manager != __instance || active.Body.bodyName != bodyName)
            return;
        if (isRestart)
            active.RestoreBindings();
        else
        {
            active.HoldUnfinishedLoads();
        }
        active = null;
    }

    /// <summary>
    /// Destroying the manager fully releases the managed body: restores textures and unloads
    /// handles.
    /// </summary>
    private static void DestroyManager(ScatterManager __instance)
    {
        if (active == null || active.Manager != __instance)
            return;
        active.Release();
        active = null;
    }

    /// <summary>
    /// Returning false skips stock preloading. While initialising, the managed body's preload is
    /// suppressed. Afterwards, any preload not issued by StartLoading hands the body back to stock:
    /// it is dropped from active, loaded if still Dormant, bound forcibly, and the stock preload
    /// then runs.
    /// </summary>
    private static Boolean BeforePreload(ScatterRenderer __instance)
    {
        BodyTextures state = active;
        if (state == null || requesting || state.Body.bodyName != __instance.planetName)
            return true;
        if (initialising)
            return false;
        active = null;
        state.StartLoading();
        state.Bind(true);
        state.Log("returned to stock after material change");
        return true;
    }

    /// <summary>
    /// Runs only for flight cameras, at most once per frame, and not in a scene-switch frame. A
    /// vessel orbiting another body only advances the release timer.
    /// </summary>
    private static void BeforeCull(ScatterManager __instance, Camera cam)
    {
        BodyTextures state = active;
        FlightCamera flightCamera = FlightCamera.fetch;
        if (state == null || state.Manager != __instance || flightCamera == null || switchingSceneFrame == Time.frameCount ||
            Array.IndexOf(flightCamera.cameras, cam) < 0 || state.Frame == Time.frameCount)
            return;
        Vessel vessel = FlightGlobals.ActiveVessel;
        if (vessel == null)
            return;
        state.Frame = Time.frameCount;
        double now = Time.realtimeSinceStartup;
        if (vessel.mainBody != state.Body)
        {
            state.ReleaseWhenFar(now, state.TryGap(vessel, out double outsideGap) &&
                ScatterResidencyPolicy.CanBeginDormant(outsideGap));
            return;
        }
        // With no camera the gap is taken as 0, meaning arrived, which forces a Warming body to
        // bind.
        if (!state.TryGap(vessel, out double gap))
            gap = 0.0;
        // Sink rate scaled by warp and clamped at zero: vertical speed -50 at warp 4 gives 200;
        // climbing gives 0.
        double descent = -vessel.verticalSpeed * TimeWarp.CurrentRate;
        descent = ScatterResidencyPolicy.Finite(descent) ? System.Math.Max(0.0, descent) : 0.0;
        bool prefetch = ScatterResidencyPolicy.Prefetch(gap, descent);
        if (state.Stage == ScatterTextureStage.Dormant && prefetch)
            state.StartLoading();
        // Binds once every handle is complete, or at once with the synchronous fallback when the
        // gap has closed.
        if (state.Stage == ScatterTextureStage.Warming && (gap <= 0.0 || state.AllReady()))
            state.Bind(gap <= 0.0);
        state.ReleaseWhenFar(now, !prefetch && ScatterResidencyPolicy.CanBeginDormant(gap));
    }

    /// <summary>
    /// Per-body state moving Dormant → Warming (StartLoading) → Resident (Bind) → Dormant
    /// (Release), plus the captured texture slots.
    /// </summary>
    private sealed class BodyTextures
    {
        internal readonly ScatterManager Manager;
        internal readonly CelestialBody Body;
        internal ScatterTextureStage Stage;
        internal readonly List<Binding> Bindings = new List<Binding>();
        /// <summary>
        /// Last frame BeforeCull handled, used as the once-per-frame guard.
        /// </summary>
        internal Int32 Frame = -1;
        private readonly ParallaxScatterBody definition;
        private readonly double outerRadius;
        private readonly double range;
        private double started;
        /// <summary>
        /// -1 means the far timer is not running.
        /// </summary>
        private double farSince = -1.0;

        internal BodyTextures(ScatterManager manager, CelestialBody body, ParallaxScatterBody definition,
            double outerRadius, double range)
        {
            Manager = manager;
            Body = body;
            this.definition = definition;
            this.outerRadius = outerRadius;
            this.range = range;
        }

        /// <summary>
        /// The nearer of vessel and main camera, measured to the body centre, minus outerRadius and
        /// range; zero or negative means within scatter reach. Returns false without a camera or
        /// for a non-finite result.
        /// </summary>
        internal Boolean TryGap(Vessel vessel, out double gap)
        {
            gap = 0.0;
            FlightCamera camera = FlightCamera.fetch;
            if (camera == null || camera.mainCamera == null)
                return false;
            Vector3d center = Body.position;
            double vesselDistance = Vector3d.Distance(vessel.transform.position, center);
            double cameraDistance = Vector3d.Distance(camera.mainCamera.transform.position, center);
            gap = System.Math.Min(vesselDistance, cameraDistance) - outerRadius - range;
            return ScatterResidencyPolicy.Finite(gap);
        }

        /// <summary>
        /// For each renderer of this body, pairs the three LOD materials with the config that lists
        /// their texture paths.
        /// </summary>
        internal void CaptureBindings()
        {
            foreach (ScatterRenderer renderer in Manager.activeScatterRenderers)
            {
                if (renderer.planetName != Body.bodyName)
                    continue;
                Scatter scatter = renderer.scatter;
                Capture(renderer.instancedMaterialLOD0, scatter.materialParams);
                Capture(renderer.instancedMaterialLOD1, scatter.distributionParams.lod1.materialOverride);
                Capture(renderer.instancedMaterialLOD2, scatter.distributionParams.lod2.materialOverride);
            }
        }

        /// <summary>
        /// One Binding per configured shader texture; the texture currently on the material is kept
        /// for RestoreBindings.
        /// </summary>
        private void Capture(Material material, MaterialParams config)
        {
            foreach (KeyValuePair<String, String> entry in config.shaderProperties.shaderTextures)
            {
                int property = Shader.PropertyToID(entry.Key);
                Bindings.Add(new Binding(material, property, entry.Value, material.GetTexture(property)));
            }
        }

        /// <summary>
        /// Acts only from Dormant. requesting is cleared in finally; if Invoke throws, the stage
        /// stays Dormant.
        /// </summary>
        internal void StartLoading()
        {
            if (Stage != ScatterTextureStage.Dormant)
                return;
            started = Time.realtimeSinceStartup;
            requesting = true;
            try
            {
                foreach (ScatterRenderer renderer in Manager.activeScatterRenderers)
                    if (renderer.planetName == Body.bodyName)
                        Preload.Invoke(renderer, null);
            }
            finally
            {
                requesting = false;
            }
            Stage = ScatterTextureStage.Warming;
            Log("prefetch requested " + definition.loadedTextures.Count + " handles");
        }

        /// <summary>
        /// True for an empty set.
        /// </summary>
        internal Boolean AllReady()
        {
            foreach (TextureHandle handle in definition.loadedTextures.Values)
                if (!handle.IsComplete)
                    return false;
            return true;
        }

        /// <summary>
        /// Acts only from Warming. It skips destroyed materials, empty paths and paths with no
        /// handle, and logs per-slot exceptions so the other slots still bind; the stage becomes
        /// Resident regardless. mayBlock is only logged.
        /// </summary>
        internal void Bind(Boolean mayBlock)
        {
            if (Stage != ScatterTextureStage.Warming)
                return;
            foreach (Binding binding in Bindings)
            {
                if (binding.Material == null || String.IsNullOrEmpty(binding.Path))
                    continue;
                TextureHandle handle;
                if (!definition.loadedTextures.TryGetValue(binding.Path, out handle))
                    continue;
                try
                {
                    binding.Material.SetTexture(binding.Property, handle.GetTexture());
                }
                catch (Exception error)
                {
                    Debug.LogException(error);
                }
            }
            Stage = ScatterTextureStage.Resident;
            Log("bound in " + (Time.realtimeSinceStartup - started).ToString("F3") +
                " s, synchronous fallback " + mayBlock);
        }

        /// <summary>
        /// Only a Resident body has swapped textures to undo.
        /// </summary>
        internal void RestoreBindings()
        {
            if (Stage != ScatterTextureStage.Resident)
                return;
            foreach (Binding binding in Bindings)
                if (binding.Material != null)
                    binding.Material.SetTexture(binding.Property, binding.Original);
        }

        /// <summary>
        /// When anything was requested, unfinished handles are moved aside before UnloadTextures so
        /// they are disposed only after completing.
        /// </summary>
        internal void Release()
        {
            RestoreBindings();
            if (Stage != ScatterTextureStage.Dormant)
            {
                int loaded = definition.loadedTextures.Count;
                HoldUnfinishedLoads();
                definition.UnloadTextures();
                Log("released " + loaded + " handles");
            }
            Stage = ScatterTextureStage.Dormant;
            farSince = -1.0;
        }

        /// <summary>
        /// Any frame that is not safely far, or a Dormant body, resets the timer. The first far
        /// frame starts it; later frames release once ReleaseAfter accepts the elapsed time, for
        /// example far since 100 s, at 130 s it passes 30.
        /// </summary>
        internal void ReleaseWhenFar(double now, Boolean safelyFar)
        {
            if (!safelyFar || Stage == ScatterTextureStage.Dormant)
            {
                farSince = -1.0;
                return;
            }
            if (farSince < 0.0)
                farSince = now;
            else if (ScatterResidencyPolicy.ReleaseAfter(now - farSince))
                Release();
        }

        /// <summary>
        /// Only Warming can have pending loads. Keys are collected first because the dictionary
        /// cannot change while it is enumerated.
        /// </summary>
        internal void HoldUnfinishedLoads()
        {
            if (Stage != ScatterTextureStage.Warming)
                return;
            List<String> keys = null;
            foreach (KeyValuePair<String, TextureHandle> entry in definition.loadedTextures)
                if (!entry.Value.IsComplete)
                {
                    if (keys == null) keys = new List<String>();
                    keys.Add(entry.Key);
                    closingLoads.Add(entry.Value);
                }
            if (keys != null)
                foreach (String key in keys)
                    definition.loadedTextures.Remove(key);
        }

        internal void Log(String message)
        {
            Debug.Log("[QUAMEVIK Scatter Residency] " + Body.bodyName + " " + message);
        }
    }

    /// <summary>
    /// One material texture slot: the shader property, the configured path and the texture it held
    /// before deferral.
    /// </summary>
    private sealed class Binding
    {
        internal readonly Material Material;
        internal readonly int Property;
        internal readonly String Path;
        internal readonly Texture Original;

        internal Binding(Material material, int property, String path, Texture original)
        {
            Material = material;
            Property = property;
            Path = path;
            Original = original;
        }
    }
}
