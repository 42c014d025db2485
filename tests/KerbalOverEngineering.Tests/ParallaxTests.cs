// The Parallax payload (046) that 062 ParallaxStartup loads, driven through the ParallaxContinued
// and KSPTextureLoader stand-ins and the host's stock world.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Host;
using KSP.UI.Screens;
using Parallax;
using UnityEngine;
using Xunit;

namespace KerbalOverEngineering.Tests
{
    [Collection("Game")]
    public class ParallaxTests
    {
        /// <summary>
        /// Resolves a type by name from the loaded StockOverEngineering.ParallaxResidency assembly,
        /// so the tests reach the payload's internals by reflection.
        /// </summary>
        private static Type Payload(string name) => Session.Loaded("StockOverEngineering.ParallaxResidency", name);

        /// <summary>
        /// Invokes a payload method by type name and method name through Session.Call; the tests
        /// use it for entry points such as PrepareJool and Register.
        /// </summary>
        private static object Call(string type, string method, params object[] args) => Session.Call(Payload(type), method, args);

        [Fact]
        public void StartupBindsThePayloadAndStartsTheMemoryJobs()
        {
            Session.Start();
            Assert.True(Session.Logged("[QUAMEVIK Parallax] Texture and scatter memory enabled"));
            // Single demands exactly one install line, so a repeated install in the same session
            // fails the test.
            Assert.Single(Session.Lines("[QUAMEVIK Scatter Residency] Installed"));
            Assert.True(Session.Logged("[QUAMEVIK Shared Scatter Meshes] Installed"));
            // A profile entry outside GameData keeps its original file.
            Assert.True(Session.Logged("[QUAMEVIK Parallax] Original bundle: ../KSP_Data/sharedassets1.assets.resS (Bundle is outside GameData)"));
        }

