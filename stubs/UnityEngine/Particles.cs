// Stand-in for the engine's (UnityEngine) particle systems: modules, curves, gradients, emitted and set particles.
// Nothing is drawn, and no caller reads particles back, so emitted and set particles are not kept; modules are views that write through to the system.
using System;
namespace UnityEngine {
public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
public enum ParticleSystemSimulationSpace { Local, World }
public enum ParticleSystemScalingMode { Local = 1, Shape }
public enum ParticleSystemCullingMode { Automatic, AlwaysSimulate = 3 }
public enum ParticleSystemRenderMode { Billboard, Stretch }
public enum ParticleSystemAnimationType { WholeSheet }
public enum ParticleSystemCurveMode { Constant, Curve }
public enum ParticleSystemGradientMode { Color, Gradient }
public partial class ParticleSystemRenderer : Renderer {
    public ParticleSystemRenderMode renderMode; public float velocityScale, lengthScale = 2f, maxParticleSize = .5f, sortingFudge;
}
public partial class ParticleSystem : Component {
    public partial struct Particle {
        public Vector3 position, velocity; public float startSize, rotation, startLifetime, remainingLifetime; public uint randomSeed;
        public Color32 startColor { get; set; }
    }
    public partial struct EmitParams { public Vector3 position, velocity; public float startSize, startLifetime, rotation; public Color32 startColor; }
    public partial struct MinMaxCurve {
        public ParticleSystemCurveMode mode; public float constant, curveMultiplier; public AnimationCurve curve;
        public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; this.constant = constant; }
        public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
        public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
    }
    public partial struct MinMaxGradient {
        public ParticleSystemGradientMode mode; public Color color; public Gradient gradient;
        public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; }
        public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
        public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
    }
    // Module state lives in plain fields on the system so a cloned system copies it.
    internal bool playOnAwake = true, loop = true, emissionOn = true, shapeOn = true, colorOn, sizeOn, sheetOn;
    internal float duration = 5f, gravityModifier, simulationSpeed = 1f; internal int maxParticles = 1000, numTilesX = 1, numTilesY = 1, cycleCount = 1;
    internal MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, sizeCurve = 1f, frameOverTime = new MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));
    internal MinMaxGradient startColor = Color.white, colorGradient = Color.white;
    internal ParticleSystemSimulationSpace simulationSpace; internal ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
    internal ParticleSystemCullingMode cullingMode; internal ParticleSystemAnimationType sheetAnimation;
    public bool useAutoRandomSeed = true; public uint randomSeed;
    public MainModule main { get { Ensure(); return new MainModule(this); } } public EmissionModule emission => new EmissionModule(this); public ShapeModule shape => new ShapeModule(this);
    public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this); public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
    public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);
    public partial struct MainModule { readonly ParticleSystem s; internal MainModule(ParticleSystem s) { this.s = s; }
        public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; } public bool loop { get => s.loop; set => s.loop = value; }
        public float duration { get => s.duration; set => s.duration = value; } public float gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
        public float simulationSpeed { get => s.simulationSpeed; set => s.simulationSpeed = value; } public int maxParticles { get => s.maxParticles; set => s.maxParticles = Math.Max(0, value); }
        public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; } public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
        public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
        public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
        public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
        public ParticleSystemCullingMode cullingMode { get => s.cullingMode; set => s.cullingMode = value; } }
    public partial struct EmissionModule { readonly ParticleSystem s; internal EmissionModule(ParticleSystem s) { this.s = s; } public bool enabled { get => s.emissionOn; set => s.emissionOn = value; } }
    public partial struct ShapeModule { readonly ParticleSystem s; internal ShapeModule(ParticleSystem s) { this.s = s; } public bool enabled { get => s.shapeOn; set => s.shapeOn = value; } }
    public partial struct ColorOverLifetimeModule { readonly ParticleSystem s; internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
        public bool enabled { get => s.colorOn; set => s.colorOn = value; } public MinMaxGradient color { get => s.colorGradient; set => s.colorGradient = value; } }
    public partial struct SizeOverLifetimeModule { readonly ParticleSystem s; internal SizeOverLifetimeModule(ParticleSystem s) { this.s = s; }
        public bool enabled { get => s.sizeOn; set => s.sizeOn = value; } public MinMaxCurve size { get => s.sizeCurve; set => s.sizeCurve = value; } }
    public partial struct TextureSheetAnimationModule { readonly ParticleSystem s; internal TextureSheetAnimationModule(ParticleSystem s) { this.s = s; }
        public bool enabled { get => s.sheetOn; set => s.sheetOn = value; } public int numTilesX { get => s.numTilesX; set => s.numTilesX = value; }
        public int numTilesY { get => s.numTilesY; set => s.numTilesY = value; } public int cycleCount { get => s.cycleCount; set => s.cycleCount = value; }
        public ParticleSystemAnimationType animation { get => s.sheetAnimation; set => s.sheetAnimation = value; }
        public MinMaxCurve frameOverTime { get => s.frameOverTime; set => s.frameOverTime = value; } }
    // The engine adds the system's renderer with it. Awake does not run on inactive objects, so the renderer is also
    // added on first use (src always calls Stop or main first).
    void Awake() => Ensure();
    void Ensure() { if (gameObject && !GetComponent<ParticleSystemRenderer>()) gameObject.AddComponent<ParticleSystemRenderer>(); }
    /// <summary>
    /// Play and Stop only make sure the renderer exists here, while the engine also starts or stops
    /// the simulation and emission, and Stop's arguments also choose whether children stop and
    /// particles are cleared.
    /// </summary>
    public void Play(bool withChildren = true) => Ensure();
    public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) => Ensure();
    /// <summary>
    /// Empty here, while the engine removes every live particle, and its children's particles when
    /// asked.
    /// </summary>
    public void Clear(bool withChildren = true) { }
    /// <summary>
    /// Empty here, while the engine emits count particles with the given parameters.
    /// </summary>
    public void Emit(EmitParams e, int count) { }
    /// <summary>
    /// Empty here, while the engine replaces the live particles with the first size entries of the
    /// array.
    /// </summary>
    public void SetParticles(Particle[] particles, int size) { }
}
}
