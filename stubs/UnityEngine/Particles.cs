// Stand-in for Unity's particle system: the main and emission modules write through to the system,
// SetParticles keeps at most maxParticles, and a ParticleSystemRenderer comes with it.
using System;

namespace UnityEngine
{
    public enum ParticleSystemCullingMode { AlwaysSimulate = 3 }
    public enum ParticleSystemSimulationSpace { Local = 0 }
    public enum ParticleSystemScalingMode { Local = 1 }

    public sealed class ParticleSystem : Component
    {
        Particle[] particles = new Particle[0];
        int maxParticles = 1000;
        bool emissionEnabled = true;
        ParticleSystemCullingMode cullingMode;
        ParticleSystemSimulationSpace simulationSpace;
        ParticleSystemScalingMode scalingMode;
        bool loop = true, playOnAwake = true;

        public struct Particle
        {
            public Vector3 position;
            public Color32 startColor;
            public float startSize, startLifetime, remainingLifetime;
        }

        public struct MainModule
        {
            readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            public int maxParticles { get { return system.maxParticles; } set { system.maxParticles = value; } }
            public ParticleSystemCullingMode cullingMode { get { return system.cullingMode; } set { system.cullingMode = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return system.simulationSpace; } set { system.simulationSpace = value; } }
            public ParticleSystemScalingMode scalingMode { get { return system.scalingMode; } set { system.scalingMode = value; } }
            public bool loop { get { return system.loop; } set { system.loop = value; } }
            public bool playOnAwake { get { return system.playOnAwake; } set { system.playOnAwake = value; } }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem system;
            internal EmissionModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get { return system.emissionEnabled; } set { system.emissionEnabled = value; } }
        }

        public MainModule main { get { return new MainModule(this); } }
        public EmissionModule emission { get { return new EmissionModule(this); } }
        public int particleCount { get { return particles.Length; } }
        /// <summary>
        /// Play and Pause do nothing in this stub, while Unity starts and pauses the particle
        /// simulation.
        /// </summary>
        public void Play(bool withChildren) { }
        public void Pause(bool withChildren) { }
        public void SetParticles(Particle[] source, int size)
        {
            int count = Math.Max(0, Math.Min(Math.Min(size, source.Length), maxParticles));
            particles = new Particle[count];
            Array.Copy(source, particles, count);
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public float minParticleSize { get; set; } = 0f;
        public float maxParticleSize { get; set; } = 0.5f;
    }
}
