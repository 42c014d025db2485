// Stand-in for Unity's ParticleSystem: the live particles of an emitter, read and written whole
// (GetParticles, SetParticles), as the plug-ins move them.
using System;

namespace UnityEngine
{
    public partial class ParticleSystem : Component
    {
        public partial struct Particle
        {
            // The position comes first, as in Unity's layout.
            private Vector3 m_Position;
            public Vector3 position { get => m_Position; set => m_Position = value; }
        }

        private Particle[] particles = new Particle[0];
        private int count;

        public int particleCount => count;

        public int GetParticles(Particle[] buffer)
        {
            int copied = Math.Min(count, buffer.Length);
            Array.Copy(particles, buffer, copied);
            return copied;
        }

        public void SetParticles(Particle[] buffer, int size)
        {
            if (particles.Length < size) particles = new Particle[size];
            Array.Copy(buffer, particles, size);
            count = size;
        }
    }
}
