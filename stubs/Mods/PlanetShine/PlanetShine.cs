// Stand-in for the PlanetShine mod: in flight it keeps several directional albedo lights, each
// facing the vessel from a point of the lit body's disc, with an intensity from the body's albedo.
using UnityEngine;

namespace PlanetShine
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public partial class PlanetShine : MonoBehaviour
    {
        public static GameObject[] albedoLights;
        public float albedo = 0.3f;
        public Vector3 bodyDirection = new Vector3(0f, -1f, 0.2f);
        public float discSpread = 0.25f;

        private void Start()
        {
            albedoLights = new GameObject[3];
            for (int i = 0; i < albedoLights.Length; i++) {
                albedoLights[i] = new GameObject("PlanetShineLight" + i);
                Light light = albedoLights[i].AddComponent<Light>();
                light.type = LightType.Directional;
            }
            UpdateAlbedoLights();
        }

        private void Update() { UpdateAlbedoLights(); }

        private void UpdateAlbedoLights()
        {
            Vector3 centre = bodyDirection.normalized;
            Vector3 side = Vector3.Cross(centre, Vector3.forward).normalized;
            for (int i = 0; i < albedoLights.Length; i++) {
                Light light = albedoLights[i].GetComponent<Light>();
                float offset = (i - (albedoLights.Length - 1) * 0.5f) * discSpread;
                light.transform.forward = -(centre + side * offset).normalized;
                light.intensity = albedo / albedoLights.Length;
                light.enabled = true;
            }
        }
    }
}
