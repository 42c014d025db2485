// Stand-in for the ShineFix mod's dynamic part (assembly ShineFix.Dynamic): InteriorEvents watches
// the interior lights of the active vessel's parts when flight is ready (a watch per part, the
// animation state per colour changer, the parts waiting for an interior refresh) and keeps the
// entries until Unwatch. IntegrationFileProbe (the gate-file probe of integrations) is only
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
            watches[part] = new InteriorWatch { lights = changers.Count, lit = changers.Any(c => c.animState > 0f) };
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
