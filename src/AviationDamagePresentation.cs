using System;
using UnityEngine;

namespace ValheimAviation
{
    // =====================================================================
    // AviationDamagePresentation — damage feedback at a hit point.
    //
    // TriggerBurst receives the world point/normal and a severity01 (0-1).
    // Hits arriving inside the cooldown are coalesced: the strongest one is
    // buffered and fired once the cooldown expires, so a sustained fight's
    // peak is never lost.
    //
    // Each burst spawns the native Hit effects. The small soft-dot particle
    // burst (world-space, tight cone along the hit normal, hot core fading
    // to smoke grey) is only a fallback when no native Hit effect is ready.
    // =====================================================================
    public class AviationDamagePresentation : MonoBehaviour
    {
        internal const int MaxBurstParticles = 64;
        internal const int MinParticlesPerBurst = 6;
        internal const int MaxParticlesPerBurst = 64;
        internal const double MinBurstIntervalSeconds = 0.12;
        internal const float PitchVariation = 0.05f;
        internal const float MinBurstSizeMeters = 0.18f;
        internal const float MaxBurstSizeMeters = 0.34f;
        internal const float MinParticleScreenFraction = 0.02f;
        internal const float MaxParticleScreenFraction = 0.4f;
        internal const int BurstDotTextureSize = 32;
        internal const float HitPointOutwardOffsetMeters = 0.06f;

        // -------- Particle material/burst ----------------------------------
        AviationController _controller;
        ParticleSystem _burst;
        Material _burstMaterial;
        Texture2D _burstDotTexture;
        const string BurstMaterialName = "AviationDamageBurst_Generated";

        // -------- Audio ----------------------------------------------------
        AudioSource _audioSource;
        // Resolved by the timer-gated routing retry rather than once, since
        // the game's mixer may not be available yet.
        UnityEngine.Audio.AudioMixerGroup _sfxGroup;
        const float RoutingRetrySeconds = 2.0f;
        float _routingTimer;
        bool _routingValid;
        bool _routingWarned;

        // Rate-limit / coalesce: suppress re-trigger inside
        // MinBurstIntervalSeconds, but instead of silently dropping the hit,
        // buffer the highest-severity payload seen during that cooldown and
        // fire it when the cooldown next expires. Severity is a 0-1 fraction.
        double _lastBurstTime = double.NegativeInfinity;
        float _bufferedSeverity01;
        Vector3 _bufferedPosition;
        Vector3 _bufferedNormal = Vector3.up;
        bool _hasBuffered;

        bool _initialized;

        // -------- Diagnostics ---------------------------------------------
        public int DebugBurstCount { get; private set; }
        public int DebugSuppressedBurstCount { get; private set; }
        public bool DebugHasBurstSystem => _burst != null;
        public int DebugAudioPlayCount { get; private set; }
        public bool DebugLastBurstWasNative { get; private set; }
        public int DebugNativeHitCount { get; private set; }
        public int DebugNativeHitCappedCount { get; private set; }
        public int DebugCustomFallbackBurstCount { get; private set; }
        public Vector3 DebugLastBurstPosition { get; private set; }
        public Vector3 DebugLastBurstNormal { get; private set; }
        public float DebugLastBurstSeverity01 { get; private set; }

        // One-time sanity logging: the first few trigger events emit a
        // structured line so logs confirm the presentation wiring actually
        // fires, without spamming every burst of a long fight.
        const int MaxDiagnosticTriggersLogged = 3;
        // Follow-up diagnostic: log whether the burst actually played
        // (particle count / isPlaying / audio state) a little after a
        // diagnostic trigger.
        const float DiagnosticFollowUpDelaySeconds = 0.3f;
        int _diagnosticTriggersLogged;
        bool _diagnosticFollowUpPending;
        double _diagnosticFollowUpAtRealtime;

        // Test seam: override Time.realtimeSinceStartupAsDouble so runtime
        // tests can drive the cooldown/buffered-coalesce path
        // deterministically.
        public double? DebugRealtimeOverride;
        // Test seam for mixer-routing proof.
        public static Func<bool> DebugRoutingAvailableOverride;

