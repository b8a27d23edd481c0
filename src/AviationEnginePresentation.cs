/*
 * Drives client-side engine audio, mesh vibration and exhaust smoke from the AviationController on
 * the same GameObject. Initialize builds three things: audio sources under a child root, a
 * particle system at the exhaust outlet, and vibrating copies of named engine meshes.
 * StepPresentation then runs once per frame in a fixed order: routing refresh, start one-shot,
 * crank-fail accent, loop cross-fade, vibration and exhaust. _lastState is written only at the end
 * of each tick, so the start and exhaust steps compare against the previous frame's state to
 * detect transitions. CleanUp runs on disable or destroy: it restores hidden meshes, destroys the
 * generated objects and material, and clears _initialized so the next tick rebuilds everything.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace ValheimAviation
{
    /// <summary>
    /// Client-only audio, vibration and exhaust smoke for the handcrafted engine.
    ///
    /// Three looping clips (idle, medium, high) are cross-faded by rpm, a start clip is
    /// played once per Stopped->Starting edge and silences the loops while it runs, and the
    /// same start clip doubles as the failed hand-crank accent. All audio is routed through
    /// the game's SFX mixer group and stays silent while no such group is available.
    /// </summary>
    public class AviationEnginePresentation : MonoBehaviour
    {
        /// <summary>
        /// Scales each loop's faded gain before it becomes source.volume, so a full gain of 1 plays
        /// at volume 0.7; the start one-shot is set to volume 1 and is not scaled.
        /// </summary>
        private const float MasterVolume = 0.7f;
        /// <summary>
        /// A loop's gain moves at most dt / 0.25 per tick toward its target, so a full 0 to 1 fade
        /// takes 0.25 s; at 60 fps that is about 0.067 per frame.
        /// </summary>
        private const float FadeSecondsPerFullGain = 0.25f;
        /// <summary>
        /// Emission is disabled, so every particle counted against this cap comes from an explicit
        /// Puff call.
        /// </summary>
        private const int MaxExhaustParticles = 48;
        private AviationController _controller;

        // --- Audio ------------------------------------------------------
        private readonly AudioSource[] _sources = new AudioSource[3];
        /// <summary>
        /// Faded gain per loop in 0..1, before MasterVolume is applied.
        /// </summary>
        private readonly float[] _currentGain = new float[3];
        private GameObject _audioRoot;
        private GameObject _exhaustRoot;
        private AudioSource _startSource;
        /// <summary>
        /// Seconds left of the start clip in the current Starting phase; while above zero StepAudio
        /// drives every loop target to zero.
        /// </summary>
        private float _startClipRemaining;
        private GameObject _crankFailRoot;
        private AudioSource _crankFailSource;
        private AudioLowPassFilter _crankFailFilter;
        /// <summary>
        /// While positive, mirrors the controller's CrankFailRemaining; zero or less means no
        /// accent is active.
        /// </summary>
        private float _crankFailAudioRemaining;
        /// <summary>
        /// Last seen CrankFailCount; any change marks a new failed stroke. It is seeded in
        /// Initialize so failures counted before setup play nothing.
        /// </summary>
        private int _lastCrankFailCount;
        /// <summary>
        /// -1 makes ApplyCrankFailFrame treat the next frame's grain as new, forcing a seek and
        /// Play.
        /// </summary>
        private int _crankFailGrain = -1;

        private const string ExhaustMaterialName = "AviationEngineExhaust_Generated";

        // Audio routing resolves lazily: the game's audio manager may not exist yet when this
        // component is created. Re-resolved on a timer until valid; while invalid every clip
        // is gated off.
        private Material _exhaustMaterial;
        /// <summary>
        /// Seconds between mixer lookups while routing is missing.
        /// </summary>
        private const float RoutingRetrySeconds = 2f;
        /// <summary>
        /// Counts down by dt; at zero or below a resolve attempt runs and the timer is reset to
        /// RoutingRetrySeconds.
        /// </summary>
        private float _routingTimer;
        private bool _routingValid;
        /// <summary>
        /// Keeps the missing-route warning to one per loss of routing; it is cleared again when
        /// routing becomes valid.
        /// </summary>
        private bool _routingWarned;

        // --- Exhaust ---------------------------------------------------
        private ParticleSystem _exhaust;
        /// <summary>
        /// Linear 0 to 1 over normalized particle lifetime, used as the wind velocity curve: a
        /// particle picks up none of the wind at birth and the full wind at the end of its life.
        /// </summary>
        private readonly AnimationCurve _windEntrainment = AnimationCurve.Linear(0f, 0f, 1f, 1f);
        /// <summary>
        /// Accumulated seconds toward the next rhythmic exhaust puff.
        /// </summary>
        private float _puffTimer;
        /// <summary>
        /// State seen at the end of the previous tick, used for edge detection.
        /// </summary>
        private AviationMath.EngineLifecycleState _lastState;
        /// <summary>
        /// Set only once a controller has been found and the build steps have run.
        /// </summary>
        private bool _initialized;

        // Idle vibration: top-most Engine_* visual meshes are hidden locally and each gets a
        // copy under a child whose local position is offset every frame. The originals are
        // restored on cleanup.
        // Game sfx mixer group, resolved by RefreshRouting. Null until routing is valid.
        private AudioMixerGroup _sfxGroup;

        /// <summary>
        /// Pairs a locally hidden original renderer with the visible copy that gets offset;
        /// WasEnabled holds the original's enabled flag for restoring in CleanUp.
        /// </summary>
        private sealed class VibratingMesh
        {
            public MeshRenderer Original;
            public GameObject Visual;
            public MeshRenderer Copy;
            public bool WasEnabled;
        }

        private readonly List<VibratingMesh> _vibratingMeshes = new List<VibratingMesh>();
        /// <summary>
        /// Reused buffers for GetSharedMaterials, so the periodic comparison does not allocate new
        /// material arrays.
        /// </summary>
        private readonly List<Material> _syncA = new List<Material>();
        private readonly List<Material> _syncB = new List<Material>();
        /// <summary>
        /// Seconds since the last material comparison; a comparison runs once this reaches 0.5.
        /// </summary>
        private float _materialSyncTimer;
        /// <summary>
        /// Phase in radians, wrapped at 200π (100 full cycles) so it stays small enough to keep
        /// sine precision.
        /// </summary>
        private float _vibrationPhase;
        /// <summary>
        /// Exhaust root local position before any vibration offset; each frame's offset is added to
        /// this rather than accumulated.
        /// </summary>
        private Vector3 _exhaustRestPosition;
        /// <summary>
        /// When set, ResolveSfxGroupNow returns its result without touching the mixer, so _sfxGroup
        /// is not looked up and the routing log names "override".
        /// </summary>
        public static Func<bool> DebugRoutingAvailableOverride;

        public const float CrankFailStartCutoffHz = 5500f;
        public const float CrankFailEndCutoffHz = 450f;
        public const float CrankFailPeakVolume = 0.8f;

        /// <summary>Runtime debug hook: how often the copy renderers were re-synced.</summary>
        public int DebugVibrationMaterialSyncs { get; private set; }
        /// <summary>
        /// Magnitude of the latest vibration offset in local units; it is zero whenever the engine
        /// is not starting or running.
        /// </summary>
        public float DebugVibrationOffsetMeters { get; private set; }

        /// <summary>
        /// Incremented once for each expiry of the retry timer, whether or not the lookup succeeds.
        /// </summary>
        public int DebugResolveAttempts { get; private set; }
        public bool DebugRoutingValid { get { return _routingValid; } }
        public int DebugStartPlayCount { get; private set; }
        public float DebugStartClipRemaining { get { return _startClipRemaining; } }
        // --- Hand-crank fail accent ---------------------------------------
        public int DebugCrankFailPlayCount { get; private set; }
        public float DebugCrankFailAudioRemaining { get { return _crankFailAudioRemaining; } }
        public bool DebugHasCrankFailSource { get { return _crankFailSource != null; } }
        public float DebugCrankFailVolume { get { return _crankFailSource != null ? _crankFailSource.volume : 0f; } }
        public float DebugCrankFailCutoffHz { get { return _crankFailFilter != null ? _crankFailFilter.cutoffFrequency : 0f; } }
        public bool DebugCrankFailPlaying { get { return _crankFailSource != null && _crankFailAudioRemaining > 0f; } }
        /// <summary>Index of the crank strike grain the fail one-shot is currently cut to (-1 none).</summary>
        public int DebugCrankFailGrain { get { return _crankFailGrain; } }
        /// <summary>How many times the fail one-shot has been re-seeked to a new strike grain.</summary>
        public int DebugCrankFailGrainStarts { get; private set; }
        public float DebugCrankFailPitch { get { return _crankFailSource != null ? _crankFailSource.pitch : 0f; } }

        /// <summary>Runtime debug hook: sources that exist, playing or not.</summary>
        public int DebugAudioSourceCount
        {
            get
            {
                // Counts the loaded loop sources plus the start source; the crank-fail source is
                // not included.
                return CountSources() + (_startSource != null ? 1 : 0);
            }
        }

        public int DebugPlayingSourceCount
        {
            get
            {
                // Counts only loop sources that are currently playing; the start and crank-fail
                // sources are excluded.
                int count = 0;
                foreach (AudioSource src in _sources)
                {
                    if (src != null && src.isPlaying) count++;
                }
                return count;
            }
        }

        public float DebugGain(int index)
        {
            // Valid indices are 0..2; anything else throws IndexOutOfRangeException.
            return _currentGain[index];
        }

        public int DebugPuffCount { get; private set; }
        public bool DebugHasExhaust { get { return _exhaust != null; } }

        private int CountSources()
        {
            int count = 0;
            foreach (AudioSource src in _sources)
            {
                if (src != null) count++;
            }
            return count;
        }

        private void Awake()
        {
            Initialize();
        }

        /// <summary>Idempotent setup; tests call it directly when test code adds the component.</summary>
        public void Initialize()
        {
            // Repeated calls are no-ops after a successful setup. Without a controller the flag
            // stays false, and the next StepPresentation tries again.
            if (_initialized) return;
            _controller = GetComponent<AviationController>();
            if (_controller == null) return;
            _initialized = true;
            // Snapshot taken before building so strokes already counted do not trigger an accent
            // on the first tick.
            _lastCrankFailCount = _controller.CrankFailCount;
            // BuildVibration reads _exhaustRoot's local position, so BuildExhaust must run before
            // it.
            BuildAudio();
            BuildExhaust();
            BuildVibration();
        }

        /// <summary>
        /// Resolve the game SFX mixer group from the audio manager's master mixer ("SFX",
        /// then "Sfx"). Valid only when such a group exists.
        /// </summary>
        private bool ResolveSfxGroupNow()
        {
            // Test hook: it decides validity without a mixer lookup.
            if (DebugRoutingAvailableOverride != null) return DebugRoutingAvailableOverride();
            try
            {
                // A missing audio manager or mixer returns false without throwing; RefreshRouting
                // then retries after RoutingRetrySeconds.
                AudioMixer mixer = AudioMan.instance != null ? AudioMan.instance.m_masterMixer : null;
                if (mixer == null) return false;
                // "SFX" is tried first and "Sfx" only when it yields nothing; the first matching
                // group is used.
                AudioMixerGroup[] groups = mixer.FindMatchingGroups("SFX");
                if (groups == null || groups.Length == 0)
                {
                    groups = mixer.FindMatchingGroups("Sfx");
                }
                _sfxGroup = groups != null && groups.Length != 0 ? groups[0] : null;
                return _sfxGroup != null;
            }
            catch (Exception ex)
            {
                // The exception text is logged only while no warning has been shown yet.
                // RefreshRouting sets _routingWarned right after this returns false, so later
                // failures in the same outage stay quiet.
                if (!_routingWarned)
                {
                    UnityEngine.Debug.LogWarning("AVIATION_ENGINE_AUDIO: mixer lookup failed: " + ex.Message);
                }
                return false;
            }
        }

        private void RefreshRouting(float dt)
        {
            // If routing is flagged valid but the group has become null, the timer is zeroed so
            // the lookup repeats this tick instead of after up to two seconds.
            if (_routingValid && DebugRoutingAvailableOverride == null && _sfxGroup == null)
            {
                _routingTimer = 0f;
            }
            // The timer starts at 0, so the very first tick resolves at once: 0 - dt is not above
            // zero.
            _routingTimer -= dt;
            if (_routingTimer > 0f) return;
            _routingTimer = RoutingRetrySeconds;
            DebugResolveAttempts++;

            bool valid = ResolveSfxGroupNow();
            // Only the transition into valid is logged; a repeat success while already valid still
            // refreshes _sfxGroup quietly.
            if (valid && !_routingValid)
            {
                _routingValid = true;
                _routingWarned = false;
                UnityEngine.Debug.Log("AVIATION_ENGINE_AUDIO: routed through game SFX mixer group '"
                    + (_sfxGroup != null ? _sfxGroup.name : "override") + "'.");
            }
            else if (!valid)
            {
                // Any failed attempt clears validity, and StepAudio, later in the same tick, then
                // silences every loop and the start clip.
                _routingValid = false;
                if (!_routingWarned)
                {
                    _routingWarned = true;
                    UnityEngine.Debug.LogWarning("AVIATION_ENGINE_AUDIO: no game SFX mixer route available"
                        + " - engine audio stays silent (game volume/mute cannot be honoured otherwise); retrying every "
                        + RoutingRetrySeconds + "s.");
                }
            }
        }

        private void BuildAudio()
        {
            // This array order fixes the index mapping used by _sources and _currentGain.
            AudioClip[] clips = new[]
            {
                AviationEngineAudio.Idle,
                AviationEngineAudio.Medium,
                AviationEngineAudio.High
            };
            // Nothing is built only when all four clips are missing. _audioRoot then stays null,
            // which also keeps the crank-fail accent from ever playing.
            if (clips[0] == null && clips[1] == null && clips[2] == null && AviationEngineAudio.Start == null)
            {
                UnityEngine.Debug.LogWarning("AVIATION_ENGINE_AUDIO: no engine clips loaded - running silent.");
                return;
            }

            _audioRoot = new GameObject("EngineAudio");
            _audioRoot.transform.SetParent(transform, false);
            // The world position is set after parenting, so the root sits on the engine anchor
            // whatever the local layout.
            _audioRoot.transform.position = _controller.EngineAnchor.position;
            for (int i = 0; i < clips.Length; i++)
            {
                if (clips[i] == null) continue;
                // All loop and start sources share this one GameObject and so one 3D position.
                AudioSource source = _audioRoot.AddComponent<AudioSource>();
                source.clip = clips[i];
                source.loop = true;
                source.playOnAwake = false;
                // Starts silent; StepAudio raises the volume and calls Play only once the gain
                // exceeds 0.001.
                source.volume = 0f;
                // Fully 3D with logarithmic rolloff between 4 m and 70 m and no doppler shift; the
                // start and crank-fail sources use the same settings.
                source.spatialBlend = 1f;
                source.rolloffMode = AudioRolloffMode.Logarithmic;
                source.minDistance = 4f;
                source.maxDistance = 70f;
                source.dopplerLevel = 0f;
                _sources[i] = source;
            }

            if (AviationEngineAudio.Start != null)
            {
                AudioSource starter = _audioRoot.AddComponent<AudioSource>();
                starter.clip = AviationEngineAudio.Start;
                starter.loop = false;
                starter.playOnAwake = false;
                // Stays at zero until StepStartOneShot sets volume 1 right before Play.
                starter.volume = 0f;
                starter.spatialBlend = 1f;
                starter.rolloffMode = AudioRolloffMode.Logarithmic;
                starter.minDistance = 4f;
                starter.maxDistance = 70f;
                starter.dopplerLevel = 0f;
                _startSource = starter;
            }
        }

        private void BuildExhaust()
        {
            // With neither shader found no exhaust is built. StepExhaust then returns at its null
            // check, and BuildVibration leaves the exhaust rest position at zero.
            Shader shader = Shader.Find("Sprites/Default")
                ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            if (shader == null)
            {
                UnityEngine.Debug.LogWarning("AVIATION_ENGINE_EXHAUST: no particle shader available - exhaust disabled.");
                return;
            }

            _exhaustRoot = new GameObject("EngineExhaust");
            _exhaustRoot.transform.SetParent(transform, false);
            Vector3 outlet, direction;
            // Returns a world-space outlet and direction; the root's forward, the cone axis, is
            // turned along that direction.
            AviationEngineGeometry.ExhaustOutlet(transform, out outlet, out direction);
            _exhaustRoot.transform.position = outlet;
            _exhaustRoot.transform.rotation = Quaternion.LookRotation(direction);

            _exhaust = _exhaustRoot.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = _exhaust.main;
            main.playOnAwake = false;
            // Non-looping with emission off: smoke appears only through Emit in Puff.
            main.loop = false;
            main.maxParticles = MaxExhaustParticles;
            main.startLifetime = 0.9f;
            main.startSpeed = 1.2f;
            main.startSize = 0.18f;
            main.startColor = new Color(0.55f, 0.55f, 0.55f, 0.45f);
            // World simulation leaves emitted smoke behind in world space as the aircraft moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            ParticleSystem.EmissionModule emission = _exhaust.emission;
            emission.enabled = false;

            ParticleSystem.ShapeModule shape = _exhaust.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 12f;
            shape.radius = 0.02f;

            ParticleSystem.SizeOverLifetimeModule size = _exhaust.sizeOverLifetime;
            size.enabled = true;
            // The size multiplier grows from 0.6 to 2.2 over life, so the 0.18 start size goes
            // from about 0.108 at birth to about 0.396 at death.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 2.2f));

            ParticleSystem.ColorOverLifetimeModule color = _exhaust.colorOverLifetime;
            color.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new GradientColorKey[]
                {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(Color.white, 1f)
                },
                new GradientAlphaKey[]
                {
                    new GradientAlphaKey(0.8f, 0f),
                    new GradientAlphaKey(0f, 1f)
                });
            color.color = gradient;

            Renderer renderer = _exhaustRoot.GetComponent<ParticleSystemRenderer>();
            // Owned by this component and destroyed in CleanUp.
            _exhaustMaterial = new Material(shader) { name = ExhaustMaterialName };
            renderer.sharedMaterial = _exhaustMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        private void BuildVibration()
        {
            if (_exhaustRoot != null)
            {
                _exhaustRestPosition = _exhaustRoot.transform.localPosition;
            }

            // The true argument includes meshes on inactive children.
            foreach (MeshFilter filter in GetComponentsInChildren<MeshFilter>(true))
            {
                // Only the crankcase, exhaust, cylinders and detail meshes vibrate.
                bool topMost = filter.name == "Engine_Crankcase" || filter.name == "Engine_Exhaust"
                    || filter.name.StartsWith("Engine_Cylinder_", StringComparison.Ordinal)
                    || filter.name.StartsWith("Engine_Detail_", StringComparison.Ordinal);
                if (!topMost) continue;

                MeshRenderer original = filter.GetComponent<MeshRenderer>();
                // Meshes without a mesh or renderer, or whose renderer is already disabled, are
                // skipped, so every recorded WasEnabled is true.
                if (filter.sharedMesh == null || original == null || !original.enabled) continue;

                // The copy is a child with zero local offset, so it lies exactly over the original
                // until StepVibration moves it.
                GameObject visual = new GameObject("EngineVibrationVisual");
                visual.transform.SetParent(filter.transform, false);
                visual.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                MeshRenderer copy = visual.AddComponent<MeshRenderer>();
                // Materials are copied by reference; later swaps on the original are picked up by
                // SyncVibrationMaterials.
                copy.sharedMaterials = original.sharedMaterials;
                copy.shadowCastingMode = original.shadowCastingMode;
                copy.receiveShadows = original.receiveShadows;
                copy.lightProbeUsage = original.lightProbeUsage;
                copy.reflectionProbeUsage = original.reflectionProbeUsage;

                _vibratingMeshes.Add(new VibratingMesh
                {
                    Original = original,
                    Visual = visual,
                    Copy = copy,
                    WasEnabled = original.enabled
                });
                // Hidden so only the offset copy renders; CleanUp turns it back on.
                original.enabled = false;
            }
        }

        private void StepVibration(float dt)
        {
            AviationMath.EngineLifecycleState state = _controller.EngineState;
            // Vibration runs only while Starting or Running and not drowned. Otherwise the
            // amplitude is zero and every copy sits back at its rest position.
            bool running = !_controller.IsEngineDrowned
                && (state == AviationMath.EngineLifecycleState.Starting || state == AviationMath.EngineLifecycleState.Running);
            float rpm = Mathf.Clamp01(_controller.EngineRpm01);
            // Frequency runs from 5 Hz at rpm 0 to 13 Hz at rpm 1; at rpm 0.5 the phase advances
            // 9·2π·dt. A negative dt counts as zero.
            _vibrationPhase = (_vibrationPhase + Mathf.Max(0f, dt) * Mathf.Lerp(5f, 13f, rpm) * Mathf.PI * 2f) % (Mathf.PI * 200f);
            // Amplitude runs from 1.5 mm at rpm 0 to 3 mm at rpm 1.
            float amplitude = running ? Mathf.Lerp(0.0015f, 0.0030f, rpm) : 0f;
            // x at full strength, y at half strength and double frequency, z at a quarter and
            // triple frequency; the offset's length never exceeds about 1.146 × amplitude.
            Vector3 local = new Vector3(
                Mathf.Sin(_vibrationPhase),
                0.5f * Mathf.Sin(2f * _vibrationPhase + 0.7f),
                0.25f * Mathf.Sin(3f * _vibrationPhase)) * amplitude;
            DebugVibrationOffsetMeters = local.magnitude;
            // The offset is defined along this transform's axes and mapped into each copy's parent
            // space, so every copy moves the same world distance whatever its parent's rotation or
            // scale.
            Vector3 world = transform.TransformVector(local);

            foreach (VibratingMesh mesh in _vibratingMeshes)
            {
                if (mesh.Visual == null) continue;
                mesh.Visual.transform.localPosition = mesh.Visual.transform.parent.InverseTransformVector(world);
            }

            _materialSyncTimer += Mathf.Max(0f, dt);
            // Materials are compared every half second of accumulated time, not every frame.
            if (_materialSyncTimer >= 0.5f)
            {
                _materialSyncTimer = 0f;
                SyncVibrationMaterials();
            }

            if (_exhaustRoot != null)
            {
                // The exhaust is offset by the same local vector, so the smoke outlet shakes with
                // the engine.
                _exhaustRoot.transform.localPosition = _exhaustRestPosition + local;
            }
        }

        /// <summary>Copies diverged material toggles to the copy renderers; no-op when equal.</summary>
        internal void SyncVibrationMaterials()
        {
            foreach (VibratingMesh mesh in _vibratingMeshes)
            {
                // Pairs whose original or copy has been destroyed are skipped.
                if (mesh.Original == null || mesh.Copy == null) continue;
                mesh.Original.GetSharedMaterials(_syncA);
                mesh.Copy.GetSharedMaterials(_syncB);
                // A different count, or any element that differs by reference, counts as changed
                // and copies the whole material array over.
                bool same = _syncA.Count == _syncB.Count;
                for (int i = 0; same && i < _syncA.Count; i++)
                {
                    same = ReferenceEquals(_syncA[i], _syncB[i]);
                }
                if (same) continue;
                mesh.Copy.sharedMaterials = mesh.Original.sharedMaterials;
                DebugVibrationMaterialSyncs++;
            }
        }

        private void Update()
        {
            StepPresentation(Time.deltaTime);
        }

        /// <summary>The presentation tick (also called directly by runtime checks).</summary>
        public void StepPresentation(float dt)
        {
            // Lazy setup covers a component that found no controller in Awake; it stays idle until
            // one is present.
            if (!_initialized) Initialize();
            if (_controller == null) return;

            AviationMath.EngineLifecycleState state = _controller.EngineState;
            float rpm = _controller.EngineRpm01;

            // Order matters. Routing comes first so later steps see this tick's validity. The
            // start step runs before StepAudio so the loop fade sees _startClipRemaining, and
            // StepExhaust runs before _lastState is overwritten.
            RefreshRouting(dt);
            StepStartOneShot(state, dt);
            StepCrankFail(state, dt);
            StepAudio(rpm, dt);
            StepVibration(dt);
            StepExhaust(state, rpm, dt);
            _lastState = state;
        }

        private void StepStartOneShot(AviationMath.EngineLifecycleState state, float dt)
        {
            // The edge requires Stopped on the previous tick and Starting on this one. If routing
            // is invalid on that tick, this start gets no clip.
            if (state == AviationMath.EngineLifecycleState.Starting
                && _lastState == AviationMath.EngineLifecycleState.Stopped
                && _startSource != null
                && _routingValid)
            {
                // Played exactly once per start: the Stopped->Starting edge inside this one tick.
                _startClipRemaining = _startSource.clip.length;
                DebugStartPlayCount++;
                // Routed and made audible before Play, so the clip never starts on the default
                // output.
                _startSource.outputAudioMixerGroup = _sfxGroup; _startSource.volume = 1f;
                _startSource.Play();
            }
            // Leaving Starting cuts the clip and zeroes its time, so loop targets are restored on
            // the same tick.
            if (state != AviationMath.EngineLifecycleState.Starting)
            {
                _startClipRemaining = 0f;
                if (_startSource != null && _startSource.isPlaying) _startSource.Stop();
            }
            else if (_startClipRemaining > 0f)
            {
                // Counts down in real tick time and clamps at zero.
                _startClipRemaining = Mathf.Max(0f, _startClipRemaining - dt);
            }
        }

        private void StepCrankFail(AviationMath.EngineLifecycleState state, float dt)
        {
            int count = _controller.CrankFailCount;
            // Any change in the controller's count, not only an increase, is taken as a new
            // stroke.
            if (count != _lastCrankFailCount)
            {
                _lastCrankFailCount = count;
                // A new failed stroke only starts the one-shot when none is playing; a
                // running one keeps tracking the controller's live timer instead.
                if (_crankFailAudioRemaining <= 0f
                    && state == AviationMath.EngineLifecycleState.Stopped
                    && _controller.HandCrankActive
                    && _routingValid
                    && AviationEngineAudio.Start != null
                    && _audioRoot != null)
                {
                    PlayCrankFail();
                }
            }
            // Nothing more to do when no accent is active.
            if (_crankFailAudioRemaining <= 0f) return;
            // Stops as soon as the engine leaves Stopped, routing is lost or cranking ends.
            if (state != AviationMath.EngineLifecycleState.Stopped || !_routingValid || !_controller.HandCrankActive)
            {
                StopCrankFail();
                return;
            }
            // The one-shot tracks the controller's own live countdown, so a rapid burst of
            // failed strokes re-times the sound instead of stacking a second one.
            _crankFailAudioRemaining = _controller.CrankFailRemaining;
            // CrankFailProgress01 selects the point on the hand-crank sound curve for this frame.
            ApplyCrankFailFrame(AviationHandCrankSound.At(_controller.CrankFailProgress01));
            if (_crankFailAudioRemaining <= 0f) StopCrankFail();
        }

        /// <summary>Applies one frame of the hand-crank sound curve to the fail one-shot:
        /// volume, pitch and low-pass cutoff, re-seeking the clip when the grain changes.</summary>
        private void ApplyCrankFailFrame(HandCrankSoundFrame frame)
        {
            if (_crankFailSource == null) return;
            // The clip is re-seeked only when the grain changes; frames within one grain just
            // update volume, pitch and cutoff.
            if (frame.Grain != _crankFailGrain)
            {
                _crankFailGrain = frame.Grain;
                // A new grain cuts to a different part of the clip instead of pitch-shifting
                // one position.
                if (frame.Gate && _crankFailSource.clip != null)
                {
                    // The seek is clamped to [0, length − 0.02], so a 1.0 s clip never seeks past
                    // 0.98 s; a clip shorter than 0.02 s seeks to 0.
                    _crankFailSource.time = Mathf.Clamp(AviationHandCrankSound.GrainStartSeconds(frame.Grain),
                        0f, Mathf.Max(0f, _crankFailSource.clip.length - 0.02f));
                    _crankFailSource.Play();
                    DebugCrankFailGrainStarts++;
                }
            }
            // A closed gate mutes the source without stopping it.
            _crankFailSource.volume = frame.Gate ? frame.Volume : 0f;
            _crankFailSource.pitch = frame.Pitch;
            if (_crankFailFilter != null)
            {
                _crankFailFilter.cutoffFrequency = frame.CutoffHz;
            }
        }

        /// <summary>
        /// One-shot played when a hand-crank stroke fails: the start clip through a low-pass
        /// filter, on a source parented under the engine audio root, for a 1.15s window.
        /// </summary>
        private void PlayCrankFail()
        {
            // Built on the first failed stroke and reused afterwards; it is a child of _audioRoot,
            // so destroying that root removes it too.
            if (_crankFailRoot == null)
            {
                _crankFailRoot = new GameObject("EngineCrankFailAudio");
                _crankFailRoot.transform.SetParent(_audioRoot.transform, false);
                _crankFailSource = _crankFailRoot.AddComponent<AudioSource>();
                _crankFailSource.clip = AviationEngineAudio.Start;
                _crankFailSource.loop = false;
                _crankFailSource.playOnAwake = false;
                _crankFailSource.spatialBlend = 1f;
                _crankFailSource.rolloffMode = AudioRolloffMode.Logarithmic;
                _crankFailSource.minDistance = 4f;
                _crankFailSource.maxDistance = 70f;
                _crankFailSource.dopplerLevel = 0f;
                _crankFailFilter = _crankFailRoot.AddComponent<AudioLowPassFilter>();
            }
            _crankFailSource.outputAudioMixerGroup = _sfxGroup;
            // Seeded with the controller's full window so the next tick's remaining-time check
            // passes before it starts mirroring the live timer.
            _crankFailAudioRemaining = AviationController.CrankFailSeconds;
            DebugCrankFailPlayCount++;
            // Reset so the grain of At(0) counts as new and triggers the seek and Play.
            _crankFailGrain = -1;
            ApplyCrankFailFrame(AviationHandCrankSound.At(0f));
        }

        private void StopCrankFail()
        {
            _crankFailAudioRemaining = 0f;
            _crankFailGrain = -1;
            if (_crankFailSource != null)
            {
                // Volume and pitch go back to neutral; the source and filter stay for the next
                // stroke.
                _crankFailSource.volume = 0f;
                _crankFailSource.pitch = 1f;
                if (_crankFailSource.isPlaying) _crankFailSource.Stop();
            }
        }

        private void SilenceAll()
        {
            for (int i = 0; i < _sources.Length; i++)
            {
                // Gains are zeroed too, so when routing returns the loops fade in from silence
                // instead of jumping.
                _currentGain[i] = 0f;
                if (_sources[i] == null) continue;
                _sources[i].volume = 0f;
                if (_sources[i].isPlaying) _sources[i].Stop();
            }
            _startClipRemaining = 0f;
            if (_startSource != null)
            {
                _startSource.volume = 0f;
                if (_startSource.isPlaying) _startSource.Stop();
            }
        }

        private void StepAudio(float rpm, float dt)
        {
            if (!_routingValid)
            {
                SilenceAll();
                return;
            }

            float fadeStep = dt / FadeSecondsPerFullGain;
            float idle, medium, high;
            // EngineIdleRpm01 is passed as the idle reference for splitting rpm into the three
            // gains.
            AviationMath.EngineAudioGains(rpm, AviationMath.EngineIdleRpm01, out idle, out medium, out high);
            float[] target = new[] { idle, medium, high };
            // While the start clip plays, the loop stack fades out.
            if (_startClipRemaining > 0f) target = new float[3];
            float pitch = AviationMath.EngineAudioPitch(rpm);
            AudioMixerGroup group = _sfxGroup;

            for (int i = 0; i < _sources.Length; i++)
            {
                AudioSource source = _sources[i];
                if (source == null) continue;
                // For example, gain 0.2 toward target 1 with dt 0.05 steps by 0.2 to 0.4.
                _currentGain[i] = Mathf.MoveTowards(_currentGain[i], target[i], fadeStep);
                source.volume = _currentGain[i] * MasterVolume;
                source.pitch = pitch;
                // The group is assigned only when it differs, and never replaced with null.
                if (group != null && source.outputAudioMixerGroup != group)
                {
                    source.outputAudioMixerGroup = group;
                }
                // At or below 0.001 a loop is stopped rather than left playing at near-zero
                // volume.
                if (_currentGain[i] > 0.001f)
                {
                    if (!source.isPlaying) source.Play();
                }
                else if (source.isPlaying)
                {
                    source.Stop();
                }
            }

            // The start one-shot is not part of the loop stack's fade, but it does ride the
            // SFX group like everything else.
            if (_startSource != null)
            {
                if (group != null && _startSource.outputAudioMixerGroup != group)
                {
                    _startSource.outputAudioMixerGroup = group;
                }
            }
        }

        private void StepExhaust(AviationMath.EngineLifecycleState state, float rpm, float dt)
        {
            if (_exhaust == null) return;

            // Smoke drifts with the wind: refresh the velocity module from the sampled wind
            // before anything else.
            Vector3 wind = _controller.SampleExhaustWind();
            ParticleSystem.VelocityOverLifetimeModule velocity = _exhaust.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            // A multiplier times a curve: velocity is the wind component times the lifetime
            // fraction, so a half-lived particle moves at half the wind speed.
            velocity.x = new ParticleSystem.MinMaxCurve(wind.x, _windEntrainment);
            velocity.y = new ParticleSystem.MinMaxCurve(wind.y, _windEntrainment);
            velocity.z = new ParticleSystem.MinMaxCurve(wind.z, _windEntrainment);

            // A drowned engine emits nothing and leaves the puff timer untouched.
            if (_controller.IsEngineDrowned) return;

            // Phase changes exhale immediately; the rhythm below tracks the target phase.
            if (state != _lastState && state != AviationMath.EngineLifecycleState.Stopped)
            {
                Puff(state == AviationMath.EngineLifecycleState.Stopping ? 2 : 3);
            }

            float interval = AviationMath.ExhaustPuffIntervalSeconds(state, rpm);
            // An infinite interval means no rhythmic puffing; the timer is reset so a later rhythm
            // starts from zero.
            if (float.IsPositiveInfinity(interval))
            {
                _puffTimer = 0f;
                return;
            }
            // Throttle makes the same rpm puff more often.
            interval /= 1f + Mathf.Clamp01(_controller.Throttle01);
            _puffTimer += dt;
            int guard = 0;
            // At most 8 puffs per tick. With interval 0.1 and dt 1.0, 8 puffs fire and 0.2 s stays
            // in the timer for the next tick.
            while (_puffTimer >= interval && guard++ < 8)
            {
                _puffTimer -= interval;
                // Each rhythmic puff emits 2 particles above rpm 0.6, otherwise 1.
                Puff(1 + (rpm > 0.6f ? 1 : 0));
            }
        }

        private void Puff(int count)
        {
            if (_exhaust == null) return;
            _exhaust.Emit(count);
            DebugPuffCount += count;
        }

        private void OnDisable()
        {
            // Destroying an enabled component runs CleanUp twice, first here and then in
            // OnDestroy; the second pass finds the lists and fields already cleared.
            CleanUp();
        }

        private void OnDestroy()
        {
            CleanUp();
        }

        /// <summary>Runtime debug hook: number of cleanup calls observed.</summary>
        public static int DebugCleanUpCallCount;

        private void CleanUp()
        {
            DebugCleanUpCallCount++;
            foreach (VibratingMesh mesh in _vibratingMeshes)
            {
                if (mesh.Original != null)
                {
                    // Restores the renderer that BuildVibration hid.
                    mesh.Original.enabled = mesh.WasEnabled;
                }
                if (mesh.Visual != null)
                {
                    DestroyMaybeImmediate(mesh.Visual);
                }
            }
            _vibratingMeshes.Clear();
            _vibrationPhase = 0f;
            DebugVibrationOffsetMeters = 0f;
            for (int i = 0; i < _sources.Length; i++)
            {
                if (_sources[i] != null) _sources[i].Stop();
                _sources[i] = null;
                _currentGain[i] = 0f;
            }
            if (_startSource != null) _startSource.Stop();
            _startSource = null;
            _startClipRemaining = 0f;
            _crankFailAudioRemaining = 0f;
            // Only the references are dropped here; the crank-fail objects live under _audioRoot
            // and go with it below.
            _crankFailSource = null;
            _crankFailFilter = null;
            _crankFailRoot = null;
            if (_audioRoot != null)
            {
                DestroyMaybeImmediate(_audioRoot);
                _audioRoot = null;
            }
            if (_exhaustRoot != null)
            {
                DestroyMaybeImmediate(_exhaustRoot);
                _exhaustRoot = null;
            }
            if (_exhaustMaterial != null) DestroyMaybeImmediate(_exhaustMaterial);
            _exhaustMaterial = null;
            _exhaust = null;
            _puffTimer = 0f;
            // Reset to Stopped so a Starting state right after a rebuild counts as a start edge.
            _lastState = AviationMath.EngineLifecycleState.Stopped;
            _routingTimer = 0f;
            _routingValid = false;
            _sfxGroup = null;
            // Cleared so the next StepPresentation rebuilds audio, exhaust and vibration.
            _initialized = false;
        }

        private static void DestroyMaybeImmediate(UnityEngine.Object o)
        {
            // Destroy is used in play mode, and DestroyImmediate outside it, so the objects do not
            // linger in the scene.
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(o);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(o);
            }
        }

    }
}
