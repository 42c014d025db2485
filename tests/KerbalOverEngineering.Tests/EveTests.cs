// Cloud (EVE) add-ons on the EVE stand-in (issues 5, 16): each test checks the add-on's effect on
// the stand-in cloud pack that the game loads (GameData/CloudPack), in this session and in the quit
// lines of a plain start, plus one case the add-on's own code leaves alone; GATE add-ons their refusal.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Atmosphere;
using HarmonyLib;
using Host;
using UnityEngine;
using UnityEngine.Rendering;
using Utils;
using Xunit;
using Object = UnityEngine.Object;

namespace KerbalOverEngineering.Tests
{
    [Collection("Game")]
    public class EveTests
    {
        // The EVE stand-in is loaded by the host from GameData, so it resolves only after boot.
        public EveTests() { Session.Start(); }

        static object Get(object owner, string field) =>
            AccessTools.Field(owner as Type ?? owner.GetType(), field).GetValue(owner is Type ? null : owner);

        static bool Owned(MethodBase method, string id) => Harmony.GetPatchInfo(method)?.Owners.Contains(id) == true;

        // A plain start of the game with the stand-in cloud pack, its 005 menu diagnostics on.
        static readonly Lazy<string> Start = new Lazy<string>(() => {
            Environment.SetEnvironmentVariable("RALNOTRA_MEASURE_CLOUD_MENU", "1");
            try { return Session.RunHost(Session.GameRoot); }
            finally { Environment.SetEnvironmentVariable("RALNOTRA_MEASURE_CLOUD_MENU", null); }
        });

        static CloudsObject Layer(string name)
        {
            Runner.LoadScene(GameScenes.SPACECENTER);
            return EVEManager.GenericEVEManager<CloudsObject>.GetObjectList().Single(layer => layer.name == name);
        }

        static byte[] Payload(string texture) =>
            File.ReadAllBytes(Path.Combine(Session.GameRoot, "GameData", "CloudPack", "Textures", texture + ".dds")).Skip(128).ToArray();

        [Fact]
        public void TargetLifetimeRetiresTheRenderersOfEachSceneCamera()
        {
            Runner.LoadScene(GameScenes.SPACECENTER);
            var registry = DeferredRaymarchedVolumetricCloudsRenderer.CameraToDeferredRaymarchedVolumetricCloudsRenderer;
            var camera = GameObject.Find("Camera 00").GetComponent<Camera>();
            var renderer = registry[camera];
            var textures = ((History<RenderTexture>)Get(renderer, "historyRT")).array.Cast<RenderTexture>().Append((RenderTexture)Get(renderer, "newRaysRT")).ToArray();
            var material = (Material)Get(renderer, "unpackRaysMaterial");
            var buffers = ((History<CommandBuffer>)Get(renderer, "commandBuffer")).array.Cast<CommandBuffer>().ToArray();
            // Leaving the space centre destroys its camera with the renderer; the flight camera gets its own.
            Runner.LoadScene(GameScenes.FLIGHT);
            Assert.True(textures.All(texture => texture == null) && material == null && buffers.All(buffer => buffer.Disposed));
            Assert.Null(Get(renderer, "newRaysRT"));
            Assert.False(registry.ContainsKey(camera));
            Assert.Contains(GameObject.Find("Camera 00").GetComponent<Camera>(), registry.Keys);
            Assert.Contains("[QUAMEVIK EVE Target Lifetime] Retired textures=8, materials=4, command buffers=4, cameras=2", Start.Value);
        }

        [Fact]
        public void CurveBakeHoistsTheLerpsWithTheSameColumns()
        {
            var volume = Layer("Kerbin-cumulus").layerRaymarchedVolume;
            Assert.Equal(128, volume.curveTexture.width);
            Assert.Contains("[QUAMEVIK EVE Curve Bake] mode=3; columns=128; checks=0; mismatches=0; fallback=0;", Start.Value);
            // The second cloud type has no density curve.
            Assert.Equal(0f, volume.EvaluateDensityValue(1, 0.5f, 0f, 1f));
            Assert.Equal(1f, volume.EvaluateDensityValue(0, 0.4f, 0f, 1f));
            Assert.True(Owned(AccessTools.Method(typeof(CloudsRaymarchedVolume), "EvaluateDensityValue"), "StockOverEngineering.Eve.DensityCurveLength"));

            // The hoisted column against the original one, on the same random input.
            long fallback = EveCurveBakeFix.EveCurveKernel.Fallback;
            var random = new System.Random(5);
            var input = Enumerable.Range(0, 128 * 128).Select(i => new Color((float)random.NextDouble(), 0f, 0f, 1f)).ToArray();
            Color[] Bake(int resolution, bool original)
            {
                var closure = Activator.CreateInstance(EveCurveBakeFix.EveCurveKernel.Target.DeclaringType);
                var output = new Color[128 * 128];
                var fields = Traverse.Create(closure);
                fields.Field("<>4__this").SetValue(volume);
                fields.Field("resolution").SetValue(resolution);
                fields.Field("curvesColors").SetValue(input);
                fields.Field("accumulatedVerticalCoverageColors").SetValue(output);
                for (int x = 0; x < resolution; x++)
                    if (original) EveCurveBakeFix.EveCurveKernel.OriginalColumn(closure, x);
                    else EveCurveBakeFix.EveCurveKernel.Target.Invoke(closure, new object[] { x });
                return output;
            }
            Assert.Equal(Bake(128, true), Bake(128, false));
            // A resolution other than 128 is left to the original baker.
            Bake(64, false);
            Assert.Equal(fallback + 64, EveCurveBakeFix.EveCurveKernel.Fallback);
        }

