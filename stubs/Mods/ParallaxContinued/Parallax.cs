// Stand-in for the Parallax Continued mod (assembly ParallaxContinued): configured scaled, terrain
// and scatter bodies (ConfigLoader, from PARALLAX_BODY config nodes at the main menu, which also
// places the mod's objects on the configured bodies), the shader bundle's compute shaders, a flight
// scatter manager that follows the dominant body, the terrain PQSMod with its UV pool (one `ldc.i4 750` top-up in
// DetermineRequirements, one Queue.Enqueue in OnQuadDestroy), scatter manager and renderers that
// load textures through KSPTextureLoader handles and read stock scatter models (3 + 1 GetModel
// reads, 3 in PerformAdditionalOperations), scaled on-demand loading, raymarched shadows (one
// Loaded read), the toolbar, and the skybox helper.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using KSPTextureLoader;
using UnityEngine;

namespace Parallax
{
    public partial class ShaderProperties
    {
        public Dictionary<string, string> shaderTextures = new Dictionary<string, string>();
    }

    public partial struct MaterialParams
    {
        public ShaderProperties shaderProperties;
        public List<string> shaderKeywords;
        /// <summary>A config node's values as texture slots (slot = GameData url).</summary>
        public static MaterialParams FromConfig(ConfigNode slots) => new MaterialParams { shaderKeywords = new List<string>(), shaderProperties = new ShaderProperties {
            shaderTextures = slots == null ? new Dictionary<string, string>() : slots.values.ToDictionary(v => v.name, v => v.value) } };
    }

    public partial struct LODParams { public MaterialParams materialOverride; }

    public partial struct DistributionParams
    {
        public float range;
        public bool fixedAltitude;
        public float placementAltitude;
        public LODParams lod1, lod2;
    }

    public partial class Scatter
    {
        public string scatterName = "";
        public string modelPath = "";
        public DistributionParams distributionParams;
        public MaterialParams materialParams;
        public ComputeShader shader;
        public float sqrLargestBound;
        /// <summary>Takes its own copy of the scatter compute shader.</summary>
        public void InitShader() { shader = UnityEngine.Object.Instantiate(AssetBundleLoader.parallaxComputeShaders["TerrainScatters"]); }
        /// <summary>A SCATTER node: name, model, range, and the texture slots of its material and of LOD1/LOD2's overrides.</summary>
        public static Scatter FromConfig(ConfigNode node)
        {
            var scatter = new Scatter { scatterName = node.GetValue("name"), modelPath = node.GetValue("model"),
                materialParams = MaterialParams.FromConfig(node.GetNode("Material")) };
            scatter.distributionParams.range = float.Parse(node.GetValue("range"), System.Globalization.CultureInfo.InvariantCulture);
            scatter.distributionParams.lod1.materialOverride = MaterialParams.FromConfig(node.GetNode("LOD1"));
            scatter.distributionParams.lod2.materialOverride = MaterialParams.FromConfig(node.GetNode("LOD2"));
            scatter.CalculateSqrLargestBound();
            return scatter;
        }
        public void CalculateSqrLargestBound()
        {
            Mesh mesh = GameDatabase.Instance.GetModel(modelPath).GetComponent<MeshFilter>().mesh;
            sqrLargestBound = mesh.bounds.size.sqrMagnitude;
        }
    }

    public partial class ParallaxScatterBody
    {
        public string planetName = "";
        public Scatter[] fastScatters = new Scatter[0];
        public Dictionary<string, TextureHandle> loadedTextures = new Dictionary<string, TextureHandle>();
        /// <summary>Starts a load of every scatter texture not loaded yet.</summary>
        public void LoadTextures()
        {
            foreach (Scatter scatter in fastScatters)
                foreach (string path in scatter.materialParams.shaderProperties.shaderTextures.Values)
                    if (!loadedTextures.ContainsKey(path)) loadedTextures[path] = TextureLoader.LoadTexture(path);
        }
        public void UnloadTextures()
        {
            foreach (TextureHandle handle in loadedTextures.Values) handle.Dispose();
            loadedTextures.Clear();
        }
    }

    public partial class ParallaxMaterials
    {
        public Material parallaxLow, parallaxMid, parallaxHigh, parallaxLowMid, parallaxMidHigh, parallaxFull;
    }

