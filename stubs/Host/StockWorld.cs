// The host stand-in's stock game content for the texture code: the game's asset file
// (KSP_Data/sharedassets1.assets.resS) with the scaled textures of Duna (DXT5) and Jool (RGB24),
// the planetary system (bodies, scaled space with Jool's gas giant controls and quality materials,
// Kerbin's terrain sphere with its height map, texture atlas and crater mods, the Mun's sphere, the
// scaled and flight cameras, which are culled each frame, and the scene camera "Camera 00" of the
// space centre and of flight, destroyed with its scene), the stock part database (a DDS part
// texture and a PNG decal under GameData/Squad), TextMesh Pro fonts with a large CJK fallback, and the flight
// (an active vessel far above Kerbin, Jool faded out of view). The texture index that describes
// the asset file (PluginData/Parallax/stock-textures.tsv, jool.tsv) is written once if missing,
// as the project's tooling makes it from the game's files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using TMPro;
using UnityEngine;

namespace Host
{
    public static class StockWorld
    {
        public const string AssetFile = "sharedassets1.assets.resS";
        public const int DunaBytes = 1024 * 512, JoolBytes = 1024 * 512 * 3;
        public static Texture2D Duna, Jool, PartTexture, Decal;
        public static Renderer DunaRenderer, JoolRenderer;
        public static TMP_FontAsset Fallback;
        private static PQSMod_VertexHeightMap KerbinHeight;
        private static PQSMod_TextureAtlas KerbinAtlas;

        public static void Build(string root)
        {
            byte[] assets = AssetBytes();
            Directory.CreateDirectory(Application.dataPath);
            string assetPath = Path.Combine(Application.dataPath, AssetFile);
            if (!File.Exists(assetPath) || new FileInfo(assetPath).Length != assets.Length) File.WriteAllBytes(assetPath, assets);
            WriteIndex(root, assets);
            Duna = AssetTexture("Duna00", 1024, 512, TextureFormat.DXT5, assets, 0, DunaBytes);
            Jool = AssetTexture("Jool00", 1024, 512, TextureFormat.RGB24, assets, DunaBytes, JoolBytes);

            var system = new GameObject("PSystem");
            UnityEngine.Object.DontDestroyOnLoad(system);
            var scaledSpace = new GameObject("scaledSpace");
            UnityEngine.Object.DontDestroyOnLoad(scaledSpace);
            var deactivator = new GameObject("__deactivator");
            UnityEngine.Object.DontDestroyOnLoad(deactivator);
            deactivator.SetActive(false);
            CelestialBody kerbin = Body(system, "Kerbin", null, 600000d);
            CelestialBody mun = Body(system, "Mun", kerbin, 200000d);
            CelestialBody duna = Body(system, "Duna", null, 320000d);
            CelestialBody jool = Body(system, "Jool", null, 6000000d);
            // Kerbin's terrain: a height map, its texture atlas and craters (maps bound at loading,
            // BindMaps); the Mun's sphere stays inactive until a vessel arrives.
            PQS sphere = Sphere(kerbin);
            kerbin.ocean = true;
            KerbinHeight = Mod<PQSMod_VertexHeightMap>(sphere);
            KerbinAtlas = Mod<PQSMod_TextureAtlas>(sphere);
            Mod<PQSMod_VoronoiCraters>(sphere).voronoiSeed = 462;
            Sphere(mun);
            // Duna's scaled body waits under the deactivator; Jool is in scaled space, far away,
            // with its gas giant controls and quality materials; the Mun is in view of the scaled camera.
            DunaRenderer = ScaledBody(deactivator, duna, Duna, Vector3.zero);
            JoolRenderer = ScaledBody(scaledSpace, jool, Jool, new Vector3(1000000f, 0f, 0f));
            JoolRenderer.gameObject.AddComponent<GasGiantMaterialControls>();
            Material joolMaterial = JoolRenderer.sharedMaterial;
            JoolRenderer.gameObject.AddComponent<MaterialBasedOnGraphicsSetting>().materialSwaps.Add(new MaterialBasedOnGraphicsSetting.MaterialSwapInformation {
                lowQualityMaterial = joolMaterial, mediumQualityMaterial = joolMaterial, highQualityMaterial = joolMaterial, ultraQualityMaterial = joolMaterial });
            ScaledBody(scaledSpace, kerbin, null, Vector3.zero);
            ScaledBody(scaledSpace, mun, null, new Vector3(2000f, 0f, 0f));

            var scaledCamera = new GameObject("ScaledCamera", typeof(Camera));
            scaledCamera.AddComponent<ScaledCamera>();
            scaledCamera.AddComponent<RenderLoop>();
            UnityEngine.Object.DontDestroyOnLoad(scaledCamera);
            var flightCamera = new GameObject("FlightCamera", typeof(Camera));
            flightCamera.AddComponent<FlightCamera>();
            UnityEngine.Object.DontDestroyOnLoad(flightCamera);
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += (scene, mode) => {
                if (scene.name == nameof(GameScenes.SPACECENTER) || scene.name == nameof(GameScenes.FLIGHT)) new GameObject("Camera 00", typeof(Camera));
            };

            BuildDatabase(root);
            BuildFonts();
            BuildGalaxy();
            ParallaxProfile.Build(root);
            Runner.SceneReady += SceneReady;
            GameEvents.onGameSceneLoadRequested.Add(scene => FlightGlobals.ready = false);
        }