        [Fact]
        public void DdsUploadPinsTheFileInsteadOfCopyingIt()
        {
            Texture2D coverage = Layer("Kerbin-cumulus").layerRaymarchedVolume.coverageMap.texture;
            Assert.Equal(TextureFormat.DXT5, coverage.format);
            Assert.Equal(Payload("kerbin-coverage"), coverage.GetRawTextureData());
            // Only the coverage map is 256 KiB or more; the dust texture keeps the copying read.
            Assert.Equal(Payload("kerbin-coverage").Length, (long)Get(typeof(Quamevik.Menu.CloudDdsUpload), "pinnedBytes"));
            Assert.Equal(Payload("duna-dust"), Layer("Duna-dust").layer2D.mainTexture.texture.GetRawTextureData());
            Assert.Contains("[QUAMEVIK EVE DDS] Mapped 0 files, uploaded 0 mapped bytes and 262144 pinned bytes.", Start.Value);
        }

        [Fact]
        public void AlphaNamesAreCachedWithTheSameMaterial()
        {
            Assert.True(Owned(AccessTools.Method(typeof(TextureWrapper), "SetAlphaMask"), "StockOverEngineering.Eve.AlphaNames"));
            // The dust layer's configured mask (alpha channel) on its material, through the cached names.
            Material material = Layer("Duna-dust").layer2D.material;
            Assert.Equal(new[] { "ALPHAMAP_0", "ALPHAMAP_A_0" }, material.shaderKeywords.OrderBy(k => k));
            Assert.Equal(new Vector4(0f, 0f, 0f, 1f), material.GetVector("alphaMask0"));
            Assert.Equal(1f, material.GetFloat("useAlphaMask0"));
            // 20 is past the cache and built on the call.
            new TextureWrapper { isAlphaMap = true, alphaMask = AlphaMaskEnum.ALPHAMAP_G }.SetAlphaMask(material, 20);
            Assert.True(material.IsKeywordEnabled("ALPHAMAP_20") && material.IsKeywordEnabled("ALPHAMAP_G_20"));
            Assert.Equal(new Vector4(0f, 1f, 0f, 0f), material.GetVector("alphaMask20"));
        }

        [Fact]
        public void MainMenuDefersVolumetricLayersAndInsertsThemInOrder()
        {
            string[] lines = Start.Value.Split('\n');
            int Line(string text) => Array.FindIndex(lines, line => line.Contains(text));
            // Kerbin's volumetric layer waits at the menu while Duna's 2D layer loads, and loads at the space centre.
            Assert.InRange(Line("[RALNOTRA Cloud Menu] Deferred Kerbin-cumulus"), 0, Line("[EVE] Loaded clouds Duna-dust"));
            Assert.InRange(Line("[EVE] Loaded clouds Kerbin-cumulus"), Line("Loading scene SPACECENTER"), Line("Loading scene FLIGHT"));
            Assert.True(Line("[RALNOTRA Cloud Menu] Loaded 1 deferred layers") > Line("[EVE] Loaded clouds Kerbin-cumulus"));
            // Laythe's volumetric layer, deferred after Duna's, keeps its slot after Kerbin's is inserted before it.
            Assert.InRange(Line("[RALNOTRA Cloud Menu] Deferred Laythe-haze"), Line("[EVE] Loaded clouds Duna-dust"), Line("Loading scene SPACECENTER"));
            Layer("Kerbin-cumulus");
            Assert.Equal(new[] { "Kerbin-cumulus", "Duna-dust", "Laythe-haze" }, EVEManager.GenericEVEManager<CloudsObject>.GetObjectList().Select(layer => layer.name));
        }

        [Fact]
        public void RenderTextureBackingRefusesOffWindows()
        {
            Assert.True(Session.Logged("[QUAMEVIK EVE Backing] Compressed cloud texture backing requires Windows and D3D11."));
            Assert.DoesNotContain("StockOverEngineering.Eve.CompressedBacking", Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners));
        }

        [Fact]
        public void ParticleAddOnsRefuseTheUnknownEveMethods()
        {
            // Their fingerprints do not match the stand-in, and they refuse without a message.
            Runner.LoadScene(GameScenes.FLIGHT);
            GameObject camera = GameObject.Find("Camera 00");
            Assert.NotNull(camera.GetComponent<ParticleField.ParticleFieldRenderer>());
            Assert.Equal(256 * 4, camera.GetComponentInChildren<MeshFilter>().sharedMesh.vertices.Length);
            Runner.LoadScene(GameScenes.MAINMENU);
            foreach (var method in new MethodBase[] {
                AccessTools.Method(typeof(ParticleField.ParticleFieldRenderer), "EnableForThisFrame"),
                AccessTools.Method(typeof(ParticleField), "createMesh"), AccessTools.Method(typeof(ParticleField), "InitGameObjects") })
                Assert.Null(Harmony.GetPatchInfo(method));
            Assert.DoesNotContain(Object.FindObjectsOfType<MonoBehaviour>(), addon => addon.GetType().Name.StartsWith("EveParticle"));
        }

        [Fact]
        public void CloudTilesRefuseWithoutTheNativeLibrary()
        {
            Assert.Contains(Session.Lines("[RALNOTRA Cloud Tiles] "), line => line.Contains("RALNOTRA.SharedTextureTiles.dll.bin"));
            Assert.False(Owned(AccessTools.Method(typeof(TextureConverter), "DDSToTexture"), "ralnotra.resource-cloud-tiles"));
            // IdenticalDatabaseTextures stops at the same library before comparing any texture.
            Assert.Contains(Session.Lines("[RALNOTRA Texture Shares] "), line => line.Contains("RALNOTRA.SharedTextureTiles.dll.bin"));
        }
    }
}
