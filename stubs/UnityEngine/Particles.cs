// Stand-in for the Unity engine's particle system: the modules the mod sets, Get/SetParticles,
// Clear and Play; each frame step moves live particles (position += velocity * dt) and counts
// their lifetimes down. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemRenderMode { Billboard }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public sealed class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys { get; set; } = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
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
        private readonly Settings _settings = new Settings();

        public MainModule main => new MainModule(_settings);
        public EmissionModule emission => new EmissionModule(_settings);
        public ShapeModule shape => new ShapeModule(_settings);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(_settings);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(_settings);
        public int particleCount => _particles.Count;
        public bool isPlaying { get; private set; }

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
            for (int i = 0; i < Math.Min(size, _settings.MaxParticles); i++)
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
            public MinMaxCurve(float constant)
                : this(constant, constant)
            {
            }

            public MinMaxCurve(float min, float max)
            {
                constantMin = min;
                constantMax = max;
            }

            public float constantMin { get; }
            public float constantMax { get; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color)
            {
                this.color = color;
                gradientMin = gradientMax = null;
            }

            public MinMaxGradient(Gradient min, Gradient max)
            {
                color = Color.white;
                gradientMin = min;
                gradientMax = max;
            }

            public Color color { get; }
            public Gradient gradientMin { get; }
            public Gradient gradientMax { get; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        // Unity's modules are views onto their particle system: setting a member of a copy sets the system.
        public struct MainModule
        {
            private readonly Settings _settings;
            internal MainModule(Settings settings) => _settings = settings;
            public bool loop { get => _settings.Loop; set => _settings.Loop = value; }
            public bool playOnAwake { get => _settings.PlayOnAwake; set => _settings.PlayOnAwake = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _settings.SimulationSpace; set => _settings.SimulationSpace = value; }
            public int maxParticles { get => _settings.MaxParticles; set => _settings.MaxParticles = value; }
            public MinMaxCurve startLifetime { get => _settings.StartLifetime; set => _settings.StartLifetime = value; }
            public MinMaxCurve startSpeed { get => _settings.StartSpeed; set => _settings.StartSpeed = value; }
            public MinMaxCurve startSize { get => _settings.StartSize; set => _settings.StartSize = value; }
            public MinMaxGradient startColor { get => _settings.StartColor; set => _settings.StartColor = value; }
        }

        public struct EmissionModule
        {
            private readonly Settings _settings;
            internal EmissionModule(Settings settings) => _settings = settings;
            public bool enabled { get => _settings.EmissionEnabled; set => _settings.EmissionEnabled = value; }
        }

        public struct ShapeModule
        {
            private readonly Settings _settings;
            internal ShapeModule(Settings settings) => _settings = settings;
            public bool enabled { get => _settings.ShapeEnabled; set => _settings.ShapeEnabled = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly Settings _settings;
            internal ColorOverLifetimeModule(Settings settings) => _settings = settings;
            public bool enabled { get => _settings.ColorOverLifetimeEnabled; set => _settings.ColorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => _settings.ColorOverLifetime; set => _settings.ColorOverLifetime = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly Settings _settings;
            internal VelocityOverLifetimeModule(Settings settings) => _settings = settings;
            public bool enabled { get => _settings.VelocityEnabled; set => _settings.VelocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => _settings.VelocitySpace; set => _settings.VelocitySpace = value; }
            public MinMaxCurve x { get => _settings.VelocityX; set => _settings.VelocityX = value; }
            public MinMaxCurve y { get => _settings.VelocityY; set => _settings.VelocityY = value; }
            public MinMaxCurve z { get => _settings.VelocityZ; set => _settings.VelocityZ = value; }
        }

        internal sealed class Settings
        {
            internal bool Loop = true;
            internal bool PlayOnAwake = true;
            internal ParticleSystemSimulationSpace SimulationSpace;
            internal int MaxParticles = 1000;
            internal MinMaxCurve StartLifetime = 5f;
            internal MinMaxCurve StartSpeed = 5f;
            internal MinMaxCurve StartSize = 1f;
            internal MinMaxGradient StartColor = Color.white;
            internal bool EmissionEnabled = true;
            internal bool ShapeEnabled = true;
            internal bool ColorOverLifetimeEnabled;
            internal MinMaxGradient ColorOverLifetime = Color.white;
            internal bool VelocityEnabled;
            internal ParticleSystemSimulationSpace VelocitySpace;
            internal MinMaxCurve VelocityX;
            internal MinMaxCurve VelocityY;
            internal MinMaxCurve VelocityZ;
        }
    }
}
