/*
 * Keeps Parallax scaled-space textures for distant bodies loaded only while some camera could see
 * them, and clears material references to bundle-loaded textures before Parallax unloads them. A
 * Harmony prefix on ScaledOnDemandComponent.UpdateVisibility sends each body through UpdateBody.
 * UpdateBody refreshes per-camera frustum planes once per frame. If a body stays outside every
 * padded frustum long enough, UpdateBody unloads it and marks it withheld. Camera.onPreCull then
 * checks withheld bodies against each camera about to render and loads them synchronously once
 * they come into view.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using KSPTextureLoader;
using Parallax;
using Parallax.Scaled_System;
using UnityEngine;
using Debug = UnityEngine.Debug;

#region Far textures
internal sealed class ParallaxFarTextureResidency
{
    private const string Log = "[QUAMEVIK Far Parallax] ";
    /// <summary>
    /// Real seconds a loaded body must stay outside every view before unloading; e.g. first seen
    /// outside at 10.0 s, it unloads on the first update at or after 12.0 s.
    /// </summary>
    private const float DelaySeconds = 2f;
    /// <summary>
    /// Fraction of camera distance added to the bounding radius in the unload test, so bodies just
    /// outside a frustum still count as in view; loading in BeforeCull uses only 0.01.
    /// </summary>
    private const float Anticipation = 0.2f;
    /// <summary>
    /// Static so the static prefix can reach the instance; while null, the prefix lets the original
    /// method run unchanged.
    /// </summary>
    private static ParallaxFarTextureResidency current;
    private readonly Dictionary<ScaledOnDemandComponent, BodyView> bodies = new Dictionary<ScaledOnDemandComponent, BodyView>();
    private readonly List<View> views = new List<View>();
    private readonly Plane[] cullPlanes = new Plane[6];
    private Camera[] cameras = new Camera[8];
    /// <summary>
    /// Frame whose planes are cached, so RefreshViews recomputes them at most once per frame
    /// however many bodies update.
    /// </summary>
    private int viewedFrame = -1;

    internal ParallaxFarTextureResidency(Harmony harmony)
    {
        var method = AccessTools.DeclaredMethod(typeof(ScaledOnDemandComponent), "UpdateVisibility");
        // Throws before patching, so a missing method leaves nothing patched.
        if (method == null) throw new MissingMethodException("Parallax ScaledOnDemandComponent.UpdateVisibility");
        harmony.Patch(method, prefix: new HarmonyMethod(typeof(ParallaxFarTextureResidency), nameof(BeforeUpdate)));
        current = this;
        Camera.onPreCull += BeforeCull;
    }

    /// <summary>
    /// Drops records keyed by components from the previous scene and forces views to be rebuilt on
    /// next use.
    /// </summary>
    internal void SceneSwitch()
    {
        bodies.Clear();
        views.Clear();
        viewedFrame = -1;
    }

    internal void Dispose()
    {
        Camera.onPreCull -= BeforeCull;
        current = null;
    }

    /// <summary>
    /// Returning false skips the original UpdateVisibility, bypassing Parallax's own load and
    /// unload decision for this body.
    /// </summary>
    private static bool BeforeUpdate(ScaledOnDemandComponent __instance)
    {
        return current == null || current.UpdateBody(__instance);
    }

    private bool UpdateBody(ScaledOnDemandComponent component)
    {
        if (component.celestialBody == null || component.scaledBody == null) return true;
        if (!bodies.TryGetValue(component, out var record))
        {
            GameObject scaled = component.celestialBody.scaledBody;
            MeshRenderer renderer = scaled == null ? null : scaled.GetComponent<MeshRenderer>();
            // Bodies without a scaled mesh renderer are left to Parallax, are not recorded, and
            // are retried on the next call.
            if (renderer == null) return true;
            record = new BodyView(component, renderer);
            bodies.Add(component, record);
        }
        // Outside flight, in map view, for the main body, with an active PQS or with a visible
        // renderer, the body resets its timer and keeps Parallax's default visibility handling.
        if (!Eligible(record))
        {
            record.OutsideSince = -1f;
            return true;
        }

        RefreshViews();
        // Also taken when no camera renders the body, since OutsideAllViews then returns false.
        if (!OutsideAllViews(record.Renderer))
        {
            record.OutsideSince = -1f;
            return true;
        }

        ParallaxScaledBody body = component.scaledBody;
        if (body.IsLoading || ParallaxScaledLoadState.IsReloading(body)) return true;
        // Skipping the original keeps an unloaded, unseen body unloaded; the flag lets BeforeCull
        // load it once a camera reaches it.
        if (!body.Loaded)
        {
            record.Withheld = true;
            return false;
        }

        float now = Time.realtimeSinceStartup;
        if (record.OutsideSince < 0f) record.OutsideSince = now;
        if (now - record.OutsideSince >= DelaySeconds)
        {
            Stopwatch timer = Stopwatch.StartNew();
            body.Unload();
            record.Withheld = true;
            Debug.Log(Log + body.planetName + " releasedMs=" + timer.Elapsed.TotalMilliseconds.ToString("F1"));
        }
        return false;
    }

    private static bool Eligible(BodyView record)
    {
        CelestialBody body = record.Component.celestialBody;
        return HighLogic.LoadedSceneIsFlight && FlightGlobals.ready && FlightGlobals.currentMainBody != null && !MapView.MapIsEnabled &&
            body != FlightGlobals.currentMainBody && (body.pqsController == null || !body.pqsController.isActive) && !record.Renderer.isVisible;
    }

    private void RefreshViews()
    {
        if (viewedFrame == Time.frameCount) return;
        viewedFrame = Time.frameCount;
        int count = Camera.allCamerasCount;
        if (cameras.Length < count) cameras = new Camera[count];
        count = Camera.GetAllCameras(cameras);
        for (int i = 0; i < count; i++)
        {
            if (views.Count <= i) views.Add(new View());
            views[i].Update(cameras[i]);
        }
        // Extra views keep their slot but lose their camera, which Relevant rejects.
        for (int i = count; i < views.Count; i++) views[i].Camera = null;
    }

    private bool OutsideAllViews(Renderer renderer)
    {
        // Stays false when no camera renders this body, so such a body is never treated as
        // outside.
        bool found = false;
        Bounds bounds = renderer.bounds;
        foreach (View view in views)
        {
            if (!Relevant(view.Camera, renderer)) continue;
            found = true;
            if (Intersects(bounds, view.Camera, view.Planes, Anticipation)) return false;
        }
        return found;
    }

    /// <summary>
    /// Runs before each camera culls, so a withheld body can load in the frame a camera first
    /// frames it rather than at the next visibility update.
    /// </summary>
    private void BeforeCull(Camera camera)
    {
        if (!HighLogic.LoadedSceneIsFlight || !FlightGlobals.ready || bodies.Count == 0) return;
        bool calculated = false;
        foreach (BodyView record in bodies.Values)
        {
            if (!record.Withheld || record.Component == null || record.Renderer == null || !Relevant(camera, record.Renderer)) continue;
            ParallaxScaledBody body = record.Component.scaledBody;
            // Loaded elsewhere since being withheld; only the flag is dropped.
            if (body.Loaded)
            {
                record.Withheld = false;
                continue;
            }
            // Planes are computed at most once per call, and only if some body needs the test.
            if (!calculated)
            {
                GeometryUtility.CalculateFrustumPlanes(camera, cullPlanes);
                calculated = true;
            }
            bool notMainBody = record.Component.celestialBody != FlightGlobals.currentMainBody;
            // The main body loads unconditionally; others load only when they would exceed
            // Parallax's pixel threshold and their bounds touch this camera's frustum.
            if (!notMainBody || (LargeEnough(record, camera) && Intersects(record.Renderer.bounds, camera, cullPlanes, 0.01f)))
            {
                Stopwatch timer = Stopwatch.StartNew();
                body.Load();
                // Stays withheld if Load did not finish, so the next cull retries.
                record.Withheld = !body.Loaded;
                Debug.Log(Log + body.planetName + " drawFallbackMs=" + timer.Elapsed.TotalMilliseconds.ToString("F1"));
            }
        }
    }

    private static bool Relevant(Camera camera, Renderer renderer)
    {
        if (camera == null || !camera.isActiveAndEnabled || !renderer.enabled || !renderer.gameObject.activeInHierarchy) return false;
        // Relevant if the culling mask includes the renderer's layer, or the camera is the
        // scaled-space camera.
        return (camera.cullingMask & (1 << renderer.gameObject.layer)) != 0 ||
            (ScaledCamera.Instance != null && camera == ScaledCamera.Instance.cam);
    }

    private static bool Intersects(Bounds bounds, Camera camera, Plane[] planes, float padding)
    {
        // Treats the bounds as a sphere: extents length plus 10%, plus distance times padding for
        // perspective cameras. E.g. extents (3,4,0) give 5.5; at distance 100 with padding 0.2 the
        // radius is 25.5, and the body is outside only if its centre lies more than 25.5 behind
        // some plane.
        float radius = bounds.extents.magnitude * 1.1f;
        if (!camera.orthographic) radius += (bounds.center - camera.transform.position).magnitude * padding;
        foreach (Plane plane in planes)
        {
            if (plane.GetDistanceToPoint(bounds.center) < -radius) return false;
        }
        return true;
    }

    private static bool LargeEnough(BodyView record, Camera camera)
    {
        // Body radius in scaled-space units, matching the renderer's bounds.
        float radius = (float)record.Component.celestialBody.Radius * ScaledSpace.InverseScaleFactor;
        float distance = (record.Renderer.bounds.center - camera.transform.position).magnitude;
        // Camera inside the sphere: the body fills the view.
        if (distance <= radius) return true;
        float tangent = Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * 0.5f);
        // Estimated on-screen diameter in pixels: r / sqrt(d² - r²) is the tangent of the angular
        // radius, divided by the tangent of half the vertical FOV, times screen height. E.g. r=3,
        // d=5, 90° FOV, 1000 px height: 3*1000/(1*4) = 750.
        return radius * Screen.height / (tangent * Mathf.Sqrt(distance * distance - radius * radius)) > ScaledOnDemandComponent.loadScreenSizePixels;
    }

    /// <summary>
    /// Withheld marks a body whose loading was suppressed or that was unloaded here; OutsideSince
    /// is the real time it was first seen outside all views, or -1 while in view.
    /// </summary>
    private sealed class BodyView
    {
        internal readonly ScaledOnDemandComponent Component;
        internal readonly MeshRenderer Renderer;
        internal bool Withheld;
        internal float OutsideSince = -1f;
        internal BodyView(ScaledOnDemandComponent component, MeshRenderer renderer)
        {
            Component = component;
            Renderer = renderer;
        }
    }

    private sealed class View
    {
        internal Camera Camera;
        internal readonly Plane[] Planes = new Plane[6];
        internal void Update(Camera camera)
        {
            Camera = camera;
            GeometryUtility.CalculateFrustumPlanes(camera, Planes);
        }
    }
}

/// <summary>
/// Prefixes both Parallax Unload methods so materials stop referencing textures that are about to
/// be released; the prefixes return nothing, so Unload still runs afterwards.
/// </summary>
internal static class ParallaxReleasedTextureBindings
{
    internal static void Install(Harmony harmony)
    {
        harmony.Patch(AccessTools.DeclaredMethod(typeof(ParallaxTerrainBody), "Unload"), prefix: new HarmonyMethod(typeof(ParallaxReleasedTextureBindings), nameof(BeforeTerrainUnload)));
        harmony.Patch(AccessTools.DeclaredMethod(typeof(ParallaxScaledBody), "Unload"), prefix: new HarmonyMethod(typeof(ParallaxReleasedTextureBindings), nameof(BeforeScaledUnload)));
    }

    private static void BeforeTerrainUnload(ParallaxTerrainBody __instance)
    {
        // Only a fully loaded body has bindings to clear.
        if (!__instance.Loaded || __instance.IsLoading) return;
        ParallaxMaterials materials = __instance.parallaxMaterials;
        // Every terrain material variant is checked, since any of them may hold the same texture.
        Material[] slots = { materials.parallaxLow, materials.parallaxMid, materials.parallaxHigh, materials.parallaxLowMid, materials.parallaxMidHigh, materials.parallaxFull };
        Clear(__instance.planetName, "terrain", __instance.loadedTextures, slots, null);
    }

    private static void BeforeScaledUnload(ParallaxScaledBody __instance)
    {
        // Also skipped during a reload, the same check UpdateBody makes.
        if (!__instance.Loaded || __instance.IsLoading || ParallaxScaledLoadState.IsReloading(__instance)) return;
        Clear(__instance.planetName, "scaled", __instance.loadedTextures, new[] { __instance.scaledMaterial }, __instance.shadowCasterMaterial);
    }

    private static void Clear(string body, string stage, Dictionary<string, TextureHandle> handles, Material[] materials, Material shadowCaster)
    {
        int cleared = 0;
        foreach (var entry in handles)
        {
            TextureHandle handle = entry.Value;
            // Only completed, error-free handles that came from an asset bundle are considered.
            if (handle == null || !handle.IsComplete || handle.IsError || string.IsNullOrEmpty(handle.AssetBundle)) continue;
            Texture expected = handle.GetTexture();
            if (expected == null) continue;
            // The dictionary key serves as the shader property name.
            int property = Shader.PropertyToID(entry.Key);
            foreach (Material material in materials) cleared += ClearSlot(material, property, expected);
            // The shadow caster material is checked only for the height map.
            if (entry.Key == "_HeightMap") cleared += ClearSlot(shadowCaster, property, expected);
        }
        if (cleared > 0) Debug.Log("[QUAMEVIK Released Parallax Bindings] " + body + " " + stage + " slots=" + cleared);
    }

    private static int ClearSlot(Material material, int property, Texture expected)
    {
        // A slot is cleared only while it still holds exactly the handle's texture, so textures
        // assigned elsewhere stay; a null material clears nothing.
        if (material == null || !material.HasProperty(property) || material.GetTexture(property) != expected) return 0;
        material.SetTexture(property, null);
        return 1;
    }
}
#endregion
