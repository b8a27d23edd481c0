using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimAviation
{
    // Local ground-dust puffs, mounted on the aircraft only: four small pooled
    // ParticleSystems (the outer main-wheel contacts and the two skid
    // contacts) that sit at the live contact point, face the contact normal,
    // and stream while the gear rolls fast enough, with a burst when gear
    // first touches. No world particles.
    //
    // The dust starts as a bounded custom soft-dot fallback (16x16 generated
    // texture) and switches to native cart dust as soon as that resolves.
    // Settings are bounded per surface class, the sprite size is capped as a
    // fraction of the viewport height, and each pool is capped in particles.
    // Propeller wash uses its own pair of emitters; on dirt, a separate trail
    // and billow layer replaces the standard wash.
    public class AviationGroundContactPresentation : MonoBehaviour
    {
        // The four contact classes, in presentation order (test-readable):
        // main wheels stay the wheels; the two tail-gear feet go to the skids.
        public const int EmitterCount = 4;
        private const int MaxParticlesPerEmitter = 256;

        // Never let a dust sprite cover more than a fixed fraction of the
        // viewport height.
        internal const float MaxDustViewportFraction = 0.12f;

        // === Propeller wash: ground-plume emitters ===
        private const int PropWashEmitterCount = 2;
        private const int PropWashMaxParticlesPerEmitter = 160;

        // Dirt wash: trail and billow emitters with their own pool, sprite
        // cap and a low aim along the ground.
        private const int DirtWashMaxParticlesPerEmitter = 512;
        private const float DirtWashViewportFraction = 0.2f;
        private const float DirtWashDriftSpeedMps = 1.4f;
        private const float StandardPlumeAimLift = 0.18f;
        private const float DirtTrailAimLift = 0.03f;

        // === Wheel/gear ground-dust emitters ===
        /// <summary>Slower than this (travel along the surface) no dust.</summary>
        private const float MinDustSpeedMps = 0.3f;

        /// <summary>Effective speed at which dust reaches the class's full emission.</summary>
        private const float ReferenceDustSpeedMps = 6f;

        /// <summary>Wheel side loads are a bigger dust cue than tire rolling alone.</summary>
        private const float LateralSlipWeight = 2f;

        /// <summary>Base emission cap before the per-class profile scale and cap.</summary>
        private const float MaxEmissionRatePerSecond = 24f;

        /// <summary>Closing speed at which one touchdown puff is full size (before the class's puff scale).</summary>
        private const float TouchdownReferenceClosingSpeedMps = 3f;

        private const int MinTouchdownPuffParticles = 3;
        private const int MaxTouchdownPuffParticles = 16;

        /// <summary>
        /// Once an emitter has been off the ground at least this long, its
        /// FIRST contact sample reacts like a fresh touchdown: a burst, then
        /// the roll stream.
        /// </summary>
        private const float MinAirborneSecondsBeforeTouchdownPuff = 0.15f;

        /// <summary>
        /// At most one touchdown puff per emitter per this many seconds, so a
        /// contact that flaps near the threshold within a single settle gives
        /// one puff on the landing.
        /// </summary>
        private const float TouchdownPuffCooldownSeconds = 0.5f;

        // Custom dust particle identity: start size, gravity and the offset
        // off the contact surface.
        private const float DustStartSizeMeters = 0.15f;
        private const float DustGravityModifier = 0.03f;
        private const float DustOutwardOffsetMeters = 0.02f;

        // Opening-frame alpha of the custom dust fade.
        private const float DustOpeningAlpha = 0.85f;

        // Generated soft-dot texture size for the custom fallback.
        private const int DustDotTextureSize = 16;

        private static readonly string[] EmitterLabels = new string[] { "WheelL", "WheelR", "SkidL", "SkidR" };
        private static readonly Color DustStartColor = new Color(0.4f, 0.32f, 0.2f, 0.75f);

        private AviationController _controller;

        // Runtime material and dot texture (destroyed with the emitters).
        private Material _dustMaterial;
        private Texture2D _dustDotTexture;

        // True once the emitters are native cart dust clones; the custom
        // material and texture are destroyed at that point.
        private bool _usingNativeDust;

        private struct EmitterState
        {
            public ParticleSystem System;

            // Gear state-machine memory (not touching until told otherwise).
            public bool WasTouching;

            /// <summary>
            /// Continuous not-touching time for this emitter: reset to 0 by any
            /// touching sample, grown by every not-touching sample. Gates the
            /// touchdown puff on MinAirborneSecondsBeforeTouchdownPuff.
            /// Initialised to a large value so the very first touching sample
            /// always counts as a fresh touch.
            /// </summary>
            public float NotTouchingElapsedSeconds;
            public float SinceLastPuffElapsedSeconds;

            // Surface class currently applied to System.main.
            public AviationMath.DustSurface AppliedSurface;

            /// <summary>Builder-original start size multiplier (restore base).</summary>
            public float BaseSize;

            /// <summary>Builder-original start lifetime multiplier.</summary>
            public float BaseLifetime;

            /// <summary>Surface-scaled rate cap currently applied (0 when unset).</summary>
            public float AppliedMaxRate;
        }

        // Emitter State (initialized in Awake, released in CleanUp).
        private EmitterState[] _emitters;
        private bool _initialized;

        // === Propeller wash ===
        //
        // A pair of ground-plume systems placed at the propeller-wash lobes,
        // aimed partly along the ground and partly up. Their emission rate is 0
        // unless the sample says the wash is active on an eligible surface.
        // Separate emitters from the wheel/gear set above, with their own
        // bounded pool and rate caps.
        private ParticleSystem[] _propWash;
        private float _propWashBaseSize;      // restore base for startSizeMultiplier
        private float _propWashBaseLifetime;  // restore base for startLifetimeMultiplier
        private bool _propWashBuildFailed;
        private bool _propWashCustom;
        private AviationMath.DustSurface _propWashAppliedSurface;
        private float _propWashAppliedMaxRate;

        /// <summary>Bit-per-surface ordinal of profiles already logged (one diagnostic log per switch).</summary>
        private int _wheelProfileLogged;

        /// <summary>Bit-per-surface ordinal of prop-wash profiles already logged.</summary>
        private int _washProfileLogged;

        // === Dirt prop-wash ===
        //
        // Two wash-cloud emitters re-authored as a low dirt trail; the
        // standard plume emitters are silenced while they drive.
        private ParticleSystem[] _dirtWash;
        private float _dirtWashEffectiveMaxRate;

        /// <summary>
        /// A soft puff layer behind the dirt trail, built together with the
        /// dirt-wash cloud and driven alongside it. A separate emitter set,
        /// not a thicker trail.
        /// </summary>
        private ParticleSystem[] _dirtBillow;
        private float _dirtBillowEffectiveMaxRate;
        private const int DirtBillowMaxParticlesPerEmitter = 64;

        private bool _dirtWashBuildFailed;
        private bool[] _dirtWashHasAuthoredVelocity;
        private bool[] _washHasAuthoredVelocity;
        private readonly Vector3[] _lastDriftDirections = new Vector3[4];

        /// <summary>Touchdown-puff bursts authored (dedicated-server-safe test probe).</summary>
        public int DebugTouchdownPuffCount { get; private set; }

        /// <summary>Wheel/gear emitters currently emitting above zero (0..4).</summary>
        public int DebugActiveRollingDustEmitterCount { get; private set; }

        /// <summary>How many times <see cref="CleanUp"/> has run over this object's lifetime.</summary>
        public static int DebugCleanUpCallCount;
        public float DryFactor = 1f;

        /// <summary>True when the emitters are native cart dust clones.</summary>
        public bool DebugUsingNativeDust => _usingNativeDust;

        /// <summary>Whether the propeller-wash emitters exist.</summary>
        public bool DebugHasPropWash => _propWash != null;

        /// <summary>Total emission rate across the prop-wash emitters (0 when not built).</summary>
        public float DebugPropWashRate
        {
            get
            {
                float total = 0f;
                if (_propWash != null)
                    foreach (ParticleSystem ps in _propWash)
                        total += ps.emission.rateOverTime.constant;
                return total;
            }
        }

        /// <summary>Max-particle budget of the prop-wash pool (0 when not built).</summary>
        public int DebugPropWashMaxParticles => _propWash != null ? _propWash[0].main.maxParticles : 0;

        /// <summary>Number of prop-wash emitters (0 or 2).</summary>
        public int DebugPropWashEmitterCount => _propWash != null ? _propWash.Length : 0;

        /// <summary>Sum of live particles across the prop-wash emitters (-1 when not built).</summary>
        public int DebugPropWashParticleCount
        {
            get
            {
                int total = 0;
                if (_propWash != null)
                    foreach (ParticleSystem ps in _propWash)
                        total += ps.particleCount;
                // -1 tells "not built" apart from a built pool that currently has no particles.
                return _propWash != null ? total : -1;
            }
        }

        /// <summary>Average emitter position (for dev-panel diagnostics; zero when not built).</summary>
        public Vector3 DebugPropWashPosition
        {
            get
            {
                if (_propWash == null)
                    return Vector3.zero;
                Vector3 sum = Vector3.zero;
                foreach (ParticleSystem ps in _propWash)
                    sum += ps.transform.position;
                return sum / _propWash.Length;
            }
        }

        /// <summary>Whether the dirt-wash cloud emitters exist.</summary>
        public bool DebugHasDirtWashCloud => _dirtWash != null;

        /// <summary>Summed authored rate of the dirt-wash cloud emitters (0 when not built).</summary>
        public float DebugDirtWashRate
        {
            get
            {
                float total = 0f;
                if (_dirtWash != null)
                    foreach (ParticleSystem ps in _dirtWash)
                        total += ps.emission.rateOverTime.constant;
                return total;
            }
        }

        /// <summary>Build-time normalized dirt-trail tuning for the audit/log.</summary>
        public (float effectiveTotalMaxRate, float startSizeMax, float lifetimeMax, int maxParticles) DebugDirtWashTuning
        {
            get
            {
                if (_dirtWash == null)
                    return default;
                return (_dirtWashEffectiveMaxRate, _dirtWash[0].main.startSize.constantMax, _dirtWash[0].main.startLifetime.constantMax, _dirtWash[0].main.maxParticles);
            }
        }

        /// <summary>Whether the dirt soft-puff layer is built.</summary>
        public bool DebugHasDirtBillow => _dirtBillow != null;

        /// <summary>Current total emission of the dirt soft-puff layer (0 when not built or silent).</summary>
        public float DebugDirtBillowRate
        {
            get
            {
                float total = 0f;
                if (_dirtBillow != null)
                    foreach (ParticleSystem ps in _dirtBillow)
                        total += ps.emission.rateOverTime.constant;
                return total;
            }
        }

        public float DebugDirtBillowEmitterRate(int index) =>
            _dirtBillow == null || index < 0 || index >= _dirtBillow.Length ? -1f : _dirtBillow[index].emission.rateOverTime.constant;
        public Vector3 DebugDirtBillowEmitterPosition(int index) =>
            _dirtBillow == null || index < 0 || index >= _dirtBillow.Length ? Vector3.zero : _dirtBillow[index].transform.position;
        public int DebugDirtBillowPool => _dirtBillow == null ? 0 : _dirtBillow[0].main.maxParticles;
        public float DebugDirtBillowEffectiveMaxRate => _dirtBillowEffectiveMaxRate;

        public float DebugDirtWashEmitterRate(int index) =>
            _dirtWash == null || index < 0 || index >= _dirtWash.Length ? -1f : _dirtWash[index].emission.rateOverTime.constant;

        public Vector3 DebugDirtWashEmitterPosition(int index) =>
            _dirtWash == null || index < 0 || index >= _dirtWash.Length ? Vector3.zero : _dirtWash[index].transform.position;

        /// <summary>Whether the prop-wash emitters are the custom fallback dust.</summary>
        public bool DebugPropWashIsCustom => _propWash != null && _propWashCustom;

        public float DebugPropWashEmitterRate(int index) =>
            _propWash == null || index < 0 || index >= _propWash.Length ? -1f : _propWash[index].emission.rateOverTime.constant;

        public Vector3 DebugPropWashEmitterPosition(int index) =>
            _propWash == null || index < 0 || index >= _propWash.Length ? Vector3.zero : _propWash[index].transform.position;

        /// <summary>Distance between the two emitter positions (interval/phase-offset audit).</summary>
        public float DebugPropWashSeparation => _propWash != null && _propWash.Length > 1
            ? Vector3.Distance(_propWash[0].transform.position, _propWash[1].transform.position)
            : 0f;

        /// <summary>Currently applied prop-wash tuning for the dev panel/log.</summary>
        public (AviationMath.DustSurface Surface, float AppliedMaxRate, float SizeMultiplier, float LifetimeMultiplier, int MaxParticles) DebugPropWashTuning
        {
            get
            {
                if (_propWash == null)
                    return default;
                return (_propWashAppliedSurface, _propWashAppliedMaxRate, _propWash[0].main.startSizeMultiplier, _propWash[0].main.startLifetimeMultiplier, _propWash[0].main.maxParticles);
            }
        }

        /// <summary>Emitter pool budget (<= the pinned 256 particles/wheel).</summary>
        public static int DebugMaxParticlesPerEmitter => MaxParticlesPerEmitter;

        /// <summary>Whether the four gear emitter ParticleSystems were built (quality self-check).</summary>
        public bool DebugHasEmitterSystems => _emitters != null && _emitters[0].System != null;

        private void Awake()
        {
            Initialize();
        }

        private static EmitterState[] NewEmitterStates()
        {
            EmitterState[] states = new EmitterState[EmitterCount];
            for (int i = 0; i < EmitterCount; i++)
            {
                states[i] = new EmitterState
                {
                    System = null,
                    // The first touching sample must count as a fresh touch.
                    WasTouching = false,
                    NotTouchingElapsedSeconds = 999f,
                    SinceLastPuffElapsedSeconds = 999f
                };
            }
            return states;
        }

        /// <summary>
        /// Builds the emitter pool once. Safe to call pre-Awake from tests; the
        /// component does not need a mounted contact source to set itself up.
        /// </summary>
        public void Initialize()
        {
            // (Re)create _emitters when it is null so a second Initialize()
            // after CleanUp can build the emitters again.
            if (_emitters == null)
                _emitters = NewEmitterStates();
            if (_initialized)
                return;
            _controller = GetComponent<AviationController>();
            if (_controller == null)
                return;
            _initialized = true;
            BuildEmitterParticleSystems();
        }

        /// <summary>
        /// The custom fallback dust system: a child of this object, simulated
        /// in world space, emitting from a narrow cone at rate 0 until driven.
        /// </summary>
        private ParticleSystem CreateCustomDustSystem(string name, int maxParticles, AviationNativeEffects.DispersionProfile dispersion)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = ps.main;
            main.playOnAwake = false;
            main.loop = true;
            main.maxParticles = maxParticles;
            main.startLifetime = 0.8f;
            main.startSpeed = 0.5f;
            main.startSize = DustStartSizeMeters;
            main.startColor = DustStartColor;
            main.gravityModifier = DustGravityModifier;
            // Emit in world space so particles stay where they were laid down
            // while the emitter follows the contact point.
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            ParticleSystem.EmissionModule emission = ps.emission;
            // Emission is enabled but starts at rate 0; the contact update
            // drives the rate.
            emission.enabled = true;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 18f;
            shape.radius = 0.04f;

            // White color with an alpha fade from the opening alpha to clear
            // over the particle's life.
            ParticleSystem.ColorOverLifetimeModule colorOverLifetime = ps.colorOverLifetime;
            colorOverLifetime.enabled = true;
            Gradient fade = new Gradient();
            fade.SetKeys(
                new GradientColorKey[]
                {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(Color.white, 1f)
                },
                new GradientAlphaKey[]
                {
                    new GradientAlphaKey(DustOpeningAlpha, 0f), new GradientAlphaKey(0f, 1f)
                });
            colorOverLifetime.color = fade;

            ParticleSystemRenderer pr = go.GetComponent<ParticleSystemRenderer>();
            // All custom emitters share the generated soft-dot material.
            pr.sharedMaterial = _dustMaterial;
            pr.shadowCastingMode = ShadowCastingMode.Off;
            pr.receiveShadows = false;
            // Sprite budget: clamp the on-screen particle size.
            pr.maxParticleSize = MaxDustViewportFraction;
            AviationNativeEffects.ApplyDispersion(ps, dispersion, false);
            ps.Play();
            return ps;
        }

        /// <summary>
        /// Builds the four emitter ParticleSystems with the bounded custom
        /// soft-dot dust, then upgrades them to native cart dust clones when
        /// that has resolved (AviationNativeEffects), and builds the
        /// propeller wash. Called once from Initialize at mount.
        /// </summary>
        private void BuildEmitterParticleSystems()
        {
            // Tries the sprite shader first, then the legacy alpha-blended particle shader.
            // Without either, no emitters are built at all and UpdateContacts only tracks state.
            Shader dotShader = Shader.Find("Sprites/Default")
                ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            if (dotShader == null)
            {
                Debug.LogWarning("AVIATION_GROUND_DUST: no particle shader available - ground dust disabled.");
                return;
            }
            _dustDotTexture = BuildSoftDustTexture(DustDotTextureSize);
            _dustMaterial = new Material(dotShader)
            {
                name = "AviationGroundDust_Generated",
                mainTexture = _dustDotTexture
            };
            for (int i = 0; i < EmitterCount; i++)
            {
                ParticleSystem ps = CreateCustomDustSystem(
                    "GroundDust_" + EmitterLabels[i], MaxParticlesPerEmitter,
                    AviationNativeEffects.DispersionProfile.Wheel);
                _emitters[i].System = ps;
            }

            TryUpgradeToNativeDust();
            if (_propWash == null)
                TryBuildPropWash();
        }

        /// <summary>
        /// Replaces the custom emitters with native cart dust clones once the
        /// native dust is ready. All four clones must build, otherwise the
        /// custom dust stays in use.
        /// </summary>
        private void TryUpgradeToNativeDust()
        {
            // Runs every frame until it succeeds; it returns at once once native dust is in use or
            // while the cart dust is not ready.
            if (_usingNativeDust || _emitters == null || !AviationNativeEffects.CartDustReady)
                return;

            ParticleSystem[] natives = new ParticleSystem[EmitterCount];
            for (int i = 0; i < EmitterCount; i++)
            {
                natives[i] = AviationNativeEffects.CreateCartDustEmitter(
                    transform, "GroundDust_Native_" + EmitterLabels[i], MaxParticlesPerEmitter, AviationNativeEffects.DispersionProfile.Wheel);
                // All or nothing: if any clone fails, the clones made so far are destroyed and the
                // custom emitters stay, so the set is never half native.
                if (natives[i] == null)
                {
                    for (int j = 0; j <= i; j++)
                        if (natives[j] != null)
                            DestroyMaybeImmediate(natives[j].gameObject);
                    Debug.LogWarning("AVIATION_GROUND_DUST: native cart dust emitter could not be built - custom dust stays in use.");
                    return;
                }
            }

            for (int i = 0; i < EmitterCount; i++)
            {
                if (_emitters[i].System != null)
                    DestroyMaybeImmediate(_emitters[i].System.gameObject);
                _emitters[i].System = natives[i];
                // New clones have different base multipliers. Clearing the applied surface and
                // bases forces the next contact to re-sample and re-apply the profile.
                _emitters[i].AppliedSurface = AviationMath.DustSurface.None;
                _emitters[i].BaseSize = 0f;
                _emitters[i].BaseLifetime = 0f;
                _emitters[i].AppliedMaxRate = 0f;
            }

            // A custom prop wash is rebuilt on native dust below.
            if (_propWash != null && _propWashCustom)
            {
                foreach (ParticleSystem ps in _propWash)
                    if (ps != null)
                        DestroyMaybeImmediate(ps.gameObject);
                _propWash = null;
                _propWashCustom = false;
                _propWashAppliedSurface = AviationMath.DustSurface.None;
                _propWashAppliedMaxRate = 0f;
            }

            // The generated material and texture are only used by custom emitters. Once none
            // remain they are destroyed, which is also why TryBuildPropWash refuses a custom build
            // afterwards.
            if (_dustMaterial != null)
            {
                DestroyMaybeImmediate(_dustMaterial);
                _dustMaterial = null;
            }
            if (_dustDotTexture != null)
            {
                DestroyMaybeImmediate(_dustDotTexture);
                _dustDotTexture = null;
            }

            _usingNativeDust = true;
            Debug.Log("AVIATION_GROUND_DUST: using native cart dust (" + AviationNativeEffects.CartDustDescription +
                "); custom dust retired for this aircraft.");
            TryBuildPropWash();
        }

        /// <summary>
        /// Builds the two propeller-wash emitters, native when the aircraft
        /// uses native dust, otherwise the custom fallback. A failed build is
        /// not retried.
        /// </summary>
        private void TryBuildPropWash()
        {
            // _propWashBuildFailed makes a failed build permanent until CleanUp.
            if (_propWash != null || _propWashBuildFailed || !_initialized)
                return;
            bool native = _usingNativeDust && AviationNativeEffects.CartDustReady;
            // A custom build needs the generated material. It is null if no shader was found, or
            // after the upgrade to native destroyed it.
            if (!native && _dustMaterial == null)
                return;

            ParticleSystem[] wash = new ParticleSystem[PropWashEmitterCount];
            for (int i = 0; i < wash.Length; i++)
            {
                string name = "PropWash_" + (native ? "Native_" : "Custom_") + ((char)('A' + i)).ToString();
                wash[i] = native
                    ? AviationNativeEffects.CreateCartDustEmitter(transform, name, PropWashMaxParticlesPerEmitter, AviationNativeEffects.DispersionProfile.Plume)
                    : CreateCustomDustSystem(name, PropWashMaxParticlesPerEmitter, AviationNativeEffects.DispersionProfile.Plume);
                if (wash[i] == null)
                {
                    for (int j = 0; j <= i; j++)
                        if (wash[j] != null)
                            DestroyMaybeImmediate(wash[j].gameObject);
                    _propWashBuildFailed = true;
                    Debug.LogWarning("AVIATION_GROUND_DUST: propeller-wash emitter could not be built - no propeller wash for this aircraft.");
                    return;
                }
            }

            _propWash = wash;
            // Records which emitters came with velocity enabled, so DriveWash never overrides or
            // disables authored velocity.
            _washHasAuthoredVelocity = new bool[wash.Length];
            for (int i = 0; i < wash.Length; i++)
                _washHasAuthoredVelocity[i] = wash[i].velocityOverLifetime.enabled;
            _propWashCustom = !native;
            // Base multipliers are read from the first emitter only. Both are built the same way
            // and ApplyWashProfile scales both from these values.
            _propWashBaseSize = wash[0].main.startSizeMultiplier;
            _propWashBaseLifetime = wash[0].main.startLifetimeMultiplier;
            _propWashAppliedSurface = AviationMath.DustSurface.None;
            _propWashAppliedMaxRate = 0f;

            if (_propWashCustom)
            {
                Debug.Log("AVIATION_GROUND_DUST: propeller wash is using the bounded CUSTOM fallback dust (native ground dust not resolved); " +
                    "it will switch to native dust if that resolves later. Same ground/water/occlusion gating and budgets apply.");
                return;
            }
            Debug.Log("AVIATION_GROUND_DUST: propeller wash is using native dust (" + AviationNativeEffects.CartDustDescription + ").");
        }

        /// <summary>White radial dot: opaque core, smooth fade to clear at the edge.</summary>
        private static Texture2D BuildSoftDustTexture(int size)
        {
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "AviationGroundDustPuff_Generated",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            // Distance is normalized so 1 reaches the middle of an edge. Alpha is fully opaque
            // inside 0.15, fades smoothly to 0 at 1, and stays 0 in the corners beyond.
            float center = (size - 1) * 0.5f;
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - center;
                    float dy = y - center;
                    float distance = Mathf.Sqrt(dx * dx + dy * dy) / center;
                    float alpha = distance <= 0.15f ? 1f : Mathf.Clamp01(1f - Mathf.SmoothStep(0.15f, 1f, distance));
                    pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, false);
            return texture;
        }

        private void Update()
        {
            StepPresentation(Time.deltaTime);
        }

        /// <summary>
        /// Per-frame upkeep: initializes late if needed, lets native effects
        /// resolve, and upgrades/builds the emitter sets as they become available.
        /// </summary>
        public void StepPresentation(float dt)
        {
            if (!_initialized)
                Initialize();
            AviationNativeEffects.EnsureResolved(Time.realtimeSinceStartupAsDouble);
            if (_initialized && !_usingNativeDust)
                TryUpgradeToNativeDust();
            if (_initialized && _propWash == null)
                TryBuildPropWash();
            if (_initialized && _dirtWash == null)
                TryBuildDirtWashCloud();
        }

        /// <summary>
        /// Drives the four wheel/gear emitters from this frame's contact
        /// samples: rolling dust scaled by roll and slip speed, and one
        /// touchdown puff on a fresh touch.
        /// </summary>
        public void UpdateContacts(AviationController.GroundDustContactSample[] samples, float dt)
        {
            if (!_initialized)
                Initialize();
            if (_emitters == null)
                _emitters = NewEmitterStates();

            int active = 0;
            // Only as many emitters as both arrays cover are updated; a shorter sample array
            // leaves the remaining emitters at their last rate.
            for (int i = 0; i < EmitterCount && i < samples.Length; i++)
            {
                ref EmitterState state = ref _emitters[i];
                AviationController.GroundDustContactSample sample = samples[i];
                // The puff cooldown timer advances every sample, touching or not.
                state.SinceLastPuffElapsedSeconds += dt;

                if (!sample.Touching)
                {
                    state.WasTouching = false;
                    state.NotTouchingElapsedSeconds += dt;
                    if (state.System != null)
                        SetRollingRate(state.System, 0f);
                    continue;
                }

                // A touch counts as fresh only if the previous sample was not touching and the
                // emitter had been off the ground at least 0.15 s. Shorter gaps, such as a bounce
                // or a flapping contact, resume rolling without a puff.
                bool freshTouch = !state.WasTouching && state.NotTouchingElapsedSeconds >= MinAirborneSecondsBeforeTouchdownPuff;
                state.WasTouching = true;
                // The touch state is updated before the surface check, so a touch on an untrusted
                // surface still uses up the fresh touch.
                state.NotTouchingElapsedSeconds = 0f;

                // No trusted surface: no dust.
                if (sample.Surface == AviationMath.DustSurface.None)
                {
                    if (state.System != null)
                        SetRollingRate(state.System, 0f);
                    continue;
                }

                // The surface profile is re-authored only when the class changes, not every frame.
                if (state.System != null && state.AppliedSurface != sample.Surface)
                    ApplySurfaceClass(ref state, sample.Surface);

                // Side slip counts double. Example: 2 m/s roll with 1 m/s slip gives an effective
                // 4 m/s. With the 0.3-6 m/s ramp that is t = 3.7/5.7, about 0.65 of the class's
                // max rate.
                float effectiveSpeed = Mathf.Abs(sample.RollSpeedMps) + LateralSlipWeight * Mathf.Abs(sample.SlipSpeedMps);
                float rate = 0f;
                if (effectiveSpeed >= MinDustSpeedMps)
                {
                    float t = Mathf.Clamp01((effectiveSpeed - MinDustSpeedMps) / Mathf.Max(0.01f, ReferenceDustSpeedMps - MinDustSpeedMps));
                    // Uses the pool-coherent rate that ApplySurfaceClass stored; if none has been
                    // applied yet (0), it falls back to the raw surface cap.
                    float maxRate = state.System != null && state.AppliedMaxRate > 0f ? state.AppliedMaxRate : MaxRateFor(sample.Surface);
                    rate = Mathf.Lerp(0f, maxRate, t);
                }
                // DryFactor is clamped to 0..1 and scales the rolling rate. Below 0.5 it also
                // suppresses the touchdown puff entirely.
                float dry = Mathf.Clamp01(DryFactor);
                rate *= dry;

                if (state.System != null)
                    SetRollingRate(state.System, rate, sample.Point, sample.Normal);
                if (rate > 0f)
                    active++;

                // A puff also needs positive closing speed and a 0.5 s gap since the last puff on
                // this emitter. The counter and cooldown advance even when no system exists, so
                // test runs without particles still count puffs.
                if (freshTouch && sample.ClosingSpeedMps > 0f && dry >= 0.5f &&
                    state.SinceLastPuffElapsedSeconds >= TouchdownPuffCooldownSeconds)
                {
                    if (state.System != null)
                        EmitTouchdownPuff(state.System, sample.Point, sample.Normal, sample.ClosingSpeedMps,
                            AviationMath.WheelDustProfile(sample.Surface).PuffScale * dry);
                    state.SinceLastPuffElapsedSeconds = 0f;
                    DebugTouchdownPuffCount++;
                }
            }
            DebugActiveRollingDustEmitterCount = active;
        }

        public bool DebugEmitterHasActiveDust(string label)
        {
            int index = System.Array.IndexOf(EmitterLabels, label);
            if (index < 0 || _emitters == null || _emitters[index].System == null)
                return false;
            return _emitters[index].System.emission.rateOverTime.constant > 0f;
        }

        public int DebugEmitterParticleCount(string label)
        {
            int index = System.Array.IndexOf(EmitterLabels, label);
            if (index < 0 || _emitters == null || _emitters[index].System == null)
                return -1;
            return _emitters[index].System.particleCount;
        }

        public string DescribeRuntimeStateForDiagnostics()
        {
            if (_emitters == null)
                return "initialized=false (no emitter state allocated yet)";

            string shaderName = _dustMaterial != null && _dustMaterial.shader != null ? _dustMaterial.shader.name : null;
            StringBuilder builder = new StringBuilder(string.Format(
                "initialized={0} enabled={1} activeInHierarchy={2} material={3} shader={4} hasDustTexture={5} | ",
                _initialized, enabled, gameObject.activeInHierarchy,
                _dustMaterial != null ? _dustMaterial.name : "none",
                shaderName ?? "none",
                _dustMaterial != null && _dustMaterial.mainTexture != null));
            for (int i = 0; i < EmitterCount; i++)
            {
                ParticleSystem system = _emitters[i].System;
                bool? rendererEnabled = system != null ? system.GetComponent<ParticleSystemRenderer>()?.enabled : null;
                builder.Append(string.Format("{0}=[hasSystem={1} isPlaying={2} rendererEnabled={3}] ",
                    EmitterLabels[i], system != null, system != null && system.isPlaying, rendererEnabled));
            }
            return builder.ToString();
        }

        private float MaxRateFor(AviationMath.DustSurface surface)
        {
            // The base rate is the native cart dust's own cap once native dust is in use,
            // otherwise the custom 24/s. The profile's RateScale scales it, and the profile's
            // MaxRate is a hard ceiling.
            float baseRate = _usingNativeDust ? AviationNativeEffects.CartDustMaxRatePerSecond : MaxEmissionRatePerSecond;
            AviationMath.DustProfile profile = AviationMath.WheelDustProfile(surface);
            return Mathf.Min(baseRate * profile.RateScale, profile.MaxRate);
        }

        /// <summary>
        /// Re-authors an emitter's main module for a surface class, keeping the
        /// rate and lifetime coherent with the particle pool.
        /// </summary>
        private void ApplySurfaceClass(ref EmitterState state, AviationMath.DustSurface surface)
        {
            ParticleSystem.MainModule main = state.System.main;
            // The emitter's original size and lifetime multipliers are captured on the first
            // application only, so later surface switches scale from that original and do not
            // compound. TryUpgradeToNativeDust zeroes them so new clones are sampled again.
            if (state.BaseSize <= 0f)
            {
                state.BaseSize = main.startSizeMultiplier;
                state.BaseLifetime = main.startLifetimeMultiplier;
            }
            AviationMath.DustProfile profile = AviationMath.WheelDustProfile(surface);
            float size = Mathf.Min(state.BaseSize * profile.SizeScale, profile.SizeCap);
            float requestedRate = MaxRateFor(surface);
            float requestedLifetime = state.BaseLifetime * profile.LifetimeScale;
            // The pool used is the smaller of the 256 budget and the system's own maxParticles.
            // CoherentDustEmission trades requested rate and lifetime against it, so rate times
            // lifetime stays within the pool; the log reports that product against a 90% budget.
            int pool = Mathf.Min(MaxParticlesPerEmitter, main.maxParticles);
            AviationMath.CoherentDustEmission(requestedRate, requestedLifetime, pool, out float effectiveRate, out float effectiveLifetime);
            main.startSizeMultiplier = size;
            main.startLifetimeMultiplier = effectiveLifetime;
            state.AppliedMaxRate = effectiveRate;
            state.AppliedSurface = surface;

            // One bit per surface ordinal in an int: each class is logged once per lifetime, or
            // until CleanUp resets the mask. This only works while the enum has fewer than 32
            // values.
            int bit = 1 << (int)surface;
            if ((_wheelProfileLogged & bit) == 0)
            {
                _wheelProfileLogged |= bit;
                Debug.Log(string.Format(
                    "AVIATION_GROUND_DUST: wheel dust profile {0}: requested rate {1:F1}/s x life {2:F2}s, effective rate {3:F1}/s x life {4:F2}s = {5:F0} live particles of a {6} pool (90% budget {7:F0}), size {8:F2}->{9:F2}m, native={10}.",
                    surface, requestedRate, requestedLifetime, effectiveRate, effectiveLifetime, effectiveRate * effectiveLifetime,
                    pool, pool * 0.9f, state.BaseSize, size, _usingNativeDust));
            }
        }

        /// <summary>
        /// Drives the propeller wash from this frame's sample: the dirt trail
        /// and billow on dirt when built, the standard plume otherwise.
        /// </summary>
        public void UpdatePropWash(AviationController.PropWashSample sample, float dt)
        {
            if (_propWash == null && _dirtWash == null)
                return;

            // Strength is 0 when the sample is inactive; otherwise it is clamped to 0..1 and
            // multiplied by the clamped DryFactor, so wet conditions scale the whole wash down.
            float strength = (sample.Active ? Mathf.Clamp01(sample.Strength01) : 0f) * Mathf.Clamp01(DryFactor);
            // A surface whose wash profile allows no emission silences every set, the dirt layers
            // included.
            if (strength <= 0.0001f || AviationMath.PropWashProfile(sample.Surface).MaxRate <= 0f)
            {
                SilenceAll();
                return;
            }

            bool dirt = sample.Surface == AviationMath.DustSurface.Dirt;
            // On dirt with the trail built, the standard plume is silenced and the trail and
            // billow take over. Each set's total rate is split evenly across its emitters.
            if (dirt && _dirtWash != null)
            {
                SilenceStandardWash();
                // Drift slots 2-3 belong to the dirt trail and 4-5 to the billow, while 0-1 belong
                // to the standard plume. Slots 4-5 fall outside the four-entry
                // _lastDriftDirections array, but no drift is applied here because
                // authoredVelocity is null.
                DriveWash(2, _dirtWash, null, _dirtWashEffectiveMaxRate * strength / _dirtWash.Length,
                    AviationMath.WashCloudProfile().SpreadMeters, sample, 0f, DirtTrailAimLift);
                if (_dirtBillow != null)
                    DriveWash(4, _dirtBillow, null, _dirtBillowEffectiveMaxRate * strength / _dirtBillow.Length,
                        AviationMath.WashCloudProfile().SpreadMeters, sample, 0f, DirtTrailAimLift);
                return;
            }

            // Off dirt, or on dirt without the trail built, the dirt layers are silenced and the
            // standard plume runs.
            SilenceDirtWash();
            if (_propWash == null)
                return;
            if (_propWashAppliedSurface != sample.Surface)
                ApplyWashProfile(sample.Surface);
            DriveWash(0, _propWash, _washHasAuthoredVelocity, _propWashAppliedMaxRate * strength / _propWash.Length,
                AviationMath.PropWashProfile(sample.Surface).SpreadMeters, sample, dirt ? 1.12f : 0f, StandardPlumeAimLift);
        }

        private void SilenceAll()
        {
            SilenceStandardWash();
            SilenceDirtWash();
        }

        private void SilenceStandardWash()
        {
            if (_propWash != null)
                foreach (ParticleSystem ps in _propWash)
                    SetRollingRate(ps, 0f);
        }

        private void SilenceDirtWash()
        {
            if (_dirtWash != null)
                foreach (ParticleSystem ps in _dirtWash)
                    SetRollingRate(ps, 0f);
            if (_dirtBillow != null)
                foreach (ParticleSystem ps in _dirtBillow)
                    SetRollingRate(ps, 0f);
        }

        private void DriveWash(int driftSlot, ParticleSystem[] set, bool[] authoredVelocity, float perEmitterRate, float spreadMeters,
            AviationController.PropWashSample sample, float driftSpeedMps, float aimLift = StandardPlumeAimLift)
        {
            Vector3 backward = -transform.forward;
            // Drift is applied only when a speed is given and an authored-velocity array is
            // passed; the dirt trail and billow pass null, so they keep the velocity that
            // ApplyDirtTrail/ApplyDirtBillow authored.
            bool drift = driftSpeedMps > 0f && authoredVelocity != null;
            for (int i = 0; i < set.Length; i++)
            {
                // Emitter 0 follows Lobe0 and every other index follows Lobe1; with two emitters
                // per set this maps one emitter to each lobe.
                AviationController.PropWashLobe lobe = i == 0 ? sample.Lobe0 : sample.Lobe1;
                if (!lobe.Valid || perEmitterRate <= 0.01f)
                {
                    SetRollingRate(set[i], 0f);
                    continue;
                }
                SetPlumeRate(set[i], perEmitterRate, lobe.Point, lobe.Normal, aimLift);
                // Emitters whose velocity module was already enabled when built keep that authored
                // velocity; only those without one get the rearward drift.
                if (drift && !authoredVelocity[i])
                {
                    SetRearwardDrift(set[i], driftSlot + i, backward, driftSpeedMps);
                }
                else if (authoredVelocity != null && !authoredVelocity[i])
                {
                    ParticleSystem.VelocityOverLifetimeModule velocity = set[i].velocityOverLifetime;
                    velocity.enabled = false;
                }
            }
        }

        private void SetPlumeRate(ParticleSystem system, float ratePerSecond, Vector3 point, Vector3 normal, float aimLift = StandardPlumeAimLift)
        {
            // A degenerate normal falls back to world up so LookRotation always gets a usable up
            // vector.
            Vector3 up = normal.sqrMagnitude > 0.0001f ? normal.normalized : Vector3.up;
            Vector3 aft = Vector3.ProjectOnPlane(-transform.forward, up);
            // If the aircraft's backward axis is parallel to the normal, its projection vanishes;
            // the world-up projection is tried instead, and if that is also zero the rotation is
            // left as it was.
            aft = aft.sqrMagnitude > 0.0001f ? aft.normalized : Vector3.ProjectOnPlane(-transform.forward, Vector3.up).normalized;
            system.transform.position = point + up * DustOutwardOffsetMeters;
            if (aft.sqrMagnitude > 0.0001f)
                system.transform.rotation = Quaternion.LookRotation(Vector3.Slerp(aft, up, aimLift).normalized, up);
            ParticleSystem.EmissionModule emission = system.emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(Mathf.Max(0f, ratePerSecond));
        }

        private void SetRearwardDrift(ParticleSystem ps, int slot, Vector3 backward, float speed)
        {
            ParticleSystem.VelocityOverLifetimeModule velocity = ps.velocityOverLifetime;
            // Skips rewriting the velocity module while the drift is enabled and the backward
            // direction has turned by less than about 1.8 degrees (cosine above 0.9995) since the
            // last write.
            if (velocity.enabled && Vector3.Dot(backward, _lastDriftDirections[slot]) > 0.9995f)
                return;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(backward.x * speed);
            // Drift is kept level: only the horizontal components of the backward vector are used,
            // so the trail does not rise or sink from the aircraft's pitch.
            velocity.y = new ParticleSystem.MinMaxCurve(0f);
            velocity.z = new ParticleSystem.MinMaxCurve(backward.z * speed);
            _lastDriftDirections[slot] = backward;
        }

        private void TryBuildDirtWashCloud()
        {
            // The dirt trail is only attempted once the native wash-cloud effect is ready, and a
            // failure is not retried until CleanUp.
            if (_dirtWash != null || _dirtWashBuildFailed || !AviationNativeEffects.WashCloudReady)
                return;

            ParticleSystem[] clouds = new ParticleSystem[2];
            for (int i = 0; i < clouds.Length; i++)
            {
                clouds[i] = AviationNativeEffects.CreateWashCloudEmitter(transform, "DirtWash_Cloud_" + ((char)('A' + i)).ToString(),
                    DirtWashMaxParticlesPerEmitter, default(AviationNativeEffects.DispersionProfile), DirtWashViewportFraction);
                if (clouds[i] == null)
                {
                    for (int j = 0; j <= i; j++)
                        if (clouds[j] != null)
                            DestroyMaybeImmediate(clouds[j].gameObject);
                    _dirtWashBuildFailed = true;
                    Debug.LogWarning("AVIATION_GROUND_DUST: dirt-wash cloud emitter could not be built - dirt propwash uses the standard wash emitters.");
                    return;
                }
            }

            AviationMath.DirtTrailProfile trail = AviationMath.DirtTrail();
            // Rate per emitter comes from the trail profile bounded by the smaller of the 512
            // budget and the clone's own pool.
            float ratePerEmitter = AviationMath.DirtTrailRatePerEmitter(trail, clouds.Length,
                Mathf.Min(DirtWashMaxParticlesPerEmitter, clouds[0].main.maxParticles));
            _dirtWashHasAuthoredVelocity = new bool[clouds.Length];
            for (int i = 0; i < clouds.Length; i++)
                AviationNativeEffects.ApplyDirtTrail(clouds[i], trail);
            _dirtWash = clouds;
            _dirtWashEffectiveMaxRate = ratePerEmitter * clouds.Length;
            // The billow is built only after the trail succeeds. If the billow fails, the trail
            // still runs without it and no failure flag is set, so the billow is not retried while
            // the trail exists.
            TryBuildDirtBillow(trail);

            Debug.Log(string.Format(
                "AVIATION_GROUND_DUST: dirt propwash TRAIL = native place-effect dust ({0}) re-authored on aircraft-owned clones: {1:F0}/s total, life {2:F1}-{3:F1}s (worst case {4:F0} live per emitter of a {5} pool), size {6:F2}-{7:F2}m growing to x{8:F1}, {9:F1}-{10:F1} m/s rearward, lateral spread {11:F1} m/s, lift <= {12:F2} m/s, source {13:F1} x {14:F2} m, sprite cap {15:F0}% viewport.",
                AviationNativeEffects.WashCloudDescription, _dirtWashEffectiveMaxRate, trail.LifeMin, trail.LifeMax,
                ratePerEmitter * trail.LifeMax, DirtWashMaxParticlesPerEmitter, trail.StartSizeMin, trail.StartSizeMax,
                trail.GrowthEnd, trail.StartSpeedMin, trail.StartSpeedMax, trail.LateralSpreadMps, trail.UpMaxMps,
                trail.SourceWidth, trail.SourceHeight, DirtWashViewportFraction * 100f));
        }

        private void TryBuildDirtBillow(AviationMath.DirtTrailProfile trail)
        {
            if (_dirtBillow != null)
                return;

            AviationMath.DirtBillowProfile billow = AviationMath.DirtBillow();
            ParticleSystem[] billows = new ParticleSystem[2];
            for (int i = 0; i < billows.Length; i++)
            {
                billows[i] = AviationNativeEffects.CreateWashCloudEmitter(transform, "DirtWash_Billow_" + ((char)('A' + i)).ToString(),
                    DirtBillowMaxParticlesPerEmitter, default(AviationNativeEffects.DispersionProfile), DirtWashViewportFraction);
                if (billows[i] == null)
                {
                    for (int j = 0; j <= i; j++)
                        if (billows[j] != null)
                            DestroyMaybeImmediate(billows[j].gameObject);
                    Debug.LogWarning("AVIATION_GROUND_DUST: dirt billow emitter could not be built - the accepted low trail runs without billows.");
                    return;
                }
                AviationNativeEffects.ApplyDirtBillow(billows[i], billow, trail);
            }

            float ratePerEmitter = AviationMath.DirtBillowRatePerEmitter(billow, billows.Length,
                Mathf.Min(DirtBillowMaxParticlesPerEmitter, billows[0].main.maxParticles));
            _dirtBillow = billows;
            _dirtBillowEffectiveMaxRate = ratePerEmitter * billows.Length;

            Debug.Log(string.Format(
                "AVIATION_GROUND_DUST: dirt BILLOW layer: {0:F0}/s total (the trail stays {1:F0}/s), life {2:F1}-{3:F1}s (worst case {4:F0} live per emitter of a {5} pool), size {6:F2}-{7:F2}m growing to x{8:F1} late, lift <= {9:F1} m/s only after {10:F0}% of life.",
                _dirtBillowEffectiveMaxRate, _dirtWashEffectiveMaxRate, billow.LifeMin, billow.LifeMax,
                ratePerEmitter * billow.LifeMax, DirtBillowMaxParticlesPerEmitter, billow.StartSizeMin, billow.StartSizeMax,
                billow.GrowthEnd, billow.LateLiftMps, billow.LiftStartFraction * 100f));
        }

        private void ApplyWashProfile(AviationMath.DustSurface surface)
        {
            AviationMath.DustProfile profile = AviationMath.PropWashProfile(surface);
            float size = Mathf.Min(_propWashBaseSize * profile.SizeScale, profile.SizeCap);
            // The profile's MaxRate is the total for the plume, so each emitter requests an equal
            // share. The stored applied rate is multiplied back up to the total.
            float requestedRate = profile.MaxRate / _propWash.Length;
            float requestedLifetime = _propWashBaseLifetime * profile.LifetimeScale;
            int pool = Mathf.Min(PropWashMaxParticlesPerEmitter, _propWash[0].main.maxParticles);
            AviationMath.CoherentDustEmission(requestedRate, requestedLifetime, pool, out float effectiveRate, out float effectiveLifetime);
            foreach (ParticleSystem ps in _propWash)
            {
                ParticleSystem.MainModule main = ps.main;
                main.startSizeMultiplier = size;
                main.startLifetimeMultiplier = effectiveLifetime;
            }
            _propWashAppliedSurface = surface;
            _propWashAppliedMaxRate = effectiveRate * _propWash.Length;

            int bit = 1 << (int)surface;
            if ((_washProfileLogged & bit) == 0)
            {
                _washProfileLogged |= bit;
                Debug.Log(string.Format(
                    "AVIATION_GROUND_DUST: propeller wash profile {0}: requested {1:F0}/s total over {2} emitters x life {3:F2}s, effective {4:F0}/s x life {5:F2}s = {6:F0} live particles per emitter of a {7} pool (90% budget {8:F0}), size {9:F2}->{10:F2}m, second origin {11:F1}m further aft.",
                    surface, profile.MaxRate, _propWash.Length, requestedLifetime, _propWashAppliedMaxRate, effectiveLifetime,
                    effectiveRate * effectiveLifetime, pool, pool * 0.9f, _propWashBaseSize, size, profile.SpreadMeters));
            }
        }

        public (AviationMath.DustSurface Surface, float AppliedMaxRate, float SizeMultiplier, float LifetimeMultiplier, int MaxParticles, float MaxParticleSize) DebugEmitterTuning(string label)
        {
            int index = System.Array.IndexOf(EmitterLabels, label);
            if (index < 0 || _emitters == null || _emitters[index].System == null)
                return default;
            ParticleSystem system = _emitters[index].System;
            ParticleSystemRenderer renderer = system.GetComponent<ParticleSystemRenderer>();
            return (_emitters[index].AppliedSurface, _emitters[index].AppliedMaxRate, system.main.startSizeMultiplier,
                system.main.startLifetimeMultiplier, system.main.maxParticles, renderer != null ? renderer.maxParticleSize : -1f);
        }

        public float DebugEmitterRate(string label)
        {
            int index = System.Array.IndexOf(EmitterLabels, label);
            if (index < 0 || _emitters == null || _emitters[index].System == null)
                return -1f;
            return _emitters[index].System.emission.rateOverTime.constant;
        }

        private static void SetRollingRate(ParticleSystem system, float ratePerSecond, Vector3? position = null, Vector3? normal = null)
        {
            if (position.HasValue)
            {
                // Position is nudged 2 cm off the surface along the normal, or along world up if
                // the normal is missing or degenerate.
                Vector3 outward = normal.HasValue && normal.Value.sqrMagnitude > 0.0001f ? normal.Value.normalized : Vector3.up;
                system.transform.position = position.Value + outward * DustOutwardOffsetMeters;
            }
            // Rotation changes only when a normal is passed; silencing calls pass none and leave
            // the emitter where it was.
            if (normal.HasValue)
            {
                Vector3 facing = normal.Value.sqrMagnitude > 0.0001f ? normal.Value.normalized : Vector3.up;
                system.transform.rotation = Quaternion.LookRotation(facing);
            }
            ParticleSystem.EmissionModule emission = system.emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(Mathf.Max(0f, ratePerSecond));
        }

        private static void EmitTouchdownPuff(ParticleSystem system, Vector3 point, Vector3 normal, float closingSpeedMps, float countScale)
        {
            Vector3 outward = normal.sqrMagnitude > 0.0001f ? normal.normalized : Vector3.up;
            system.transform.position = point + outward * DustOutwardOffsetMeters;
            system.transform.rotation = Quaternion.LookRotation(outward);
            // Puff size grows with closing speed up to 3 m/s. Example: 1.5 m/s gives t = 0.5, so
            // lerp(3, 16) = 9.5; with a 1.0 count scale that rounds to 10 particles. The result is
            // never below 3 and never above 128 after the class scale.
            float t = Mathf.Clamp01(closingSpeedMps / TouchdownReferenceClosingSpeedMps);
            int count = Mathf.Clamp(
                Mathf.RoundToInt(Mathf.Lerp(MinTouchdownPuffParticles, MaxTouchdownPuffParticles, t) * countScale),
                MinTouchdownPuffParticles, 128);
            system.Emit(count);
        }

        private void OnDisable()
        {
            CleanUp();
        }

        private void OnDestroy()
        {
            CleanUp();
        }

        /// <summary>
        /// Releases every emitter set, the runtime material and texture, and resets the
        /// build-failed flags, log masks, counters and native/initialized state, so a later
        /// Initialize() builds everything again from scratch. Runs from both OnDisable and
        /// OnDestroy, so it must tolerate running twice; every step checks for null before
        /// destroying.
        /// </summary>
        private void CleanUp()
        {
            DebugCleanUpCallCount++;
            if (_emitters != null)
            {
                foreach (EmitterState state in _emitters)
                    if (state.System != null)
                        DestroyMaybeImmediate(state.System.gameObject);
                _emitters = null;
            }
            if (_propWash != null)
            {
                foreach (ParticleSystem ps in _propWash)
                    if (ps != null)
                        DestroyMaybeImmediate(ps.gameObject);
                _propWash = null;
            }
            if (_dirtWash != null)
            {
                foreach (ParticleSystem ps in _dirtWash)
                    if (ps != null)
                        DestroyMaybeImmediate(ps.gameObject);
                _dirtWash = null;
            }
            if (_dirtBillow != null)
            {
                foreach (ParticleSystem ps in _dirtBillow)
                    if (ps != null)
                        DestroyMaybeImmediate(ps.gameObject);
                _dirtBillow = null;
                _dirtBillowEffectiveMaxRate = 0f;
            }
            // Clearing the failure flags lets a re-initialized aircraft try the prop wash and dirt
            // wash builds once more.
            _dirtWashBuildFailed = false;
            _dirtWashEffectiveMaxRate = 0f;
            // Zeroed drift directions force SetRearwardDrift to rewrite the velocity module on the
            // next drive instead of treating it as unchanged.
            System.Array.Clear(_lastDriftDirections, 0, _lastDriftDirections.Length);
            _propWashBuildFailed = false;
            _propWashCustom = false;
            _propWashAppliedSurface = AviationMath.DustSurface.None;
            _wheelProfileLogged = 0;
            _washProfileLogged = 0;
            if (_dustMaterial != null)
            {
                DestroyMaybeImmediate(_dustMaterial);
                _dustMaterial = null;
            }
            if (_dustDotTexture != null)
            {
                DestroyMaybeImmediate(_dustDotTexture);
                _dustDotTexture = null;
            }
            DebugTouchdownPuffCount = 0;
            DebugActiveRollingDustEmitterCount = 0;
            _usingNativeDust = false;
            _initialized = false;
        }

        /// <summary>
        /// Destroy is deferred and only valid in play mode; outside play (tests, editor) the object
        /// has to go at once with DestroyImmediate, or it would linger.
        /// </summary>
        private static void DestroyMaybeImmediate(Object o)
        {
            if (Application.isPlaying)
            {
                Destroy(o);
                return;
            }
            DestroyImmediate(o);
        }
    }
}
