// Stand-in for the game's floating origin and the world it shifts: FlightGlobals (bodies, vessels,
// physical objects), Krakensbane's frame velocity, part effect groups, shared effects, the
// registered particle systems, and ParticleSystemExt's pooled particle buffer.
using System.Collections.Generic;
using UnityEngine;

public partial class CelestialBody : MonoBehaviour { }

public partial class physicalObject : MonoBehaviour { }

public partial class FlightGlobals : MonoBehaviour
{
    public static bool ready;
    public static List<physicalObject> physicalObjects = new List<physicalObject>();
}

public partial class Krakensbane : MonoBehaviour
{
    public static Vector3d FrameVelocity;
    public static Vector3d GetFrameVelocity() => FrameVelocity;
}

public partial class FXGroup
{
    public List<ParticleSystem> fxEmitters = new List<ParticleSystem>();
}

public partial class Part
{
    public List<FXGroup> fxGroups = new List<FXGroup>();
    public Rigidbody Rigidbody => rb;
}

/// <summary>Effects not owned by one part; their world-space particles move with the origin.</summary>
public partial class EffectBehaviour : MonoBehaviour
{
    private static readonly List<EffectBehaviour> effects = new List<EffectBehaviour>();
    public List<ParticleSystem> emitters = new List<ParticleSystem>();
    private void Awake() { effects.Add(this); }
    private void OnDestroy() { effects.Remove(this); }

    public static void OffsetParticles(Vector3d offset)
    {
        for (int i = 0; i < effects.Count; i++)
            for (int j = 0; j < effects[i].emitters.Count; j++)
                FloatingOrigin.Shift(effects[i].emitters[j], offset);
    }
}

public static partial class ParticleSystemExt
{
    [System.ThreadStatic] private static ParticleSystem.Particle[] buffer;

    /// <summary>The emitter's live particles in a shared buffer that grows as needed.</summary>
    public static ParticleSystem.Particle[] GetParticleBuffer(this ParticleSystem system)
    {
        if (buffer == null || buffer.Length < system.particleCount)
            buffer = new ParticleSystem.Particle[Mathf.NextPowerOfTwo(system.particleCount)];
        system.GetParticles(buffer);
        return buffer;
    }
}

public static partial class GameEvents
{
    public static EventData<Vector3d, Vector3d> onFloatingOriginShift = new EventData<Vector3d, Vector3d>("onFloatingOriginShift");
}

public partial class FloatingOrigin : MonoBehaviour
{
    /// <summary>World-space particle systems that asked to be moved with the origin.</summary>
    public List<ParticleSystem> particleSystems = new List<ParticleSystem>();
    public Vector3d offsetNonKrakensbane;
    public static Vector3d TerrainShaderOffset { get; set; }

    internal static void Shift(ParticleSystem system, Vector3d offset)
    {
        int count = system.particleCount;
        ParticleSystem.Particle[] particles = system.GetParticleBuffer();
        for (int i = 0; i < count; i++) particles[i].position += (Vector3)offset;
        system.SetParticles(particles, count);
    }

    /// <summary>
    /// Moves the world by -refPos: bodies, vessels and the particles of their parts' emitters
    /// (which also follow the part's velocity over a physics step), shared effects, physical
    /// objects and the terrain shader offset; then announces the shift. nonFrame is the part of the
    /// shift not taken up by Krakensbane's moving frame; the particles of registered systems move
    /// by -nonFrame while there is an active vessel.
    /// </summary>
    [StandIn.StandInShape("dup-pop:get_particleCount:2")]
    [StandIn.StandInShape("dup-pop:GetParticleBuffer:2")]
    public void setOffset(Vector3d refPos, Vector3d nonFrame)
    {
        Vector3 offset = -refPos;
        offsetNonKrakensbane = nonFrame;
        List<CelestialBody> bodies = FlightGlobals.Bodies;
        for (int i = 0; i < bodies.Count; i++) bodies[i].transform.position += offset;
        List<Vessel> vessels = FlightGlobals.Vessels;
        for (int i = 0; i < vessels.Count; i++)
        {
            List<Part> parts = vessels[i].parts;
            for (int j = 0; j < parts.Count; j++)
            {
                Part part = parts[j];
                part.transform.position += offset;
                Vector3d velocity = Vector3d.zero;
                bool moving = false;
                if (part.Rigidbody != null)
                {
                    moving = true;
                    velocity = part.Rigidbody.velocity + Krakensbane.GetFrameVelocity();
                }
                List<FXGroup> groups = part.fxGroups;
                for (int k = 0; k < groups.Count; k++)
                {
                    List<ParticleSystem> emitters = groups[k].fxEmitters;
                    for (int m = 0; m < emitters.Count; m++)
                    {
                        ParticleSystem emitter = emitters[m];
                        int count = emitter.particleCount;
                        if (count == 0) continue;
                        ParticleSystem.Particle[] particles = emitter.GetParticleBuffer();
                        Vector3 step = moving ? offset + (Vector3)(velocity * Time.fixedDeltaTime) : offset;
                        for (int n = 0; n < count; n++) particles[n].position += step;
                        emitter.SetParticles(particles, count);
                    }
                }
            }
        }
        EffectBehaviour.OffsetParticles(-(refPos - offsetNonKrakensbane));
        bool shifting = FlightGlobals.ActiveVessel != null;
        List<ParticleSystem> registered = particleSystems;
        for (int i = 0; i < registered.Count; i++)
        {
            ParticleSystem system = registered[i];
            int count = system.particleCount;
            ParticleSystem.Particle[] particles = system.GetParticleBuffer();
            if (count <= 0 || !shifting) continue;
            for (int n = count; n-- > 0;) particles[n].position = (Vector3d)particles[n].position - offsetNonKrakensbane;
            system.SetParticles(particles, count);
        }
        List<physicalObject> objects = FlightGlobals.physicalObjects;
        for (int i = 0; i < objects.Count; i++) objects[i].transform.position += offset;
        TerrainShaderOffset = TerrainShaderOffset + refPos;
        GameEvents.onFloatingOriginShift.Fire(-refPos, nonFrame);
    }
}
