// Stand-in for the Unity engine's particle system: the modules the mod sets, Get/SetParticles,
// Clear and Play; each frame step moves live particles (position += velocity * dt) and counts
// their lifetimes down. Nothing is emitted or drawn, so the curves, gradients and module settings
// that shape emission and drawing are taken and not kept; only maxParticles, which caps the
// particles SetParticles keeps, bears on what the stand-in does.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// ParticleSystem owns its particle list, and StandInEngine.Step calls Simulate on it each
    /// frame. Particles move only after Play has been called and while the GameObject is active in
    /// the hierarchy.
    /// </summary>
    public enum ParticleSystemSimulationSpace { World }
    public enum ParticleSystemRenderMode { Billboard }

    public struct GradientColorKey
    {
        public GradientColorKey(Color col, float time)
        {
        }
    }

    public struct GradientAlphaKey
    {
        public GradientAlphaKey(float alpha, float time)
        {
        }
    }

    public sealed class Gradient
    {
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool allowRoll { get; set; } = true;
    }

    public sealed class ParticleSystem : Component
    {
        private readonly List<Particle> _particles = new List<Particle>();
        private int _maxParticles = 1000;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => default;
        public ShapeModule shape => default;
        public ColorOverLifetimeModule colorOverLifetime => default;
        public VelocityOverLifetimeModule velocityOverLifetime => default;
        public int particleCount => _particles.Count;
        public bool isPlaying { get; private set; }

        /// <summary>
        /// withChildren is ignored by Play and Clear here, whereas Unity applies them to child
        /// particle systems as well.
        /// </summary>
        public void Play(bool withChildren) => isPlaying = true;
        public void Clear(bool withChildren) => _particles.Clear();

        public int GetParticles(Particle[] particles)
        {
            int count = Math.Min(particles.Length, _particles.Count);
            _particles.CopyTo(0, particles, 0, count);
            return count;
        }

        public void SetParticles(Particle[] particles, int size)
        {
            _particles.Clear();
            for (int i = 0; i < Math.Min(size, _maxParticles); i++)
            {
                _particles.Add(particles[i]);
            }
        }

        internal void Simulate(float deltaTime)
        {
            if (!isPlaying || !gameObject.activeInHierarchy)
            {
                return;
            }

            for (int i = _particles.Count - 1; i >= 0; i--)
            {
                Particle particle = _particles[i];
                particle.position += particle.velocity * deltaTime;
                particle.remainingLifetime -= deltaTime;
                if (particle.remainingLifetime <= 0f)
                {
                    _particles.RemoveAt(i);
                }
                else
                {
                    _particles[i] = particle;
                }
            }
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public uint randomSeed { get; set; }
        }

        public struct MinMaxCurve
        {
            public MinMaxCurve(float min, float max)
            {
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant, constant);
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Gradient min, Gradient max)
            {
            }

            public static implicit operator MinMaxGradient(Color color) => default;
        }

        // Unity's modules are views onto their particle system: setting a member of a copy sets the system.
        public struct MainModule
        {
            private readonly ParticleSystem _system;
            internal MainModule(ParticleSystem system) => _system = system;
            public bool loop { set { } }
            public bool playOnAwake { set { } }
            public ParticleSystemSimulationSpace simulationSpace { set { } }
            public int maxParticles { set => _system._maxParticles = value; }
            public MinMaxCurve startLifetime { set { } }
            public MinMaxCurve startSpeed { set { } }
            public MinMaxCurve startSize { set { } }
            public MinMaxGradient startColor { set { } }
        }

        public struct EmissionModule
        {
            public bool enabled { set { } }
        }

        public struct ShapeModule
        {
            public bool enabled { set { } }
        }

        public struct ColorOverLifetimeModule
        {
            public bool enabled { set { } }
            public MinMaxGradient color { set { } }
        }

        public struct VelocityOverLifetimeModule
        {
            public bool enabled { set { } }
            public ParticleSystemSimulationSpace space { set { } }
            public MinMaxCurve x { set { } }
            public MinMaxCurve y { set { } }
            public MinMaxCurve z { set { } }
        }
    }
}
