// Stand-in for the KerbalFX mod's impact puffs: a plume field plays three particle layers (each on
// its own object) and stops them all at once when it is stopped or destroyed. In flight its add-on
// plays a puff where the active vessel settles at flight start: the field lives in KerbalFX's
// persistent effect pool, its layers ride on the vessel's root part, and the puff ends (its object
// destroyed) when the next scene has loaded.
using UnityEngine;

namespace KerbalFX.ImpactPuffs
{
    public class VolumetricPlumeField : MonoBehaviour
    {
        public ParticleSystem core, dust, debris;

        private void Awake()
        {
            core = Layer("Core");
            dust = Layer("Dust");
            debris = Layer("Debris");
        }

        private ParticleSystem Layer(string layer)
        {
            var system = new GameObject(name + " " + layer).AddComponent<ParticleSystem>();
            system.Play();
            return system;
        }

        public void StopImmediate()
        {
            core.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            dust.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            debris.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        /// <summary>Plays the puff on a part until the next scene has loaded.</summary>
        public void PlayOn(Part part)
        {
            foreach (ParticleSystem layer in new[] { core, dust, debris }) layer.transform.SetParent(part.transform);
            GameEvents.onLevelWasLoaded.Add(End);
        }

        private void End(GameScenes scene) { Destroy(gameObject); }

        private void OnDestroy()
        {
            GameEvents.onLevelWasLoaded.Remove(End);
            StopImmediate();
        }
    }

    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class ImpactPuffSpawner : MonoBehaviour
    {
        private void Awake() { GameEvents.onFlightReady.Add(Settle); }
        private void OnDestroy() { GameEvents.onFlightReady.Remove(Settle); }

        private void Settle()
        {
            Vessel vessel = FlightGlobals.ActiveVessel;
            if (vessel == null || vessel.rootPart == null) return;
            var pool = new GameObject("KerbalFX impact puff");
            DontDestroyOnLoad(pool);
            pool.AddComponent<VolumetricPlumeField>().PlayOn(vessel.rootPart);
        }
    }
}
