using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ValheimAviation
{
    /// <summary>
    /// Cosmetic, water-contact splash / skim / impact-sound dispatch for an aircraft whose
    /// sampled water contact points intersect the water surface. Never applies a force and
    /// never changes simulation state.
    ///
    /// Spawned instances are tracked per owning component (keyed by this component's own
    /// InstanceId) and destroyed on OnDestroy/OnDisable; every spawn also carries a bounded
    /// Destroy() lifetime so the footprint never grows without limit.
    ///
    /// Candidate assets are the vanilla boats' water-impact effect lists. Every entry is checked
    /// against a closed allow-list of known-safe cosmetic component types
    /// (KnownSafeCosmeticComponentTypes); vanilla water-impact prefabs that carry networking,
    /// camera-shake or ZSFX components are copied into disabled local templates with those
    /// components stripped. An entry that fails the scan is never instantiated.
    /// </summary>
    public class AviationWaterEffects : MonoBehaviour
    {
        // ---- bounded, observable asset-resolution retry ----
        private const int MaxResolutionAttempts = 10;
        private const double ResolutionRetryIntervalSeconds = 2.0;
        private int _resolutionAttemptCount;
        private double _nextResolutionAttemptElapsed;
        private bool _resolutionGivenUp;
        private bool _initialized;
        private bool _assetResolved;
        private string _resolvedAssetName = "none";
        // The verified-cosmetic subset of the resolved water-impact EffectList, built once
        // when a candidate passes the scan and reused for every dispatch.
        private EffectList _resolvedWaterImpactEffect;
        private readonly HashSet<string> _rejectedCandidateDiagnosticLogged = new HashSet<string>();
        private bool _missingAssetDiagnosticLogged;
        private bool _resolutionDiagnosticLogged;

        private static readonly string[] CandidateWaterImpactEffectShipNames = { "Karve", "Raft", "VikingShip" };

        private static readonly HashSet<Type> KnownSafeCosmeticComponentTypes = new HashSet<Type>
        {
            typeof(Transform),
            typeof(ParticleSystem),
            typeof(ParticleSystemRenderer),
            typeof(AudioSource),
            typeof(Light),
            typeof(TrailRenderer),
            typeof(LineRenderer),
            typeof(MeshRenderer),
            typeof(MeshFilter),
            typeof(SkinnedMeshRenderer),
            typeof(LODGroup),
            typeof(TimedDestruction)
        };

        private static readonly Dictionary<GameObject, GameObject> s_localTemplates = new Dictionary<GameObject, GameObject>();
        private static GameObject s_templateRoot;

        // Detection/debounce state (one record per water contact point Label).
        private sealed class ContactState
        {
            public AviationWaterWake.SkimGroup Group;
            public bool WasWet;
            public int GapSteps;                       // consecutive near-by steps without a live sample (physics FixedSteps, not wall clock)
            public float LastStrength;                 // most recent live-frame skim strength, for coast-through carry
            public float LastWaterLevel;
            public bool HasLastWaterLevel;
        }

        private readonly Dictionary<string, ContactState> _contacts = new Dictionary<string, ContactState>();
        private double _lastEntryElapsed = double.NegativeInfinity;
        private float _impactVolume = 1f;           // the vanilla water-impact clip's own authored volume (probed live on the actual prefab)
        private double _lastStepElapsed = double.NaN; // elapsed time of the previous step, for dt

        // Entry gate: armed while overall immersion stays below half the entry threshold,
        // disarmed once an entry event fires.
        private bool _entryArmed = true;
        private bool _wasSubstantiallyImmersed;

        private static int s_contactLogs;

        // ---- test/diagnostic seams (never reached in real play unless a test explicitly sets them) ----
        /// <summary>
        /// Forces the asset-resolution outcome for tests instead of looking up vanilla prefabs.
        /// </summary>
        public bool? DebugForceAssetResolved;        // null = normal resolution; true/false forces it for tests
        public string DebugForceResolvedAssetName;
        public EffectList DebugForceResolvedEffectList;
        /// <summary>
        /// Tests can force time to advance deterministically instead of real Time.realtimeSinceStartupAsDouble.
        /// </summary>
        public double? DebugRealtimeOverride;

        /// <summary>
        /// Tests can override which world position counts as "the camera" for the
        /// WaterEffectsMaxAudioDistanceMeters culling check, mirrors DebugRealtimeOverride above.
        /// </summary>
        public Vector3? DebugCameraPositionOverride;

        /// <summary>
        /// Fixture-only: forces OnWaterPhysicsStep to throw, exercised by the caller's own
        /// boundary guard. Never set outside tests.
        /// </summary>
        public bool DebugForceThrow;

        public static int DebugCleanUpCallCount;

        // Vertical offset applied to every spawned effect's own anchor, above the sampled
        // water surface: keeps the emitter clear of geometry at the exact surface level.
        private const float SurfaceOffsetMeters = 0.05f;

        // ---- dispatch/readout for tests ----
        public bool DebugAssetResolved => _assetResolved;
        public string DebugResolvedAssetName => _resolvedAssetName;
        public int DebugActiveInstanceCount => PruneAndCountActiveInstances();

        public void Initialize()
        {
            if (_initialized) return;
            _initialized = true;
        }

        private void Awake()
        {
            Initialize();
        }

        private void OnDestroy()
        {
            CleanUp();
        }

        private void OnDisable()
        {
            CleanUp();
        }

        // Tears down everything this instance owns: contact state, skim groups, audio and
        // its own tracked spawned instances (never another instance's).
        private void CleanUp()
        {
            DebugCleanUpCallCount++;
            _contacts.Clear();
            // Wake groups are destroyed by owner id before the id is read again below; both use
            // this component's own id.
            AviationWaterWake.DestroyGroupsOf(GetInstanceID());
            _audio?.Destroy();
            _audio = null;
            int instanceId = GetInstanceID();
            for (int i = s_activeInstances.Count - 1; i >= 0; i--)
            {
                if (s_activeInstances[i].OwnerInstanceId != instanceId) continue;
                var instance = s_activeInstances[i].Instance;
                if (instance != null)
                    UnityEngine.Object.Destroy(instance);
                s_activeInstances.RemoveAt(i);
            }
        }

        /// <summary>
        /// Plugin unload: destroys every tracked instance, the local templates and all wakes, and
        /// blocks any further dispatch.
        /// </summary>
        public static void DestroyAllActiveInstancesForPluginUnload()
        {
            // Destroy is deferred in Unity, so the list is cleared here and never read for these
            // entries again.
            foreach (var tracked in s_activeInstances)
            {
                if (tracked.Instance != null)
                    UnityEngine.Object.Destroy(tracked.Instance);
            }
            s_activeInstances.Clear();
            // Set before templates are destroyed so no later step can instantiate from a dying
            // template.
            s_pluginUnloaded = true;
            if (s_templateRoot != null)
                UnityEngine.Object.Destroy(s_templateRoot);
            s_templateRoot = null;
            s_localTemplates.Clear();
            AviationWaterWake.DestroyAllForPluginUnload();
        }

        /// <summary>Test-only: destroys every tracked instance and resets the static state.</summary>
        public static void DebugResetAllStateForTests()
        {
            foreach (var tracked in s_activeInstances)
            {
                if (tracked.Instance != null)
                    UnityEngine.Object.Destroy(tracked.Instance);
            }
            s_activeInstances.Clear();
            // Templates and the unload-time template cache are left in place, unlike plugin
            // unload.
            s_pluginUnloaded = false;
            AviationWaterWake.DebugReset();
        }

        /// <summary>
        /// How many skim groups this instance currently owns that are still alive.
        /// </summary>
        public int DebugSkimGroupCount
        {
            get
            {
                int instanceId = GetInstanceID();
                // Counts only groups still alive and owned here, not every contact record.
                return _contacts.Values.Count(c => c.Group != null && c.Group.IsAlive && c.Group.OwnerId == instanceId);
            }
        }

        /// <summary>
        /// Test seam: hand back a skim contact's own live group object, or null when it has
        /// none or it is no longer alive or owned by this instance.
        /// </summary>
        internal AviationWaterWake.SkimGroup DebugGetSkimGroup(string label)
        {
            if (!_contacts.TryGetValue(label, out var c)) return null;
            var g = c.Group;
            if (g == null || !g.IsAlive || g.OwnerId != GetInstanceID() || g.Label != label) return null;
            return g;
        }

        /// <summary>
        /// Hand back this aircraft's own live SkimAudio object (null until the first emit
        /// actually creates one), without resorting to reflection.
        /// </summary>
        internal AviationWaterSound.SkimAudio DebugAudio => _audio;

        private double CurrentRealtime()
        {
            return DebugRealtimeOverride ?? Time.realtimeSinceStartupAsDouble;
        }

        // ---- single dispatch point ----

        /// <summary>
        /// Cosmetic, water-contact-driven presentation dispatch. Never applies a force, never
        /// changes simulation state -- the returned value describes whatever (if anything) was
        /// dispatched this step.
        /// </summary>
        /// <param name="points">Sampled water contact points; per-point velocity is used where
        /// available, otherwise the shared linear velocity.</param>
        /// <param name="overallImmersion01">Overall immersion of the aircraft, driving the entry
        /// gate, entry scale and skim broadening.</param>
        /// <param name="linearVelocity">Owner velocity, the fallback for points without their
        /// own velocity and the speed used for the entry gate.</param>
        public List<WaterEffectDispatch> OnWaterPhysicsStep(
            IReadOnlyList<WaterContactPoint> points,
            float overallImmersion01,
            Vector3 linearVelocity,
            double elapsedSeconds)
        {
            var dispatches = new List<WaterEffectDispatch>();

            // After plugin unload no further splash/skim-group creation.
            if (s_pluginUnloaded) return dispatches;

            if (!isActiveAndEnabled) return dispatches;

            if (!AviationConfig.WaterEffectsEnabled) return dispatches;

            AviationWaterWake.AdvanceTick();

            if (DebugForceThrow)
            {
                throw new InvalidOperationException(
                    "AVIATION_WATER_EFFECTS test-forced throw (DebugForceThrow) - " +
                    "proves the caller's own boundary guard.");
            }

            EnsureAssetResolutionAttempted(elapsedSeconds);

            float linearSpeed = linearVelocity.magnitude;
            AviationWaterWake.EnsureResolved(CurrentRealtime());
            double stepNow = elapsedSeconds;
            // The first step has no previous time, so it assumes 0.02 s; later gaps are clamped to
            // 0.001–0.1 s so a stall or a repeated timestamp cannot produce a huge or zero dt,
            // e.g. a 0.5 s hitch still counts as 0.1 s.
            float stepDt = double.IsNaN(_lastStepElapsed) ? 0.02f : Mathf.Clamp((float)(stepNow - _lastStepElapsed), 0.001f, 0.1f);
            _lastStepElapsed = stepNow;

            int wetPointCount = 0;
            foreach (var p in points)
                if (p.Immersion01 > 0f) wetPointCount++;

            // Per-point evidence, gathered before any dispatch that consults it: the strongest
            // RELATIVE downward vertical speed across wet points (water-relative so a rising
            // wave never masquerades as sinking).
            float maxPointDownward = 0f;
            foreach (var p in points)
            {
                var s = StateFor(p.Label);
                var pv = p.HasVelocity ? p.PointVelocity : linearVelocity;
                if (p.Immersion01 > 0f)
                {
                    // Without a previous water level for this label the raw vertical velocity is
                    // used, so the first wet step of a contact ignores wave motion.
                    float rel = s.HasLastWaterLevel
                        ? AviationMath.WaterRelativeVerticalSpeed(pv.y, p.WaterLevel, s.LastWaterLevel, stepDt)
                        : pv.y;
                    // Rising points give a negative value here, so the maximum never goes below 0
                    // and stays 0 when nothing is wet.
                    maxPointDownward = Mathf.Max(maxPointDownward, -rel);
                }
                // The water level is recorded for every point, wet or dry, so the next step's
                // relative speed has a baseline as soon as the point touches water.
                s.LastWaterLevel = p.WaterLevel;
                s.HasLastWaterLevel = true;
            }

            // ---- entry: an event, not a state ----
            // Fires once per arming when overall immersion crosses the entry threshold, at the
            // most immersed contact point.
            bool entryDispatchedThisStep = false;
            // Hysteresis: re-arming needs immersion below half the threshold, so with a threshold
            // of 0.4 the craft must drop under 0.2 before another entry can fire, and bobbing
            // around 0.4 yields only one event.
            if (overallImmersion01 < AviationConfig.WaterEffectsEntryImmersionThreshold * 0.5f)
                _entryArmed = true;
            bool substantiallyImmersed = overallImmersion01 >= AviationConfig.WaterEffectsEntryImmersionThreshold;
            // Entry fires only on the step that finds the craft both substantially immersed and
            // armed; disarming here happens even if the speed, cooldown, culling or headroom
            // checks below then suppress the splash.
            bool entryEventThisStep = substantiallyImmersed && _entryArmed;
            if (entryEventThisStep) _entryArmed = false;
            _wasSubstantiallyImmersed = substantiallyImmersed;

            if (entryEventThisStep
                && linearSpeed >= AviationConfig.WaterEffectsEntryMinSpeedMps
                && stepNow - _lastEntryElapsed >= AviationConfig.WaterEffectsPerPointCooldownSeconds)
            {
                WaterContactPoint entryPoint = default;
                bool found = false;
                foreach (var p in points)
                {
                    if (p.Immersion01 <= 0f) continue;
                    // The first wet point is always taken, then only a strictly deeper one
                    // replaces it, so ties keep the earliest point in list order.
                    if (!found || p.Immersion01 > entryPoint.Immersion01) { entryPoint = p; found = true; }
                }

                if (found)
                {
                    Vector3 anchor = SurfaceAnchorPosition(entryPoint);
                    if (IsWithinAudioCullingDistance(anchor) && HasHeadroomToSpawn())
                    {
                        // The cooldown clock is stamped only once the splash passes culling and
                        // headroom, so a suppressed entry does not delay the next one.
                        _lastEntryElapsed = stepNow;
                        // Event-scoped SCALE only, never volume.
                        float scale = AviationMath.WaterEntryScale(
                            AviationConfig.WaterEffectsEntryEffectScale,
                            maxPointDownward,
                            overallImmersion01);
                        dispatches.Add(Dispatch("entry", entryPoint.Label, anchor, overallImmersion01, linearSpeed, scale));
                        entryDispatchedThisStep = true;
                    }
                }
            }

            // Broadening is driven by overall immersion and how many points are wet, not by raw speed.
            float skimBroadening01 = AviationMath.WaterSkimBroadening01(overallImmersion01, wetPointCount);
            // EffectScale 0.35 is the default; scale the geometry relative to it (Max guards
            // the degenerate <= 0 case).
            float skimScale = Mathf.Max(0.1f, AviationConfig.WaterEffectsSkimEffectScale / 0.35f);

            var profile = AviationMath.WaterSkim();

            // ---- per-point skim + debounce state machine + audio ----
            float strongestSkimStrength = 0f;
            float strongestSkimSpeedFraction = 0f;
            float bestImpactLoudness = 0f;
            Vector3 bestImpactPosition = Vector3.zero;

            foreach (var point in points)
            {
                var state = StateFor(point.Label);

                if (state.Group != null)
                {
                    // A group is kept only while it is alive, owned by this component and bound to
                    // this label; otherwise it is dropped so a fresh one is built below.
                    bool ownsAlive = state.Group.IsAlive
                                     && state.Group.OwnerId == GetInstanceID()
                                     && state.Group.Label == point.Label;
                    if (!ownsAlive)
                        state.Group = null;
                }

                var velocity = point.HasVelocity ? point.PointVelocity : linearVelocity;
                var horizontalVelocity = new Vector3(velocity.x, 0f, velocity.z);
                float horizontalSpeed = horizontalVelocity.magnitude;

                // Strength is driven by HORIZONTAL speed only.
                float skimStrength = AviationMath.WaterSkimStrength01(
                    horizontalSpeed,
                    point.Immersion01,
                    AviationConfig.WaterEffectsSkimMinSpeedMps,
                    profile.FullSpeedMps,
                    AviationConfig.WaterEffectsSkimImmersionMax);

                Vector3 anchorPosition = SurfaceAnchorPosition(point);

                // Coast-through carry: a brief loss of contact must not visibly flicker the
                // skim. Only while the point is still just above the surface, contact was live
                // moments ago and the point is still moving at skim speed.
                if (skimStrength <= 0f && state.WasWet && state.Group != null && point.Immersion01 <= 0f
                    && state.GapSteps < AviationMath.WaterSkimGapMaxSteps
                    && (point.WorldPosition.y - point.WaterLevel) >= -0.001f
                    && (point.WorldPosition.y - point.WaterLevel) <= AviationMath.WaterSkimGapClearanceMeters
                    && horizontalVelocity.magnitude >= AviationConfig.WaterEffectsSkimMinSpeedMps)
                {
                    skimStrength = state.LastStrength * 0.6f;
                    // GapSteps counts steps, not seconds, so the carry window shrinks in time when
                    // the physics rate rises.
                    state.GapSteps++;
                }
                else if (skimStrength > 0f)
                {
                    // A live sample resets the gap counter and refreshes the strength that a later
                    // carry will decay from.
                    state.GapSteps = 0;
                    state.LastStrength = skimStrength;
                }

                // Culling by distance breaks the trail just like losing contact, so a contact that
                // comes back into range restarts with a fresh synthesis and an impact sound.
                if (skimStrength <= 0f || !IsWithinAudioCullingDistance(anchorPosition))
                {
                    // Contact lost or culled: break this contact's trail.
                    if (state.WasWet)
                    {
                        state.Group?.BreakTrail();
                        state.WasWet = false;
                        state.GapSteps = 0;
                    }
                    continue;
                }

                // One skim group per contact; a fresh synthesis is forced when the group is new
                // or when contact starts again.
                bool pairIsNew = false;
                // No group is built until the wake assets report ready; Emit is then skipped and 0
                // effects are reported for this point.
                if (state.Group == null && AviationWaterWake.Ready)
                {
                    state.Group = AviationWaterWake.BuildGroup(transform, GetInstanceID(), point.Label);
                    pairIsNew = state.Group != null;
                }

                // A synthesis and an impact sound are forced on the first wet step after dry,
                // including the first step after a trail break.
                bool forceSynthesis = !state.WasWet;

                int effectsCreated = state.Group != null
                    ? state.Group.Emit(anchorPosition, horizontalVelocity, skimStrength, stepDt,
                        forceSynthesis || pairIsNew, skimBroadening01, skimScale)
                    : 0;

                state.WasWet = true;

                float skimSpeedFraction = Mathf.Clamp01(horizontalSpeed / profile.FullSpeedMps);
                if (skimStrength > strongestSkimStrength)
                {
                    strongestSkimStrength = skimStrength;
                    strongestSkimSpeedFraction = skimSpeedFraction;
                    bestImpactPosition = anchorPosition;
                }

                if (forceSynthesis)
                {
                    // Impact loudness has a 0.15 floor: a half-speed contact at strength 0.5 gives
                    // 0.5 × (0.4 + 0.3) + 0.15 = 0.5.
                    float loudness = Mathf.Clamp01(skimSpeedFraction * (0.4f + 0.6f * skimStrength) + 0.15f);
                    bestImpactLoudness = Mathf.Max(bestImpactLoudness, loudness);
                }

                if (forceSynthesis)
                {
                    dispatches.Add(new WaterEffectDispatch(
                        "skim",
                        point.Label,
                        anchorPosition,
                        point.Immersion01,
                        horizontalVelocity.magnitude,
                        AviationWaterWake.Ready,
                        AviationWaterWake.SourceDescription,
                        effectsCreated)
                    {
                        CreatedNewChild = pairIsNew,
                        IsSplashBurst = state.Group != null && AviationMath.WaterSkimStartBurstCount(horizontalSpeed, skimStrength, profile) > 0,
                        SplashAmount01 = skimStrength,
                        SurfaceSpeed01 = skimSpeedFraction,
                        SplashCadence01 = AviationMath.WaterSkimSprayPerSecond(horizontalSpeed, skimStrength, profile) / profile.SprayMaxPerSecond
                    });

                    // The contact log is shared by all instances and stops after four lines for
                    // the life of the process.
                    if (s_contactLogs < 4)
                    {
                        s_contactLogs++;
                        Debug.Log(string.Format(
                            "AVIATION_WATER_CONTACT[{0}]: '{1}' horizontalSpeed={2:F1} m/s " +
                            "immersion={3:F3} (depth {4:F0} cm below the sampled surface) strength={5:F2} " +
                            "burst={6} groupSystems={7} liveNow={8} wetPoints={9} overallImmersion={10:F2}",
                            s_contactLogs, point.Label, horizontalVelocity.magnitude,
                            point.Immersion01, (point.WaterLevel - point.WorldPosition.y) * 100f,
                            skimStrength,
                            AviationMath.WaterSkimStartBurstCount(horizontalVelocity.magnitude, skimStrength, profile),
                            effectsCreated,
                            state.Group != null ? state.Group.LiveParticleCount : 0, wetPointCount, overallImmersion01));
                    }
                }
            }

            // ---- audio: one shared skim voice plus impact transients ----
            // The audio object is created on the first live skim/impact and then stepped every
            // call so it can fade out on its own.
            if (strongestSkimStrength > 0f || bestImpactLoudness > 0f || _audio != null)
            {
                // The probe runs once after the asset resolves; before that the clip stays null
                // and the volume stays 1.
                ProbeImpactAudio();
                if (_audio == null && (strongestSkimStrength > 0f || bestImpactLoudness > 0f))
                {
                    _audio = new AviationWaterSound.SkimAudio(transform); // smoothing state survives across dispatches (rising/falling skim rate)
                }
                _audio?.Step(
                    aggStrength01: strongestSkimStrength,
                    aggSpeed01: strongestSkimSpeedFraction,
                    anchor: bestImpactPosition,
                    startSeverity01: bestImpactLoudness,
                    entryNow: entryDispatchedThisStep,
                    now: stepNow,
                    dt: stepDt,
                    impactClip: _impactClip,
                    impactVolume: _impactVolume,
                    impactGroup: _impactGroup);
            }

            return dispatches;
        }

        // ---- impact audio probe: the resolved asset's first AudioSource clip/group/volume,
        // probed once and handed to the skim audio. ----
        private AviationWaterSound.SkimAudio _audio;
        private AudioClip _impactClip;
        private UnityEngine.Audio.AudioMixerGroup _impactGroup;
        private bool _impactAudioProbed;

        private void ProbeImpactAudio()
        {
            // Probed only once per instance, and only after resolution, since the template prefabs
            // it reads exist only then.
            if (_impactAudioProbed || !_assetResolved || _resolvedWaterImpactEffect?.m_effectPrefabs == null) return;
            _impactAudioProbed = true;
            foreach (var candidate in _resolvedWaterImpactEffect.m_effectPrefabs)
            {
                var audio = candidate?.m_prefab != null ? candidate.m_prefab.GetComponentInChildren<AudioSource>(true) : null;
                if (audio == null || audio.clip == null) continue;
                _impactClip = audio.clip;
                // The authored volume is held between 0.05 and 1, so a silent or overdriven clip
                // still maps to a usable level.
                _impactVolume = Mathf.Clamp(audio.volume, 0.05f, 1f);
                _impactGroup = audio.outputAudioMixerGroup;
                return;
            }
        }

        private ContactState StateFor(string label)
        {
            if (!_contacts.TryGetValue(label, out var state))
            {
                state = new ContactState();
                _contacts[label] = state;
            }
            return state;
        }

        private bool HasHeadroomToSpawn()
        {
            // Before the asset resolves nothing is spawned, so the cap is not consulted and the
            // entry event can still be reported.
            return !_assetResolved || PruneAndCountActiveInstances() < AviationConfig.WaterEffectsMaxConcurrentInstances;
        }

        private static Vector3 SurfaceAnchorPosition(in WaterContactPoint point)
        {
            return new Vector3(
                point.WorldPosition.x,
                point.WaterLevel + SurfaceOffsetMeters,
                point.WorldPosition.z);
        }

        private WaterEffectDispatch Dispatch(string kind, string label, Vector3 position, float immersion01, float speed, float scale)
        {
            int effectsCreated = 0;
            if (_assetResolved)
            {
                try
                {
                    var data = _resolvedWaterImpactEffect.m_effectPrefabs;
                    // The budget counts instances of every owner, so several aircraft share one
                    // global cap; a budget of zero or less spawns nothing.
                    int spawnBudget = AviationConfig.WaterEffectsMaxConcurrentInstances - PruneAndCountActiveInstances();
                    for (int i = 0; i < data.Length && effectsCreated < spawnBudget; i++)
                    {
                        var entry = data[i];
                        if (entry?.m_prefab == null) continue;
                        // Per-entry isolation: one malformed entry never aborts the rest of the
                        // loop, and surfaces as a visible warning, never a gameplay failure.
                        GameObject instance;
                        try
                        {
                            var rotation = entry.m_randomRotation ? UnityEngine.Random.rotation : Quaternion.identity;
                            instance = UnityEngine.Object.Instantiate(entry.m_prefab, position, rotation);
                        }
                        catch (Exception entryException)
                        {
                            Debug.LogWarning(
                                $"AVIATION_WATER_EFFECTS: resolved asset '{_resolvedAssetName}' " +
                                $"entry {i} threw on Instantiate() - skipping this entry only " +
                                $"(gameplay unaffected). {entryException}");
                            continue;
                        }

                        if (instance == null) continue;

                        // Defense-in-depth alongside the prefab-level scan: a ZNetView that
                        // somehow survived pre-validation is destroyed IMMEDIATELY and the whole
                        // asset is disabled for further reuse.
                        if (instance.GetComponentInChildren<ZNetView>(true) != null)
                        {
                            Debug.LogWarning(
                                $"AVIATION_WATER_EFFECTS: resolved asset '{_resolvedAssetName}' spawned an " +
                                "instance carrying a ZNetView despite prefab-level pre-validation - " +
                                "destroying it immediately and disabling further reuse of this asset.");
                            UnityEngine.Object.Destroy(instance);
                            // Clearing _assetResolved here blocks further spawning, and because
                            // the resolution retry returns early only while resolved, the next
                            // step may resolve again.
                            _assetResolved = false;
                            continue;
                        }

                        // EffectData.m_scale marks entries that opt in to scaling: apply this
                        // dispatch's own world-space scale only to those.
                        if (entry.m_scale)
                            instance.transform.localScale = new Vector3(scale, scale, scale);

                        foreach (ParticleSystem ps in instance.GetComponentsInChildren<ParticleSystem>(true))
                        {
                            var main = ps.main;
                            // The multiplier is applied to the instance, never to the template, so
                            // repeated dispatches do not compound the scale.
                            main.startSizeMultiplier *= scale;
                        }

                        // Volume carries this dispatch's scale; full 3D spatial blend so the
                        // sound falls off with distance.
                        foreach (AudioSource audio in instance.GetComponentsInChildren<AudioSource>(true))
                        {
                            // Scale above 1 can raise volume only up to 1.
                            audio.volume = Mathf.Clamp01(audio.volume * scale);
                            audio.spatialBlend = 1f;
                        }

                        // Templates are stored inactive, so the clone starts inactive and must be
                        // activated for particles and playOnAwake audio to run.
                        instance.SetActive(true);

                        // Spawns are bursts, bounded by a one-shot self-destruct ceiling.
                        UnityEngine.Object.Destroy(instance, InstanceSafetyLifetimeSeconds);
                        // Tagged with this component's id so CleanUp removes only its own spawns.
                        s_activeInstances.Add(new TrackedInstance(GetInstanceID(), instance));
                        effectsCreated++;
                    }
                }
                catch (Exception ex)
                {
                    // One bad asset instantiate/configure MUST NEVER propagate into the physics
                    // tick caller: disable further dispatch entirely for this instance rather
                    // than retrying a known-broken path every fixed step.
                    Debug.LogWarning(
                        $"AVIATION_WATER_EFFECTS: resolved asset '{_resolvedAssetName}' threw unexpectedly " +
                        $"during dispatch - disabling further water-effect dispatch for this instance " +
                        $"(gameplay unaffected). {ex}");
                    _assetResolved = false;
                    effectsCreated = 0;
                }
            }

            return new WaterEffectDispatch(kind, label, position, immersion01, speed, _assetResolved, _resolvedAssetName, effectsCreated)
            {
                IsSplashBurst = true,
                SplashAmount01 = immersion01,
                SurfaceSpeed01 = Mathf.Clamp01(speed / AviationMath.WaterSkim().FullSpeedMps)
            };
        }

        // Distance culling against the camera (or the test override); with no camera the
        // spawn proceeds.
        private bool IsWithinAudioCullingDistance(Vector3 worldPosition)
        {
            Vector3? cameraPosition = DebugCameraPositionOverride;
            if (!cameraPosition.HasValue)
            {
                var camera = Camera.main;
                if (camera != null)
                    cameraPosition = camera.transform.position;
            }

            // With no camera and no override, culling passes, so headless runs still spawn.
            if (!cameraPosition.HasValue) return true; // no camera to evaluate against (headless/test) -- spawn proceeds
            return Vector3.Distance(cameraPosition.Value, worldPosition) <= AviationConfig.WaterEffectsMaxAudioDistanceMeters;
        }

        // Active-instance tracking: live spawned water-impact bursts, each tagged with the
        // InstanceId of the component that spawned it.

        private readonly struct TrackedInstance
        {
            public readonly int OwnerInstanceId;
            public readonly GameObject Instance;

            public TrackedInstance(int ownerInstanceId, GameObject instance)
            {
                OwnerInstanceId = ownerInstanceId;
                Instance = instance;
            }
        }

        private static readonly List<TrackedInstance> s_activeInstances = new List<TrackedInstance>();
        private static bool s_pluginUnloaded;

        // Backstop lifetime for every spawned instance.
        private const float InstanceSafetyLifetimeSeconds = 10f;

        // Drops already-destroyed instances and returns how many are still alive.
        private static int PruneAndCountActiveInstances()
        {
            // Destroyed Unity objects compare equal to null, so this drops both timed-out and
            // explicitly destroyed instances.
            s_activeInstances.RemoveAll(t => t.Instance == null);
            return s_activeInstances.Count;
        }

        /// <summary>Test-only: every currently-tracked, still-alive spawned instance.</summary>
        public static GameObject[] DebugGetActiveInstances()
        {
            PruneAndCountActiveInstances();
            return s_activeInstances.Select(t => t.Instance).ToArray();
        }

        /// <summary>Test-only: this instance's own currently-tracked, still-alive spawned instances.</summary>
        public GameObject[] DebugGetOwnActiveInstances()
        {
            PruneAndCountActiveInstances();
            int instanceId = GetInstanceID();
            return s_activeInstances.Where(t => t.OwnerInstanceId == instanceId).Select(t => t.Instance).ToArray();
        }

        // ---- bounded asset-resolution retry ----

        private void EnsureAssetResolutionAttempted(double elapsedSeconds)
        {
            if (_assetResolved || _resolutionGivenUp) return;

            if (DebugForceAssetResolved.HasValue)
            {
                // A forced outcome is final: resolution is never retried afterwards, whether or
                // not forcing succeeded.
                _resolutionGivenUp = true;
                string name = DebugForceResolvedAssetName ?? "test-forced";
                if (DebugForceAssetResolved.Value &&
                    TryBuildSafeCosmeticSubset(DebugForceResolvedEffectList, out var testForceSafe, out int testForceRejected))
                {
                    _resolvedWaterImpactEffect = testForceSafe;
                    _resolvedAssetName = name;
                    _assetResolved = true;
                }
                else
                {
                    _resolvedWaterImpactEffect = null;
                    _resolvedAssetName = "none";
                    _assetResolved = false;
                }
                return;
            }

            // Attempts are spaced 2 s apart in the caller's elapsed time, so the give-up point is
            // about 20 s after the first attempt.
            if (elapsedSeconds < _nextResolutionAttemptElapsed) return;
            _resolutionAttemptCount++;
            _nextResolutionAttemptElapsed = elapsedSeconds + ResolutionRetryIntervalSeconds;

            TryResolveWaterImpactEffect();

            if (_assetResolved) return;

            // After ten failed attempts resolution stops for this instance and the warning is
            // logged once.
            if (_resolutionAttemptCount >= MaxResolutionAttempts)
            {
                _resolutionGivenUp = true;
                if (!_missingAssetDiagnosticLogged)
                {
                    _missingAssetDiagnosticLogged = true;
                    Debug.LogWarning(
                        $"AVIATION_WATER_EFFECTS: no reusable, verified-cosmetic water-impact " +
                        $"EffectList resolved from candidates " +
                        $"[{string.Join(", ", CandidateWaterImpactEffectShipNames)}] via " +
                        $"ZNetScene after {_resolutionAttemptCount} bounded attempt(s) - " +
                        $"water-contact splash/sound presentation disabled for this instance " +
                        $"(physics unaffected). Real-game asset resolution is unverified until " +
                        $"confirmed live; see the handover's own live-test steps.");
                }
            }
        }

        private static GameObject LocalWaterTemplate(GameObject prefab)
        {
            if (prefab == null) return null;
            // A prefab made only of allow-listed components is used as is, with no copy.
            if (IsPrefabRecursivelySafe(prefab)) return prefab;
            // Only the known vanilla water-impact prefabs (vfx_WaterImpact_* and
            // sfx_ship_waterimpact) may be turned into a local template, and only when
            // everything in them is either allow-listed or one of the components stripped below.
            if (!prefab.name.StartsWith("vfx_WaterImpact_", StringComparison.Ordinal)
                && prefab.name != "sfx_ship_waterimpact") return null;
            // Every component must be allow-listed or be one of the three stripped types; a single
            // unknown or missing script rejects the prefab.
            foreach (var component in prefab.GetComponentsInChildren<Component>(true))
            {
                if (component == null || !(
                    KnownSafeCosmeticComponentTypes.Contains(component.GetType()) ||
                    component is ZNetView || component is CamShaker || component is ZSFX))
                    return null;
            }
            // The cache is checked only after the scan so a cached clone is never returned for a
            // prefab that now fails it.
            if (s_localTemplates.TryGetValue(prefab, out var cached) && cached != null) return cached;

            if (s_templateRoot == null)
            {
                s_templateRoot = new GameObject("Aviation local water templates");
                // An inactive, persistent root keeps clones from running or playing and lets them
                // survive scene loads.
                s_templateRoot.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(s_templateRoot);
            }

            // The clone is parented under the inactive root, so its own Awake and playOnAwake do
            // not run at creation.
            var clone = UnityEngine.Object.Instantiate(prefab, s_templateRoot.transform, false);
            clone.SetActive(false);
            foreach (var sfx in clone.GetComponentsInChildren<ZSFX>(true))
            {
                var audio = sfx.GetComponent<AudioSource>();
                if (audio != null && sfx.m_audioClips != null && sfx.m_audioClips.Length > 0)
                {
                    // The ZSFX settings are folded into the plain AudioSource before ZSFX is
                    // removed: first clip, midpoint volume and pitch, e.g. volume 0.6–1.0 becomes
                    // 0.8.
                    audio.clip = sfx.m_audioClips[0];
                    audio.volume = Mathf.Clamp01((sfx.m_minVol + sfx.m_maxVol) * 0.5f);
                    audio.pitch = (sfx.m_minPitch + sfx.m_maxPitch) * 0.5f;
                    audio.spatialBlend = 1f;
                    audio.loop = false;
                    audio.playOnAwake = true;
                }
                // DestroyImmediate is required so the safety scan below sees the components
                // already gone; a deferred Destroy would leave them present.
                UnityEngine.Object.DestroyImmediate(sfx);
            }
            foreach (var networkView in clone.GetComponentsInChildren<ZNetView>(true))
                UnityEngine.Object.DestroyImmediate(networkView);
            foreach (var camShaker in clone.GetComponentsInChildren<CamShaker>(true))
                UnityEngine.Object.DestroyImmediate(camShaker);
            foreach (var timedDestruction in clone.GetComponentsInChildren<TimedDestruction>(true))
                UnityEngine.Object.DestroyImmediate(timedDestruction);

            // Require the clone itself to pass the same closed allow-list before it is
            // usable.
            if (!IsPrefabRecursivelySafe(clone))
            {
                UnityEngine.Object.Destroy(clone);
                return null;
            }

            // Keyed by the vanilla prefab, so all instances and candidates share one clone per
            // prefab.
            s_localTemplates[prefab] = clone;
            return clone;
        }

        internal static string PrepareVanillaWaterEffect(EffectList source)
        {
            if (!TryBuildSafeCosmeticSubset(source, out var safe, out int rejected))
                return $"unavailable, rejected={rejected}";
            return string.Join("; ", safe.m_effectPrefabs.Select(e =>
                $"{e.m_prefab.name}: particles={e.m_prefab.GetComponentsInChildren<ParticleSystem>(true).Length}, clips={e.m_prefab.GetComponentsInChildren<AudioSource>(true).Count(a => a.clip != null)}, networkViews={e.m_prefab.GetComponentsInChildren<ZNetView>(true).Length}"));
        }

        private static bool TryBuildSafeCosmeticSubset(EffectList source, out EffectList safeSubset, out int rejectedCount)
        {
            safeSubset = null;
            rejectedCount = 0;
            if (source?.m_effectPrefabs == null) return false;
            var safeEntries = new List<EffectList.EffectData>();
            foreach (var entry in source.m_effectPrefabs)
            {
                // Disabled, null or prefab-less entries are skipped without counting as
                // rejections.
                if (entry == null || !entry.m_enabled || entry.m_prefab == null) continue;
                var local = LocalWaterTemplate(entry.m_prefab);
                if (local == null)
                {
                    rejectedCount++;
                    continue;
                }

                safeEntries.Add(new EffectList.EffectData
                {
                    m_prefab = local,
                    m_enabled = true,
                    m_scale = entry.m_scale,
                    m_randomRotation = entry.m_randomRotation
                });
            }
            // A list whose entries all fail or are skipped resolves to nothing, so the caller
            // moves on to the next candidate.
            if (safeEntries.Count == 0) return false;
            safeSubset = new EffectList { m_effectPrefabs = safeEntries.ToArray() };
            return true;
        }

        // Closed allow-list scan of EVERY real component type anywhere in a candidate subtree,
        // never a keyword/name heuristic: anything not explicitly recognized fails closed.
        private static bool IsPrefabRecursivelySafe(GameObject prefab)
        {
            if (prefab == null) return false;
            foreach (var component in prefab.GetComponentsInChildren<Component>(true))
            {
                // Any missing-script slot fails the whole prefab.
                if (component == null) return false; // Unity substitutes a null component for an unresolved/missing script type
                if (!KnownSafeCosmeticComponentTypes.Contains(component.GetType())) return false;
            }

            return true;
        }

        private void TryResolveWaterImpactEffect()
        {
            // Returning here still uses up an attempt, so a late-loading scene counts against the
            // ten.
            if (ZNetScene.instance == null) return; // not loaded yet; retried later

            foreach (var candidate in CandidateWaterImpactEffectShipNames)
            {
                GameObject candidatePrefab;
                try
                {
                    candidatePrefab = ZNetScene.instance.GetPrefab(candidate);
                }
                catch (Exception getPrefabException)
                {
                    Debug.LogWarning(
                        $"AVIATION_WATER_EFFECTS: ZNetScene.GetPrefab('{candidate}') threw - " +
                        $"trying the next candidate. {getPrefabException}");
                    continue;
                }

                var sourceShipComponent = candidatePrefab != null ? candidatePrefab.GetComponent<Ship>() : null;
                var candidateEffect = sourceShipComponent != null ? sourceShipComponent.m_waterImpactEffect : null;
                // Ships without the component or with an empty effect list are skipped silently,
                // unlike a failed scan.
                if (candidateEffect == null || !candidateEffect.HasEffects()) continue;

                if (!TryBuildSafeCosmeticSubset(candidateEffect, out var safeSubset, out int rejectedCount))
                {
                    // HashSet.Add returns false for repeats, so each candidate's rejection is
                    // logged at most once across retries.
                    if (_rejectedCandidateDiagnosticLogged.Add(candidate))
                    {
                        Debug.LogWarning(
                            $"AVIATION_WATER_EFFECTS: candidate '{candidate}''s own " +
                            $"water-impact EffectList had {rejectedCount} enabled entry(ies), " +
                            $"none of which passed the cosmetic-safety scan (networking/collision/" +
                            $"unrecognized script) - rejecting this candidate, trying the next one.");
                    }
                    continue;
                }

                _resolvedWaterImpactEffect = safeSubset;
                _resolvedAssetName = candidate;
                _assetResolved = true;

                if (!_resolutionDiagnosticLogged)
                {
                    _resolutionDiagnosticLogged = true;
                    string componentPresenceSummary = string.Join("; ", safeSubset.m_effectPrefabs.Select((e, idx) =>
                        $"[{idx}] prefab='{e.m_prefab.name}' " +
                        $"hasParticleSystem={e.m_prefab.GetComponentInChildren<ParticleSystem>(true) != null} " +
                        $"hasAudioSource={e.m_prefab.GetComponentInChildren<AudioSource>(true) != null} " +
                        $"m_scale={e.m_scale}"));
                    Debug.Log(
                        $"AVIATION_WATER_EFFECTS: resolved '{candidate}' - " +
                        $"{safeSubset.m_effectPrefabs.Length} verified-cosmetic entry(ies) " +
                        $"({rejectedCount} rejected). {componentPresenceSummary}. " +
                        $"UNVERIFIED: actual particle visual size/audio loudness/spatial " +
                        $"behaviour in a real running game session - this diagnostic only " +
                        $"confirms component PRESENCE, not runtime playback correctness; " +
                        $"no claim of confirmed sound/visual behaviour is made from " +
                        $"HasEffects() alone.");
                }

                // Candidates are tried in order and the first that yields a safe subset wins.
                return;
            }
        }
    }
}