    public partial class ParallaxTerrainBody
    {
        public string planetName = "";
        public ParallaxMaterials parallaxMaterials = new ParallaxMaterials();
        public Dictionary<string, TextureHandle> loadedTextures = new Dictionary<string, TextureHandle>();
        public bool Loaded => loadedTextures.Count != 0;
        public bool IsLoading => loadedTextures.Values.Any(handle => !handle.IsComplete);
        public void Unload() { foreach (TextureHandle handle in loadedTextures.Values) handle.Dispose(); loadedTextures.Clear(); }
    }

    public partial class ParallaxScaledBody
    {
        public string planetName = "";
        public Material scaledMaterial, shadowCasterMaterial;
        public MaterialParams scaledMaterialParams;
        public ParallaxTerrainBody terrainBody;
        public Dictionary<string, TextureHandle> loadedTextures = new Dictionary<string, TextureHandle>();
        public bool Loaded { get; private set; }
        public bool IsLoading { get; private set; }
        public bool texturesReloading;
        public void Load()
        {
            foreach (KeyValuePair<string, string> slot in scaledMaterialParams.shaderProperties.shaderTextures)
                loadedTextures[slot.Key] = TextureLoader.LoadTexture(slot.Value);
            foreach (KeyValuePair<string, TextureHandle> slot in loadedTextures) scaledMaterial.SetTexture(slot.Key, slot.Value.GetTexture());
            Loaded = true;
        }
        public void Unload()
        {
            foreach (TextureHandle handle in loadedTextures.Values) handle.Dispose();
            loadedTextures.Clear();
            Loaded = false;
        }
    }

    public static partial class ConfigLoader
    {
        public static Dictionary<string, ParallaxScaledBody> parallaxScaledBodies = new Dictionary<string, ParallaxScaledBody>();
        public static Dictionary<string, ParallaxTerrainBody> parallaxTerrainBodies = new Dictionary<string, ParallaxTerrainBody>();
        public static Dictionary<string, ParallaxScatterBody> parallaxScatterBodies = new Dictionary<string, ParallaxScatterBody>();
        /// <summary>
        /// Fills the three dictionaries from the GameDatabase's PARALLAX_BODY nodes (the stand-in's own
        /// format: a body `name` with SCALED, TERRAIN and SCATTER nodes), gives each configured terrain
        /// body's sphere a PQSMod_Parallax and each configured scaled body its on-demand and shadow components.
        /// </summary>
        public static void Load()
        {
            foreach (UrlDir.UrlConfig url in GameDatabase.Instance.root.AllConfigs) {
                if (url.config.name != "PARALLAX_BODY") continue;
                ConfigNode node = url.config, scaled = node.GetNode("SCALED");
                string name = node.GetValue("name");
                CelestialBody body = FlightGlobals.GetBodyByName(name);
                if (node.HasNode("TERRAIN")) {
                    var terrain = parallaxTerrainBodies[name] = new ParallaxTerrainBody { planetName = name };
                    Material Tier(string tier) => new Material(Shader.Find("Custom/Parallax")) { name = name + " parallax " + tier };
                    terrain.parallaxMaterials = new ParallaxMaterials { parallaxLow = Tier("low"), parallaxMid = Tier("mid"), parallaxHigh = Tier("high"),
                        parallaxLowMid = Tier("low-mid"), parallaxMidHigh = Tier("mid-high"), parallaxFull = Tier("full") };
                    if (body != null && body.pqsController != null) {
                        var mod = new GameObject(name + " Parallax").AddComponent<PQSMod_Parallax>();
                        mod.transform.SetParent(body.pqsController.transform, false);
                        mod.sphere = body.pqsController;
                    }
                }
                if (scaled != null) {
                    var entry = parallaxScaledBodies[name] = new ParallaxScaledBody { planetName = name,
                        scaledMaterial = new Material(Shader.Find("Custom/ParallaxScaled")) { name = name + " parallax scaled" },
                        scaledMaterialParams = MaterialParams.FromConfig(scaled) };
                    parallaxTerrainBodies.TryGetValue(name, out entry.terrainBody);
                    if (body != null && body.scaledBody != null) {
                        var onDemand = body.scaledBody.AddComponent<Scaled_System.ScaledOnDemandComponent>();
                        onDemand.scaledBody = entry;
                        onDemand.celestialBody = body;
                        body.scaledBody.AddComponent<Scaled_System.RaymarchedShadowsRenderer>().body = entry;
                    }
                }
                ConfigNode[] scatters = node.GetNodes("SCATTER");
                if (scatters.Length > 0) parallaxScatterBodies[name] = new ParallaxScatterBody { planetName = name, fastScatters = scatters.Select(Scatter.FromConfig).ToArray() };
            }
            PerformAdditionalOperations();
        }

