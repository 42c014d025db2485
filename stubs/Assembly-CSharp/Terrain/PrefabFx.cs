// Stand-in for the game's prefab particle effect (PrefabParticleFX): OnEvent scales the emitter
// by the effect power, writes the velocity curves (stock also reads and discards them) and the
// start lifetime, then plays it.
using UnityEngine;

public partial class PrefabParticleFX : MonoBehaviour
{
    public float speedPower;
    public float lifetimeMin = 1f, lifetimeMax = 2f;
    public ParticleSystem system;

    public void OnEvent(float power)
    {
        if (system == null) return;
        speedPower = power;
        ParticleSystem.VelocityOverLifetimeModule velocity = system.velocityOverLifetime;
        ParticleSystem.MinMaxCurve x = velocity.x, y = velocity.y, z = velocity.z;
        x.constant = power; y.constant = power; z.constant = power;
        ParticleSystem.MainModule main = system.main;
        ParticleSystem.MinMaxCurve lifetime = main.startLifetime;
        lifetime.constantMin = lifetimeMin * power;
        lifetime.constantMax = lifetimeMax * power;
        lifetime.mode = ParticleSystemCurveMode.TwoConstants;
        main.startLifetime = lifetime;
        system.Play();
    }
}
