// Stand-in for the Unity engine: ParticleSystem and its modules (they hold values; nothing is simulated or drawn), Gradient, AnimationCurve.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12 }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemInheritVelocityMode { Initial, Current }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemAnimationType { WholeSheet, SingleRow }
    public enum ParticleSystemAnimationTimeMode { Lifetime, Speed, FPS }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum GradientMode { Blend, Fixed }

    [Serializable]
    public partial class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        /// <summary>
        /// Equal start and end times still give two keys here. Unity instead returns a curve with a
        /// single key at timeStart and valueStart.
        /// </summary>
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float t = timeStart == timeEnd ? 0f : (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, t), new Keyframe(timeEnd, valueEnd, t, 0f));
        }
        /// <summary>
        /// Equal start and end times still give two keys here. Unity instead returns a curve with a
        /// single key at timeStart and valueStart.
        /// </summary>
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
    }

    [Serializable]
    public partial struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    [Serializable]
    public partial struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public partial struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public partial class Gradient
    {
        [SerializeField] GradientColorKey[] ck = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        [SerializeField] GradientAlphaKey[] ak = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode;
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])ck.Clone(); set => ck = (GradientColorKey[])value.Clone(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])ak.Clone(); set => ak = (GradientAlphaKey[])value.Clone(); }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public partial class ParticleSystem : Component
    {
        [SerializeField] MainModule _main = new MainModule();
        [SerializeField] EmissionModule _emission = new EmissionModule();
        [SerializeField] ShapeModule _shape = new ShapeModule();
        [SerializeField] NoiseModule _noise = new NoiseModule();
        [SerializeField] VelocityOverLifetimeModule _velocity = new VelocityOverLifetimeModule();
        [SerializeField] InheritVelocityModule _inherit = new InheritVelocityModule();
        [SerializeField] LimitVelocityOverLifetimeModule _limit = new LimitVelocityOverLifetimeModule();
        [SerializeField] SizeOverLifetimeModule _size = new SizeOverLifetimeModule();
        [SerializeField] ColorOverLifetimeModule _color = new ColorOverLifetimeModule();
        [SerializeField] TrailModule _trails = new TrailModule();
        [SerializeField] TextureSheetAnimationModule _sheet = new TextureSheetAnimationModule();
        public MainModule main => _main;
        public EmissionModule emission => _emission;
        public ShapeModule shape => _shape;
        public NoiseModule noise => _noise;
        public VelocityOverLifetimeModule velocityOverLifetime => _velocity;
        public InheritVelocityModule inheritVelocity => _inherit;
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => _limit;
        public SizeOverLifetimeModule sizeOverLifetime => _size;
        public ColorOverLifetimeModule colorOverLifetime => _color;
        public TrailModule trails => _trails;
        public TextureSheetAnimationModule textureSheetAnimation => _sheet;

        public bool isPlaying { get; private set; }

        internal override void Send(string msg) { if (msg == "OnEnable" && _main.playOnAwake) Play(); }
        IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play(bool withChildren = true) { foreach (var p in Systems(withChildren)) p.isPlaying = true; }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var p in Systems(withChildren))
            {
                if (!p.isPlaying) continue;
                p.isPlaying = false;
                // With stop action Destroy, this stub schedules the destroy at once for
                // StopEmittingAndClear, and otherwise after the largest start lifetime. Unity
                // destroys the GameObject only once its last particle has died.
                if (p._main.stopAction == ParticleSystemStopAction.Destroy)
                    Destroy(p.gameObject, stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear ? 0f : p._main.startLifetime.max);
            }
        }

        [Serializable]
        public partial class MainModule
        {
            public MinMaxGradient startColor = Color.white;
            public MinMaxCurve startSize = 1f, startLifetime = 5f, startSpeed = 5f, startRotation = 0f, gravityModifier = 0f;
            public ParticleSystemSimulationSpace simulationSpace;
            public bool loop = true, playOnAwake = true;
            public float duration = 5f;
            public int maxParticles = 1000;
            public ParticleSystemStopAction stopAction;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
        }

        [Serializable]
        public partial class EmissionModule
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10f, rateOverDistance = 0f;
            [SerializeField] List<Burst> bursts = new List<Burst>();
            public float rateOverTimeMultiplier { get => rateOverTime.curveMultiplier; set => rateOverTime.curveMultiplier = value; }
            public float rateOverDistanceMultiplier { get => rateOverDistance.curveMultiplier; set => rateOverDistance.curveMultiplier = value; }
            public int burstCount => bursts.Count;
            public Burst GetBurst(int index) => bursts[index];
            public void SetBurst(int index, Burst burst) => bursts[index] = burst;
            public void SetBursts(Burst[] bursts) => this.bursts = bursts.ToList();
        }

        [Serializable]
        public partial class ShapeModule
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public Vector3 scale = Vector3.one;
            public float radius = 1f, radiusThickness = 1f, randomDirectionAmount;
        }

        [Serializable]
        public partial class NoiseModule
        {
            public bool enabled;
            public MinMaxCurve strength = 1f, scrollSpeed = 0f;
            public float frequency = 0.5f;
        }

        [Serializable]
        public partial class VelocityOverLifetimeModule
        {
            public bool enabled;
            public ParticleSystemSimulationSpace space;
            public MinMaxCurve x = 0f, y = 0f, z = 0f, orbitalX = 0f, orbitalY = 0f, orbitalZ = 0f, radial = 0f;
        }

        [Serializable]
        public partial class InheritVelocityModule
        {
            public bool enabled;
            public ParticleSystemInheritVelocityMode mode;
            public MinMaxCurve curve = 0f;
        }

        [Serializable]
        public partial class LimitVelocityOverLifetimeModule
        {
            public bool enabled;
            public MinMaxCurve drag = 0f;
        }

        [Serializable]
        public partial class SizeOverLifetimeModule
        {
            public bool enabled;
            public MinMaxCurve size = 1f;
        }

        [Serializable]
        public partial class ColorOverLifetimeModule
        {
            public bool enabled;
            public MinMaxGradient color = Color.white;
        }

        [Serializable]
        public partial class TrailModule
        {
            public bool enabled;
            public MinMaxGradient colorOverLifetime = Color.white, colorOverTrail = Color.white;
        }

        [Serializable]
        public partial class TextureSheetAnimationModule
        {
            public bool enabled;
            public int numTilesX = 1, numTilesY = 1;
            public ParticleSystemAnimationType animation;
            public ParticleSystemAnimationTimeMode timeMode;
            public MinMaxCurve frameOverTime = 1f, startFrame = 0f;
        }

        [Serializable]
        public partial struct Burst
        {
            public float time, repeatInterval, probability;
            public short minCount, maxCount;
            public int cycleCount;
            public Burst(float time, short count) : this(time, count, count) { }
            public Burst(float time, short minCount, short maxCount) : this(time, minCount, maxCount, 1, 0.01f) { }
            public Burst(float time, short minCount, short maxCount, int cycleCount, float repeatInterval)
            {
                this.time = time; this.minCount = minCount; this.maxCount = maxCount; this.cycleCount = cycleCount; this.repeatInterval = repeatInterval; probability = 1f;
            }
        }

        [Serializable]
        public partial struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = curveMultiplier = constant; curve = null; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = max; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; constantMin = constantMax = 0f; }
            public float constant { get => constantMax; set => constantMax = curveMultiplier = value; }
            internal float max => mode == ParticleSystemCurveMode.Curve ? curveMultiplier * (curve?.keys.Max(k => k.value) ?? 0f) : constantMax;
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public partial struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradientMin, gradientMax;
            public MinMaxGradient(Color color) { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; gradientMin = gradientMax = null; }
            public MinMaxGradient(Gradient gradient) { mode = ParticleSystemGradientMode.Gradient; gradientMin = gradientMax = gradient; colorMin = colorMax = default; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
    }

    public partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
    }

    public partial class ParticleSystemForceField : Behaviour { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed partial class RequireComponent : Attribute
    {
        public Type m_Type0;
        /// <summary>
        /// Only the one-type constructor exists here. Unity's RequireComponent also takes two or
        /// three types, which it keeps in m_Type1 and m_Type2.
        /// </summary>
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }
}
