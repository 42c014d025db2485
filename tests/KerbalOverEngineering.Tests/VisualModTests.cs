// The Deferred, PlanetShine, FreeIVA/CameraTools and Scatterer add-ons as the host starts
// them, on the mod stand-ins (JOBS.md A09, A10, A14, A15, A16, A19, A49, A54, A64).
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Host;
using UnityEngine;
using Xunit;

namespace KerbalOverEngineering.Tests
{
    [Collection("Game")]
    public class VisualModTests
    {
        // Booted before a test's body is compiled, so the mod stand-ins it names resolve to the
        // assemblies the host loaded.
        public VisualModTests() { Session.Start(); }

        /// <summary>
        /// Takes the first host plugin assembly that defines the type. First throws if no assembly
        /// defines it.
        /// </summary>
        internal static Type PluginType(string name) =>
            Runner.Plugins.Select(a => a.GetType(name, false)).First(t => t != null);

        /// <summary>
        /// A property is preferred and read without args. Only when no property has that name is a
        /// method invoked with args.
        /// </summary>
        internal static object Static(string type, string member, params object[] args)
        {
            Type owner = PluginType(type);
            const BindingFlags all = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            PropertyInfo property = owner.GetProperty(member, all);
            return property != null ? property.GetValue(null) : owner.GetMethod(member, all).Invoke(null, args);
        }

        /// <summary>
        /// True only when Harmony lists the given owner id. A method with no patches gives null,
        /// and so false.
        /// </summary>
        internal static bool PatchedBy(MethodBase method, string owner) =>
            Harmony.GetPatchInfo(method)?.Owners.Contains(owner) ?? false;

        [Fact]
        public void DeferredSsrFixRefusesTheUnreviewedLifecycle()
        {
            Assert.True(Session.Logged("[QUAMEVIK Deferred SSR] The Deferred SSR camera lifecycle has changed."));
            // Start must carry no Harmony patches at all.
            Assert.Null(Harmony.GetPatchInfo(AccessTools.Method(typeof(global::Deferred.ScreenSpaceReflections), "Start")));
        }

        [Fact]
        public void DeferredSubscribesItsCameraHandlerOnce()
        {
            Runner.LoadScene(GameScenes.SPACECENTER);
            var deferred = UnityEngine.Object.FindObjectOfType<global::Deferred.Deferred>();
            deferred.HandleCameras(); // a repeated subscription, which SubscribeOnce refuses
            var events = (IList)AccessTools.Field(typeof(EventData<CameraManager.CameraMode>), "events").GetValue(GameEvents.OnCameraChange);
            // Counts the handlers whose delegate target is this Deferred instance. There must be
            // one, even after the repeated subscription above.
            int handlers = events.Cast<object>().Count(e =>
                ((Delegate)AccessTools.Field(e.GetType(), "evt").GetValue(e)).Target == deferred);
            Assert.Equal(1, handlers);
            // Firing the event must still reach that single handler.
            GameEvents.OnCameraChange.Fire(CameraManager.CameraMode.IVA);
            Assert.Equal(CameraManager.CameraMode.IVA, deferred.lastMode);
            Assert.True(Session.Logged("[RALNOTRA Deferred Camera] Deduplicates camera change subscriptions."));
        }

        [Fact]
        public void PlanetShineLightsMergeIntoOne()
        {
            Runner.LoadScene(GameScenes.FLIGHT);
            var planetShine = UnityEngine.Object.FindObjectOfType<global::PlanetShine.PlanetShine>();
            MethodInfo update = AccessTools.Method(planetShine.GetType(), "UpdateAlbedoLights");
            Light[] lights = global::PlanetShine.PlanetShine.albedoLights.Select(o => o.GetComponent<Light>()).ToArray();
            // Lights of different colours are not merged: each keeps its own setup.
            lights[1].color = Color.red;
            // Lights of different colours are each left enabled.
            update.Invoke(planetShine, null);
            Assert.All(lights, light => Assert.True(light.enabled));
            // The expected merged light is the vector sum of each light's intensity times its
            // forward direction.
            Vector3 total = lights.Aggregate(Vector3.zero, (sum, light) => sum + light.intensity * light.transform.forward);
            lights[1].color = lights[0].color;
            update.Invoke(planetShine, null);
            // With the colours made equal, exactly one light stays enabled.
            Light merged = Assert.Single(lights, light => light.enabled);
            // The merged light's intensity matches the length of that sum to four decimal places,
            // and its direction is within 0.1 degrees.
            Assert.Equal(total.magnitude, merged.intensity, 4);
            Assert.True(Vector3.Angle(total, merged.transform.forward) < 0.1f);
            Assert.True(Session.Logged("[RALNOTRA PlanetShine] Single-source reflected lighting installed."));
        }

