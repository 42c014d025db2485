// Stand-in for the ShineFix mod's dynamic part (assembly ShineFix.Dynamic): InteriorEvents watches
// the interior lights of the active vessel's parts when flight is ready (a watch per part, the
// animation state per colour changer, the parts waiting for an interior refresh, and the part's
// glow masks, looked up in the GameDatabase under the integrations' Masks folders as their optics
// profiles name them for the part) and keeps the entries until Unwatch. IntegrationFileProbe (the gate-file probe of integrations) is only
// looked up by name.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ShineFix
{
    public static class IntegrationFileProbe { }

    public class InteriorWatch
    {
        public int lights;
        public bool lit;
        public List<Texture2D> glowMasks = new List<Texture2D>();
    }

    public class InteriorView
    {
        public HashSet<Part> dirtyParts = new HashSet<Part>();
        public HashSet<Part> crewOnlyParts = new HashSet<Part>();
    }

    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class InteriorEvents : MonoBehaviour
    {
        public static InteriorEvents current;
        private Dictionary<Part, InteriorWatch> watches = new Dictionary<Part, InteriorWatch>();
        private Dictionary<ModuleColorChanger, float> colours = new Dictionary<ModuleColorChanger, float>();
        private InteriorView view = new InteriorView();

        private void Awake()
        {
            current = this;
            DontDestroyOnLoad(gameObject);
            GameEvents.onFlightReady.Add(WatchActiveVessel);
        }

        private void WatchActiveVessel()
        {
            Vessel vessel = FlightGlobals.ActiveVessel;
            if (vessel != null) foreach (Part part in vessel.parts) Watch(part);
        }

        public void Watch(Part part)
        {
            var changers = part.Modules.OfType<ModuleColorChanger>().ToList();
            var watch = new InteriorWatch { lights = changers.Count, lit = changers.Any(c => c.animState > 0f) };
            // A profile's url is <integration>/Optics/SHINEFIX_PROFILE; its masks lie in <integration>/Masks.
            foreach (UrlDir.UrlConfig profile in GameDatabase.Instance.root.AllConfigs)
                if (profile.config.name == "SHINEFIX_PROFILE" && profile.config.GetValue("part") == part.partName) {
                    string integration = profile.url.Substring(0, profile.url.LastIndexOf('/', profile.url.LastIndexOf('/') - 1));
                    Texture2D mask = GameDatabase.Instance.GetTexture(integration + "/Masks/" + profile.config.GetValue("mask"), false);
                    if (mask != null) watch.glowMasks.Add(mask);
                }
            watches[part] = watch;
            foreach (ModuleColorChanger changer in changers) colours[changer] = changer.animState;
            view.dirtyParts.Add(part);
            if (changers.Count == 0) view.crewOnlyParts.Add(part);
        }

        public void Unwatch(Part part)
        {
            watches.Remove(part);
        }
    }
}