        /// <summary>Checks that the three stock scatter models exist.</summary>
        public static void PerformAdditionalOperations()
        {
            if (GameDatabase.Instance.GetModel("Parallax_StockScatterTextures/Models/Grass") == null ||
                GameDatabase.Instance.GetModel("Parallax_StockScatterTextures/Models/Rock") == null ||
                GameDatabase.Instance.GetModel("Parallax_StockScatterTextures/Models/Tree") == null)
                Debug.LogWarning("[Parallax] Stock scatter models missing");
        }
    }

    public static partial class AssetBundleLoader
    {
        public static Dictionary<string, ComputeShader> parallaxComputeShaders = new Dictionary<string, ComputeShader>();
        /// <summary>Loads a bundle and registers the compute shaders it holds, by name.</summary>
        public static IEnumerator LoadBundle(string path)
        {
            yield return TextureLoader.LoadAssetBundle(path);
            AssetBundle bundle;
            // Each registered shader is a new ComputeShader that carries only the asset's file
            // name, and nothing is loaded from the bundle. The mod instead registers the compute
            // shaders that the bundle actually holds.
            if (!TextureLoader.Bundles.TryGetValue(path, out bundle) || bundle == null) yield break;
            foreach (string asset in bundle.GetAllAssetNames().Where(a => a.EndsWith(".compute", StringComparison.Ordinal))) {
                string name = System.IO.Path.GetFileNameWithoutExtension(asset);
                parallaxComputeShaders[name] = new ComputeShader { name = name };
            }
        }
    }

    public partial class PQSMod_Parallax : PQSMod
    {
        public static Queue<Vector3[]> uvPool = new Queue<Vector3[]>();
        public static Dictionary<PQ, Vector3[]> quadPlanetUVs = new Dictionary<PQ, Vector3[]>();
        public bool hasTerrainShader = true;

        /// <summary>Each time its sphere becomes active, the pool is topped up for the quads to come.</summary>
        public override void OnSphereActive() { DetermineRequirements(); }

        /// <summary>Tops the idle UV pool up by a fixed reservation before quads are built.</summary>
        public void DetermineRequirements()
        {
            int reserve = 750;
            for (int i = 0; i < reserve; i++) uvPool.Enqueue(new Vector3[225]);
        }

        public override void OnQuadBuilt(PQ quad) { quadPlanetUVs[quad] = uvPool.Count > 0 ? uvPool.Dequeue() : new Vector3[225]; }

        public override void OnQuadDestroy(PQ quad)
        {
            Vector3[] uvs;
            if (!quadPlanetUVs.TryGetValue(quad, out uvs)) return;
            quadPlanetUVs.Remove(quad);
            uvPool.Enqueue(uvs);
        }
    }

    public partial class ScatterRenderer : MonoBehaviour
    {
        public string planetName = "";
        public Scatter scatter;
        public Material instancedMaterialLOD0, instancedMaterialLOD1, instancedMaterialLOD2;
        public Mesh meshLOD0, meshLOD1, meshLOD2;

        public void PreloadTextures() { PreloadMaterialTextures(ref scatter.materialParams); }
        /// <summary>Loads the scatter's textures and binds them to the LOD0 material.</summary>
        public void PreloadMaterialTextures(ref MaterialParams materialParams)
        {
            ParallaxScatterBody body;
            if (!ConfigLoader.parallaxScatterBodies.TryGetValue(planetName, out body)) return;
            body.LoadTextures();
            foreach (KeyValuePair<string, string> slot in materialParams.shaderProperties.shaderTextures)
                instancedMaterialLOD0.SetTexture(slot.Key, body.loadedTextures[slot.Value].GetTexture());
        }

        /// <summary>Each LOD reads its own copy of the model's mesh.</summary>
        public void Prerequisites()
        {
            meshLOD0 = UnityEngine.Object.Instantiate(GameDatabase.Instance.GetModel(scatter.modelPath).GetComponent<MeshFilter>().mesh);
            meshLOD1 = UnityEngine.Object.Instantiate(GameDatabase.Instance.GetModel(scatter.modelPath).GetComponent<MeshFilter>().mesh);
            meshLOD2 = UnityEngine.Object.Instantiate(GameDatabase.Instance.GetModel(scatter.modelPath).GetComponent<MeshFilter>().mesh);
        }

        public void Cleanup()
        {
            UnityEngine.Object.Destroy(meshLOD0);
            UnityEngine.Object.Destroy(meshLOD1);
            UnityEngine.Object.Destroy(meshLOD2);
        }
    }

