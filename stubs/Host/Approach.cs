// The flight's approach to the Mun, as the game's planetarium and orbit code play it out: universal
// time advances with the frames of the space centre and of flight (Planetarium), the active vessel's
// orbit around Kerbin carries a next patch into the Mun's sphere of influence a few seconds ahead, and
// when that time comes the vessel changes SOI as the game does (its orbit becomes the patch, it and
// FlightGlobals take the Mun as main body, onVesselSOIChanged fires, the Mun's terrain sphere is
// enabled). The biome under the vessel is read from its body's biome map when flight starts and at
// each change of body.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Host
{
    public sealed class Approach : MonoBehaviour
    {
        /// <summary>Seconds of universal time from the start of flight to the Mun's sphere of influence.</summary>
        public const double PatchSeconds = 3d;
        private CelestialBody arrived;

        [ModuleInitializer]
        internal static void Attach() => Runner.SceneReady += scene => {
            if (scene == GameScenes.SPACECENTER || scene == GameScenes.FLIGHT) new GameObject("Planetarium").AddComponent<Approach>();
        };

        private void Start()
        {
            Vessel vessel = FlightGlobals.ActiveVessel;
            CelestialBody mun = FlightGlobals.GetBodyByName("Mun");
            if (!HighLogic.LoadedSceneIsFlight || vessel == null || vessel.orbit == null || mun == null || vessel.mainBody == mun) return;
            vessel.orbit.nextPatch = new Orbit { referenceBody = mun, StartUT = Planetarium.UniversalTime + PatchSeconds };
            vessel.orbit.EndUT = vessel.orbit.nextPatch.StartUT;
            LogSituation(vessel);
        }

        private void Update()
        {
            Planetarium.UniversalTime += Time.deltaTime * TimeWarp.CurrentRate;
            if (!HighLogic.LoadedSceneIsFlight) return;
            Vessel vessel = FlightGlobals.ActiveVessel;
            Orbit next = vessel == null || vessel.orbit == null ? null : vessel.orbit.nextPatch;
            if (next != null && next.referenceBody != null && Planetarium.UniversalTime >= next.StartUT) ChangeSoi(vessel, next);
        }

        /// <summary>Leaving flight, the sphere of a body the vessel arrived at is disabled again.</summary>
        private void OnDestroy()
        {
            if (arrived != null && arrived.pqsController != null) arrived.pqsController.DisableSphere();
        }

        private void ChangeSoi(Vessel vessel, Orbit next)
        {
            CelestialBody from = vessel.mainBody, to = next.referenceBody;
            vessel.orbit = next;
            vessel.mainBody = to;
            FlightGlobals.currentMainBody = to;
            GameEvents.onVesselSOIChanged.Fire(new GameEvents.HostedFromToAction<Vessel, CelestialBody>(vessel, from, to));
            if (to.pqsController != null && !to.pqsController.isActive) {
                to.pqsController.EnableSphere();
                arrived = to;
            }
            LogSituation(vessel);
        }

        private static void LogSituation(Vessel vessel)
        {
            CelestialBody body = vessel.mainBody;
            Vector3d position = vessel.GetWorldPos3D();
            string biome = ScienceUtil.GetExperimentBiome(body, body.GetLatitude(position), body.GetLongitude(position));
            Debug.Log("[Host Flight] " + vessel.vesselName + " orbits " + body.bodyName + " over " + biome + " at UT " +
                Planetarium.UniversalTime.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
