// Stand-in for Unity's ParticleSystem: holds its settings and counts its live particles (emitted ones age out
// over their lifetime); it simulates no motion and draws nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemSortMode { None, Distance, OldestInFront, YoungestInFront }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoGradients, TwoColors, RandomColor }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public ParticleSystemSortMode sortMode;
        public float lengthScale = 2f;
        public float velocityScale;
    }

    public sealed class ParticleSystem : Component
    {
        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant, constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; this.constant = constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; constant = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }

            /// <summary>
            /// Unity's TwoCurves mode blends between a minimum and a maximum curve by lerp; this
            /// stub has one curve, so TwoCurves and Curve both give curve times multiplier and
            /// ignore lerp.
            /// </summary>
            public float Evaluate(float time, float lerp = 1f) => mode switch
            {
                ParticleSystemCurveMode.Constant => constant,
                ParticleSystemCurveMode.TwoConstants => Mathf.Lerp(constantMin, constantMax, lerp),
                _ => curve != null ? curve.Evaluate(time) * curveMultiplier : curveMultiplier
            };
            internal float Max => mode == ParticleSystemCurveMode.TwoConstants ? Mathf.Max(constantMin, constantMax) : Evaluate(0f);

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;
            public Gradient gradient;

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; color = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; color = Color.white; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct EmitParams
        {
            public Vector3 position, velocity, angularVelocity3D, rotation3D;
            public float startSize, startLifetime, rotation, angularVelocity;
            public Color32 startColor;
            public bool applyShapeToPosition;
        }

        [Serializable]
        public sealed class MainModule
        {
            public float duration = 5f;
            public bool loop = true;
            public bool playOnAwake = true;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, startDelay = 0f, gravityModifier = 0f;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public int maxParticles = 1000;
        }

        [Serializable]
        public sealed class EmissionModule
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10f;
        }

        [Serializable]
        public sealed class ShapeModule
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float angle = 25f, radius = 1f, arc = 360f;
            public Vector3 position, rotation, scale = Vector3.one;
        }

        [Serializable]
        public sealed class VelocityOverLifetimeModule
        {
            public bool enabled;
            public MinMaxCurve x, y, z;
            public ParticleSystemSimulationSpace space;
        }

        [Serializable]
        public sealed class ColorOverLifetimeModule
        {
            public bool enabled;
            public MinMaxGradient color = Color.white;
        }

        [Serializable]
        public sealed class SizeOverLifetimeModule
        {
            public bool enabled;
            public MinMaxCurve size = 1f;
        }

        [Serializable]
        public sealed class NoiseModule
        {
            public bool enabled;
            public MinMaxCurve strength = 1f;
            public float frequency = 0.5f;
        }

        [Serializable]
        public sealed class LimitVelocityOverLifetimeModule
        {
            public bool enabled;
            public MinMaxCurve drag = 0f, limit = 1f;
            public bool multiplyDragByParticleSize = true, multiplyDragByParticleVelocity;
        }

        readonly List<double> m_Deaths = new List<double>();
        bool m_Playing, m_Emitting;
        double m_StoppedAt = double.NegativeInfinity;

        [SerializeField] MainModule m_main = new MainModule();
        public MainModule main => m_main;
        [SerializeField] EmissionModule m_emission = new EmissionModule();
        public EmissionModule emission => m_emission;
        [SerializeField] ShapeModule m_shape = new ShapeModule();
        public ShapeModule shape => m_shape;
        [SerializeField] VelocityOverLifetimeModule m_velocityOverLifetime = new VelocityOverLifetimeModule();
        public VelocityOverLifetimeModule velocityOverLifetime => m_velocityOverLifetime;
        [SerializeField] ColorOverLifetimeModule m_colorOverLifetime = new ColorOverLifetimeModule();
        public ColorOverLifetimeModule colorOverLifetime => m_colorOverLifetime;
        [SerializeField] SizeOverLifetimeModule m_sizeOverLifetime = new SizeOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime => m_sizeOverLifetime;
        [SerializeField] NoiseModule m_noise = new NoiseModule();
        public NoiseModule noise => m_noise;
        [SerializeField] LimitVelocityOverLifetimeModule m_limitVelocityOverLifetime = new LimitVelocityOverLifetimeModule();
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => m_limitVelocityOverLifetime;

        ParticleSystem()
        {
            // Unity gives every particle system its renderer.
            if (gameObject != null && gameObject.GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
        }

        public bool isEmitting => m_Playing && m_Emitting;
        public bool isPlaying => m_Playing && (m_Emitting || particleCount > 0);

        // Explicit emissions still alive, plus the steady population of the rate emission (while it runs and one lifetime after).
        public int particleCount
        {
            // Unity counts particles actually spawned, rising from zero after Play and after
            // startDelay. This stub counts the rate emission's full steady population from the
            // first frame. Lifetime is the larger of two constants, or the value at time 0 for a
            // curve. Example: rate 10 per second and lifetime 5 give 50 at once, plus any Emit
            // particles not yet expired, capped at maxParticles.
            get
            {
                double now = Time.timeAsDouble;
                m_Deaths.RemoveAll(d => d <= now);
                int count = m_Deaths.Count;
                float life = main.startLifetime.Max;
                if (m_Playing && emission.enabled && (m_Emitting || now < m_StoppedAt + life))
                    count += Mathf.CeilToInt(emission.rateOverTime.Max * life);
                return Math.Min(count, main.maxParticles);
            }
        }

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            m_Playing = m_Emitting = true;
            if (withChildren) foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>()) if (ps != this) ps.Play(false);
        }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            if (m_Emitting) m_StoppedAt = Time.timeAsDouble;
            m_Emitting = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { Clear(false); m_Playing = false; }
            if (withChildren) foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>()) if (ps != this) ps.Stop(false, stopBehavior);
        }
        public void Clear() => Clear(true);
        /// <summary>
        /// withChildren is ignored: unlike Unity, which also clears child particle systems when it
        /// is true, only this system is cleared.
        /// </summary>
        public void Clear(bool withChildren) { m_Deaths.Clear(); m_StoppedAt = double.NegativeInfinity; }
        public void Emit(int count) => Emit(new EmitParams { startLifetime = -1f }, count);
        public void Emit(EmitParams emitParams, int count)
        {
            float life = emitParams.startLifetime > 0f ? emitParams.startLifetime : main.startLifetime.Max;
            m_Playing = true;
            for (int i = 0; i < count && m_Deaths.Count < main.maxParticles; i++) m_Deaths.Add(Time.timeAsDouble + life);
        }
    }
}
