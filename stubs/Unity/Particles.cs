// Stand-in for Unity's particle system (UnityEngine): modules hold their settings, Play/Stop/Emit keep state and a particle list; no simulation or drawing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemCullingMode { Automatic, AlwaysSimulate }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemRenderMode { Billboard, Mesh }
    public enum ParticleSystemRenderSpace { View }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere, Cone, Circle }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public ParticleSystemRenderSpace alignment;
        public float minParticleSize;
        public float maxParticleSize = 0.5f;
    }

    // Unity adds the renderer with the system; the core's AddComponent honours RequireComponent.
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // The modules are classes here: a copy taken with `var main = ps.main` still writes to this system.
        public MainModule main { get; private set; } = new MainModule();
        public EmissionModule emission { get; private set; } = new EmissionModule { enabled = true, rateOverTime = 10f };
        public ShapeModule shape { get; private set; } = new ShapeModule { enabled = true };
        public ColorOverLifetimeModule colorOverLifetime { get; private set; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; private set; } = new SizeOverLifetimeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; private set; } = new VelocityOverLifetimeModule();
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime { get; private set; } = new LimitVelocityOverLifetimeModule();
        public RotationOverLifetimeModule rotationOverLifetime { get; private set; } = new RotationOverLifetimeModule();
        public LightsModule lights { get; private set; } = new LightsModule();

        List<Particle> particles = new List<Particle>();

        public bool isPlaying { get; private set; }
        public int particleCount => particles.Count;

        public void Play(bool withChildren = true) => Each(withChildren, p => p.isPlaying = true);

        public void Pause(bool withChildren = true) => Each(withChildren, p => p.isPlaying = false);

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) =>
            Each(withChildren, p =>
            {
                p.isPlaying = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.particles.Clear();
            });

        public void Clear(bool withChildren = true) => Each(withChildren, p => p.particles.Clear());

        void Each(bool withChildren, Action<ParticleSystem> action)
        {
            if (!withChildren)
            {
                action(this);
                return;
            }
            foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>(true)) action(p);
        }

        // New particles take the start values at the system's origin.
        public void Emit(int count)
        {
            for (int i = 0; i < count && particles.Count < main.maxParticles; i++)
            {
                // Unlike Unity, which draws each start value from its curve for every particle and
                // places and launches it from the shape and start speed, this stub always takes
                // constantMax and the max color. Position and velocity stay zero. For example, a
                // startSize of TwoConstants 1 and 3 gives every particle a size of 3.
                particles.Add(new Particle
                {
                    startSize = main.startSize.constant,
                    startColor = main.startColor.color,
                    startLifetime = main.startLifetime.constant,
                    remainingLifetime = main.startLifetime.constant,
                });
            }
        }

        public int GetParticles(Particle[] buffer)
        {
            int n = Math.Min(buffer.Length, particles.Count);
            particles.CopyTo(0, buffer, 0, n);
            return n;
        }

        public void SetParticles(Particle[] buffer, int size)
        {
            particles.Clear();
            for (int i = 0; i < Math.Min(size, Math.Min(buffer.Length, main.maxParticles)); i++) particles.Add(buffer[i]);
        }

        protected internal override void OnCloned()
        {
            main = (MainModule)main.Copy();
            emission = (EmissionModule)emission.Copy();
            shape = (ShapeModule)shape.Copy();
            colorOverLifetime = (ColorOverLifetimeModule)colorOverLifetime.Copy();
            sizeOverLifetime = (SizeOverLifetimeModule)sizeOverLifetime.Copy();
            velocityOverLifetime = (VelocityOverLifetimeModule)velocityOverLifetime.Copy();
            limitVelocityOverLifetime = (LimitVelocityOverLifetimeModule)limitVelocityOverLifetime.Copy();
            rotationOverLifetime = (RotationOverLifetimeModule)rotationOverLifetime.Copy();
            lights = (LightsModule)lights.Copy();
            particles = new List<Particle>(particles);
        }

        public abstract class Module
        {
            public bool enabled;

            internal Module Copy() => (Module)MemberwiseClone();
        }

        public sealed class MainModule : Module
        {
            public float duration = 5f;
            public bool loop = true;
            public bool playOnAwake = true;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public ParticleSystemCullingMode cullingMode;
            public MinMaxCurve startLifetime = 5f;
            public MinMaxCurve startSpeed = 5f;
            public MinMaxCurve startSize = 1f;
            public MinMaxCurve startRotation;
            public MinMaxCurve gravityModifier;
            // As in Unity, a start multiplier is its curve's scalar: the constant (the larger one
            // of two), or the curve multiplier.
            public float startSizeMultiplier => startSize.scalar;
            public float startSpeedMultiplier => startSpeed.scalar;
            public MinMaxGradient startColor = Color.white;
        }

        public sealed class EmissionModule : Module
        {
            public MinMaxCurve rateOverTime;
            Burst[] bursts = new Burst[0];

            public void SetBursts(Burst[] bursts) => this.bursts = (Burst[])bursts.Clone();
        }

        public sealed class ShapeModule : Module
        {
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f;
            public float radiusThickness = 1f;
            public float angle = 25f;
            public float arc = 360f;
            public Vector3 rotation;
        }

        public sealed class ColorOverLifetimeModule : Module
        {
            public MinMaxGradient color = Color.white;
        }

        public sealed class SizeOverLifetimeModule : Module
        {
            public MinMaxCurve size = 1f;
        }

        public sealed class VelocityOverLifetimeModule : Module
        {
            public ParticleSystemSimulationSpace space;
            public MinMaxCurve y, radial, orbitalY, orbitalZ;
        }

        public sealed class LimitVelocityOverLifetimeModule : Module
        {
            public MinMaxCurve limit = 1f;
            public float dampen;
        }

        public sealed class RotationOverLifetimeModule : Module
        {
            public MinMaxCurve z;
        }

        public sealed class LightsModule : Module
        {
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;

            public MinMaxCurve(float constant) : this()
            {
                constantMax = constant;
            }

            public MinMaxCurve(float min, float max) : this()
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve) : this()
            {
                mode = ParticleSystemCurveMode.Curve;
                curveMultiplier = multiplier;
                this.curve = curve;
            }

            public float constant { get => constantMax; set => constantMax = value; }

            internal float scalar => mode == ParticleSystemCurveMode.Curve || mode == ParticleSystemCurveMode.TwoCurves ? curveMultiplier : constantMax;

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color colorMin, color;
            public Gradient gradient;

            public MinMaxGradient(Color color) : this(color, color) { }

            public MinMaxGradient(Color min, Color max) : this()
            {
                colorMin = min;
                color = max;
            }

            /// <summary>
            /// Unity marks a value made from a gradient as gradient mode. This stub keeps no mode:
            /// color stays white, so Emit gives white particles whatever the gradient holds.
            /// </summary>
            public MinMaxGradient(Gradient gradient) : this(Color.white)
            {
                this.gradient = gradient;
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            public float time;
            public short count;

            public Burst(float time, short count)
            {
                this.time = time;
                this.count = count;
            }
        }

        public struct Particle
        {
            public Vector3 position, velocity;
            public float startSize, rotation, startLifetime, remainingLifetime;
            public Color32 startColor;
        }
    }
}