        /// <summary>Deterministic content of the game's asset file.</summary>
        private static byte[] AssetBytes()
        {
            var bytes = new byte[DunaBytes + JoolBytes];
            uint state = 2463534242;
            for (int i = 0; i < bytes.Length; i++) { state ^= state << 13; state ^= state >> 17; state ^= state << 5; bytes[i] = (byte)state; }
            return bytes;
        }

        private static string Sha(byte[] bytes, int offset, int count) =>
            BitConverter.ToString(SHA256.HashData(new ReadOnlySpan<byte>(bytes, offset, count))).Replace("-", "").ToLowerInvariant();

        private static void WriteIndex(string root, byte[] assets)
        {
            string parallax = Path.Combine(root, "GameData", "KerbalOverEngineering", "PluginData", "Parallax");
            Directory.CreateDirectory(parallax);
            string index = Path.Combine(parallax, "stock-textures.tsv");
            if (!File.Exists(index))
                File.WriteAllLines(index, new[] {
                    "Duna00\t" + AssetFile + "\t0\t" + DunaBytes + "\t" + Sha(assets, 0, DunaBytes) + "\t1024\t512\t1\t12\tDuna._MainTex",
                    "Jool00\t" + AssetFile + "\t" + DunaBytes + "\t" + JoolBytes + "\t" + Sha(assets, DunaBytes, JoolBytes) + "\t1024\t512\t1\t3\tJool._MainTex",
                    // The Eve texture lives in an asset file this build does not have.
                    "Eve00\tsharedassets9.assets.resS\t0\t" + DunaBytes + "\t" + new string('0', 64) + "\t1024\t512\t1\t12\tEve._MainTex" });
            string jool = Path.Combine(parallax, "jool.tsv");
            if (!File.Exists(jool)) {
                var rgba = new byte[JoolBytes / 3 * 4];
                for (int i = 0, o = 0; i < JoolBytes; i += 3) { rgba[o++] = assets[DunaBytes + i]; rgba[o++] = assets[DunaBytes + i + 1]; rgba[o++] = assets[DunaBytes + i + 2]; rgba[o++] = 255; }
                File.WriteAllText(jool, AssetFile + "\t" + DunaBytes + "\t" + JoolBytes + "\t" + Sha(assets, DunaBytes, JoolBytes) + "\t" + Sha(rgba, 0, rgba.Length));
            }
        }

        /// <summary>A non-readable texture loaded from the asset file: a persistent asset.</summary>
        private static Texture2D AssetTexture(string name, int width, int height, TextureFormat format, byte[] assets, int offset, int length)
        {
            var texture = new Texture2D(width, height, format, 1, false) { name = name };
            var data = new byte[length];
            Array.Copy(assets, offset, data, 0, length);
            texture.LoadRawTextureData(data);
            texture.Apply(false, true);
            UnityEngine.Object.MarkPersistent(texture);
            return texture;
        }

        private static CelestialBody Body(GameObject system, string name, CelestialBody parent, double radius)
        {
            var body = new GameObject(name).AddComponent<CelestialBody>();
            body.transform.SetParent(system.transform, false);
            body.bodyName = name;
            body.referenceBody = parent;
            body.Radius = radius;
            FlightGlobals.Bodies.Add(body);
            return body;
        }

        private static PQS Sphere(CelestialBody body)
        {
            var sphere = new GameObject(body.bodyName).AddComponent<PQS>();
            sphere.transform.SetParent(body.transform, false);
            sphere.radius = body.Radius;
            sphere.radiusMax = body.Radius * 1.01;
            sphere.surfaceMaterial = new Material(Shader.Find("Terrain/PQS/PQS Main - Optimised")) { name = body.bodyName + " surface" };
            body.pqsController = sphere;
            return sphere;
        }