        double CurrentRealtime() => DebugRealtimeOverride ?? Time.realtimeSinceStartupAsDouble;

        void Awake()
        {
            Initialize();
        }

        public void Initialize()
        {
            if (_initialized) return;
            _controller = GetComponent<AviationController>();
            // Without an AviationController on the same object nothing is built and _initialized
            // stays false, so every trigger and frame tries again.
            if (_controller == null) return;
            _initialized = true;
            BuildBurst();
            AviationNativeEffects.EnsureResolved(Time.realtimeSinceStartupAsDouble);
        }

        // -------- Particle burst -------------------------------------------
        void BuildBurst()
        {
            var shader = Shader.Find("Sprites/Default")
                         ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            if (shader == null)
            {
                Debug.LogWarning("AVIATION_DAMAGE_BURST: no particle shader available - burst disabled.");
                return;
            }

            var psGo = new GameObject("DamageBurst");
            psGo.transform.SetParent(transform, false);
            _burst = psGo.AddComponent<ParticleSystem>();

            var main = _burst.main;
            main.playOnAwake = false;
            // Looping, with emission disabled, keeps the system playing so that Emit can be called
            // at any time without restarting it.
            main.loop = true;
            main.maxParticles = MaxBurstParticles;
            main.startLifetime = 0.6f; // short: a hit ping, not a persistent fire.
            main.startSpeed = 2.2f;
            main.startSize = new ParticleSystem.MinMaxCurve(MinBurstSizeMeters, MaxBurstSizeMeters);
            main.startColor = Color.white; // base for gradient MULTIPLY.
            main.gravityModifier = 0.6f;
            main.simulationSpace = ParticleSystemSimulationSpace.World; // the burst stays where it was emitted while the aircraft moves on.

            var emission = _burst.emission;
            emission.enabled = false; // fired via Emit at hit point, not continuous emission

            // Tight cone, aimed along the hit normal at emit time.
            var shape = _burst.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 25f; // tight, not omnidirectional.
            shape.radius = 0.03f;

            // Gradient-driven fade hides the material's circle edge.
            // Hot orange-white core -> smoke grey -> out.
            var col = _burst.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[]
                {
                        new GradientColorKey(new Color(1.0f, 0.85f, 0.55f), 0f),
                        new GradientColorKey(new Color(0.45f, 0.32f, 0.18f), 0.25f),
                        new GradientColorKey(new Color(0.45f, 0.32f, 0.18f), 1f),
                },
                new[]
                {
                        new GradientAlphaKey(1f, 0f),
                        new GradientAlphaKey(0.9f, 0.15f), // holds high before tapering.
                        new GradientAlphaKey(0f, 1f),
                });
            col.color = grad;

            var renderer = psGo.GetComponent<ParticleSystemRenderer>();
            _burstDotTexture = BuildSoftDotTexture(BurstDotTextureSize);
            _burstMaterial = new Material(shader)
            {
                name = BurstMaterialName,
                mainTexture = _burstDotTexture,
            };
            renderer.sharedMaterial = _burstMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // These are screen-fraction clamps, so a burst seen from very close or very far still
            // stays between 2% and 40% of the screen.
            renderer.minParticleSize = MinParticleScreenFraction;
            renderer.maxParticleSize = MaxParticleScreenFraction;

            _burst.Play();
        }

