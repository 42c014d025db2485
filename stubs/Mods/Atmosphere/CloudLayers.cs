// Stand-in for EVE's cloud layers: the clouds manager (EVE_CLOUDS configs, one handler per body,
// the volumetric renderer and particle fields on the scene camera of the space centre and flight),
// CloudsObject (one configured layer, 2D and/or raymarched volume), the per-body
// CelestialBodyCloudsHandler that loads them into its own and the shared layer lists, and the 2D
// layer (its material with the main texture and alpha mask) and its main menu clone (CloudsPQS).
using System.Collections.Generic;
using System.Linq;
using EVEManager;
using UnityEngine;
using Utils;

namespace Atmosphere
{
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public partial class CloudsManager : GenericEVEManager<CloudsObject>
    {
        readonly Dictionary<string, CelestialBodyCloudsHandler> bodies = new Dictionary<string, CelestialBodyCloudsHandler>();
        protected override string configName => "EVE_CLOUDS";

        protected override void ApplyConfigNode(ConfigNode node)
        {
            string body = node.GetValue("body");
            if (!bodies.TryGetValue(body, out CelestialBodyCloudsHandler handler)) bodies[body] = handler = new CelestialBodyCloudsHandler();
            handler.ApplyConfigNode(node, ObjectList);
        }

        protected override void OnSceneLoaded(GameScenes scene)
        {
            foreach (CelestialBodyCloudsHandler handler in bodies.Values) handler.Update(ObjectList);
            if (scene != GameScenes.SPACECENTER && scene != GameScenes.FLIGHT) return;
            GameObject camera = GameObject.Find("Camera 00");
            var volumes = ObjectList.Select(layer => layer.layerRaymarchedVolume).Where(volume => volume != null).ToList();
            if (camera == null || volumes.Count == 0) return;
            camera.AddComponent<DeferredRaymarchedVolumetricCloudsRenderer>().Initialize();
            foreach (CloudsRaymarchedVolume volume in volumes.Where(volume => volume.particleField != null)) {
                volume.particleField.InitGameObjects(camera.transform);
                if (camera.GetComponent<ParticleField.ParticleFieldRenderer>() == null) camera.AddComponent<ParticleField.ParticleFieldRenderer>();
            }
        }
    }

    public partial class CloudsObject
    {
        public string name;
        public Clouds2D layer2D;
        public CloudsRaymarchedVolume layerRaymarchedVolume;

        public CloudsObject(ConfigNode node)
        {
            name = node.GetValue("name");
            ConfigNode flat = node.GetNode("layer2D"), volume = node.GetNode("layerRaymarchedVolumeV5");
            if (flat != null) layer2D = new Clouds2D(flat);
            if (volume != null) layerRaymarchedVolume = new CloudsRaymarchedVolume(volume);
            Debug.Log("[EVE] Loaded clouds " + name + (layer2D != null ? "; 2D, keywords " + string.Join(" ", layer2D.material.shaderKeywords) : "") +
                (layerRaymarchedVolume != null ? "; volumetric, " + layerRaymarchedVolume.cloudTypes.Count + " cloud types" : ""));
        }
    }

    public partial class CelestialBodyCloudsHandler
    {
        public List<CloudsObject> cloudsObjects = new List<CloudsObject>();

        public void ApplyConfigNode(ConfigNode node, List<CloudsObject> allCloudsObjects)
        {
            CloudsObject layer = new CloudsObject(node);
            cloudsObjects.Add(layer);
            allCloudsObjects.Add(layer);
        }

        /// <summary>Unloads the body once its layers have left the shared list; true when it did.</summary>
        public bool Update(List<CloudsObject> allCloudsObjects)
        {
            if (cloudsObjects.Count == 0 || allCloudsObjects.Contains(cloudsObjects[0])) return false;
            UnloadBody(allCloudsObjects);
            return true;
        }

        public void UnloadBody(List<CloudsObject> allCloudsObjects)
        {
            foreach (CloudsObject layer in cloudsObjects) allCloudsObjects.Remove(layer);
            cloudsObjects.Clear();
        }
    }

    public partial class Clouds2D
    {
        public GameObject parent;
        public Material material;
        public TextureWrapper mainTexture;

        public Clouds2D() { }

        public Clouds2D(ConfigNode node)
        {
            material = new Material(Shader.Find("EVE/Cloud"));
            ConfigNode main = node.GetNode("_MainTex");
            if (main == null) return;
            mainTexture = new TextureWrapper(main);
            material.mainTexture = mainTexture.texture;
            mainTexture.SetAlphaMask(material, 0);
        }

        /// <summary>
        /// The main menu clone here carries only its parent, with no material, texture or other
        /// settings, while EVE's clone copies the layer's settings onto the new layer.
        /// </summary>
        public Clouds2D CloneForMainMenu(GameObject menuBody) => new Clouds2D { parent = menuBody };
    }

    public partial class CloudsPQS : MonoBehaviour
    {
        public Clouds2D layer2D;
        Clouds2D mainMenuLayer;

        public void ApplyToMainMenu()
        {
            if (layer2D != null) mainMenuLayer = layer2D.CloneForMainMenu(gameObject);
        }
    }
}