        private static T Mod<T>(PQS sphere) where T : PQSMod
        {
            var mod = new GameObject(typeof(T).Name).AddComponent<T>();
            mod.transform.SetParent(sphere.transform, false);
            mod.sphere = sphere;
            return mod;
        }

        /// <summary>The maps the loading scene compiles go to their bodies and Kerbin's terrain mods.</summary>
        internal static void BindMaps(MapSO kerbinHeight, CBAttributeMapSO kerbinBiome, CBTextureAtlasSO kerbinAtlas, CBAttributeMapSO munBiome)
        {
            KerbinHeight.heightMap = kerbinHeight;
            KerbinAtlas.textureAtlasMap = kerbinAtlas;
            FlightGlobals.GetHomeBody().BiomeMap = kerbinBiome;
            FlightGlobals.GetBodyByName("Mun").BiomeMap = munBiome;
        }

        private static Renderer ScaledBody(GameObject parent, CelestialBody body, Texture2D texture, Vector3 position)
        {
            var scaled = new GameObject(body.bodyName);
            scaled.transform.SetParent(parent.transform, false);
            scaled.transform.localPosition = position;
            var renderer = scaled.AddComponent<MeshRenderer>();
            var material = new Material(Shader.Find("Terrain/Scaled Planet (RimAerial)")) { name = body.bodyName + " scaled" };
            if (texture != null) material.SetTexture("_MainTex", texture);
            renderer.sharedMaterial = material;
            renderer.bounds = new Bounds(position, Vector3.one * 2000f);
            body.scaledBody = scaled;
            return renderer;
        }

        private static void BuildDatabase(string root)
        {
            GameDatabase database = GameDatabase.Instance;
            string folder = Path.Combine(root, "GameData", "Squad", "Parts", "Engine", "engineA");
            Directory.CreateDirectory(folder);
            string dds = Path.Combine(folder, "model000.dds");
            if (!File.Exists(dds)) File.WriteAllBytes(dds, Dds(512, 512));
            PartTexture = new DatabaseLoaderTexture_DDS().Read(dds);
            database.databaseTexture.Add(new GameDatabase.TextureInfo(new UrlDir.UrlFile {
                url = "Squad/Parts/Engine/engineA/model000", fullPath = dds, name = "model000", fileExtension = "dds" },
                PartTexture, false, false, true));
            // A readable 64x64 decal (x in red, y in green), loaded from a PNG.
            string png = Path.Combine(folder, "decal.png");
            if (!File.Exists(png)) File.WriteAllBytes(png, new byte[] { 137, 80, 78, 71 });
            Decal = new Texture2D(64, 64, TextureFormat.ARGB32, false) { name = "Squad/Parts/Engine/engineA/decal" };
            Decal.SetPixels32(Enumerable.Range(0, 64 * 64).Select(i => new Color32((byte)(i % 64 * 4), (byte)(i / 64 * 4), 0, 255)).ToArray());
            database.databaseTexture.Add(new GameDatabase.TextureInfo(new UrlDir.UrlFile {
                url = "Squad/Parts/Engine/engineA/decal", fullPath = png, name = "decal", fileExtension = "png" },
                Decal, false, true, false));

            var prefab = new GameObject("engineA");
            prefab.MarkAsset();
            prefab.SetActive(false);
            var part = prefab.AddComponent<Part>();
            var model = new GameObject("model");
            model.transform.SetParent(prefab.transform, false);
            var material = new Material(Shader.Find("KSP/Diffuse")) { name = "engineA" };
            material.SetTexture("_MainTex", PartTexture);
            model.AddComponent<MeshRenderer>().sharedMaterial = material;
            var available = new AvailablePart { name = "engineA", partPrefab = part };
            part.partInfo = available;
            PartLoader.LoadedPartsList.Add(available);
        }

        /// <summary>A DXT5 DDS file with one mip of deterministic blocks.</summary>
        private static byte[] Dds(int width, int height)
        {
            var file = new byte[128 + width * height];
            BitConverter.GetBytes(0x20534444u).CopyTo(file, 0);
            BitConverter.GetBytes(124).CopyTo(file, 4);
            BitConverter.GetBytes(height).CopyTo(file, 12);
            BitConverter.GetBytes(width).CopyTo(file, 16);
            BitConverter.GetBytes(1).CopyTo(file, 28);
            System.Text.Encoding.ASCII.GetBytes("DXT5").CopyTo(file, 84);
            for (int i = 128; i < file.Length; i++) file[i] = (byte)(i * 31);
            return file;
        }

