// Stand-in for the Unity engine (not available here): particle systems, their modules and their renderer.
// Nothing is drawn. A system keeps its module settings and counts its live particles: each particle lives for
// its start lifetime; emission adds particles at rateOverTime while the system plays (for `duration` when not
// looping), Emit adds them at once, up to maxParticles. The count is brought up to date, on the scaled game time,
// whenever the system is asked or told something.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class ParticleSystem : Component
    {
        // Module settings live in value-type fields so that a copied system (Instantiate) owns its own settings.
        internal MainState mainState = new MainState
        {
            duration = 5f,
            loop = true,
            startLifetime = 5f,
            startSpeed = 5f,
            startSize = 1f,
            startColor = Color.white,
            scalingMode = ParticleSystemScalingMode.Local,
            playOnAwake = true,
            maxParticles = 1000
        };
        internal EmissionState emissionState = new EmissionState { enabled = true, rateOverTime = 10f };
        internal ShapeState shapeState = new ShapeState { enabled = true, shapeType = ParticleSystemShapeType.Cone, angle = 25f, radius = 1f, scale = Vector3.one };
        internal SizeOverLifetimeState sizeOverLifetimeState = new SizeOverLifetimeState { size = 1f };
        internal ColorOverLifetimeState colorOverLifetimeState = new ColorOverLifetimeState { color = Color.white };
        internal VelocityOverLifetimeState velocityOverLifetimeState;
        internal LimitVelocityOverLifetimeState limitVelocityOverLifetimeState = new LimitVelocityOverLifetimeState { limit = 1f, limitX = 1f, limitY = 1f, limitZ = 1f };
        internal NoiseState noiseState = new NoiseState
        {
            strength = 1f,
            strengthX = 1f,
            strengthY = 1f,
            strengthZ = 1f,
            frequency = 0.5f,
            damping = true,
            quality = ParticleSystemNoiseQuality.High,
            positionAmount = 1f
        };
        internal RotationOverLifetimeState rotationOverLifetimeState = new RotationOverLifetimeState { z = Mathf.PI / 4f };
        internal bool forceOverLifetimeEnabled, inheritVelocityEnabled, lifetimeByEmitterSpeedEnabled, subEmittersEnabled,
            collisionEnabled, trailsEnabled, lightsEnabled, sizeBySpeedEnabled, colorBySpeedEnabled, rotationBySpeedEnabled;

        // Simulation: death times of the live particles on the system's own clock. The array is replaced, never
        // changed in place, so that a copied system does not share its particles.
        private float[] _deaths = new float[0];
        private bool _awoken;
        private bool _playing;
        private bool _paused;
        private bool _emitting;
        private float _clock;
        private float _lastGameTime = -1f;
        private float _emitStart;
        private float _emitCarry;

        public MainModule main => new MainModule(Ready());
        public EmissionModule emission => new EmissionModule(Ready());
        public ShapeModule shape => new ShapeModule(Ready());
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(Ready());
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(Ready());
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(Ready());
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(Ready());
        public NoiseModule noise => new NoiseModule(Ready());
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(Ready());
        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule(Ready());
        public InheritVelocityModule inheritVelocity => new InheritVelocityModule(Ready());
        public LifetimeByEmitterSpeedModule lifetimeByEmitterSpeed => new LifetimeByEmitterSpeedModule(Ready());
        public SubEmittersModule subEmitters => new SubEmittersModule(Ready());
        public CollisionModule collision => new CollisionModule(Ready());
        public TrailModule trails => new TrailModule(Ready());
        public LightsModule lights => new LightsModule(Ready());
        public SizeBySpeedModule sizeBySpeed => new SizeBySpeedModule(Ready());
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(Ready());
        public RotationBySpeedModule rotationBySpeed => new RotationBySpeedModule(Ready());

        public bool isPlaying
        {
            get
            {
                Advance();
                return _playing && !_paused;
            }
        }

        public bool isPaused
        {
            get
            {
                Advance();
                return _paused;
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
                if (system._paused)
                {
                    system._paused = false;
                    continue;
                }
                if (!system._playing)
                {
                    system._playing = true;
                    system._emitting = true;
                    system._emitStart = system._clock;
                    system._emitCarry = 0f;
                }
            }
        }

        public void Stop()
        {
            Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem system in Family(withChildren))
            {
                system.Advance();
                system._playing = false;
                system._paused = false;
                system._emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                {
                    system._deaths = new float[0];
                }
            }
        }

        public void Pause()
        {
            foreach (ParticleSystem system in Family(true))
            {
                system.Advance();
                system._paused = true;
            }
        }

        public void Clear()
        {
            foreach (ParticleSystem system in Family(true))
            {
                system.Advance();
                system._deaths = new float[0];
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
            for (int i = 0; i < count && deaths.Count < mainState.maxParticles; i++)
            {
                float life = lifetime >= 0f ? lifetime : mainState.startLifetime.Evaluate(0f, Random.value);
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
                if (mainState.playOnAwake && gameObject.activeInHierarchy)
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
            if (_paused)
            {
                return;
            }
            float from = _clock;
            _clock += dt;
            if (_emitting && emissionState.enabled)
            {
                float start = _emitStart + mainState.startDelay.Evaluate(0f, 0.5f);
                float end = mainState.loop ? float.MaxValue : start + mainState.duration;
                float bornFrom = Mathf.Max(from, start);
                float bornTo = Mathf.Min(_clock, end);
                if (bornTo > bornFrom)
                {
                    _emitCarry += (bornTo - bornFrom) * emissionState.rateOverTime.Evaluate(0f, Random.value);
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
            if (_playing && !_emitting && !mainState.loop && _deaths.Length == 0)
            {
                // A one-shot system stops by itself once its duration is over and its particles are gone.
                _playing = false;
            }
        }

        internal struct MainState
        {
            public float duration;
            public bool loop;
            public bool prewarm;
            public MinMaxCurve startDelay;
            public MinMaxCurve startLifetime;
            public MinMaxCurve startSpeed;
            public MinMaxCurve startSize;
            public bool startSize3D;
            public MinMaxCurve startRotation;
            public bool startRotation3D;
            public float flipRotation;
            public MinMaxGradient startColor;
            public MinMaxCurve gravityModifier;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode;
            public bool playOnAwake;
            public int maxParticles;
            public ParticleSystemCullingMode cullingMode;
        }

        internal struct EmissionState
        {
            public bool enabled;
            public MinMaxCurve rateOverTime;
            public MinMaxCurve rateOverDistance;
            public int burstCount;
        }

        internal struct ShapeState
        {
            public bool enabled;
            public ParticleSystemShapeType shapeType;
            public float angle;
            public float radius;
            public Vector3 position;
            public Vector3 rotation;
            public Vector3 scale;
            public bool alignToDirection;
            public float randomDirectionAmount;
            public float sphericalDirectionAmount;
            public float randomPositionAmount;
        }

        internal struct SizeOverLifetimeState
        {
            public bool enabled;
            public bool separateAxes;
            public MinMaxCurve size;
        }

        internal struct ColorOverLifetimeState
        {
            public bool enabled;
            public MinMaxGradient color;
        }

        internal struct VelocityOverLifetimeState
        {
            public bool enabled;
            public ParticleSystemSimulationSpace space;
            public MinMaxCurve x;
            public MinMaxCurve y;
            public MinMaxCurve z;
        }

        internal struct LimitVelocityOverLifetimeState
        {
            public bool enabled;
            public bool separateAxes;
            public ParticleSystemSimulationSpace space;
            public MinMaxCurve limit;
            public MinMaxCurve limitX;
            public MinMaxCurve limitY;
            public MinMaxCurve limitZ;
            public float dampen;
            public MinMaxCurve drag;
        }

        internal struct NoiseState
        {
            public bool enabled;
            public bool separateAxes;
            public MinMaxCurve strength;
            public MinMaxCurve strengthX;
            public MinMaxCurve strengthY;
            public MinMaxCurve strengthZ;
            public float frequency;
            public MinMaxCurve scrollSpeed;
            public bool damping;
            public ParticleSystemNoiseQuality quality;
            public MinMaxCurve positionAmount;
            public MinMaxCurve rotationAmount;
            public MinMaxCurve sizeAmount;
        }

        internal struct RotationOverLifetimeState
        {
            public bool enabled;
            public bool separateAxes;
            public MinMaxCurve z;
        }

        // The modules: handles whose setters write through to their system, as in Unity.

        public struct MainModule
        {
            private readonly ParticleSystem s;
            internal MainModule(ParticleSystem system) { s = system; }
            public bool loop { get => s.mainState.loop; set => s.mainState.loop = value; }
            public bool prewarm { get => s.mainState.prewarm; set => s.mainState.prewarm = value; }
            public MinMaxCurve startDelay { get => s.mainState.startDelay; set => s.mainState.startDelay = value; }
            public MinMaxCurve startLifetime { get => s.mainState.startLifetime; set => s.mainState.startLifetime = value; }
            public float startLifetimeMultiplier { get => s.mainState.startLifetime.Multiplier; set => s.mainState.startLifetime.Multiplier = value; }
            public MinMaxCurve startSpeed { get => s.mainState.startSpeed; set => s.mainState.startSpeed = value; }
            public MinMaxCurve startSize { get => s.mainState.startSize; set => s.mainState.startSize = value; }
            public float startSizeMultiplier { get => s.mainState.startSize.Multiplier; set => s.mainState.startSize.Multiplier = value; }
            public bool startSize3D { get => s.mainState.startSize3D; set => s.mainState.startSize3D = value; }
            public MinMaxCurve startRotation { get => s.mainState.startRotation; set => s.mainState.startRotation = value; }
            public bool startRotation3D { get => s.mainState.startRotation3D; set => s.mainState.startRotation3D = value; }
            public float flipRotation { get => s.mainState.flipRotation; set => s.mainState.flipRotation = value; }
            public MinMaxGradient startColor { get => s.mainState.startColor; set => s.mainState.startColor = value; }
            public MinMaxCurve gravityModifier { get => s.mainState.gravityModifier; set => s.mainState.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.mainState.simulationSpace; set => s.mainState.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => s.mainState.scalingMode; set => s.mainState.scalingMode = value; }
            public bool playOnAwake { get => s.mainState.playOnAwake; set => s.mainState.playOnAwake = value; }
            public int maxParticles { get => s.mainState.maxParticles; set => s.mainState.maxParticles = value; }
            public ParticleSystemCullingMode cullingMode { get => s.mainState.cullingMode; set => s.mainState.cullingMode = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.emissionState.enabled; set => s.emissionState.enabled = value; }
            public MinMaxCurve rateOverTime { get => s.emissionState.rateOverTime; set { s.Advance(); s.emissionState.rateOverTime = value; } }
            public MinMaxCurve rateOverDistance { get => s.emissionState.rateOverDistance; set => s.emissionState.rateOverDistance = value; }
            public int burstCount { get => s.emissionState.burstCount; set => s.emissionState.burstCount = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.shapeState.enabled; set => s.shapeState.enabled = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeState.shapeType; set => s.shapeState.shapeType = value; }
            public float angle { get => s.shapeState.angle; set => s.shapeState.angle = value; }
            public float radius { get => s.shapeState.radius; set => s.shapeState.radius = value; }
            public Vector3 position { get => s.shapeState.position; set => s.shapeState.position = value; }
            public Vector3 rotation { get => s.shapeState.rotation; set => s.shapeState.rotation = value; }
            public Vector3 scale { get => s.shapeState.scale; set => s.shapeState.scale = value; }
            public bool alignToDirection { get => s.shapeState.alignToDirection; set => s.shapeState.alignToDirection = value; }
            public float randomDirectionAmount { get => s.shapeState.randomDirectionAmount; set => s.shapeState.randomDirectionAmount = value; }
            public float sphericalDirectionAmount { get => s.shapeState.sphericalDirectionAmount; set => s.shapeState.sphericalDirectionAmount = value; }
            public float randomPositionAmount { get => s.shapeState.randomPositionAmount; set => s.shapeState.randomPositionAmount = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.sizeOverLifetimeState.enabled; set => s.sizeOverLifetimeState.enabled = value; }
            public bool separateAxes { get => s.sizeOverLifetimeState.separateAxes; set => s.sizeOverLifetimeState.separateAxes = value; }
            public MinMaxCurve size { get => s.sizeOverLifetimeState.size; set => s.sizeOverLifetimeState.size = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.colorOverLifetimeState.enabled; set => s.colorOverLifetimeState.enabled = value; }
            public MinMaxGradient color { get => s.colorOverLifetimeState.color; set => s.colorOverLifetimeState.color = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal VelocityOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.velocityOverLifetimeState.enabled; set => s.velocityOverLifetimeState.enabled = value; }
            public ParticleSystemSimulationSpace space { get => s.velocityOverLifetimeState.space; set => s.velocityOverLifetimeState.space = value; }
            public MinMaxCurve x { get => s.velocityOverLifetimeState.x; set => s.velocityOverLifetimeState.x = value; }
            public MinMaxCurve y { get => s.velocityOverLifetimeState.y; set => s.velocityOverLifetimeState.y = value; }
            public MinMaxCurve z { get => s.velocityOverLifetimeState.z; set => s.velocityOverLifetimeState.z = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal LimitVelocityOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.limitVelocityOverLifetimeState.enabled; set => s.limitVelocityOverLifetimeState.enabled = value; }
            public bool separateAxes { get => s.limitVelocityOverLifetimeState.separateAxes; set => s.limitVelocityOverLifetimeState.separateAxes = value; }
            public ParticleSystemSimulationSpace space { get => s.limitVelocityOverLifetimeState.space; set => s.limitVelocityOverLifetimeState.space = value; }
            public MinMaxCurve limit { get => s.limitVelocityOverLifetimeState.limit; set => s.limitVelocityOverLifetimeState.limit = value; }
            public MinMaxCurve limitX { get => s.limitVelocityOverLifetimeState.limitX; set => s.limitVelocityOverLifetimeState.limitX = value; }
            public MinMaxCurve limitY { get => s.limitVelocityOverLifetimeState.limitY; set => s.limitVelocityOverLifetimeState.limitY = value; }
            public MinMaxCurve limitZ { get => s.limitVelocityOverLifetimeState.limitZ; set => s.limitVelocityOverLifetimeState.limitZ = value; }
            public float dampen { get => s.limitVelocityOverLifetimeState.dampen; set => s.limitVelocityOverLifetimeState.dampen = value; }
            public MinMaxCurve drag { get => s.limitVelocityOverLifetimeState.drag; set => s.limitVelocityOverLifetimeState.drag = value; }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem s;
            internal NoiseModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.noiseState.enabled; set => s.noiseState.enabled = value; }
            public bool separateAxes { get => s.noiseState.separateAxes; set => s.noiseState.separateAxes = value; }
            public MinMaxCurve strength { get => s.noiseState.strength; set => s.noiseState.strength = value; }
            public MinMaxCurve strengthX { get => s.noiseState.strengthX; set => s.noiseState.strengthX = value; }
            public MinMaxCurve strengthY { get => s.noiseState.strengthY; set => s.noiseState.strengthY = value; }
            public MinMaxCurve strengthZ { get => s.noiseState.strengthZ; set => s.noiseState.strengthZ = value; }
            public float frequency { get => s.noiseState.frequency; set => s.noiseState.frequency = value; }
            public MinMaxCurve scrollSpeed { get => s.noiseState.scrollSpeed; set => s.noiseState.scrollSpeed = value; }
            public bool damping { get => s.noiseState.damping; set => s.noiseState.damping = value; }
            public ParticleSystemNoiseQuality quality { get => s.noiseState.quality; set => s.noiseState.quality = value; }
            public MinMaxCurve positionAmount { get => s.noiseState.positionAmount; set => s.noiseState.positionAmount = value; }
            public MinMaxCurve rotationAmount { get => s.noiseState.rotationAmount; set => s.noiseState.rotationAmount = value; }
            public MinMaxCurve sizeAmount { get => s.noiseState.sizeAmount; set => s.noiseState.sizeAmount = value; }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal RotationOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.rotationOverLifetimeState.enabled; set => s.rotationOverLifetimeState.enabled = value; }
            public bool separateAxes { get => s.rotationOverLifetimeState.separateAxes; set => s.rotationOverLifetimeState.separateAxes = value; }
            public MinMaxCurve z { get => s.rotationOverLifetimeState.z; set => s.rotationOverLifetimeState.z = value; }
        }

        // Modules the callers only switch on or off.

        public struct ForceOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal ForceOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.forceOverLifetimeEnabled; set => s.forceOverLifetimeEnabled = value; }
        }

        public struct InheritVelocityModule
        {
            private readonly ParticleSystem s;
            internal InheritVelocityModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.inheritVelocityEnabled; set => s.inheritVelocityEnabled = value; }
        }

        public struct LifetimeByEmitterSpeedModule
        {
            private readonly ParticleSystem s;
            internal LifetimeByEmitterSpeedModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.lifetimeByEmitterSpeedEnabled; set => s.lifetimeByEmitterSpeedEnabled = value; }
        }

        public struct SubEmittersModule
        {
            private readonly ParticleSystem s;
            internal SubEmittersModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.subEmittersEnabled; set => s.subEmittersEnabled = value; }
        }

        public struct CollisionModule
        {
            private readonly ParticleSystem s;
            internal CollisionModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.collisionEnabled; set => s.collisionEnabled = value; }
        }

        public struct TrailModule
        {
            private readonly ParticleSystem s;
            internal TrailModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.trailsEnabled; set => s.trailsEnabled = value; }
        }

        public struct LightsModule
        {
            private readonly ParticleSystem s;
            internal LightsModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.lightsEnabled; set => s.lightsEnabled = value; }
        }

        public struct SizeBySpeedModule
        {
            private readonly ParticleSystem s;
            internal SizeBySpeedModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.sizeBySpeedEnabled; set => s.sizeBySpeedEnabled = value; }
        }

        public struct ColorBySpeedModule
        {
            private readonly ParticleSystem s;
            internal ColorBySpeedModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.colorBySpeedEnabled; set => s.colorBySpeedEnabled = value; }
        }

        public struct RotationBySpeedModule
        {
            private readonly ParticleSystem s;
            internal RotationBySpeedModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.rotationBySpeedEnabled; set => s.rotationBySpeedEnabled = value; }
        }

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
        Gradient = 1,
        TwoColors = 2,
        TwoGradients = 3,
        RandomColor = 4
    }

    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1,
        Custom = 2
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
        Stretch = 1,
        HorizontalBillboard = 2,
        VerticalBillboard = 3,
        Mesh = 4,
        None = 5
    }

    public enum ParticleSystemScalingMode
    {
        Hierarchy = 0,
        Local = 1,
        Shape = 2
    }

    public enum ParticleSystemCullingMode
    {
        Automatic = 0,
        PauseAndCatchup = 1,
        Pause = 2,
        AlwaysSimulate = 3
    }

    public enum ParticleSystemNoiseQuality
    {
        Low = 0,
        Medium = 1,
        High = 2
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1
    }
}