    /// <summary>In flight, the dominant body (the active vessel's) has its scatters loaded; a change of SOI or the end of flight unloads it.</summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public partial class ScatterManager : MonoBehaviour
    {
        public static Texture2D biomeIndexMap;
        public List<ScatterRenderer> activeScatterRenderers = new List<ScatterRenderer>();
        private string dominantBody;

        private void OnFlightReady() => Dominate(FlightGlobals.currentMainBody);
        private void OnVesselSOIChanged(GameEvents.HostedFromToAction<Vessel, CelestialBody> change)
        {
            if (change.host == FlightGlobals.ActiveVessel) Dominate(change.to);
        }
        private void Dominate(CelestialBody body)
        {
            if (body == null || body.bodyName == dominantBody) return;
            if (dominantBody != null) DominantBodyUnloaded(dominantBody, false);
            dominantBody = body.bodyName;
            DominantBodyLoaded(dominantBody, false);
        }

        public void DominantBodyLoaded(string bodyName, bool isRestart)
        {
            ParallaxScatterBody body;
            if (!ConfigLoader.parallaxScatterBodies.TryGetValue(bodyName, out body)) return;
            CelestialBody celestial = FlightGlobals.GetBodyByName(bodyName);
            if (celestial != null && celestial.BiomeMap != null) UpdateBiomeIndexMap(celestial.BiomeMap, bodyName);
            foreach (Scatter scatter in body.fastScatters) {
                var renderer = gameObject.AddComponent<ScatterRenderer>();
                renderer.planetName = bodyName;
                renderer.scatter = scatter;
                renderer.instancedMaterialLOD0 = new Material(Shader.Find("Custom/ParallaxInstancedSolid")) { name = scatter.scatterName + " LOD0" };
                renderer.instancedMaterialLOD1 = new Material(renderer.instancedMaterialLOD0) { name = scatter.scatterName + " LOD1" };
                renderer.instancedMaterialLOD2 = new Material(renderer.instancedMaterialLOD0) { name = scatter.scatterName + " LOD2" };
                scatter.InitShader();
                renderer.Prerequisites();
                renderer.PreloadTextures();
                activeScatterRenderers.Add(renderer);
            }
        }

        public void DominantBodyUnloaded(string bodyName, bool isRestart)
        {
            foreach (ScatterRenderer renderer in activeScatterRenderers.ToArray())
                if (renderer.planetName == bodyName) { renderer.Cleanup(); activeScatterRenderers.Remove(renderer); Destroy(renderer); }
            ParallaxScatterBody body;
            if (ConfigLoader.parallaxScatterBodies.TryGetValue(bodyName, out body)) body.UnloadTextures();
        }

        private void Awake()
        {
            Camera.onPreCull += OnCameraPreCull;
            GameEvents.onFlightReady.Add(OnFlightReady);
            GameEvents.onVesselSOIChanged.Add(OnVesselSOIChanged);
        }
        public void OnCameraPreCull(Camera cam) { }
        private void OnDestroy()
        {
            Camera.onPreCull -= OnCameraPreCull;
            GameEvents.onFlightReady.Remove(OnFlightReady);
            GameEvents.onVesselSOIChanged.Remove(OnVesselSOIChanged);
            if (dominantBody != null) DominantBodyUnloaded(dominantBody, false);
            activeScatterRenderers.Clear();
        }

        /// <summary>Biome of each map pixel, as an index byte (the same array for the same map).</summary>
        public static byte[] GetBiomeIndices(CBAttributeMapSO map)
        {
            byte[] indices;
            if (biomeCache.TryGetValue(map, out indices)) return indices;
            indices = new byte[map.Width * map.Height];
            for (int y = 0; y < map.Height; y++)
                for (int x = 0; x < map.Width; x++) {
                    Color32 pixel = map.GetPixelColor32(x, y);
                    for (int i = 0; i < map.Attributes.Length; i++)
                        if ((Color)pixel == map.Attributes[i].mapColor) { indices[y * map.Width + x] = (byte)i; break; }
                }
            biomeCache[map] = indices;
            return indices;
        }
        private static readonly Dictionary<CBAttributeMapSO, byte[]> biomeCache = new Dictionary<CBAttributeMapSO, byte[]>();

        public static void UpdateBiomeIndexMap(CBAttributeMapSO map, string bodyName)
        {
            byte[] indices = GetBiomeIndices(map);
            biomeIndexMap = new Texture2D(map.Width, map.Height, TextureFormat.R8, false) { name = bodyName + " biomes" };
            biomeIndexMap.LoadRawTextureData(indices);
        }
    }

