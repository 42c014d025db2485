// Stand-in for the ShineFix mod: PatchRenderer gives a part renderer its own copy of the material
// with the specular fix applied; in flight, once the loaded vessels' parts have started (a frame
// after flight is ready), its add-on patches every renderer of their parts, and destroys the copies
// it made when flight ends.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ShineFix
{
    public static partial class Runtime
    {
        public static int Patched;

        public static void PatchRenderer(string partName, Renderer renderer, bool specular, bool force)
        {
            Material source = renderer.sharedMaterial;
            if (source == null || !force && source.name.EndsWith(" (ShineFix)")) return;
            var patched = new Material(source) { name = source.name + " (ShineFix)" };
            patched.SetFloat("_Shininess", specular ? 0.078f : 0f);
            renderer.sharedMaterial = patched;
            Patched++;
        }
    }

    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class FlightPatcher : MonoBehaviour
    {
        private readonly List<Material> copies = new List<Material>();
        private void Awake() { GameEvents.onFlightReady.Add(FlightReady); }
        private void OnDestroy()
        {
            GameEvents.onFlightReady.Remove(FlightReady);
            foreach (Material copy in copies) Destroy(copy);
        }
        private void FlightReady() { StartCoroutine(PatchLoadedVessels()); }

        private IEnumerator PatchLoadedVessels()
        {
            yield return null;
            foreach (Vessel vessel in FlightGlobals.VesselsLoaded)
                foreach (Renderer renderer in vessel.GetComponentsInChildren<Renderer>(true)) {
                    Part part = renderer.GetComponentInParent<Part>();
                    if (part == null) continue;
                    Material source = renderer.sharedMaterial;
                    Runtime.PatchRenderer(part.partName, renderer, true, false);
                    if (renderer.sharedMaterial != source) copies.Add(renderer.sharedMaterial);
                }
        }
    }
}
