/*
 * Drives the engine's sound, shake and smoke from the AviationController on the same object,
 * without feeding anything back into it. Initialize builds a child of three looping audio sources
 * plus an optional start source, a burst-only exhaust particle system, and hidden-original
 * duplicates of the engine meshes. Each frame StepPresentation reads the engine state and RPM,
 * re-checks the game's SFX mixer route, and then runs the start one-shot, the loop crossfade, the
 * vibration and the exhaust in that order. The start one-shot and the exhaust both compare against
 * _lastState, so it is only updated after both have run. CleanUp undoes everything and clears
 * _initialized, so the next StepPresentation rebuilds from scratch.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace ValheimAviation
{
    /// <summary>
    /// Runtime presentation of the piston engine: three speed-crossfaded
    /// engine loops plus a start one-shot, body vibration of the engine
    /// meshes, and an exhaust puff stream at the stack. RPM / lifecycle come
    /// from the controller; nothing here affects physics or gameplay state.
    /// Silent when clips or the game's SFX mixer group are unavailable.
    /// </summary>
    public class AviationEnginePresentation : MonoBehaviour
    {
        /// <summary>
        /// Scales every loop's faded gain into AudioSource.volume, so a gain of 1 plays at volume
        /// 0.7.
        /// </summary>
        private const float MasterVolume = 0.7f;
        /// <summary>
        /// Fade speed for the loops: gain moves by dt / 0.25 per step, so a full 0→1 fade takes
        /// 0.25 s (about 0.067 per frame at 60 fps).
        /// </summary>
        private const float FadeSecondsPerFullGain = 0.25f;
        private const int MaxExhaustParticles = 48;

        /// <summary>
        /// A slot stays null when its clip is missing, and every loop over the sources skips null
        /// slots.
        /// </summary>
        private readonly AudioSource[] _sources = new AudioSource[3];
        // Slow-to-fast order matches _sources: idle, medium, high.
        private readonly float[] _currentGain = new float[3];
        /// <summary>
        /// Multiplies the sampled wind over each particle's normalized lifetime, so a fresh puff
        /// has no wind drift and a dying one drifts at the full wind velocity.
        /// </summary>
        private readonly AnimationCurve _windEntrainment = AnimationCurve.Linear(0f, 0f, 1f, 1f);

        private AviationController _controller;
        private GameObject _audioRoot;
        private GameObject _exhaustRoot;
        private AudioSource _startSource;
        /// <summary>
        /// Seconds of start clip still to play; while above zero the loop targets are forced to
        /// zero.
        /// </summary>
        private float _startClipRemaining;
        private Material _exhaustMaterial;
        private const string ExhaustMaterialName = "AviationEngineExhaust_Generated";
        private const float RoutingRetrySeconds = 2f;
        /// <summary>
        /// Counts down to the next mixer re-resolve; it starts at zero, so the first step resolves
        /// immediately.
        /// </summary>
        private float _routingTimer;
        private bool _routingValid;
        /// <summary>
        /// Keeps the "no route" warning to once per failure streak; it is cleared when routing
        /// becomes valid again.
        /// </summary>
        private bool _routingWarned;
        private ParticleSystem _exhaust;
        private float _vibrationPhase;
        private Vector3 _exhaustRestPosition;
        private float _puffTimer;
        /// <summary>
        /// Previous step's engine state, used for edge detection; CleanUp resets it to Stopped.
        /// </summary>
        private AviationMath.EngineLifecycleState _lastState;
        /// <summary>
        /// Set only once a controller has been found, so a failed Initialize is retried on the next
        /// step.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Only written by the real mixer lookup; the test override path leaves it untouched, so
        /// routing can be valid while this is null.
        /// </summary>
        private AudioMixerGroup _sfxGroup;

        // Test-only seam: overrides the live mixer lookup when set, so the
        // routing logic can be exercised without the game's audio state.
        // Null (production default) keeps the real lookup.
        public static System.Func<bool> DebugRoutingAvailableOverride = null;

        // Test-only: counts CleanUp() calls.
        public static int DebugCleanUpCallCount = 0;

        /// <summary>Test-only: magnitude of the engine's current commanded
        /// body vibration offset, meters.</summary>
        public float DebugVibrationOffsetMeters { get; private set; }

        public int DebugResolveAttempts { get; private set; }
        public bool DebugRoutingValid { get { return _routingValid; } }
        public int DebugStartPlayCount { get; private set; }
        public float DebugStartClipRemaining { get { return _startClipRemaining; } }
        public int DebugAudioSourceCount
        {
            // Loop sources actually created plus the start source, so it ranges from 0 to 4.
            get { return CountSources() + (_startSource != null ? 1 : 0); }
        }
        public int DebugPlayingSourceCount
        {
            get
            {
                int n = 0;
                foreach (AudioSource s in _sources) if (s != null && s.isPlaying) n++;
                return n;
            }
        }
        /// <summary>
        /// Valid indices are 0–2 (idle, medium, high); anything else throws.
        /// </summary>
        public float DebugGain(int index) { return _currentGain[index]; }
        public int DebugPuffCount { get; private set; }
        public bool DebugHasExhaust { get { return _exhaust != null; } }

        private int CountSources()
        {
            int n = 0;
            foreach (AudioSource s in _sources) if (s != null) n++;
            return n;
        }

        private void Awake()
        {
            Initialize();
        }

        /// <summary>
        /// Safe to call repeatedly. BuildExhaust must run before BuildVibration, because vibration
        /// records the exhaust root's rest position.
        /// </summary>
        public void Initialize()
        {
            if (_initialized) return;
            _controller = GetComponent<AviationController>();
            if (_controller == null) return;
            _initialized = true;
            BuildAudio();
            BuildExhaust();
            BuildVibration();
        }

        // Resolves the game's SFX mixer group; returns whether a live,
        // routable SFX group is available right now.
        private bool ResolveSfxGroupNow()
        {
            // Reads the static into a local once, so the delegate that was null-checked is the one
            // invoked.
            System.Func<bool> routingOverride = DebugRoutingAvailableOverride;
            if (routingOverride != null)
            {
                return routingOverride();
            }

            try
            {
                AudioMixer mixer = AudioMan.instance != null ? AudioMan.instance.m_masterMixer : null;
                if (mixer == null) return false;
                // FindMatchingGroups matches by group path, and the first match is used; the
                // lowercase "Sfx" spelling is only tried when "SFX" finds nothing.
                AudioMixerGroup[] groups = mixer.FindMatchingGroups("SFX");
                if (groups == null || groups.Length == 0) groups = mixer.FindMatchingGroups("Sfx");
                _sfxGroup = (groups != null && groups.Length > 0) ? groups[0] : null;
                return _sfxGroup != null;
            }
            catch (System.Exception ex)
            {
                // Only warns while no "no route" warning is outstanding, so a recurring exception
                // does not spam the log.
                if (!_routingWarned) UnityEngine.Debug.LogWarning("AVIATION_ENGINE_AUDIO: mixer lookup failed: " + ex.Message);
                return false;
            }
        }

        // Throttled re-resolution: audibility can change mid-flight, so
        // routing state is re-checked while the plane stays alive.
        private void RefreshRouting(float dt)
        {
            // A destroyed mixer group compares equal to null, so valid routing with a null group
            // means the route vanished; zeroing the timer makes this same call re-resolve.
            if (_routingValid && DebugRoutingAvailableOverride == null && _sfxGroup == null)
            {
                // A lost mixer group forces an immediate re-resolve.
                _routingTimer = 0f;
            }
            _routingTimer -= dt;
            if (_routingTimer > 0f) return;
            // With dt = 0.016 the timer reaches zero after about 125 frames, giving one lookup
            // every 2 s while nothing is lost.
            _routingTimer = RoutingRetrySeconds;
            DebugResolveAttempts++;
            bool ok = ResolveSfxGroupNow();
            // Only the invalid→valid transition logs and re-arms the warning; a repeated success
            // just refreshes _sfxGroup.
            if (ok && !_routingValid)
            {
                _routingValid = true;
                _routingWarned = false;
                UnityEngine.Debug.Log("AVIATION_ENGINE_AUDIO: routed through game SFX mixer group '" + (_sfxGroup != null ? _sfxGroup.name : "override") + "'.");
            }
            else if (!ok)
            {
                // Invalid routing makes StepAudio silence every source on the same step.
                _routingValid = false;
                if (!_routingWarned)
                {
                    _routingWarned = true;
                    UnityEngine.Debug.LogWarning("AVIATION_ENGINE_AUDIO: no game SFX mixer route available - engine audio stays silent (game volume/mute cannot be honoured otherwise); retrying every " + RoutingRetrySeconds + "s.");
                }
            }
        }

        private void BuildAudio()
        {
            AudioClip[] clips = new AudioClip[] { AviationEngineAudio.Idle, AviationEngineAudio.Medium, AviationEngineAudio.High };
            // The child is skipped only when all four clips are absent; individual missing loops
            // just leave their slot empty.
            if (clips[0] == null && clips[1] == null && clips[2] == null && AviationEngineAudio.Start == null)
            {
                UnityEngine.Debug.LogWarning("AVIATION_ENGINE_AUDIO: no engine clips loaded - running silent.");
                return;
            }
            _audioRoot = new GameObject("EngineAudio");
            _audioRoot.transform.SetParent(transform, false);
            // Parented with worldPositionStays false and then moved to the anchor's world
            // position, so all engine sound comes from one point.
            _audioRoot.transform.position = _controller.EngineAnchor.position;

            for (int i = 0; i < clips.Length; i++)
            {
                if (clips[i] == null) continue;
                AudioSource src = _audioRoot.AddComponent<AudioSource>();
                src.clip = clips[i];
                src.loop = true;
                src.playOnAwake = false;
                src.volume = 0f;
                // Fully 3D: logarithmic falloff starting at 4 m, capped at 70 m, and no Doppler
                // pitch shift on top of the RPM pitch.
                src.spatialBlend = 1f;
                src.rolloffMode = AudioRolloffMode.Logarithmic;
                src.minDistance = 4f;
                src.maxDistance = 70f;
                src.dopplerLevel = 0f;
                _sources[i] = src;
            }
            if (AviationEngineAudio.Start != null)
            {
                AudioSource start = _audioRoot.AddComponent<AudioSource>();
                start.clip = AviationEngineAudio.Start;
                start.loop = false;
                start.playOnAwake = false;
                // Stays silent until StepStartOneShot raises it to 1 on a start edge.
                start.volume = 0f;
                start.spatialBlend = 1f;
                start.rolloffMode = AudioRolloffMode.Logarithmic;
                start.minDistance = 4f;
                start.maxDistance = 70f;
                start.dopplerLevel = 0f;
                _startSource = start;
            }
        }

        private void BuildExhaust()
        {
            // A missing shader leaves the exhaust stream unavailable (no
            // puffs possible) instead of emitting broken particles.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            if (shader == null)
            {
                UnityEngine.Debug.LogWarning("AVIATION_ENGINE_EXHAUST: no particle shader available - exhaust disabled.");
                return;
            }

            _exhaustRoot = new GameObject("EngineExhaust");
            _exhaustRoot.transform.SetParent(transform, false);
            Vector3 outlet;
            Vector3 outward;
            // The outlet gives the world position and direction of the stack. The cone shape emits
            // along the root's forward axis, so LookRotation points the puffs outward.
            AviationEngineGeometry.ExhaustOutlet(transform, out outlet, out outward);
            _exhaustRoot.transform.position = outlet;
            _exhaustRoot.transform.rotation = Quaternion.LookRotation(outward);

            _exhaust = _exhaustRoot.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = _exhaust.main;
            main.playOnAwake = false;
            main.loop = false;
            main.maxParticles = MaxExhaustParticles;
            main.startLifetime = 0.9f;
            main.startSpeed = 1.2f;
            main.startSize = 0.18f;
            main.startColor = new Color(0.55f, 0.55f, 0.55f, 0.45f);
            // World simulation leaves emitted puffs behind as the aircraft moves instead of
            // dragging them along.
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            ParticleSystem.EmissionModule emission = _exhaust.emission;
            // With emission off, particles only appear through Emit in Puff.
            emission.enabled = false;

            ParticleSystem.ShapeModule shape = _exhaust.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 12f;
            shape.radius = 0.02f;

            ParticleSystem.SizeOverLifetimeModule size = _exhaust.sizeOverLifetime;
            size.enabled = true;
            // Size multiplier ramps 0.6→2.2, so a 0.18 m puff grows from about 0.11 m to about
            // 0.40 m.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 2.2f));

            ParticleSystem.ColorOverLifetimeModule color = _exhaust.colorOverLifetime;
            color.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0.8f, 0f), new GradientAlphaKey(0f, 1f) });
            color.color = g;

            ParticleSystemRenderer renderer = _exhaustRoot.GetComponent<ParticleSystemRenderer>();
            // This material is created here and owned by the component, so CleanUp destroys it.
            _exhaustMaterial = new Material(shader) { name = ExhaustMaterialName };
            renderer.sharedMaterial = _exhaustMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        private readonly System.Collections.Generic.List<VibratingMesh> _vibratingMeshes = new System.Collections.Generic.List<VibratingMesh>();

        /// <summary>
        /// Each matching engine mesh gets a child copy with the same mesh and renderer settings,
        /// and the original renderer is hidden. Only the copy is offset each frame; the original's
        /// transform never moves.
        /// </summary>
        private void BuildVibration()
        {
            // Records the exhaust root's rest position before any offset is applied, so
            // StepVibration can add offsets to a fixed base.
            if (_exhaustRoot != null) _exhaustRestPosition = _exhaustRoot.transform.localPosition;
            // Includes inactive children, so meshes on disabled parts are duplicated too if their
            // renderer is enabled.
            MeshFilter[] filters = GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; i++)
            {
                MeshFilter filter = filters[i];
                if (filter.name != "Engine_Crankcase" &&
                    filter.name != "Engine_Exhaust" &&
                    !filter.name.StartsWith("Engine_Cylinder_", System.StringComparison.Ordinal)) continue;
                MeshRenderer original = filter.GetComponent<MeshRenderer>();
                // Renderers that are already disabled are skipped, which means WasEnabled is
                // always recorded as true.
                if (filter.sharedMesh == null || original == null || !original.enabled) continue;
                GameObject visual = new GameObject("EngineVibrationVisual");
                visual.transform.SetParent(filter.transform, false);
                MeshFilter visualFilter = visual.AddComponent<MeshFilter>();
                visualFilter.sharedMesh = filter.sharedMesh;
                MeshRenderer visualRenderer = visual.AddComponent<MeshRenderer>();
                visualRenderer.sharedMaterials = original.sharedMaterials;
                visualRenderer.shadowCastingMode = original.shadowCastingMode;
                visualRenderer.receiveShadows = original.receiveShadows;
                visualRenderer.lightProbeUsage = original.lightProbeUsage;
                visualRenderer.reflectionProbeUsage = original.reflectionProbeUsage;
                _vibratingMeshes.Add(new VibratingMesh { Original = original, Visual = visual, WasEnabled = original.enabled });
                original.enabled = false;
            }
        }

        private void StepVibration(float dt)
        {
            AviationMath.EngineLifecycleState state = _controller.EngineState;
            bool active = !_controller.IsEngineDrowned &&
                (state == AviationMath.EngineLifecycleState.Starting || state == AviationMath.EngineLifecycleState.Running);
            float rpm = Mathf.Clamp01(_controller.EngineRpm01);
            // Vibration frequency runs from 5 Hz at rpm 0 to 13 Hz at rpm 1. At rpm 0.5 (9 Hz)
            // with dt 0.02 the phase advances 1.13 rad. The wrap at 200π is a whole number of
            // cycles for all three harmonics, so the wave has no jump.
            _vibrationPhase = (_vibrationPhase + Mathf.Max(0f, dt) * Mathf.Lerp(5f, 13f, rpm) * Mathf.PI * 2f) % (Mathf.PI * 200f);
            // Peak 1.5–3 mm. When inactive the phase still advances but the offset is zero.
            float amplitude = active ? Mathf.Lerp(0.0015f, 0.0030f, rpm) : 0f;
            Vector3 displacement = new Vector3(
                Mathf.Sin(_vibrationPhase),
                0.5f * Mathf.Sin(2f * _vibrationPhase + 0.7f),
                0.25f * Mathf.Sin(3f * _vibrationPhase)) * amplitude;
            DebugVibrationOffsetMeters = displacement.magnitude;
            // The offset is converted to world space and then into each visual's parent space, so
            // every copy shakes the same world direction whatever its parent's rotation or scale.
            Vector3 worldDisplacement = transform.TransformVector(displacement);
            for (int i = 0; i < _vibratingMeshes.Count; i++)
            {
                VibratingMesh mesh = _vibratingMeshes[i];
                if (mesh.Visual == null) continue;
                mesh.Visual.transform.localPosition = mesh.Visual.transform.parent.InverseTransformVector(worldDisplacement);
            }
            // The exhaust root's parent is this transform, so the aircraft-local displacement can
            // be added directly to its rest position.
            if (_exhaustRoot != null) _exhaustRoot.transform.localPosition = _exhaustRestPosition + displacement;
        }

        // --- Lifecycle --------------------------------------------------

        private void Update()
        {
            StepPresentation(Time.deltaTime);
        }

        /// <summary>
        /// Public so tests can drive it with an explicit dt. RefreshRouting runs first so a lost
        /// route silences audio on the same step, and the start one-shot runs before StepAudio so
        /// its remaining time already masks the loops.
        /// </summary>
        public void StepPresentation(float dt)
        {
            if (!_initialized) Initialize();
            if (_controller == null) return;
            AviationMath.EngineLifecycleState state = _controller.EngineState;
            float rpm = _controller.EngineRpm01;

            RefreshRouting(dt);
            StepStartOneShot(state, dt);
            StepAudio(rpm, dt);
            StepVibration(dt);
            StepExhaust(state, rpm, dt);
            _lastState = state;
        }

        private void StepStartOneShot(AviationMath.EngineLifecycleState state, float dt)
        {
            // Fires only on the Stopped→Starting edge, and only when routed; if routing is invalid
            // at that edge, the clip is not played later in the same start.
            if (state == AviationMath.EngineLifecycleState.Starting && _lastState == AviationMath.EngineLifecycleState.Stopped
                && _startSource != null && _routingValid)
            {
                _startClipRemaining = _startSource.clip.length;
                DebugStartPlayCount++;
                _startSource.outputAudioMixerGroup = _sfxGroup;
                _startSource.volume = 1f;
                _startSource.Play();
            }
            // Leaving Starting for any other state cuts the clip and clears its timer.
            if (state != AviationMath.EngineLifecycleState.Starting)
            {
                _startClipRemaining = 0f;
                if (_startSource != null && _startSource.isPlaying) _startSource.Stop();
            }
            else if (_startClipRemaining > 0f)
            {
                // When this reaches zero while still Starting, the loops fade back in.
                _startClipRemaining = Mathf.Max(0f, _startClipRemaining - dt);
            }
        }

        /// <summary>
        /// Cuts everything at once with no fade. Zeroed gains make the loops fade up from silence
        /// once routing returns.
        /// </summary>
        private void SilenceAll()
        {
            for (int i = 0; i < _sources.Length; i++)
            {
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
            float idleGain, mediumGain, highGain;
            AviationMath.EngineAudioGains(rpm, 0.12f, out idleGain, out mediumGain, out highGain);
            // Start one-shot overlaps the running loops at idle - silence
            // them while it plays instead of stacking two full engine beds.
            float[] targets = (_startClipRemaining > 0f) ? new float[3] : new float[] { idleGain, mediumGain, highGain };
            float pitch = AviationMath.EngineAudioPitch(rpm);
            AudioMixerGroup group = _sfxGroup;

            for (int i = 0; i < _sources.Length; i++)
            {
                AudioSource src = _sources[i];
                if (src == null) continue;
                // Example: gain 0.2, target 0.8, dt 0.05 gives a step of 0.2, so the gain becomes
                // 0.4 and the volume 0.28.
                _currentGain[i] = Mathf.MoveTowards(_currentGain[i], targets[i], dt / FadeSecondsPerFullGain);
                src.volume = _currentGain[i] * MasterVolume;
                src.pitch = pitch;
                // The group is only reassigned when it differs, so a steady route causes no
                // per-frame writes.
                if (group != null && src.outputAudioMixerGroup != group) src.outputAudioMixerGroup = group;
                // Sources play only while audible and stop once faded under 0.001, so silent bands
                // cost nothing.
                if (_currentGain[i] > 0.001f)
                {
                    if (!src.isPlaying) src.Play();
                }
                else if (src.isPlaying)
                {
                    src.Stop();
                }
            }
            if (_startSource != null && group != null && _startSource.outputAudioMixerGroup != group) _startSource.outputAudioMixerGroup = group;
        }

        private void StepExhaust(AviationMath.EngineLifecycleState state, float rpm, float dt)
        {
            if (_exhaust == null) return;

            // Wind entrainment: particles drift with the sampled wind at the
            // stack, weighted by the entrainment curve over their lifetime.
            Vector3 wind = _controller.SampleExhaustWind();
            // The wind curve is refreshed every step, even when drowned, so particles already in
            // flight follow the current wind.
            ParticleSystem.VelocityOverLifetimeModule vel = _exhaust.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(wind.x, _windEntrainment);
            vel.y = new ParticleSystem.MinMaxCurve(wind.y, _windEntrainment);
            vel.z = new ParticleSystem.MinMaxCurve(wind.z, _windEntrainment);

            // A drowned engine emits nothing and leaves the puff timer as it is.
            if (_controller.IsEngineDrowned) return;

            // A puff on every change into a non-stopped state.
            if (state != _lastState && state != AviationMath.EngineLifecycleState.Stopped)
            {
                // Entering Stopping emits 2 particles; entering any other non-stopped state emits
                // 3.
                Puff(state == AviationMath.EngineLifecycleState.Stopping ? 2 : 3);
            }
            float interval = AviationMath.ExhaustPuffIntervalSeconds(state, rpm);
            // An infinite interval means no stream for this state and RPM; resetting the timer
            // makes the next stream start from zero.
            if (float.IsPositiveInfinity(interval))
            {
                _puffTimer = 0f;
                return;
            }
            // Denser stream with held throttle - presentation only.
            interval /= 1f + Mathf.Clamp01(_controller.Throttle01);
            _puffTimer += dt;
            int guard = 0;
            // Catches up on missed puffs, but at most 8 per step. For example, interval 0.1 s and
            // dt 0.35 s gives 3 puffs with 0.05 s carried over; any remainder beyond 8 puffs stays
            // in the timer.
            while (_puffTimer >= interval && guard++ < 8)
            {
                _puffTimer -= interval;
                // Above rpm 0.6 each puff emits 2 particles instead of 1.
                Puff(rpm > 0.6f ? 2 : 1);
            }
        }

        private void Puff(int count)
        {
            if (_exhaust == null) return;
            // Emit works even though the emission module is disabled; it is the only source of
            // exhaust particles.
            _exhaust.Emit(count);
            DebugPuffCount += count;
        }

        private void OnDisable()
        {
            // Disabling tears everything down; after re-enabling, the next Update rebuilds through
            // StepPresentation, since Awake does not run again.
            CleanUp();
        }

        private void OnDestroy()
        {
            // After OnDisable this second pass finds an empty list and null references, so it only
            // bumps the call counter.
            CleanUp();
        }

        private void CleanUp()
        {
            DebugCleanUpCallCount++;
            for (int i = 0; i < _vibratingMeshes.Count; i++)
            {
                VibratingMesh mesh = _vibratingMeshes[i];
                // The original renderer is restored before its copy is destroyed, so the mesh
                // stays visible.
                if (mesh.Original != null) mesh.Original.enabled = mesh.WasEnabled;
                if (mesh.Visual != null) DestroyMaybeImmediate(mesh.Visual);
            }
            _vibratingMeshes.Clear();
            _vibrationPhase = 0f;
            DebugVibrationOffsetMeters = 0f;
            for (int i = 0; i < _sources.Length; i++)
            {
                if (_sources[i] != null) _sources[i].Stop();
                // Only the references are dropped here; the AudioSource components themselves go
                // away with _audioRoot below.
                _sources[i] = null;
                _currentGain[i] = 0f;
            }
            if (_startSource != null) _startSource.Stop();
            _startSource = null;
            _startClipRemaining = 0f;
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
            _lastState = AviationMath.EngineLifecycleState.Stopped;
            _routingTimer = 0f;
            _routingValid = false;
            _sfxGroup = null;
            // Clearing this makes the next StepPresentation call Initialize and rebuild audio,
            // exhaust and vibration copies.
            _initialized = false;
        }

        private static void DestroyMaybeImmediate(UnityEngine.Object o)
        {
            // Destroy is deferred and only usable in play mode; outside play mode, such as in
            // edit-mode tests, DestroyImmediate removes the object at once.
            if (Application.isPlaying) Destroy(o);
            else DestroyImmediate(o);
        }

        /// <summary>
        /// Pairs a hidden original renderer with the visible copy that is shaken, plus the enabled
        /// flag to restore on cleanup.
        /// </summary>
        private sealed class VibratingMesh
        {
            public MeshRenderer Original;
            public GameObject Visual;
            public bool WasEnabled;
        }
    }
}