        [Fact]
        public void JoolRgbaCacheExpandsTheVerifiedRange()
        {
            Session.Start();
            // The cache path lives in a private static field and is read by reflection.
            string rgba = (string)Payload("ParallaxSettings").GetField("JoolRgba", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            byte[] expanded = File.ReadAllBytes(rgba);
            // Every 3-byte RGB pixel becomes 4 bytes, so the file is JoolBytes / 3 * 4 long; 300
            // source bytes would give 400.
            Assert.Equal(StockWorld.JoolBytes / 3 * 4, expanded.Length);
            byte[] source = File.ReadAllBytes(Path.Combine(Application.dataPath, StockWorld.AssetFile));
            // The first expanded pixel is the three source bytes at offset StockWorld.DunaBytes in
            // the asset file, followed by alpha 255, so the expanded range starts at that offset.
            Assert.Equal(new byte[] { source[StockWorld.DunaBytes], source[StockWorld.DunaBytes + 1], source[StockWorld.DunaBytes + 2], 255 }, expanded.Take(4).ToArray());
            // A profile whose RGBA digest does not match the source is refused.
            string dir = Path.Combine(Path.GetTempPath(), "jool-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Reuses the fields of the shipped profile; field 4 holds the RGBA digest that the
            // refused case replaces below.
            string[] fields = File.ReadAllText(Path.Combine(Session.PluginData, "Parallax", "jool.tsv")).Split('\t');
            // A profile ending in a line break reads the same.
            File.WriteAllText(Path.Combine(dir, "jool.tsv"), string.Join("\t", fields) + "\n");
            // The newline-terminated profile must make PrepareJool produce exactly the bytes of
            // the session's cache.
            Assert.Equal(expanded, File.ReadAllBytes((string)Call("QuamevikParallaxRelease", "PrepareJool", dir, Application.dataPath)));
            // A digest field that does not match the source makes PrepareJool throw
            // InvalidDataException with the message checked below.
            fields[4] = new string('0', 64);
            File.WriteAllText(Path.Combine(dir, "jool.tsv"), string.Join("\t", fields));
            var error = Assert.Throws<InvalidDataException>(() => Call("QuamevikParallaxRelease", "PrepareJool", dir, Application.dataPath));
            Assert.Equal("Jool texture differs from the verified source", error.Message);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void StockAdapterLetsTheGasGiantRetireThroughTheRgbaCache()
        {
            Session.Start();
            // In flight the Jool texture is retired: its material slot is empty and the texture is
            // not resident.
            Host.Runner.LoadScene(GameScenes.FLIGHT);
            Material jool = StockWorld.JoolRenderer.sharedMaterial;
            Assert.Null(jool.GetTexture("_MainTex"));
            Assert.False(UnityEngine.Object.IsResident(StockWorld.Jool));
            // Map view shows Jool at any size: it comes back through an upload of the RGBA cache.
            MapView.EnterMapView();
            // The upload finishes asynchronously, so this polls up to 400 frames with a 5 ms sleep
            // after each and stops as soon as the slot is filled.
            for (int i = 0; i < 400 && jool.GetTexture("_MainTex") == null; i++) { Host.Runner.Frames(1); System.Threading.Thread.Sleep(5); }
            MapView.ExitMapView();
            var uploaded = (Texture2D)jool.GetTexture("_MainTex");
            // The restored texture is a new RGBA32 object built from the cache, not the retired
            // original, and it keeps the name Jool00.
            Assert.NotSame(StockWorld.Jool, uploaded);
            Assert.Equal(TextureFormat.RGBA32, uploaded.format);
            Assert.Equal("Jool00", uploaded.name);
            Assert.True(Session.Logged("restored Jool00 reason=gas giant prewarm"));
            // The restore log line must name the asynchronous GPU upload as its source.
            Assert.Contains(Session.Lines("restored Jool00 reason=gas giant prewarm"), line => line.EndsWith("source=asynchronous GPU"));
            // Returns to the main menu before the Register check, so later tests start outside
            // flight.
            Host.Runner.LoadScene(GameScenes.MAINMENU);
            // A second replacement integration is refused by the stock residency.
            Assert.Throws<InvalidOperationException>(() => Call("ParallaxStockTextureIntegration", "Register"));
        }

        /// <summary>A scatter whose model lies outside the stock scatter folder (a prefab added to the database once).</summary>
        private static Scatter CustomScatter(string name, string model, string texture)
        {
            // The prefab is added only when the database lacks the model, so a second call with
            // the same path reuses it instead of adding a duplicate.
            if (GameDatabase.Instance.GetModelPrefab(model) == null) {
                var prefab = new GameObject(model);
                prefab.MarkAsset();
                prefab.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = model, vertices = new[] { Vector3.zero, Vector3.one } };
                GameDatabase.Instance.databaseModel.Add(prefab);
            }
            // Params builds a fresh MaterialParams on each call, so the base material and both LOD
            // overrides are separate objects that all name the same texture.
            MaterialParams Params() => new MaterialParams { shaderProperties = new ShaderProperties {
                shaderTextures = new Dictionary<string, string> { ["_MainTex"] = texture } } };
            return new Scatter { scatterName = name, modelPath = model, materialParams = Params(),
                distributionParams = new DistributionParams { range = 100f, lod1 = new LODParams { materialOverride = Params() },
                    lod2 = new LODParams { materialOverride = Params() } } };
        }

        [Fact]
        public void ScatterTexturesWaitUntilTheVesselComesNearAndMeshesAreShared()
        {
            Session.Start();
            // Kerbin's configured scatters (the stand-in pack's grass and trees), and one with a model of its own.
            ParallaxScatterBody kerbin = ConfigLoader.parallaxScatterBodies["Kerbin"];
            // Append and ToArray build a new array, so the configured array stays untouched for
            // the finally block to put back.
            Scatter[] configured = kerbin.fastScatters;
            string grassTexture = configured[0].materialParams.shaderProperties.shaderTextures["_MainTex"];
            // Reusing the grass texture gives the custom scatter a model of its own but no new
            // texture.
            kerbin.fastScatters = configured.Append(CustomScatter("Kerbin-boulders", "Custom/Models/Boulder", grassTexture)).ToArray();
            try {
                // The flight's scatter manager loads the dominant body at flight ready, its textures held back.
                Host.Runner.LoadScene(GameScenes.FLIGHT);
                // The manager found after the scene load is the flight's, and its first active
                // renderer is the grass.
                var manager = UnityEngine.Object.FindObjectOfType<ScatterManager>();
                Assert.True(Session.Logged("[QUAMEVIK Scatter Residency] Kerbin deferred 9 material slots"));
                // Nothing is loaded yet and the grass slot is empty, so the deferral holds until
                // the vessel comes near.
                Assert.Empty(kerbin.loadedTextures);
                ScatterRenderer grass = manager.activeScatterRenderers[0];
                Assert.Null(grass.instancedMaterialLOD0.GetTexture("_MainTex"));
                // Stock models are shared; the other scatter's model is copied for each renderer.
                Assert.True(Session.Logged("[QUAMEVIK Shared Scatter Meshes] Kerbin shared=6 owned=3 uniqueStockMeshes="));
                // The grass renderer's LOD0 mesh is the database prefab's mesh itself, not a copy.
                Assert.Same(GameDatabase.Instance.GetModelPrefab(configured[0].modelPath).GetComponent<MeshFilter>().sharedMesh, grass.meshLOD0);
                // The vessel drops to the surface: textures load and are bound.
                FlightGlobals.ActiveVessel.transform.position = new Vector3(600000f, 0f, 0f);
                // The camera moves to the vessel too, and three frames then let the prefetch
                // request and the binding run.
                FlightCamera.fetch.transform.position = FlightGlobals.ActiveVessel.transform.position;
                Host.Runner.Frames(3);
                Assert.True(Session.Logged("[QUAMEVIK Scatter Residency] Kerbin prefetch requested 2 handles"));
                Assert.True(Session.Logged("[QUAMEVIK Scatter Residency] Kerbin bound in"));
                // Binding covers the LOD1 material as well as LOD0.
                Assert.NotNull(grass.instancedMaterialLOD1.GetTexture("_MainTex"));
                Host.Runner.LoadScene(GameScenes.MAINMENU);
            } finally {
                // Restored in finally so a failed assert does not leave the custom scatter in
                // Kerbin's config for later tests.
                kerbin.fastScatters = configured;
            }
        }

        [Fact]
        public void ScatterShaderAndBiomesArePreparedForTheNextBody()
        {
            Session.Start();
            CelestialBody body = FlightGlobals.GetBodyByName("Mun");
            CBAttributeMapSO stock = body.BiomeMap;
            var biomes = ScriptableObject.CreateInstance<CBAttributeMapSO>();
            // A 16 x 16 RGB map with every byte 200 matches the single attribute colour (200, 200,
            // 200), so every pixel is Midlands.
            biomes.CreateMap(MapSO.MapDepth.RGB, "Mun biomes", 16, 16, Enumerable.Repeat((byte)200, 16 * 16 * 3).ToArray());
            biomes.Attributes = new[] { new CBAttributeMapSO.MapAttribute { name = "Midlands", mapColor = new Color32(200, 200, 200, 255) } };
            // Set before the flight load so the prewarm reads this map; the stock map is put back
            // at the end.
            body.BiomeMap = biomes;
            Host.Runner.LoadScene(GameScenes.FLIGHT);
            // The vessel reaches the Mun's sphere of influence in two seconds.
            Vessel vessel = FlightGlobals.ActiveVessel;
            CelestialBody from = vessel.mainBody;
            // A next patch around the Mun starting two seconds from now is what the prewarm looks
            // ahead to, and 24 frames give it time to prepare.
            vessel.orbit.nextPatch = new Orbit { referenceBody = body, StartUT = Planetarium.GetUniversalTime() + 2d };
            Host.Runner.Frames(24);
            Assert.True(Session.Logged("[QUAMEVIK Scatter Biome Prewarm] Mun preparedMs="));
            // At the change of SOI the flight's scatter manager loads the Mun's configured scatter (the stand-in pack's rocks).
            if (vessel.mainBody != body) {
                vessel.mainBody = body;
                GameEvents.onVesselSOIChanged.Fire(new GameEvents.HostedFromToAction<Vessel, CelestialBody>(vessel, from, body));
            }
            Assert.True(Session.Logged("[QUAMEVIK Scatter Biome Prewarm] Mun used"));
            Assert.True(Session.Logged("[QUAMEVIK Scatter Shader Prewarm] body=Mun staged=1 consumed=1"));
            // All 256 pixels map to attribute 0, so the indices are 256 zero bytes.
            Assert.Equal(new byte[256], ScatterManager.GetBiomeIndices(biomes));
            Host.Runner.LoadScene(GameScenes.MAINMENU);
            body.BiomeMap = stock;
        }

        [Fact]
        public void UvPoolStaysAtItsIdleCapacity()
        {
            Session.Start();
            // The terrain mod the stand-in config puts under Kerbin's sphere.
            PQSMod_Parallax terrain = FlightGlobals.GetHomeBody().pqsController.GetComponentInChildren<PQSMod_Parallax>(true);
            // Cleared first so the count depends only on the 700 arrays added here.
            PQSMod_Parallax.uvPool.Clear();
            for (int i = 0; i < 700; i++) PQSMod_Parallax.uvPool.Enqueue(new Vector3[225]);
            // With 700 idle arrays, DetermineRequirements tops the pool up to Kerbin's idle
            // capacity of 750, adding 50.
            terrain.DetermineRequirements();
            Assert.Equal(750, PQSMod_Parallax.uvPool.Count);
            Assert.True(Session.Logged("[QUAMEVIK Parallax UV Pool] body=Kerbin idle=750"));
            // A quad's UVs returned to a full pool are dropped.
            var quad = new GameObject("quad").AddComponent<PQ>();
            // The quad's 225-entry UV array is registered so OnQuadDestroy has an array to return.
            PQSMod_Parallax.quadPlanetUVs[quad] = new Vector3[225];
            terrain.OnQuadDestroy(quad);
            // The pool is already at 750, so the returned array is dropped and the count does not
            // grow.
            Assert.Equal(750, PQSMod_Parallax.uvPool.Count);
            // Cleared again so the static pool does not carry over into other tests.
            PQSMod_Parallax.uvPool.Clear();
        }

        [Fact]
        public void JoolMaterialSwapKeepsTheSharedMaterial()
        {
            Session.Start();
            // Swap builds a gas-giant renderer whose ultra-quality swap is its own shared
            // material, then applies the swaps.
            MaterialBasedOnGraphicsSetting Swap(string name)
            {
                var gameObject = new GameObject(name);
                var renderer = gameObject.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = new Material(Shader.Find("Terrain/Gas Giant")) { name = name };
                gameObject.AddComponent<GasGiantMaterialControls>();
                var swap = gameObject.AddComponent<MaterialBasedOnGraphicsSetting>();
                swap.materialSwaps.Add(new MaterialBasedOnGraphicsSetting.MaterialSwapInformation { ultraQualityMaterial = renderer.sharedMaterial });
                swap.ApplyMaterials();
                return swap;
            }
            // Counts materials carrying Unity's " (Instance)" suffix, that is, the copies made
            // from a shared material.
            int Copies(string name) => Resources.FindObjectsOfTypeAll<Material>().Count(m => m.name == name + " (Instance)");
            MaterialBasedOnGraphicsSetting jool = Swap("Jool");
            // Jool's swap keeps the shared material and leaves no copy.
            Assert.Equal(0, Copies("Jool"));
            Assert.True(Session.Logged("[QUAMEVIK Jool Material Slots] copies avoided="));
            // Any other body keeps the stock copying path.
            MaterialBasedOnGraphicsSetting other = Swap("Laythe");
            // Laythe takes the stock path and gets exactly one copy.
            Assert.Equal(1, Copies("Laythe"));
            UnityEngine.Object.Destroy(jool.gameObject);
            UnityEngine.Object.Destroy(other.gameObject);
        }

        [Fact]
        public void ToolbarWaitsForTheGameUi()
        {
            Session.Start();
            // The mod's own menu started while loading, before the toolbar existed, and got its button at the main menu.
            Assert.Contains(ApplicationLauncher.Instance.Buttons, button => button.onTrue?.Target is ToolbarMenu);
            HighLogic logic = HighLogic.fetch;
            // With HighLogic.fetch null the new menu has no game UI to attach to, so two frames
            // later it still has no button; once fetch is restored it gets one within two more
            // frames.
            HighLogic.fetch = null;
            var menu = new GameObject("Parallax toolbar").AddComponent<ToolbarMenu>();
            Host.Runner.Frames(2);
            Assert.Null(menu.button);
            HighLogic.fetch = logic;
            Host.Runner.Frames(2);
            Assert.NotNull(menu.button);
            // The extra button and its object are removed so they do not stay in the launcher for
            // later tests.
            ApplicationLauncher.Instance.RemoveModApplication(menu.button);
            UnityEngine.Object.Destroy(menu.gameObject);
        }

        [Fact]
        public void ListedBundleLoadsFromItsRenderOnlyCopy()
        {
            Session.Start();
            // The full path under GameData is used so it matches the loader's dictionary key.
            string bundle = Path.GetFullPath(Path.Combine(Session.GameRoot, "GameData", ParallaxProfile.Bundle));
            Assert.True(Session.Logged("[QUAMEVIK Parallax] Render-only bundle from file: scaled.unity3d"));
            AssetBundle loaded = KSPTextureLoader.TextureLoader.Bundles[bundle];
            // The loader's entry for the listed path points at the render-only copy in the
            // plugin's cache, not at the GameData file.
            Assert.Equal(Path.Combine(Session.PluginData, "Parallax", "Cache", "scaled.unity3d"), loaded.path);
            // Header revised, the LZ4 block stored decoded with its readable flag cleared, the last block copied.
            Assert.Equal(0x40, loaded.bytes[8]);
            // The copy is a 64-byte header, the decoded block of MipBytes * 2 bytes and a
            // 4096-byte last block; with MipBytes at 1000 that totals 6160 bytes.
            Assert.Equal(64 + ParallaxProfile.MipBytes * 2 + 4096, loaded.bytes.Length);
            // The readable flag sits at offset ReadableFlag inside the decoded block, which begins
            // right after the 64-byte header.
            Assert.Equal(0, loaded.bytes[64 + ParallaxProfile.ReadableFlag]);
            // A bundle the profile does not list loads from its own file.
            string other = Path.Combine(Session.GameRoot, "GameData", "Parallax", "Bundles", "other.bundle");
            File.WriteAllBytes(other, new byte[] { 1, 2, 3 });
            var routine = KSPTextureLoader.TextureLoader.LoadAssetBundle(other);
            // The coroutine is driven to its end by hand, so the bundle loads without waiting on
            // frames.
            while (routine.MoveNext()) { }
            // An unlisted bundle keeps its own path.
            Assert.Equal(other, KSPTextureLoader.TextureLoader.Bundles[other].path);
            File.Delete(other);
        }

        [Fact]
        public void DistantBodyDrawsWithPrebuiltMips()
        {
            Session.Start();
            // Prebuilt mips are ready at startup: one texture of 4096 bytes.
            Assert.True(Session.Logged("[QUAMEVIK Distant Mips] ready textures=1 bytes=4096"));
            CelestialBody mun = FlightGlobals.GetBodyByName("Mun");
            // Scaled builds a scaled body with a parallax material whose only colour map is the
            // given texture name; here it serves a body the profile lacks.
            ParallaxScaledBody Scaled(string name, string texture) => new ParallaxScaledBody {
                planetName = name, scaledMaterial = new Material(Shader.Find("Custom/ParallaxScaled")) { name = name + " parallax" },
                scaledMaterialParams = new MaterialParams { shaderKeywords = new List<string>(), shaderProperties = new ShaderProperties {
                    shaderTextures = new Dictionary<string, string> { ["_ColorMap"] = texture } } } };
            // The Mun's configured scaled body (its colour map keyed Mun_Color).
            ParallaxScaledBody body = ConfigLoader.parallaxScaledBodies["Mun"];
            Host.Runner.LoadScene(GameScenes.FLIGHT);
            // The Mun is a 130 px disc from the scaled camera.
            GameObject stock = mun.scaledBody;
            // A fresh object at x = 480 replaces the stock scaled body, which is put back at the
            // end.
            mun.scaledBody = new GameObject("Mun");
            mun.scaledBody.transform.position = new Vector3(480f, 0f, 0f);
            var onDemand = mun.scaledBody.AddComponent<Parallax.Scaled_System.ScaledOnDemandComponent>();
            onDemand.scaledBody = body;
            onDemand.celestialBody = mun;
            var shadows = mun.scaledBody.AddComponent<Parallax.Scaled_System.RaymarchedShadowsRenderer>();
            shadows.body = body;
            // Two frames let the on-demand component bind the distant mip before the shadows
            // render.
            Host.Runner.Frames(2);
            shadows.RenderShadows();
            Assert.True(Session.Logged("[QUAMEVIK Distant Mips] bound Mun slots=1"));
            // The colour map slot holds the prebuilt texture, named by the QUAMEVIK distant prefix
            // and the map key.
            Assert.Equal("QUAMEVIK distant/Mun_Color", body.scaledMaterial.GetTexture("_ColorMap").name);
            // The body's full Parallax load never ran, yet the shadows rendered, so the distant
            // path alone serves a body this size.
            Assert.False(body.Loaded);
            Assert.True(shadows.rendered);
            // A body whose map the profile lacks keeps Parallax's own path.
            ParallaxScaledBody minmus = Scaled("Minmus", "Minmus_Color");
            // Pointing the component at Minmus makes the next frame look up Minmus_Color, which
            // the profile lacks.
            onDemand.scaledBody = minmus;
            Host.Runner.Frames(1);
            Assert.True(Session.Logged("[QUAMEVIK Distant Mips] stock Minmus missing=Minmus_Color"));
            Host.Runner.LoadScene(GameScenes.MAINMENU);
            UnityEngine.Object.Destroy(mun.scaledBody);
            mun.scaledBody = stock;
        }

        [Fact]
        public void StockGalaxyCubemapUploadsFromTheVerifiedPack()
        {
            Session.Start();
            string dir = Path.Combine(Path.GetTempPath(), "galaxy-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string manifest = Path.Combine(dir, "stock-galaxy.tsv");
            var lines = new List<string>();
            // The manifest's first line is the SHA-256 of the whole galaxy file. Six tab-separated
            // lines follow, each giving a face's byte offset and that face's own SHA-256.
            using (FileStream source = File.OpenRead(Path.Combine(Application.dataPath, StockWorld.GalaxyFile))) {
                lines.Add(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(source)));
                var face = new byte[StockWorld.FaceBytes];
                // Rewinds after hashing the whole file so the faces are read from the start.
                source.Position = 0;
                for (int i = 0; i < 6; i++) {
                    // ReadExactly fills a whole face or throws at end of file, so each line hashes
                    // exactly FaceBytes bytes.
                    source.ReadExactly(face);
                    // The long cast does the offset multiplication in 64 bits, so i * face.Length
                    // cannot overflow int for large faces.
                    lines.Add((long)i * face.Length + "\t" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(face)));
                }
            }
            File.WriteAllLines(manifest, lines);
            // PrepareStockPack returns the path of the built pack, whose length the test pins at
            // 134217888 bytes.
            string pack = (string)Call("StockGalaxyCubemap", "PrepareStockPack", Application.dataPath, dir, manifest);
            Assert.Equal(134217888L, new FileInfo(pack).Length);
            // The pack path and a texture limit reach a fresh host run through environment
            // variables, which are cleared in finally so later runs use the defaults.
            Environment.SetEnvironmentVariable("QUAMEVIK_PARALLAX_STOCK_CUBEMAP", pack);
            Environment.SetEnvironmentVariable("QUAMEVIK_PARALLAX_SKYBOX_TEXTURE_LIMIT", "1");
            try {
                string log = Session.RunHost(Session.GameRoot);
                Assert.Contains("[QUAMEVIK Parallax] Stock skybox uploaded in FLIGHT with texture limit 0; texture=", log);
            } finally {
                Environment.SetEnvironmentVariable("QUAMEVIK_PARALLAX_STOCK_CUBEMAP", null);
                Environment.SetEnvironmentVariable("QUAMEVIK_PARALLAX_SKYBOX_TEXTURE_LIMIT", null);
            }
            // A pack whose whole digest differs from the faces put together is refused.
            lines[0] = new string('0', 64);
            File.WriteAllLines(manifest, lines);
            // Once the whole-file digest no longer matches the faces put together,
            // PrepareStockPack returns null and logs the face-ordering refusal.
            Assert.Null(Call("StockGalaxyCubemap", "PrepareStockPack", Application.dataPath, dir, manifest));
            Assert.True(Session.Logged("[QUAMEVIK Parallax] Stock skybox cache unavailable: Stock galaxy face ordering differs"));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void TerrainTheReplacementDrawsRetiresUntilItStepsAside()
        {
            Session.Start();
            (PQS, PQSMod_Parallax, Material) Terrain(CelestialBody body, string texture)
            {
                // Uses the body's sphere if it has one; otherwise it creates one and keeps it
                // across scene loads so the flight load does not destroy it.
                PQS sphere = body.pqsController;
                if (sphere == null) {
                    sphere = new GameObject(body.bodyName).AddComponent<PQS>();
                    UnityEngine.Object.DontDestroyOnLoad(sphere.gameObject);
                    body.pqsController = sphere;
                }
                var surface = new Texture2D(1024, 1024, TextureFormat.DXT5, 1, false) { name = texture };
                // Apply(false, true) uploads the texture and drops its CPU copy, leaving only the
                // GPU copy to retire or restore.
                surface.Apply(false, true);
                UnityEngine.Object.MarkPersistent(surface);
                // The previous material is returned so the caller can put Kerbin's stock material
                // back afterwards.
                Material previous = sphere.surfaceMaterial;
                sphere.surfaceMaterial = new Material(Shader.Find("Terrain/PQS/PQS Main - Optimised")) { name = texture };
                sphere.surfaceMaterial.SetTexture("_MainTex", surface);
                // The parallax mod parented under the sphere is the gate, and its modEnabled
                // decides whether the stock sphere keeps its texture.
                var gate = new GameObject(body.bodyName + " parallax").AddComponent<PQSMod_Parallax>();
                gate.transform.SetParent(sphere.transform, false);
                gate.sphere = sphere;
                return (sphere, gate, previous);
            }
            CelestialBody dunaBody = FlightGlobals.GetBodyByName("Duna"), kerbinBody = FlightGlobals.GetHomeBody();
            var (duna, dunaGate, _) = Terrain(dunaBody, "Duna_Terrain");
            var (kerbin, kerbinGate, kerbinMaterial) = Terrain(kerbinBody, "Kerbin_Terrain");
            Host.Runner.LoadScene(GameScenes.FLIGHT);
            // Duna, where the vessel is not, loses its surface texture at the flight load.
            Assert.Null(duna.surfaceMaterial.GetTexture("_MainTex"));
            // The terrain of the body the vessel is at is drawn by the stock sphere too and stays.
            Assert.NotNull(kerbin.surfaceMaterial.GetTexture("_MainTex"));
            // With Parallax's terrain switched off, the stock sphere gets its texture back before a quad is assigned.
            dunaGate.modEnabled = false;
            // With the gate off, assigning a quad first restores Duna's texture, which is checked
            // by name.
            duna.AssignQuad(new GameObject("quad").AddComponent<PQ>());
            Assert.Equal("Duna_Terrain", duna.surfaceMaterial.GetTexture("_MainTex").name);
            Assert.True(Session.Logged("restored Duna_Terrain reason=stock terrain fallback"));
            Host.Runner.LoadScene(GameScenes.MAINMENU);
            // Cleanup destroys Duna's sphere and Kerbin's gate and restores Kerbin's material, so
            // later tests see the stock world.
            UnityEngine.Object.Destroy(duna.gameObject);
            UnityEngine.Object.Destroy(kerbinGate.gameObject);
            dunaBody.pqsController = null;
            kerbin.surfaceMaterial = kerbinMaterial;
        }
    }
}
