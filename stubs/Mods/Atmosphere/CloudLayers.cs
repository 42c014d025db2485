// Stand-in for EVE's cloud layers: CloudsObject (one configured layer, 2D and/or raymarched volume),
// the per-body CelestialBodyCloudsHandler that loads them into its own and the shared layer lists,
// and the 2D layer's main menu clone (CloudsPQS, Clouds2D).
using System.Collections.Generic;
using UnityEngine;

namespace Atmosphere
{
    public partial class CloudsObject
    {
        public string name;
        public Clouds2D layer2D;
        public CloudsRaymarchedVolume layerRaymarchedVolume;

        public CloudsObject(ConfigNode node)
        {
            name = node.GetValue("name");
            if (node.HasNode("layer2D")) layer2D = new Clouds2D();
            if (node.HasNode("layerRaymarchedVolumeV5")) layerRaymarchedVolume = new CloudsRaymarchedVolume();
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