    public partial class EventHandler : MonoBehaviour
    {
        /// <summary>Loads the body's scaled textures for a requester.</summary>
        public static void RequestLoad(string planetName, string requester)
        {
            ParallaxScaledBody body;
            if (ConfigLoader.parallaxScaledBodies.TryGetValue(planetName, out body) && !body.Loaded) body.Load();
        }
    }

    /// <summary>Loads the mod's configs and asset bundles (GameData/Parallax/Bundles, through KSPTextureLoader) at the main menu.</summary>
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public partial class Loader : MonoBehaviour
    {
        private void Start()
        {
            ConfigLoader.Load();
            string bundles = System.IO.Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "Parallax", "Bundles");
            if (!System.IO.Directory.Exists(bundles)) return;
            DontDestroyOnLoad(gameObject);
            foreach (string path in System.IO.Directory.GetFiles(bundles, "*.unity3d"))
                StartCoroutine(AssetBundleLoader.LoadBundle(path));
        }
    }

    /// <summary>The mod's toolbar button (its settings window in flight), added once at start.</summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public partial class ToolbarMenu : MonoBehaviour
    {
        public KSP.UI.Screens.ApplicationLauncherButton button;
        public bool showing;
        private void Awake() { DontDestroyOnLoad(gameObject); }
        private void Start()
        {
            button = KSP.UI.Screens.ApplicationLauncher.Instance.AddModApplication(Show, Hide, null, null, null, null,
                KSP.UI.Screens.ApplicationLauncher.AppScenes.FLIGHT, null);
        }
        private void Show() { showing = true; }
        private void Hide() { showing = false; }
    }
}

namespace Parallax.Scaled_System
{
    public partial class ScaledOnDemandComponent : MonoBehaviour
    {
        public static float loadScreenSizePixels = 100f, unloadScreenSizePixels = 90f;
        public ParallaxScaledBody scaledBody;
        public CelestialBody celestialBody;
        public float screenSize;
        /// <summary>
        /// Nothing in this stub ever sets screenSize, so unless something outside assigns it, it
        /// stays 0 and the on-demand load is never requested. The mod measures how large the body
        /// appears on screen.
        /// </summary>
        public void UpdateVisibility()
        {
            if (scaledBody == null) return;
            if (screenSize >= loadScreenSizePixels && !scaledBody.Loaded) EventHandler.RequestLoad(scaledBody.planetName, "EventHandler");
            else if (screenSize < unloadScreenSizePixels && scaledBody.Loaded) scaledBody.Unload();
        }
        private void Update() => UpdateVisibility();
    }

    public partial class ScaledManager : MonoBehaviour
    {
        public int GetScaledMaterialIndex(Material[] materials) => materials.Length - 1;
        private void Start() { }
    }

    public partial class RaymarchedShadowsRenderer : MonoBehaviour
    {
        public ParallaxScaledBody body;
        public bool rendered;
        /// <summary>
        /// In this stub nothing is drawn: the method only records whether the body is set and its
        /// textures are loaded. The mod renders the raymarched shadows of the scaled body.
        /// </summary>
        public void RenderShadows() { rendered = body != null && body.Loaded; }
        private void Update() => RenderShadows();
    }

    /// <summary>
    /// The skybox helper: in flight it builds the galaxy cubemap from the stock skybox (the six
    /// face renderers under "Skybox") once, and stays behind in DontDestroyOnLoad.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public partial class SkyboxControl : MonoBehaviour
    {
        public static bool alreadyGenerated;
        public static Cubemap cubeMap;
        private void Awake()
        {
            DontDestroyOnLoad(gameObject);
            GameObject skybox = GameObject.Find("Skybox");
            if (skybox != null) ExtractSkyboxFrom(skybox);
        }
        /// <summary>
        /// In this stub the cubemap is empty. Its size is the width of the first child renderer's
        /// main texture, or 1 if that is missing, and no skybox face is copied into it. The mod
        /// fills the cubemap from the stock skybox.
        /// </summary>
        public static void ExtractSkyboxFrom(GameObject skybox)
        {
            if (alreadyGenerated) return;
            cubeMap = new Cubemap(Math.Max(1, skybox.GetComponentInChildren<Renderer>(true)?.sharedMaterial?.mainTexture?.width ?? 1), TextureFormat.RGBA32, true);
            alreadyGenerated = true;
        }
    }
}
