// Stand-in for the KerbalFX mod's impact puffs: a plume field plays three particle layers (each on
// its own object) and stops them all at once when it is stopped or destroyed.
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

        private void OnDestroy() { StopImmediate(); }
    }
}
