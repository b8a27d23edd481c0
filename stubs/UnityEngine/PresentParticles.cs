// Stand-in for the Unity engine (not available here): particle systems, their modules and their renderer.
// Nothing is drawn. A system keeps its module settings and counts its live particles: each particle lives for
// its start lifetime; emission adds particles at rateOverTime while the system plays (for `duration` when not
// looping), Emit adds them at once, up to maxParticles. The count is brought up to date, on the scaled game time,
// whenever the system is asked or told something.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Every public read or command first runs Advance, which on first use handles play-on-awake
    /// and then moves the system's own clock forward by the game time since the previous call, so
    /// the simulation only moves when it is touched. Particles exist only as death times on that
    /// clock, and the fraction of a particle left over after each emission step is kept in
    /// _emitCarry for the next call. The module getters run Ready, which adds the renderer that
    /// Unity would already have attached.
    /// </summary>
    public sealed class ParticleSystem : Component
    {
        // Module settings live in module objects held by the system; a copied system (Instantiate) gets copies of
        // its own, so a module read from a system writes through to that system, as in Unity.
        private readonly MainModule _main = new MainModule();
        private readonly EmissionModule _emission;
        private readonly ShapeModule _shape = new ShapeModule();
        private readonly SizeOverLifetimeModule _sizeOverLifetime = new SizeOverLifetimeModule();
        private readonly ColorOverLifetimeModule _colorOverLifetime = new ColorOverLifetimeModule();
        private readonly VelocityOverLifetimeModule _velocityOverLifetime = new VelocityOverLifetimeModule();
        private readonly LimitVelocityOverLifetimeModule _limitVelocityOverLifetime = new LimitVelocityOverLifetimeModule();
        private readonly NoiseModule _noise = new NoiseModule();
        private readonly RotationOverLifetimeModule _rotationOverLifetime = new RotationOverLifetimeModule();
        private readonly ForceOverLifetimeModule _forceOverLifetime = new ForceOverLifetimeModule();
        private readonly InheritVelocityModule _inheritVelocity = new InheritVelocityModule();
        private readonly LifetimeByEmitterSpeedModule _lifetimeByEmitterSpeed = new LifetimeByEmitterSpeedModule();
        private readonly SubEmittersModule _subEmitters = new SubEmittersModule();
        private readonly CollisionModule _collision = new CollisionModule();
        private readonly TrailModule _trails = new TrailModule();
        private readonly LightsModule _lights = new LightsModule();
        private readonly SizeBySpeedModule _sizeBySpeed = new SizeBySpeedModule();
        private readonly ColorBySpeedModule _colorBySpeed = new ColorBySpeedModule();
        private readonly RotationBySpeedModule _rotationBySpeed = new RotationBySpeedModule();

        // Simulation: death times of the live particles on the system's own clock. The array is replaced, never
        // changed in place, so that a copied system does not share its particles.
        private float[] _deaths = new float[0];
        private bool _awoken;
        private bool _playing;
        private bool _emitting;
        private float _clock;
        private float _lastGameTime = -1f;
        private float _emitStart;
        private float _emitCarry;

        public ParticleSystem()
        {
            _emission = new EmissionModule(this);
        }

        public MainModule main => Ready()._main;
        public EmissionModule emission => Ready()._emission;
        public ShapeModule shape => Ready()._shape;
        public SizeOverLifetimeModule sizeOverLifetime => Ready()._sizeOverLifetime;
        public ColorOverLifetimeModule colorOverLifetime => Ready()._colorOverLifetime;
        public VelocityOverLifetimeModule velocityOverLifetime => Ready()._velocityOverLifetime;
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => Ready()._limitVelocityOverLifetime;
        public NoiseModule noise => Ready()._noise;
        public RotationOverLifetimeModule rotationOverLifetime => Ready()._rotationOverLifetime;
        public ForceOverLifetimeModule forceOverLifetime => Ready()._forceOverLifetime;
        public InheritVelocityModule inheritVelocity => Ready()._inheritVelocity;
        public LifetimeByEmitterSpeedModule lifetimeByEmitterSpeed => Ready()._lifetimeByEmitterSpeed;
        public SubEmittersModule subEmitters => Ready()._subEmitters;
        public CollisionModule collision => Ready()._collision;
        public TrailModule trails => Ready()._trails;
        public LightsModule lights => Ready()._lights;
        public SizeBySpeedModule sizeBySpeed => Ready()._sizeBySpeed;
        public ColorBySpeedModule colorBySpeed => Ready()._colorBySpeed;
        public RotationBySpeedModule rotationBySpeed => Ready()._rotationBySpeed;

        public bool isPlaying
        {
            get
            {
                Advance();
                return _playing;
            }
        }

        /// <summary>Nothing pauses a system here; the read still brings the system up to date, as every query does.</summary>
        public bool isPaused
        {
            get
            {
                Advance();
                return false;
            }
        }

        public int particleCount
        {
            get
            {
                Advance();
                return _deaths.Length;
            }
        }

        public void Play()
        {
            Play(true);
        }

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem system in Family(withChildren))
            {
                system.Advance();
                if (!system._playing)
                {
                    system._playing = true;
                    system._emitting = true;
                    system._emitStart = system._clock;
                    system._emitCarry = 0f;
                }
            }
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem system in Family(withChildren))
            {
                system.Advance();
                system._playing = false;
                system._emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                {
                    system._deaths = new float[0];
                }
            }
        }

        public void Emit(int count)
        {
            Advance();
            AddParticles(count, -1f, _clock, _clock);
        }

        public void Emit(EmitParams emitParams, int count)
        {
            Advance();
            AddParticles(count, emitParams.startLifetimeSet ? emitParams.startLifetime : -1f, _clock, _clock);
        }

        /// <summary>
        /// A particle system comes with its renderer in Unity (a required component). Added here, when the system is
        /// first used, because the stand-in's AddComponent does not add required components.
        /// </summary>
        private ParticleSystem Ready()
        {
            if ((object)gameObject != null && GetComponent<ParticleSystemRenderer>() == null)
            {
                gameObject.AddComponent<ParticleSystemRenderer>();
            }
            return this;
        }

        private IEnumerable<ParticleSystem> Family(bool withChildren)
        {
            return withChildren ? GetComponentsInChildren<ParticleSystem>() : new[] { this };
        }

        /// <summary>
        /// Adds up to count particles (within maxParticles), born evenly between the two clock times; a negative
        /// lifetime means the start lifetime.
        /// </summary>
        private void AddParticles(int count, float lifetime, float bornFrom, float bornTo)
        {
            List<float> deaths = new List<float>(_deaths);
            for (int i = 0; i < count && deaths.Count < _main.maxParticles; i++)
            {
                // A curve-mode start lifetime is always read at time 0 here, whereas Unity reads
                // it at the emitter's point within its duration.
                float life = lifetime >= 0f ? lifetime : _main.startLifetime.Evaluate(0f, Random.value);
                float death = Mathf.Lerp(bornFrom, bornTo, (i + 1f) / count) + life;
                if (death > _clock)
                {
                    deaths.Add(death);
                }
            }
            _deaths = deaths.ToArray();
        }

        /// <summary>Brings the particles up to the current game time: emission while playing, then deaths.</summary>
        private void Advance()
        {
            Ready();
            if (!_awoken)
            {
                // Play on Awake: a system that was neither played nor stopped before it is first used starts now.
                _awoken = true;
                _lastGameTime = Time.time;
                if (_main.playOnAwake && gameObject.activeInHierarchy)
                {
                    Play(false);
                }
            }
            // Time.time reads the fixed-step time during FixedUpdate, which may lag the frame's time: never go back.
            float now = Time.time;
            if (now <= _lastGameTime)
            {
                return;
            }
            float dt = now - _lastGameTime;
            _lastGameTime = now;
            float from = _clock;
            _clock += dt;
            if (_emitting && _emission.enabled)
            {
                // A two-constant start delay is always taken at its midpoint here, whereas Unity
                // picks a random delay between the two bounds.
                float start = _emitStart + _main.startDelay.Evaluate(0f, 0.5f);
                float end = _main.loop ? float.MaxValue : start + _main.duration;
                float bornFrom = Mathf.Max(from, start);
                float bornTo = Mathf.Min(_clock, end);
                if (bornTo > bornFrom)
                {
                    // The rate is read at time 0 on every step, so a curve-mode rate keeps its
                    // starting value here instead of following the system's duration as in Unity.
                    _emitCarry += (bornTo - bornFrom) * _emission.rateOverTime.Evaluate(0f, Random.value);
                    int whole = (int)_emitCarry;
                    _emitCarry -= whole;
                    AddParticles(whole, -1f, bornFrom, bornTo);
                }
                if (_clock >= end)
                {
                    _emitting = false;
                }
            }
            _deaths = System.Array.FindAll(_deaths, death => death > _clock);
            if (_playing && !_emitting && !_main.loop && _deaths.Length == 0)
            {
                // A one-shot system stops by itself once its duration is over and its particles are gone.
                _playing = false;
            }
        }

        // The modules, with Unity's defaults.

        public sealed class MainModule
        {
            private MinMaxCurve _startLifetime = 5f;
            private MinMaxCurve _startSize = 1f;

            /// <summary>Seconds a system emits for when it does not loop (no caller sets it).</summary>
            internal float duration => 5f;
            public bool loop { get; set; } = true;
            /// <summary>
            /// Only stored: in Unity a prewarmed looping system starts as if it had already run one
            /// full cycle, but here it starts with no particles.
            /// </summary>
            public bool prewarm { get; set; }
            public MinMaxCurve startDelay { get; set; }
            public MinMaxCurve startLifetime { get => _startLifetime; set => _startLifetime = value; }
            public float startLifetimeMultiplier { get => _startLifetime.Multiplier; set => _startLifetime.Multiplier = value; }
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public MinMaxCurve startSize { get => _startSize; set => _startSize = value; }
            public float startSizeMultiplier { get => _startSize.Multiplier; set => _startSize.Multiplier = value; }
            public bool startSize3D { get; set; }
            public MinMaxCurve startRotation { get; set; }
            public bool startRotation3D { get; set; }
            public float flipRotation { get; set; }
            public MinMaxGradient startColor { get; set; } = Color.white;
            public MinMaxCurve gravityModifier { get; set; }
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public ParticleSystemScalingMode scalingMode { get; set; } = ParticleSystemScalingMode.Local;
            public bool playOnAwake { get; set; } = true;
            public int maxParticles { get; set; } = 1000;
            public ParticleSystemCullingMode cullingMode { get; set; }
        }

        public sealed class EmissionModule
        {
            private readonly ParticleSystem s;
            private MinMaxCurve _rateOverTime = 10f;
            internal EmissionModule(ParticleSystem system) { s = system; }
            public bool enabled { get; set; } = true;
            /// <summary>Brings the system up to date first, so that the particles so far were emitted at the old rate.</summary>
            public MinMaxCurve rateOverTime { get => _rateOverTime; set { s.Advance(); _rateOverTime = value; } }
            /// <summary>
            /// Only stored: unlike in Unity, moving the system never emits particles here.
            /// </summary>
            public MinMaxCurve rateOverDistance { get; set; }
            /// <summary>
            /// Only stored: unlike in Unity, no burst ever adds particles here.
            /// </summary>
            public int burstCount { get; set; }
        }

        public sealed class ShapeModule
        {
            public bool enabled { get; set; } = true;
            public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
            public float angle { get; set; } = 25f;
            public float radius { get; set; } = 1f;
            public Vector3 position { get; set; }
            public Vector3 rotation { get; set; }
            public Vector3 scale { get; set; } = Vector3.one;
            public bool alignToDirection { get; set; }
            public float randomDirectionAmount { get; set; }
            public float sphericalDirectionAmount { get; set; }
            public float randomPositionAmount { get; set; }
        }

        public sealed class SizeOverLifetimeModule
        {
            public bool enabled { get; set; }
            public bool separateAxes { get; set; }
            public MinMaxCurve size { get; set; } = 1f;
        }

        public sealed class ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; } = Color.white;
        }

        public sealed class VelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; }
        }

        public sealed class LimitVelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public bool separateAxes { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
            public MinMaxCurve limit { get; set; } = 1f;
            public MinMaxCurve limitX { get; set; } = 1f;
            public MinMaxCurve limitY { get; set; } = 1f;
            public MinMaxCurve limitZ { get; set; } = 1f;
            public float dampen { get; set; }
            public MinMaxCurve drag { get; set; }
        }

        public sealed class NoiseModule
        {
            public bool enabled { get; set; }
            public bool separateAxes { get; set; }
            public MinMaxCurve strength { get; set; } = 1f;
            public MinMaxCurve strengthX { get; set; } = 1f;
            public MinMaxCurve strengthY { get; set; } = 1f;
            public MinMaxCurve strengthZ { get; set; } = 1f;
            public float frequency { get; set; } = 0.5f;
            public MinMaxCurve scrollSpeed { get; set; }
            public bool damping { get; set; } = true;
            public ParticleSystemNoiseQuality quality { get; set; } = ParticleSystemNoiseQuality.High;
            public MinMaxCurve positionAmount { get; set; } = 1f;
            public MinMaxCurve rotationAmount { get; set; }
            public MinMaxCurve sizeAmount { get; set; }
        }

        public sealed class RotationOverLifetimeModule
        {
            public bool enabled { get; set; }
            public bool separateAxes { get; set; }
            public MinMaxCurve z { get; set; } = Mathf.PI / 4f;
        }

        // Modules the callers only switch on or off.
        public abstract class SwitchModule
        {
            public bool enabled { get; set; }
        }

        public sealed class ForceOverLifetimeModule : SwitchModule { }
        public sealed class InheritVelocityModule : SwitchModule { }
        public sealed class LifetimeByEmitterSpeedModule : SwitchModule { }
        public sealed class SubEmittersModule : SwitchModule { }
        public sealed class CollisionModule : SwitchModule { }
        public sealed class TrailModule : SwitchModule { }
        public sealed class LightsModule : SwitchModule { }
        public sealed class SizeBySpeedModule : SwitchModule { }
        public sealed class ColorBySpeedModule : SwitchModule { }
        public sealed class RotationBySpeedModule : SwitchModule { }

        /// <summary>Per-particle overrides for Emit; only the lifetime matters to the count.</summary>
        public struct EmitParams
        {
            internal bool startLifetimeSet;
            private float _startLifetime;

            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public float rotation { get; set; }
            public bool applyShapeToPosition { get; set; }

            public float startLifetime
            {
                get { return _startLifetime; }
                set
                {
                    _startLifetime = value;
                    startLifetimeSet = true;
                }
            }
        }

        /// <summary>A constant, a random pick between two constants, a curve or a random pick between two curves.</summary>
        public struct MinMaxCurve
        {
            private ParticleSystemCurveMode _mode;
            private float _constantMin;
            private float _constantMax;
            private float _curveMultiplier;
            private AnimationCurve _curveMin;
            private AnimationCurve _curveMax;

            public MinMaxCurve(float constant) : this()
            {
                _mode = ParticleSystemCurveMode.Constant;
                _constantMax = constant;
            }

            public MinMaxCurve(float min, float max) : this()
            {
                _mode = ParticleSystemCurveMode.TwoConstants;
                _constantMin = min;
                _constantMax = max;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve) : this()
            {
                _mode = ParticleSystemCurveMode.Curve;
                _curveMultiplier = multiplier;
                _curveMax = curve;
            }

            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this()
            {
                _mode = ParticleSystemCurveMode.TwoCurves;
                _curveMultiplier = multiplier;
                _curveMin = min;
                _curveMax = max;
            }

            /// <summary>The constant; in two-constants mode the upper one (Unity keeps both in the same place).</summary>
            public float constant => _constantMax;

            public float constantMax => _constantMax;

            /// <summary>What Unity's xxxMultiplier properties read and write: the constant, the upper constant or the curve multiplier.</summary>
            internal float Multiplier
            {
                get { return _mode == ParticleSystemCurveMode.Curve || _mode == ParticleSystemCurveMode.TwoCurves ? _curveMultiplier : _constantMax; }
                set
                {
                    if (_mode == ParticleSystemCurveMode.Curve || _mode == ParticleSystemCurveMode.TwoCurves)
                    {
                        _curveMultiplier = value;
                        return;
                    }
                    if (_mode == ParticleSystemCurveMode.TwoConstants)
                    {
                        _constantMin = _constantMax != 0f ? _constantMin * value / _constantMax : value;
                    }
                    _constantMax = value;
                }
            }

            /// <summary>The value at a normalised time, the random pick between the two bounds made by lerpFactor.</summary>
            public float Evaluate(float time, float lerpFactor)
            {
                switch (_mode)
                {
                    case ParticleSystemCurveMode.TwoConstants:
                        return Mathf.Lerp(_constantMin, _constantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve:
                        return _curveMax != null ? _curveMax.Evaluate(time) * _curveMultiplier : 0f;
                    case ParticleSystemCurveMode.TwoCurves:
                        float min = _curveMin != null ? _curveMin.Evaluate(time) : 0f;
                        float max = _curveMax != null ? _curveMax.Evaluate(time) : 0f;
                        return Mathf.Lerp(min, max, lerpFactor) * _curveMultiplier;
                    default:
                        return _constantMax;
                }
            }

            public static implicit operator MinMaxCurve(float constant)
            {
                return new MinMaxCurve(constant);
            }
        }

        /// <summary>A colour or a gradient.</summary>
        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) : this()
            {
                mode = ParticleSystemGradientMode.Color;
                this.color = color;
            }

            public MinMaxGradient(Gradient gradient) : this()
            {
                mode = ParticleSystemGradientMode.Gradient;
                this.gradient = gradient;
            }

            /// <summary>
            /// The mode, colour and gradient are fixed when the value is built here, whereas Unity
            /// lets each of them be set afterwards.
            /// </summary>
            public ParticleSystemGradientMode mode { get; private set; }
            public Color color { get; private set; }
            public Gradient gradient { get; private set; }

            public static implicit operator MinMaxGradient(Color color)
            {
                return new MinMaxGradient(color);
            }

            public static implicit operator MinMaxGradient(Gradient gradient)
            {
                return new MinMaxGradient(gradient);
            }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public Vector3 pivot { get; set; }
        public Vector3 flip { get; set; }
    }

    public enum ParticleSystemCurveMode
    {
        Constant = 0,
        Curve = 1,
        TwoCurves = 2,
        TwoConstants = 3
    }

    public enum ParticleSystemGradientMode
    {
        Color = 0,
        Gradient = 1
    }

    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Cone = 4,
        Box = 5,
        ConeVolume = 8
    }

    public enum ParticleSystemRenderMode
    {
        Billboard = 0,
        HorizontalBillboard = 2,
        VerticalBillboard = 3,
        Mesh = 4
    }

    public enum ParticleSystemScalingMode
    {
        Hierarchy = 0,
        Local = 1
    }

    public enum ParticleSystemCullingMode
    {
        Automatic = 0,
        AlwaysSimulate = 3
    }

    public enum ParticleSystemNoiseQuality
    {
        Low = 0,
        High = 2
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1
    }
}