        private static void BuildFonts()
        {
            TMP_FontAsset Font(string name, int size, bool persistent)
            {
                var atlas = new Texture2D(size, size, TextureFormat.Alpha8, 1, true) { name = name + " Atlas" };
                var font = ScriptableObject.CreateInstance<TMP_FontAsset>();
                font.name = name;
                font.atlas = atlas;
                font.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = name + " Material" };
                font.material.SetTexture("_MainTex", atlas);
                if (persistent) UnityEngine.Object.MarkPersistent(atlas);
                return font;
            }
            TMP_FontAsset main = Font("Calibri SDF", 512, true);
            main.characterDictionary[65] = new TMP_Glyph { id = 65 };
            Fallback = Font("NotoSansCJKjp-Regular SDF", 2048, true);
            Fallback.characterDictionary[0x3042] = new TMP_Glyph { id = 0x3042 };
            main.fallbackFontAssets.Add(Fallback);
            TMP_Settings.defaultFontAsset = main;
            TMP_Settings.fallbackFontAssets = new List<TMP_FontAsset> { Fallback };
        }

        public const string GalaxyFile = "sharedassets2.assets.resS";
        public const int FaceBytes = 22369648;
        public static readonly string[] Faces = { "XP", "XN", "YP", "YN", "ZP", "ZN" };
        private static readonly string[] FaceTextures = { "GalaxyTex_PositiveX", "GalaxyTex_NegativeX", "GalaxyTex_NegativeY",
            "GalaxyTex_PositiveY", "GalaxyTex_PositiveZ", "GalaxyTex_NegativeZ" };

        /// <summary>The stock galaxy skybox: six 4096x4096 BC7 faces (13 mips) stored one after another in the asset file.</summary>
        private static void BuildGalaxy()
        {
            string path = Path.Combine(Application.dataPath, GalaxyFile);
            if (!File.Exists(path) || new FileInfo(path).Length != 6L * FaceBytes) {
                var face = new byte[FaceBytes];
                using (var file = File.Create(path))
                    for (int i = 0; i < 6; i++) {
                        uint state = 0x9E3779B9u + (uint)i;
                        for (int b = 0; b < face.Length; b++) { state ^= state << 13; state ^= state >> 17; state ^= state << 5; face[b] = (byte)state; }
                        file.Write(face, 0, face.Length);
                    }
            }
            var skybox = new GameObject("Skybox");
            UnityEngine.Object.DontDestroyOnLoad(skybox);
            for (int i = 0; i < 6; i++) {
                var texture = new Texture2D(4096, 4096, TextureFormat.BC7, 13, false) { name = FaceTextures[i] };
                texture.Apply(false, true);
                UnityEngine.Object.MarkPersistent(texture);
                var face = new GameObject(Faces[i]);
                face.transform.SetParent(skybox.transform, false);
                face.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Skybox/Galaxy")) { name = Faces[i], mainTexture = texture };
            }
        }

        private static void SceneReady(GameScenes scene)
        {
            if (scene != GameScenes.FLIGHT) return;
            CelestialBody kerbin = FlightGlobals.GetHomeBody();
            // The active vessel of the flight the host built (Flight.cs), in orbit of Kerbin.
            Vessel vessel = FlightGlobals.ActiveVessel;
            if (vessel == null) {
                vessel = new GameObject("Vessel").AddComponent<Vessel>();
                FlightGlobals.Vessels.Add(vessel);
                FlightGlobals.ActiveVessel = vessel;
            }
            vessel.mainBody = kerbin;
            FlightGlobals.currentMainBody = kerbin;
            vessel.orbit = new Orbit { referenceBody = kerbin };
            vessel.transform.position = new Vector3(3000000f, 0f, 0f);
            FlightCamera.fetch.transform.position = vessel.transform.position;
            // Jool is a dot this far out, so the scaled-space fader hides it.
            JoolRenderer.enabled = false;
            FlightGlobals.ready = true;
            kerbin.pqsController.EnableSphere();
            // A part asks for its decal as a normal map.
            GameDatabase.Instance.GetTexture(Decal.name, true);
        }
    }

    /// <summary>Culls each active camera once a frame, as the render loop does (Camera.onPreCull).</summary>
    public sealed class RenderLoop : MonoBehaviour
    {
        private void LateUpdate()
        {
            foreach (Camera camera in Camera.allCameras) Camera.onPreCull?.Invoke(camera);
        }
    }
}