        // Circular gradient alpha texture (center opaque -> edge transparent)
        // for a soft camera-facing billboard.
        static Texture2D BuildSoftDotTexture(int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "AviationDamageBurstDot_Generated",
            };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            float center = (size - 1) * 0.5f;
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - center;
                    float dy = y - center;
                    // Distance is normalised so the pixel centre is 0 and the middle of each edge
                    // is 1. Corners exceed 1, and Clamp01 keeps their alpha at 0.
                    float dist = Mathf.Sqrt(dx * dx + dy * dy) / center;
                    // solid core, then a smooth radial falloff.
                    float a = dist <= 0.35f
                        ? 1f
                        : Mathf.Clamp01(1f - Mathf.SmoothStep(0.35f, 1f, dist));
                    pixels[y * size + x] = new Color(1f, 1f, 1f, a);
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply(false, false);
            return tex;
        }

        void BuildAudio()
        {
            // Only build the source when at least one damage clip is loaded.
            bool clipsLoaded = false;
            foreach (var c in AviationDamageAudio.Light)
                if (c != null) { clipsLoaded = true; break; }
            if (!clipsLoaded)
            {
                foreach (var c in AviationDamageAudio.Heavy)
                    if (c != null) { clipsLoaded = true; break; }
            }
            if (!clipsLoaded)
            {
                Debug.LogWarning("AVIATION_DAMAGE_AUDIO: no damage clips loaded - burst audio stays silent (see assets/audio/damage/README.md - documented pending integration).");
                return;
            }

            var go = new GameObject("DamageAudio");
            go.transform.SetParent(transform, false);
            _audioSource = go.AddComponent<AudioSource>();
            _audioSource.loop = false;
            _audioSource.playOnAwake = false;
            _audioSource.volume = 0f; // set per play.
            _audioSource.spatialBlend = 1f;
            _audioSource.rolloffMode = AudioRolloffMode.Logarithmic;
            _audioSource.minDistance = 4f;
            _audioSource.maxDistance = 70f;
            _audioSource.dopplerLevel = 0f;
            // _sfxGroup is resolved lazily via RefreshRouting.
        }

        // Direct AudioMan lookup; never cached across null instances.
        bool ResolveSfxGroupNow()
        {
            var probe = DebugRoutingAvailableOverride;
            if (probe != null) return probe();

            try
            {
                var mixer = AudioMan.instance != null ? AudioMan.instance.m_masterMixer : null;
                if (mixer == null) return false;
                var groups = mixer.FindMatchingGroups("SFX");
                // Both capitalisations are tried, and the first matching group is used.
                if (groups == null || groups.Length == 0) groups = mixer.FindMatchingGroups("Sfx");
                _sfxGroup = groups != null && groups.Length > 0 ? groups[0] : null;
                return _sfxGroup != null;
            }
            catch (Exception ex)
            {
                if (!_routingWarned)
                    Debug.LogWarning("AVIATION_DAMAGE_AUDIO: mixer lookup failed: " + ex.Message);
                return false;
            }
        }

        void RefreshRouting(float dt)
        {
            // Keep one SFX route current when AudioMan returns a new mixer group.
            // The script never creates a mixer or group.
            if (_routingValid && DebugRoutingAvailableOverride == null && _sfxGroup == null)
                _routingTimer = 0f;

            _routingTimer -= dt;
            if (_routingTimer > 0f) return;
            // Lookups run at most once every 2 seconds, both while routing is available and while
            // it is missing.
            _routingTimer = RoutingRetrySeconds;

            bool available = ResolveSfxGroupNow();
            if (available && !_routingValid)
            {
                _routingValid = true;
                // The warn flag is cleared only on recovery, so every later loss of routing logs
                // once again.
                _routingWarned = false;
            }
            else if (!available)
            {
                // Warn once per loss of routing; retried on the timer.
                _routingValid = false;
                if (!_routingWarned)
                {
                    _routingWarned = true;
                    Debug.LogWarning("AVIATION_DAMAGE_AUDIO: no game SFX mixer route available - burst audio stays silent; retrying every " + RoutingRetrySeconds + "s.");
                }
            }
        }

        // -------- Mechanics trigger (from a tracked hit) -------------------
        public void TriggerBurst(Vector3 worldPosition, Vector3 worldNormal, float severity01)
        {
            // Zero, negative, NaN and infinite severities are dropped before any state changes, so
            // they never start a cooldown and never replace a buffered hit; values above 1 are
            // clamped to 1 just below.
            if (float.IsNaN(severity01) || float.IsInfinity(severity01) || severity01 <= 0f)
            {
                return;
            }

            if (!_initialized) Initialize();

            double now = CurrentRealtime();
            float clamped = Mathf.Clamp01(severity01);

            // _lastBurstTime starts at negative infinity, so the first hit always passes this
            // check. With the 0.12 s interval, a hit at t=1.00 fires, and a hit at t=1.05 is
            // buffered.
            if (now - _lastBurstTime < MinBurstIntervalSeconds)
            {
                // Inside the cooldown: buffer the strongest hit seen this
                // window rather than dropping it, so a sustained fight's
                // peak severity is still represented when the cooldown
                // next expires.
                if (!_hasBuffered || clamped > _bufferedSeverity01)
                {
                    _bufferedSeverity01 = clamped;
                    _bufferedPosition = worldPosition;
                    _bufferedNormal = worldNormal;
                }
                _hasBuffered = true;
                DebugSuppressedBurstCount++;
                return;
            }

            // Past the cooldown: if a higher-severity hit was buffered
            // during the window, fire that one instead of discarding it.
            if (_hasBuffered && _bufferedSeverity01 > clamped)
            {
                worldPosition = _bufferedPosition;
                worldNormal = _bufferedNormal;
                clamped = _bufferedSeverity01;
            }

            EmitBurst(worldPosition, worldNormal, clamped);
            _lastBurstTime = now;
            // The buffer is always cleared after an emit, so a window's peak fires at most once,
            // whether through this path or through StepPresentation.
            if (_hasBuffered)
            {
                _hasBuffered = false;
                _bufferedSeverity01 = 0f;
            }
        }

        void Update()
        {
            StepPresentation(Time.deltaTime);
        }

        // Extracted so the runtime test invokes the exact per-frame method
        // the engine would run.
        public void StepPresentation(float dt)
        {
            if (!_initialized) Initialize();
            AviationNativeEffects.EnsureResolved(Time.realtimeSinceStartupAsDouble);
            if (_audioSource != null) RefreshRouting(dt);

            // Fire a buffered hit once the cooldown expires even if no new
            // hit arrives to trigger the next emit, so a single coalesced
            // peak still produces one burst when the fight goes quiet.
            if (_hasBuffered && (CurrentRealtime() - _lastBurstTime) >= MinBurstIntervalSeconds)
            {
                EmitBurst(_bufferedPosition, _bufferedNormal, _bufferedSeverity01);
                // Stamped with the time of this flush, so the next cooldown is measured from the
                // flush and not from the original hit.
                _lastBurstTime = CurrentRealtime();
                _hasBuffered = false;
                _bufferedSeverity01 = 0f;
            }

            if (_diagnosticFollowUpPending && CurrentRealtime() >= _diagnosticFollowUpAtRealtime)
            {
                _diagnosticFollowUpPending = false;
                Debug.Log(string.Format(
                    "AVIATION_DAMAGE_DIAGNOSTIC_FOLLOWUP: nativeActiveInstances={0} lastBurstWasNative={1} burstParticleCount={2} burstIsPlaying={3} audioIsPlaying={4} audioClip={5} audioVolume={6:F2} audioMixerGroup={7}",
                    AviationNativeEffects.HitActiveInstances,
                    DebugLastBurstWasNative,
                    _burst != null ? _burst.particleCount : -1,
                    _burst != null && _burst.isPlaying,
                    _audioSource != null && _audioSource.isPlaying,
                    (_audioSource != null && _audioSource.clip != null) ? _audioSource.clip.name : "none",
                    _audioSource != null ? _audioSource.volume : 0f,
                    (_audioSource != null && _audioSource.outputAudioMixerGroup != null) ? _audioSource.outputAudioMixerGroup.name : "none"));
            }
        }

        void EmitBurst(Vector3 worldPosition, Vector3 worldNormal, float severity01)
        {
            DebugBurstCount++;
            DebugLastBurstPosition = worldPosition;
            DebugLastBurstNormal = worldNormal;
            DebugLastBurstSeverity01 = severity01;

            if (_diagnosticTriggersLogged < MaxDiagnosticTriggersLogged)
            {
                _diagnosticTriggersLogged++;
                Debug.Log(string.Format(
                    "AVIATION_DAMAGE_DIAGNOSTIC_TRIGGER [{0}/{1}]: severity01={2:F2} position={3:F2} normal={4:F2} hasBurstSystem={5} nativeHitReady={6} nativeSource={7} customAudio=retired",
                    _diagnosticTriggersLogged, MaxDiagnosticTriggersLogged,
                    severity01, worldPosition, worldNormal, _burst != null,
                    AviationNativeEffects.HitReady,
                    AviationNativeEffects.HitSource ?? "none"));
                _diagnosticFollowUpPending = true;
                _diagnosticFollowUpAtRealtime = CurrentRealtime() + DiagnosticFollowUpDelaySeconds;
            }

            // Spawn the native Hit effects at the impact point, oriented
            // along the hit normal.
            Vector3 hitNormal = worldNormal.sqrMagnitude > 0.0001f
                ? worldNormal.normalized
                : Vector3.up;
            // Slightly outside the surface along the normal.
            int spawned = AviationNativeEffects.SpawnHit(
                worldPosition + hitNormal * HitPointOutwardOffsetMeters,
                hitNormal,
                severity01);
            DebugLastBurstWasNative = spawned > 0;
            if (DebugLastBurstWasNative) DebugNativeHitCount++;
            else if (AviationNativeEffects.HitReady) DebugNativeHitCappedCount++;

            // Fallback only when no native Hit effect is ready: the small
            // dotted particle burst.
            if (!DebugLastBurstWasNative
                && !AviationNativeEffects.HitReady
                && _burst != null)
            {
                Vector3 normalizedNormal = worldNormal.sqrMagnitude > 0.0001f
                    ? worldNormal.normalized
                    : Vector3.up;
                _burst.transform.position = worldPosition + normalizedNormal * HitPointOutwardOffsetMeters;
                _burst.transform.rotation = Quaternion.LookRotation(normalizedNormal);

                // Particle count follows a sqrt curve of severity.
                int count = Mathf.Clamp(Mathf.RoundToInt(
                    Mathf.Lerp(MinParticlesPerBurst, MaxParticlesPerBurst, Mathf.Sqrt(severity01))),
                    MinParticlesPerBurst, MaxParticlesPerBurst);

                // Speed and size scale with severity.
                var main = _burst.main;
                // startSpeed and startSize are overwritten on every emit, so the values set in
                // BuildBurst only hold until the first fallback burst.
                main.startSpeed = Mathf.Lerp(2.2f, 4.5f, severity01);
                // Only the upper size bound grows with severity: at 0.5 the range is 0.18 to 0.26
                // m.
                main.startSize = new ParticleSystem.MinMaxCurve(
                    MinBurstSizeMeters,
                    Mathf.Lerp(MinBurstSizeMeters, MaxBurstSizeMeters, severity01));

                // One burst, no continuous trail.
                _burst.Emit(count);
                DebugCustomFallbackBurstCount++;
            }
        }

        void PlayAudio(float severity01)
        {
            // No sound plays until a mixer route is resolved, so the source never plays through an
            // unrouted output.
            if (_audioSource == null || !_routingValid) return;
            // Severity 0-1: < 0.5 = light clip set, >= 0.5 = heavy clip set.
            AudioClip[] all = severity01 < 0.5f ? AviationDamageAudio.Light : AviationDamageAudio.Heavy;

            // Each burst picks one clip at random from the selected set.
            AudioClip clip = null;
            int available = 0;
            foreach (var c in all) if (c != null) available++;
            if (available == 0) return;
            // The pick is an index among the non-null clips only, so gaps in the clip array do not
            // bias the choice or yield a null clip.
            int pick = UnityEngine.Random.Range(0, available);
            int idx = 0;
            foreach (var c in all)
            {
                if (c == null) continue;
                if (idx == pick) { clip = c; break; }
                idx++;
            }
            if (clip == null) return;

            // Applied per play, not trusted set-once.
            _audioSource.outputAudioMixerGroup = _sfxGroup;
            _audioSource.pitch = 1.0f + UnityEngine.Random.Range(-PitchVariation, PitchVariation);
            // Heavy hits carry a larger rolloff start.
            _audioSource.minDistance = severity01 < 0.5f ? 4f : 8f;
            _audioSource.volume = 1f;
            // Stopping first lets a new hit cut off the previous clip, so only one damage sound
            // plays at a time.
            _audioSource.Stop();
            _audioSource.clip = clip;
            _audioSource.Play();
            DebugAudioPlayCount++;
        }

        // -------- Cleanup --------------------------------------------------
        void OnDisable()
        {
            CleanUp();
        }

        void OnDestroy()
        {
            CleanUp();
        }

        /// <summary>
        /// This runs from both OnDisable and OnDestroy, so it can run twice. Every step is guarded
        /// by a null check or is a plain reset, which makes the second run harmless. Clearing
        /// _initialized lets a later Initialize call rebuild the burst.
        /// </summary>
        void CleanUp()
        {
            DebugCleanUpCallCount++;
            if (_burst != null) { DestroyMaybeImmediate(_burst.gameObject); _burst = null; }
            if (_burstMaterial != null) { DestroyMaybeImmediate(_burstMaterial); _burstMaterial = null; }
            if (_burstDotTexture != null) { DestroyMaybeImmediate(_burstDotTexture); _burstDotTexture = null; }
            if (_audioSource != null)
            {
                _audioSource.Stop();
                DestroyMaybeImmediate(_audioSource.gameObject);
                _audioSource = null;
            }
            _routingTimer = 0f;
            _routingValid = false;
            _routingWarned = false;
            _sfxGroup = null;
            _lastBurstTime = double.NegativeInfinity;
            _hasBuffered = false;
            _bufferedSeverity01 = 0f;
            _diagnosticTriggersLogged = 0;
            _diagnosticFollowUpPending = false;
            _initialized = false;
            // DebugRealtimeOverride and the Debug* counters above are
            // intentionally NOT reset here — they're test-observation
            // seams, not live presentation state.
        }

        public static int DebugCleanUpCallCount;

        public string DescribeRuntimeStateForDiagnostics()
        {
            var renderer = _burst != null ? _burst.GetComponent<ParticleSystemRenderer>() : null;
            bool? burstRendererEnabled = renderer != null ? (bool?)renderer.enabled : null;
            string burstShaderName = (_burstMaterial != null && _burstMaterial.shader != null)
                ? _burstMaterial.shader.name
                : null;
            int lightLoaded = CountLoadedClips(AviationDamageAudio.Light);
            int heavyLoaded = CountLoadedClips(AviationDamageAudio.Heavy);
            return string.Format(
                "initialized={0} enabled={1} activeInHierarchy={2} " +
                "hasBurstSystem={3} burstIsPlaying={4} burstRendererEnabled={5} shader={6} nativeHitReady={7} nativeHitSource={8} hasBurstTexture={9} minParticleScreenFraction={10:F3} " +
                "hasAudioSource={11} audioRoutingValid={12} lightClipsLoaded={13}/3 heavyClipsLoaded={14}/3",
                _initialized, enabled, gameObject.activeInHierarchy,
                _burst != null, _burst != null && _burst.isPlaying,
                burstRendererEnabled, burstShaderName ?? "none",
                AviationNativeEffects.HitReady, AviationNativeEffects.HitSource ?? "none",
                _burstMaterial != null && _burstMaterial.mainTexture != null,
                renderer != null ? renderer.minParticleSize : -1f,
                _audioSource != null, _routingValid,
                lightLoaded, heavyLoaded);
        }

        static int CountLoadedClips(AudioClip[] clips)
        {
            int count = 0;
            foreach (var c in clips)
                if (c != null) count++;
            return count;
        }

        static void DestroyMaybeImmediate(UnityEngine.Object o)
        {
            // Outside play mode Destroy is deferred or rejected, so the object is destroyed
            // immediately there instead.
            if (Application.isPlaying)
                UnityEngine.Object.Destroy(o);
            else
                UnityEngine.Object.DestroyImmediate(o);
        }
    }
}
