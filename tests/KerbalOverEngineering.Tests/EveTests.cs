// Cloud (EVE) add-ons on the EVE stand-in (issue 5): each test makes its own EVE data and checks
// the add-on's effect, plus one case the add-on's own code leaves alone; GATE add-ons their refusal.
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

        [Fact]
        public void TargetLifetimeRetiresReleasedTargetsAndDeadCameras()
        {
            var registry = DeferredRaymarchedVolumetricCloudsRenderer.CameraToDeferredRaymarchedVolumetricCloudsRenderer;
            var live = new GameObject("live camera", typeof(Camera));
            Object.DontDestroyOnLoad(live);
            var dead = new GameObject("dead camera", typeof(Camera));
            var deadCamera = dead.GetComponent<Camera>();
            var kept = live.AddComponent<DeferredRaymarchedVolumetricCloudsRenderer>();
            var gone = dead.AddComponent<DeferredRaymarchedVolumetricCloudsRenderer>();
            kept.Initialize();
            gone.Initialize();
            var released = (RenderTexture)Get(kept, "newRaysRT");
            var history = ((History<RenderTexture>)Get(kept, "historyRT")).array.Cast<RenderTexture>().ToArray();
            var material = (Material)Get(gone, "unpackRaysMaterial");
            var buffers = ((History<CommandBuffer>)Get(gone, "commandBuffer")).array.Cast<CommandBuffer>().ToArray();

            kept.ReleaseRenderTextures();
            Object.Destroy(dead);
            // The renderer's OnDestroy runs at the end of this frame, its materials go at the next.
            Runner.Frames(2);
            Assert.True(released == null);
            Assert.True(history.All(texture => texture == null));
            Assert.Null(Get(kept, "newRaysRT"));
            Assert.True(material == null && buffers.All(buffer => buffer.Disposed));
            Assert.True(registry.ContainsKey(deadCamera));

            Runner.LoadScene(GameScenes.SPACECENTER);
            Assert.False(registry.ContainsKey(deadCamera));
            // The live camera is not pruned.
            Assert.Same(kept, registry[live.GetComponent<Camera>()]);
            Object.Destroy(live);
            Runner.Frames(1);
        }

        [Fact]
        public void CurveBakeHoistsTheLerpsWithTheSameColumns()
        {
            var volume = new CloudsRaymarchedVolume();
            volume.cloudTypes.Add(new CloudType { NoiseEdgeHardness = 0.3f, Density = 0.8f, DensityCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 1f)) });
            volume.cloudTypes.Add(new CloudType { NoiseEdgeHardness = 0.9f, Density = 0.4f });
            volume.cloudTypes.Add(new CloudType { NoiseEdgeHardness = 0.5f, Density = 1.2f, DensityCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.2f)) });
            long columns = EveCurveBakeFix.EveCurveKernel.Columns, fallback = EveCurveBakeFix.EveCurveKernel.Fallback;
            volume.BakeCurvesTexture(128);
            Assert.Equal(columns + 128, EveCurveBakeFix.EveCurveKernel.Columns);
            Assert.Equal(0f, volume.EvaluateDensityValue(1, 0.5f, 0f, 1f));
            Assert.Equal(0.5f, volume.EvaluateDensityValue(0, 0.5f, 0f, 1f));
            Assert.True(Owned(AccessTools.Method(typeof(CloudsRaymarchedVolume), "EvaluateDensityValue"), "StockOverEngineering.Eve.DensityCurveLength"));

            // The hoisted column against the original one, on the same random input.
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

        static GameDatabase.TextureInfo WriteDds(string name, int size, uint fourCC, int blockBytes, out byte[] payload)
        {
            string path = Path.Combine(Path.GetTempPath(), "eve-" + name + ".dds");
            payload = new byte[size / 4 * (size / 4) * blockBytes];
            new System.Random(size).NextBytes(payload);
            var header = new byte[128];
            BitConverter.GetBytes(0x20534444u).CopyTo(header, 0);
            BitConverter.GetBytes(size).CopyTo(header, 12);
            BitConverter.GetBytes(size).CopyTo(header, 16);
            BitConverter.GetBytes(1).CopyTo(header, 28);
            BitConverter.GetBytes(fourCC).CopyTo(header, 84);
            File.WriteAllBytes(path, header.Concat(payload).ToArray());
            return new GameDatabase.TextureInfo(new UrlDir.UrlFile { fullPath = path, url = name }, null, false, true, true);
        }

        [Fact]
        public void DdsUploadPinsTheFileInsteadOfCopyingIt()
        {
            long pinned = (long)Get(typeof(Quamevik.Menu.CloudDdsUpload), "pinnedBytes");
            var large = WriteDds("large", 512, 0x35545844, 16, out byte[] largePayload);
            TextureConverter.DDSToTexture(large, false, Vector2.zero, null, false);
            Assert.Equal(TextureFormat.DXT5, large.texture.format);
            Assert.Equal(largePayload, large.texture.GetRawTextureData());
            Assert.Equal(pinned + largePayload.Length, (long)Get(typeof(Quamevik.Menu.CloudDdsUpload), "pinnedBytes"));
            // Below 256 KiB the payload keeps the copying read.
            var small = WriteDds("small", 64, 0x31545844, 8, out byte[] smallPayload);
            TextureConverter.DDSToTexture(small, false, Vector2.zero, null, false);
            Assert.Equal(smallPayload, small.texture.GetRawTextureData());
            Assert.Equal(pinned + largePayload.Length, (long)Get(typeof(Quamevik.Menu.CloudDdsUpload), "pinnedBytes"));
            File.Delete(large.file.fullPath);
            File.Delete(small.file.fullPath);
        }

        [Fact]
        public void AlphaNamesAreCachedWithTheSameMaterial()
        {
            Assert.True(Owned(AccessTools.Method(typeof(TextureWrapper), "SetAlphaMask"), "StockOverEngineering.Eve.AlphaNames"));
            var wrapper = new TextureWrapper { isAlphaMap = true, alphaMask = AlphaMaskEnum.ALPHAMAP_G };
            var material = new Material(Shader.Find("EVE/Cloud"));
            // 3 has cached names; 20 is past the cache and built on the call.
            foreach (int i in new[] { 3, 20 }) {
                wrapper.SetAlphaMask(material, i);
                Assert.True(material.IsKeywordEnabled("ALPHAMAP_" + i) && material.IsKeywordEnabled("ALPHAMAP_G_" + i));
                Assert.Equal(new Vector4(0f, 1f, 0f, 0f), material.GetVector("alphaMask" + i));
                Assert.Equal(1f, material.GetFloat("useAlphaMask" + i));
            }
            new TextureWrapper { alphaMask = AlphaMaskEnum.ALPHAMAP_G }.SetAlphaMask(material, 3);
            Assert.False(material.IsKeywordEnabled("ALPHAMAP_3") || material.IsKeywordEnabled("ALPHAMAP_G_3"));
            Assert.Equal(0f, material.GetFloat("useAlphaMask3"));
        }

        static ConfigNode Layer(string name, bool flat, bool volume)
        {
            var node = new ConfigNode("OBJECT");
            node.AddValue("name", name);
            if (flat) node.AddNode("layer2D");
            if (volume) node.AddNode("layerRaymarchedVolumeV5");
            return node;
        }

        [Fact]
        public void MainMenuDefersVolumetricLayersAndInsertsThemInOrder()
        {
            Runner.LoadScene(GameScenes.MAINMENU);
            var handler = new CelestialBodyCloudsHandler();
            var all = new List<CloudsObject>();
            handler.ApplyConfigNode(Layer("volume-first", false, true), all);
            // A layer with a 2D part is loaded at the menu.
            handler.ApplyConfigNode(Layer("flat", true, false), all);
            handler.ApplyConfigNode(Layer("volume-last", false, true), all);
            Assert.Equal(new[] { "flat" }, all.Select(layer => layer.name));
            Assert.False(handler.Update(all));
            Runner.LoadScene(GameScenes.SPACECENTER);
            Assert.True(handler.Update(all));
            Assert.Equal(new[] { "volume-first", "flat", "volume-last" }, all.Select(layer => layer.name));
            Assert.Equal(all, handler.cloudsObjects);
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
        }
    }
}
