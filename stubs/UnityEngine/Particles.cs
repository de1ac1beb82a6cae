// Stand-in for UnityEngine's particle system: not the real engine. Modules hold their settings;
// Play/Stop/Emit keep a plain particle list that GetParticles/SetParticles read and write.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14 }
    public enum ParticleSystemMeshShapeType { Vertex, Edge, Triangle }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }
    public enum ParticleSystemSortMode { None, Distance, OldestInFront, YoungestInFront }
    public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup, Pause, AlwaysSimulate }
    public enum ParticleSystemNoiseQuality { Low, Medium, High }
    public enum ParticleSystemAnimationType { WholeSheet, SingleRow }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }

    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode; public float constantMin, constantMax, curveMultiplier; public AnimationCurve curve;
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curveMultiplier = 1f; curve = null; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { mode = ParticleSystemCurveMode.Curve; constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }
            public float constant { get => constantMax; set => constantMin = constantMax = value; }
            public float Evaluate(float t) => mode == ParticleSystemCurveMode.Curve ? curve.Evaluate(t) * curveMultiplier : Mathf.Lerp(constantMin, constantMax, Random.value);
            public static implicit operator MinMaxCurve(float f) => new(f);
        }
        public struct MinMaxGradient
        {
            public Color colorMin, colorMax; public Gradient gradient;
            public MinMaxGradient(Color c) { colorMin = colorMax = c; gradient = null; }
            public MinMaxGradient(Color a, Color b) { colorMin = a; colorMax = b; gradient = null; }
            public MinMaxGradient(Gradient g) { colorMin = colorMax = Color.white; gradient = g; }
            public Color color { get => colorMax; set => colorMin = colorMax = value; }
            public static implicit operator MinMaxGradient(Color c) => new(c);
            public static implicit operator MinMaxGradient(Gradient g) => new(g);
        }
        public struct Particle
        {
            public Vector3 position, velocity;
            public float rotation, startSize, remainingLifetime, startLifetime;
            public Vector3 rotation3D;
            public Color32 startColor;
            /// <summary>
            /// This uses startSize on all three axes and ignores startSize3D and sizeOverLifetime,
            /// which Unity's result takes into account.
            /// </summary>
            public Vector3 GetCurrentSize3D(ParticleSystem system) => Vector3.one * startSize;
        }
        public sealed class MainModule
        {
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startSizeX = 1f, startSizeY = 1f, startSizeZ = 1f, startRotation = 0f, gravityModifier = 0f;
            public MinMaxGradient startColor = Color.white;
            public bool loop = true, playOnAwake = true, startSize3D;
            public float duration = 5f, simulationSpeed = 1f;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemCullingMode cullingMode;
        }
        public sealed class EmissionModule { public bool enabled = true; public MinMaxCurve rateOverTime = 10f, rateOverDistance = 0f; public float rateOverTimeMultiplier { get => rateOverTime.constantMax; set { rateOverTime.constantMin *= rateOverTime.constantMax == 0f ? 0f : value / rateOverTime.constantMax; rateOverTime.constantMax = value; } } }
        public sealed class ShapeModule
        {
            public bool enabled = true; public ParticleSystemShapeType shapeType; public float radius = 1f, radiusThickness = 1f, angle = 25f, arc = 360f, normalOffset;
            public Vector3 position, rotation, scale = Vector3.one; public ParticleSystemMeshShapeType meshShapeType; public SkinnedMeshRenderer skinnedMeshRenderer; public Mesh mesh;
        }
        public sealed class NoiseModule
        {
            public bool enabled, separateAxes; public MinMaxCurve strength = 1f, scrollSpeed = 0f; public float frequency = 0.5f; public bool damping; public int octaveCount = 1; public ParticleSystemNoiseQuality quality;
        }
        public sealed class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color = Color.white; }
        public sealed class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size = 1f; }
        public sealed class VelocityOverLifetimeModule
        {
            public bool enabled; public MinMaxCurve x = 0f, y = 0f, z = 0f, orbitalX = 0f, orbitalY = 0f, orbitalZ = 0f, radial = 0f, speedModifier = 1f; public ParticleSystemSimulationSpace space;
        }
        public sealed class TextureSheetAnimationModule
        {
            public bool enabled; public int numTilesX = 1, numTilesY = 1, cycleCount = 1; public ParticleSystemAnimationType animation; public MinMaxCurve frameOverTime = 0f;
        }

        public MainModule main { get; } = new();
        public EmissionModule emission { get; } = new();
        public ShapeModule shape { get; } = new();
        public NoiseModule noise { get; } = new();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new();
        public TextureSheetAnimationModule textureSheetAnimation { get; } = new();

        readonly List<Particle> _particles = new();
        public bool isPlaying { get; private set; }
        public bool isEmitting => isPlaying;
        public int particleCount => _particles.Count;
        public void Play() => Play(true);
        /// <summary>
        /// This only sets the flag, so nothing is emitted or simulated over time in this stub:
        /// particles come only from Emit and never move, age or die, whereas Unity's Play starts
        /// emission and simulation.
        /// </summary>
        public void Play(bool withChildren) => isPlaying = true;
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior) { isPlaying = false; if (behavior == ParticleSystemStopBehavior.StopEmittingAndClear) _particles.Clear(); }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) => _particles.Clear();
        public void Emit(int count)
        {
            for (int i = 0; i < count && _particles.Count < main.maxParticles; i++)
            {
                float life = main.startLifetime.Evaluate(Random.value);
                // Each particle starts at the transform position or the origin with zero velocity
                // and rotation, and takes the colorMax end of startColor. Shape, startSpeed and
                // startRotation are not applied here, whereas Unity places particles by the shape
                // module and sets their speed from startSpeed.
                _particles.Add(new Particle { position = main.simulationSpace == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero, startSize = main.startSize.Evaluate(Random.value), startLifetime = life, remainingLifetime = life, startColor = main.startColor.color });
            }
        }
        public int GetParticles(Particle[] buffer) { int n = Math.Min(buffer.Length, _particles.Count); _particles.CopyTo(0, buffer, 0, n); return n; }
        public void SetParticles(Particle[] buffer, int count) { _particles.Clear(); for (int i = 0; i < count; i++) _particles.Add(buffer[i]); }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float cameraVelocityScale { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float minParticleSize { get; set; }
        public Mesh mesh { get; set; }
    }
}