        [Fact]
        public void OptionalInteriorPatchesRefuseUnreviewedFreeIvaAndCameraTools()
        {
            // FreeIvaSupported is a method that takes a patch id. CameraTools' Supported is read
            // as a property.
            Assert.False((bool)Static("Quamevik.Menu.OptionalInteriorPatches", "FreeIvaSupported", "freeiva-renderer-visits"));
            Assert.False((bool)Static("Quamevik.Menu.OptionalInteriorPatches", "FreeIvaSupported", "freeiva-hatch-refresh"));
            Assert.False((bool)Static("Quamevik.Menu.CameraToolsToolbar", "Supported"));
            Assert.Null(Harmony.GetPatchInfo(AccessTools.Method(typeof(global::FreeIva.InternalModuleFreeIva), "SetIsCurrentModule")));
            Assert.False(Session.Logged("[QUAMEVIK Optional] Installed"));
        }

        [Fact]
        public void ScattererMotionMatricesRefusesTheUnreviewedComparison()
        {
            Assert.True(Session.Logged("[QUAMEVIK Scatterer Motion] A different Scatterer vessel-motion path is active."));
            // UnavailableReason is read as a property here.
            Assert.Equal("A different Scatterer vessel-motion path is active.", Static("Quamevik.Menu.ScattererMotionMatrices", "UnavailableReason"));
        }

        [Fact]
        public void VisualBugfixesRefuseWithoutTheNativePatch()
        {
            // No property takes an argument, so Static calls VisualBugfixes' UnavailableReason as
            // a method with the patch id.
            Assert.Equal("The QUAMEVIK shader patch is missing.", Static("Quamevik.Menu.VisualBugfixes", "UnavailableReason", "scatterer-horizon-seam"));
            Assert.False(Session.Logged("[QUAMEVIK Bugfixes] Installed"));
        }

        [Fact]
        public void ScattererAtlasUploadNeedsKernel32ForTheMappedPath()
        {
            Assert.True(Session.Logged("[RALNOTRA Scatterer Atlas] Mapped texture upload installed."));
            var node = new GameObject("sky").AddComponent<global::Scatterer.SkyNode>();
            // A 4×2 atlas has 8 pixels.
            node.atlasWidth = 4; node.atlasHeight = 2;
            string file = Path.GetTempFileName();
            try {
                // A float atlas is not one the mapped path takes: its bytes are read as before.
                byte[] bytes = Enumerable.Range(0, 128).Select(i => (byte)i).ToArray();
                File.WriteAllBytes(file, bytes);
                node.atlasFormat = TextureFormat.RGBAFloat;
                node.LoadPrecomputedAtmo(file);
                // The raw texture data must be the file's bytes unchanged.
                Assert.Equal(bytes, node.transmittance.GetRawTextureData());
                // A half-float atlas takes the mapped path, which needs kernel32 (Windows).
                node.atlasFormat = TextureFormat.RGBAHalf;
                Assert.Throws<DllNotFoundException>(() => node.LoadPrecomputedAtmo(file));
            } finally {
                // Removes the temp file and the node even when an assert fails.
                File.Delete(file);
                UnityEngine.Object.Destroy(node.gameObject);
            }
        }

        [Fact]
        public void ScattererNativeMotionModeRefusesWithoutTheReviewedPlayer()
        {
            // The UnityPlayer.dll hash gate returns without a word; nothing is patched.
            Assert.False(Session.Logged("[RALNOTRA Scatterer] Uses verified native renderer matrix"));
            // Patches under other owners are allowed; only the native-motion-mode owner must be
            // absent.
            Assert.False(PatchedBy(AccessTools.Method(typeof(global::Scatterer.TemporalAntiAliasing), "UpdateVesselRendererMotionModes"),
                "ralnotra.scatterer.native-motion-mode"));
        }

        [Fact]
        public void OrphanSunflareHooksAreDestroyedWhenFlightIsReady()
        {
            // Visiting the space centre first leaves its sunflare hook behind when flight loads.
            Runner.LoadScene(GameScenes.SPACECENTER);
            Runner.LoadScene(GameScenes.FLIGHT);
            var hooks = UnityEngine.Object.FindObjectsOfType<global::Scatterer.SunflareCameraHook>();
            // The hook of this flight's live flare is kept; the space centre's orphan is gone.
            var hook = Assert.Single(hooks);
            // Unity's overloaded != treats a destroyed flare as null, so this requires a flare
            // that is still alive.
            Assert.True(hook.flare != null);
            Assert.True(Session.Logged("sunflare camera hooks without live owners."));
        }
    }
}
