using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimAviation
{
    public partial class AviationController : MonoBehaviour, IDestructible
    {
        /// <summary>
        /// Releases the local pilot's input/camera lock when the aircraft is
        /// destroyed.  Uses the debug attachment when one is set, otherwise the
        /// attachment discovered at destruction time.  Never throws: a failure is
        /// recorded as the Failed outcome and logged.  After a confirmed release of
        /// an attached pilot the aircraft's own solid colliders are disabled.
        /// </summary>
        private void TryReleasePilot()
        {
            DebugPilotReleaseAttempts++;

            try
            {
                // The debug attachment takes precedence, so a test can drive the release without a
                // real pilot.
                AviationPilotRelease.Attachment attachment = _debugAttachment ?? AviationPatches.CreateDestructionAttachment(_rb);
                _lastAttachment = attachment;

                if (attachment == null)
                {
                    _pilotReleaseOutcome = AviationPilotRelease.Outcome.NoPilot;
                    DebugPilotReleaseDetail = "no local pilot attached to this aircraft";
                }
                else
                {
                    string detail;
                    bool cleanupFailed;
                    _pilotReleaseOutcome = AviationPilotRelease.Run(attachment, out detail, out cleanupFailed);
                    DebugPilotReleaseDetail = detail;
                    // A non-throwing release can still report that its camera/control cleanup
                    // failed; that is logged as an error, separate from the Failed outcome.
                    if (cleanupFailed)
                    {
                        DebugPilotCleanupFailed = true;
                        Debug.LogError("AVIATION_DESTRUCTION: pilot release cleanup FAILED - camera/control recovery is NOT confirmed: " + detail);
                    }
                }
            }
            catch (Exception ex)
            {
                // A stray exception must never propagate out of the destruction path.
                _pilotReleaseOutcome = AviationPilotRelease.Outcome.Failed;
                DebugPilotReleaseDetail = "release step threw: " + ex.GetType().Name + ": " + ex.Message;
            }

            // The attempt count is printed against a fixed ceiling of 4 attempts.
            if (_pilotReleaseOutcome == AviationPilotRelease.Outcome.Failed)
            {
                Debug.LogWarning(string.Format(
                    "AVIATION_DESTRUCTION: pilot release attempt {0}/{1} FAILED: {2}",
                    DebugPilotReleaseAttempts,
                    4,
                    DebugPilotReleaseDetail));
            }
            else
            {
                Debug.Log(string.Format(
                    "AVIATION_DESTRUCTION: pilot release {0} (attempt {1}): {2}",
                    _pilotReleaseOutcome,
                    DebugPilotReleaseAttempts,
                    DebugPilotReleaseDetail));

                // A released pilot must not keep colliding with the hull that is
                // about to be removed.
                if (_pilotReleaseOutcome != AviationPilotRelease.Outcome.NoPilot)
                {
                    DisableOwnCollidersForRemoval();
                }
            }
        }

        /// <summary>
        /// Stops the hull and makes it kinematic.  Isolated in its own try/catch:
        /// a throw only costs the freeze and is logged.
        /// </summary>
        private void FreezeHullForRemoval()
        {
            if (_rb == null)
            {
                return;
            }

            try
            {
                _rb.linearVelocity = Vector3.zero;
                _rb.angularVelocity = Vector3.zero;
                _rb.isKinematic = true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("AVIATION_DESTRUCTION: hull freeze threw (continuing): " + ex.Message);
            }
        }

        /// <summary>
        /// Disables every enabled, non-trigger collider on the aircraft and its
        /// children.  Trigger colliders are left alone.
        /// </summary>
        private void DisableOwnCollidersForRemoval()
        {
            try
            {
                Collider[] colliders = GetComponentsInChildren<Collider>();
                foreach (Collider col in colliders)
                {
                    // Already-disabled colliders are skipped so DebugOwnCollidersDisabled counts
                    // only colliders this call actually turned off.
                    if (col == null || !col.enabled || col.isTrigger)
                    {
                        continue;
                    }

                    col.enabled = false;
                    DebugOwnCollidersDisabled++;
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("AVIATION_DESTRUCTION: disabling own colliders threw (continuing): " + ex.Message);
            }
        }

        internal int DebugBreakupChunks { get; private set; }

        /// <summary>
        /// The deferred removal body: unregisters the aircraft, spawns the
        /// break-up debris and destroys the game object.
        /// </summary>
        private void RemoveDestroyedAircraft()
        {
            if (!_removalPending)
            {
                return;
            }

            // Cleared before any work so a re-entrant call, or a throw later in this body, cannot
            // run the removal twice.
            _removalPending = false;

            // Remove from live instance bookkeeping first so observers never see
            // a half-destroyed aircraft still registered in-world.
            s_instances.Remove(this);

            // Best-effort break-up debris: a failure is only logged and the
            // removal continues.
            try
            {
                // DebugBreakupClock, when set, replaces Time.time so the elapsed age can be
                // controlled without a running game clock.
                float clock = DebugBreakupClock != null ? DebugBreakupClock() : UnityEngine.Time.time;
                DebugBreakupChunks = AviationBreakup.Spawn(
                    transform,
                    _rb != null ? _rb.worldCenterOfMass : transform.position,
                    _breakupLinearVelocity,
                    _breakupAngularVelocity,
                    UnityEngine.Mathf.Max(0f, clock - _breakupCapturedAt),
                    name);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("AVIATION_BREAKUP: breakup step threw (removal continues): " + ex.Message);
            }

            // Destroy defers to the end of the frame and only works in play mode; outside play
            // mode the object must go through DestroyImmediate instead.
            if (Application.isPlaying)
            {
                Destroy(gameObject);
            }
            else
            {
                DestroyImmediate(gameObject);
            }
        }

        /// <summary>
        /// Test hook: processes a pending removal, with a bounded number of passes.
        /// </summary>
        public void DebugFlushPendingRemoval()
        {
            // At most five passes (guard 0..4), so a removal that keeps re-arming itself cannot
            // loop forever; the loop also stops as soon as _removalPending is cleared.
            for (int guard = 0; guard <= 4 && _removalPending; guard++)
            {
                ProcessPendingRemoval();
            }
        }

        /// <summary>
        /// Test hook: exactly one ProcessPendingRemoval invocation.
        /// </summary>
        public void DebugStepPendingRemoval()
        {
            ProcessPendingRemoval();
        }

        public bool DebugRemovalPending { get { return _removalPending; } }

        // -----------------------------------------------------------------
        // Damage feedback (cosmetic only).
        //   - position: an absent, non-finite or implausibly far candidate
        //     (distance > MaxPlausibleFeedbackDistanceMeters) falls back to the
        //     aircraft's center of mass.
        //   - normal defaults to Vector3.up for an absent/non-finite/zero-length
        //     source; a valid source is normalized.
        // -----------------------------------------------------------------
        private Vector3 ResolveFeedbackPosition(Vector3? hitPoint)
        {
            Vector3 center = _rb != null ? _rb.worldCenterOfMass : transform.position;

            if (!hitPoint.HasValue)
            {
                return center;
            }

            Vector3 candidate = hitPoint.Value;
            if (!IsFiniteNumber(candidate.x) || !IsFiniteNumber(candidate.y) || !IsFiniteNumber(candidate.z))
            {
                return center;
            }

            // A hit point farther than MaxPlausibleFeedbackDistanceMeters from the center of mass
            // is treated as bogus, so a burst never appears away from the aircraft.
            if (Vector3.Distance(candidate, center) > MaxPlausibleFeedbackDistanceMeters)
            {
                return center;
            }

            return candidate;
        }

        private static Vector3 ResolveFeedbackNormal(Vector3? hitNormal)
        {
            if (!hitNormal.HasValue)
            {
                return Vector3.up;
            }

            Vector3 candidate = hitNormal.Value;
            if (!IsFiniteNumber(candidate.x) || !IsFiniteNumber(candidate.y) || !IsFiniteNumber(candidate.z))
            {
                return Vector3.up;
            }

            // A squared length of at most 0.0001 (length 0.01 or less) is too short to normalize
            // reliably, so it falls back to Vector3.up.
            if (candidate.sqrMagnitude <= 0.0001f)
            {
                return Vector3.up;
            }

            return candidate.normalized;
        }

        /// <summary>
        /// Plays the hit burst for health actually lost.  Cosmetic only: any
        /// failure is logged and never affects health.
        /// </summary>
        private void TriggerDamageFeedbackSafely(float actualHealthLoss, Vector3? hitPoint, Vector3? hitNormal)
        {
            // Only health actually lost drives feedback; a hit fully absorbed, or zero or
            // negative, plays nothing.
            if (actualHealthLoss <= 0f)
            {
                return;
            }

            float severity = AviationMath.DamageFeedbackSeverity01(actualHealthLoss, AviationConfig.MaxHealth);
            if (severity <= 0f)
            {
                return;
            }

            try
            {
                if (_damagePresentation == null)
                {
                    return;
                }

                _damagePresentation.TriggerBurst(ResolveFeedbackPosition(hitPoint), ResolveFeedbackNormal(hitNormal), severity);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("AVIATION_DAMAGE_FEEDBACK_ERROR (cosmetic-only, health unaffected): " + ex.Message);
            }
        }

        /// <summary>
        /// Player-facing airframe condition text for a health fraction.
        /// </summary>
        public static string DescribeAirframeCondition(float health, float maxHealth)
        {
            switch (AviationMath.ClassifyAirframeCondition(
                maxHealth > 0f ? health / maxHealth : 0f))
            {
                case AviationMath.AirframeCondition.Sound:    return "Sound";
                case AviationMath.AirframeCondition.Worn:     return "Worn";
                case AviationMath.AirframeCondition.Damaged:  return "Damaged";
                case AviationMath.AirframeCondition.BadlyDamaged: return "Badly damaged";
                default:                                      return "Disabled";
            }
        }

        // -----------------------------------------------------------------
        // Impact damage.
        //
        // Collision contacts are registered per step as candidates keyed by the
        // obstacle's episode; the closing speed along the contact normal is what
        // counts.  ApplyPendingImpactDamage then charges each episode only for
        // the speed above what it was already charged for.
        // -----------------------------------------------------------------
        public int DebugImpactCandidateCallCount { get; private set; }
        public float DebugLastRawImpactDot { get; private set; }
        // First raw impact per aircraft instance.
        public float DebugFirstImpactRawDot { get; private set; }
        public UnityEngine.Vector3 DebugFirstImpactNormal { get; private set; }
        public UnityEngine.Vector3 DebugFirstImpactPoint { get; private set; }
        public UnityEngine.Vector3 DebugFirstImpactRelativeVelocity { get; private set; }
        public UnityEngine.Vector3 DebugFirstImpactOwnLinearVelocity { get; private set; }
        public UnityEngine.Vector3 DebugFirstImpactOwnAngularVelocity { get; private set; }
        public int DebugTrackedImpactEpisodeCount { get { return _impactEpisodes.Count; } }

        // Contacts are keyed by the obstacle's Rigidbody, or by its Collider when
        // it has none (static terrain/props).
        private static object BuildImpactEpisodeKey(UnityEngine.Collision collision)
        {
            return collision.rigidbody != null ? (object)collision.rigidbody : (object)collision.collider;
        }

        private void PruneImpactEpisodesIfNeeded()
        {
            // Prunes only once the dictionary exceeds the cap, and removes a single
            // least-recently-active episode per call; since this runs after each insertion, the
            // count stays at most one over the cap only transiently.
            if (_impactEpisodes.Count <= MaxTrackedImpactEpisodes)
            {
                return;
            }

            object oldestKey = null;
            int oldestStep = int.MaxValue;

            foreach (System.Collections.Generic.KeyValuePair<object, ImpactEpisodeState> kvp in _impactEpisodes)
            {
                if (kvp.Value.LastActiveStep < oldestStep)
                {
                    oldestStep = kvp.Value.LastActiveStep;
                    oldestKey = kvp.Key;
                }
            }

            if (oldestKey != null)
            {
                _impactEpisodes.Remove(oldestKey);
            }
        }

        private void RegisterImpactCandidateForKey(object key, float worstApproachSpeed, UnityEngine.Vector3 point, UnityEngine.Vector3 normal)
        {
            ImpactEpisodeState episode;
            if (!_impactEpisodes.TryGetValue(key, out episode))
            {
                episode = new ImpactEpisodeState();
                _impactEpisodes[key] = episode;
                // Pruning runs after insertion, so the just-added episode, which may share the
                // oldest step value, can be the one evicted; ties go to the first-enumerated
                // entry.
                PruneImpactEpisodesIfNeeded();
            }

            // Every enter counts as a live contact, even with zero speed, so the matching exit
            // decrement keeps the episode balanced.
            episode.ActiveContactCount++;
            episode.LastActiveStep = _impactEpisodeStepCounter;

            // Zero-speed contacts (separating or damage off) keep the episode alive but never
            // create a damage candidate.
            if (worstApproachSpeed <= 0f)
            {
                return;
            }

            PendingImpactCandidate existing;
            // A missing entry gives a default candidate with SpeedMps 0, so the first positive
            // speed always wins; later contacts in the same step keep only the fastest.
            _pendingImpactCandidatesThisStep.TryGetValue(episode, out existing);
            if (worstApproachSpeed > existing.SpeedMps)
            {
                _pendingImpactCandidatesThisStep[episode] = new PendingImpactCandidate
                {
                    SpeedMps = worstApproachSpeed,
                    Point = point,
                    Normal = normal,
                };
            }
        }

        private void RegisterImpactExitForKey(object key)
        {
            ImpactEpisodeState episode;
            // An exit for an obstacle with no episode (pruned or never entered) is ignored.
            if (!_impactEpisodes.TryGetValue(key, out episode))
            {
                return;
            }

            episode.ActiveContactCount--;
            // The episode and its charged speed are dropped only when the last contact ends; a new
            // touch later starts charging from zero again.
            if (episode.ActiveContactCount <= 0)
            {
                _impactEpisodes.Remove(key);
            }
        }

        /// <summary>
        /// Records one collision's contacts as a raw damage candidate keyed by
        /// its obstacle's episode - nothing more; the damage itself is applied in
        /// <see cref="ApplyPendingImpactDamage"/>, once per FixedUpdate.
        /// </summary>
        internal void RegisterImpactCandidate(UnityEngine.Collision collision)
        {
            DebugImpactCandidateCallCount++;

            if (collision == null)
            {
                return;
            }

            // Contacts with a player are not impacts.
            if (collision.collider != null && collision.collider.GetComponentInParent<Player>() != null)
            {
                return;
            }

            object episodeKey = BuildImpactEpisodeKey(collision);

            if (!AviationConfig.DamageEnabled)
            {
                // Damage off: episode bookkeeping only, no candidate accumulation.
                RegisterImpactCandidateForKey(episodeKey, 0f, UnityEngine.Vector3.zero, UnityEngine.Vector3.up);
                return;
            }

            int contactCount = collision.contactCount;
            float worstApproachSpeed = 0f;
            UnityEngine.Vector3 worstPoint = UnityEngine.Vector3.zero;
            UnityEngine.Vector3 worstNormal = UnityEngine.Vector3.up;

            for (int i = 0; i < contactCount; i++)
            {
                UnityEngine.ContactPoint contact = collision.GetContact(i);
                UnityEngine.Vector3 rawNormal = contact.normal;
                float rawDot = UnityEngine.Vector3.Dot(collision.relativeVelocity, rawNormal);

                // A NaN or infinite dot would poison the max comparison, so that single contact is
                // dropped while the others still count.
                if (!IsFiniteNumber(rawDot))
                {
                    // A non-finite value skips this one contact.
                    continue;
                }

                DebugLastRawImpactDot = rawDot;

                // Captured only once per aircraft instance, from the first finite contact.
                if (!_debugFirstImpactCaptured)
                {
                    _debugFirstImpactCaptured = true;
                    DebugFirstImpactRawDot = rawDot;
                    DebugFirstImpactNormal = rawNormal;
                    DebugFirstImpactPoint = contact.point;
                    DebugFirstImpactRelativeVelocity = collision.relativeVelocity;
                    DebugFirstImpactOwnLinearVelocity = _rb != null ? _rb.linearVelocity : UnityEngine.Vector3.zero;
                    DebugFirstImpactOwnAngularVelocity = _rb != null ? _rb.angularVelocity : UnityEngine.Vector3.zero;
                }

                // A negative dot means the surfaces are separating, so only positive closing speed
                // counts toward damage.
                float approachClosingSpeed = UnityEngine.Mathf.Max(0f, rawDot);
                if (approachClosingSpeed > worstApproachSpeed)
                {
                    worstApproachSpeed = approachClosingSpeed;
                    worstPoint = contact.point;
                    worstNormal = rawNormal;
                }
            }

            RegisterImpactCandidateForKey(episodeKey, worstApproachSpeed, worstPoint, worstNormal);
        }

        /// <summary>
        /// Records that one collider's contact with an obstacle has ended -
        /// decrements that obstacle's live contact count, removing its episode
        /// once its last contact has left.
        /// </summary>
        internal void RegisterImpactExit(UnityEngine.Collision collision)
        {
            if (collision == null)
            {
                return;
            }

            RegisterImpactExitForKey(BuildImpactEpisodeKey(collision));
        }

        /// <summary>
        /// Debug-validation-only wrappers: exercise the per-step episode logic
        /// without a real Unity Collision object.
        /// </summary>
        public void DebugRegisterImpactCandidate(float normalClosingSpeedMps, string obstacleId)
        {
            RegisterImpactCandidateForKey(obstacleId, UnityEngine.Mathf.Max(0f, normalClosingSpeedMps), transform.position, UnityEngine.Vector3.up);
        }

        public void DebugRegisterImpactCandidateAtPoint(float normalClosingSpeedMps, string obstacleId, UnityEngine.Vector3 point)
        {
            RegisterImpactCandidateForKey(obstacleId, UnityEngine.Mathf.Max(0f, normalClosingSpeedMps), point, UnityEngine.Vector3.up);
        }

        public void DebugRegisterImpactExit(string obstacleId)
        {
            RegisterImpactExitForKey(obstacleId);
        }

        /// <summary>
        /// Runs once per FixedUpdate after the step's collision callbacks.  While
        /// the spawn grace period lasts, candidates are discarded.  Otherwise each
        /// episode is charged for the closing speed above what it was already
        /// charged for, and the sum is applied as one "impact" damage, attributed
        /// to the episode that contributed the most.
        /// </summary>
        private void ApplyPendingImpactDamage(float dt)
        {
            // The step counter advances even during grace and on empty steps, so LastActiveStep
            // ordering for pruning stays consistent.
            _impactEpisodeStepCounter++;
            // During spawn grace the step's candidates are discarded rather than deferred, so
            // settling contacts at spawn never cause damage later.
            if (_spawnDamageGraceRemainingSeconds > 0f)
            {
                _spawnDamageGraceRemainingSeconds -= dt;
                _pendingImpactCandidatesThisStep.Clear();
                return;
            }

            if (_pendingImpactCandidatesThisStep.Count == 0)
            {
                return;
            }

            float totalDamage = 0f;
            float strongestObstacleSpeed = 0f;
            float strongestSingleDamage = 0f;
            UnityEngine.Vector3 attributedPoint = UnityEngine.Vector3.zero;
            UnityEngine.Vector3 attributedNormal = UnityEngine.Vector3.up;
            foreach (System.Collections.Generic.KeyValuePair<ImpactEpisodeState, PendingImpactCandidate> kvp in _pendingImpactCandidatesThisStep)
            {
                PendingImpactCandidate pointContact = kvp.Value;
                float approachClosingSpeed = pointContact.SpeedMps;
                if (!IsFiniteNumber(approachClosingSpeed) || approachClosingSpeed <= 0f)
                {
                    continue;
                }

                ImpactEpisodeState episode = kvp.Key;
                episode.LastActiveStep = _impactEpisodeStepCounter;
                // An episode is only charged for speed above its highest already-charged speed;
                // e.g. charged at 8 m/s, a new 10 m/s contact charges only the 8-to-10 portion.
                if (approachClosingSpeed <= episode.ChargedNormalSpeedMps)
                {
                    continue;
                }

                float incrementalDamage = AviationMath.IncrementalImpactDamage(
                    approachClosingSpeed,
                    episode.ChargedNormalSpeedMps,
                    AviationConfig.ImpactDamageThresholdMps,
                    AviationConfig.ImpactDamagePerMpsAboveThreshold);
                // The charged speed is raised even when the increment is zero (below the damage
                // threshold), so later contacts in the same episode are measured from this speed.
                episode.ChargedNormalSpeedMps = approachClosingSpeed;
                if (incrementalDamage <= 0f)
                {
                    continue;
                }

                totalDamage += incrementalDamage;
                strongestObstacleSpeed = UnityEngine.Mathf.Max(strongestObstacleSpeed, approachClosingSpeed);
                // The feedback anchor is the strongest ONE episode - never a
                // blend across episodes.
                if (incrementalDamage > strongestSingleDamage)
                {
                    strongestSingleDamage = incrementalDamage;
                    attributedPoint = pointContact.Point;
                    attributedNormal = pointContact.Normal;
                }
            }

            // Cleared whatever the outcome, so candidates never carry into the next step.
            _pendingImpactCandidatesThisStep.Clear();

            if (totalDamage <= 0f)
            {
                return;
            }

            // All episodes' increments go through one ApplyDamage call, with the strongest closing
            // speed in the detail and the largest single-increment episode as the hit point.
            ApplyDamage(
                totalDamage,
                "impact",
                string.Format(
                    "normalClosingSpeedMps={0:F2}",
                    strongestObstacleSpeed),
                attributedPoint,
                attributedNormal);
        }

        // -----------------------------------------------------------------
        // Cooldowns/timers
        // -----------------------------------------------------------------

        public void DebugResetNoisePulseTimer()
        {
            _noisePulseTimer = AviationConfig.NoisePulseIntervalSeconds;
        }

        /// <summary>
        /// Last-pulse diagnostics - observation state only, never used to decide
        /// whether a BaseAI may react.
        /// </summary>
        public UnityEngine.Vector3 DebugLastNoisePulseOrigin { get; private set; }
        public float DebugLastNoisePulseRadiusMeters { get; private set; }
        public int DebugLastNoiseEligibleCount { get; private set; }
        public int DebugLastNoiseReactingCount { get; private set; }

        public int DebugNoisePulseCount { get; private set; }
        public int DebugNoisePassiveMobsSkipCount { get; private set; }

        /// <summary>
        /// Test helper: a reactor that always returns the given result.
        /// </summary>
        public static System.Func<bool> DebugMakeNoiseReactor(bool result)
        {
            return delegate { return result; };
        }

        private static bool IsHostileMonsterFaction(Character.Faction faction)
        {
            // Closed allow-list of hostile monster factions; any other faction
            // is not a noise target.
            switch (faction)
            {
                case Character.Faction.ForestMonsters:
                case Character.Faction.Undead:
                case Character.Faction.Demon:
                case Character.Faction.MountainMonsters:
                case Character.Faction.SeaMonsters:
                case Character.Faction.PlainsMonsters:
                case Character.Faction.Boss:
                case Character.Faction.MistlandsMonsters:
                case Character.Faction.AshlandsMonsters:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Re-checks, right before a reaction, whether this BaseAI is still an
        /// eligible engine-noise target: noise enabled, monsters not passive, a
        /// locally owned living hostile character within the current noise radius.
        /// </summary>
        public bool RecheckNoiseEligibilityNow(BaseAI ai)
        {
            if (DebugRecheckNoiseEligibilityOverride != null)
            {
                return DebugRecheckNoiseEligibilityOverride(ai);
            }

            // Noise off or the passive-mobs global key makes every recheck false before any per-AI
            // work.
            if (!AviationConfig.NoiseEnabled
                || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.PassiveMobs))
            {
                return false;
            }

            if (ai == null)
            {
                return false;
            }

            Character character = ((UnityEngine.Component)ai).GetComponent<Character>();
            if (character == null)
            {
                return false;
            }

            bool hasTarget = ai.GetTargetCreature() != null
                || (ai as MonsterAI)?.GetStaticTarget() != null;
            bool aggravatable = ai.IsAggravatable() && !ai.IsAggravated();

            // Only a BaseAI this client owns may be aggravated from here.
            ZNetView ownerView = character.GetComponent<ZNetView>();
            // Only the owning client may aggravate a BaseAI; any other client refuses here even
            // when every other test would pass.
            if (!(ownerView != null && ownerView.IsValid() && ownerView.IsOwner()))
            {
                return false;
            }

            float radiusMeters = AviationMath.EngineNoiseRadiusMeters(
                _engineState,
                _engineRpm01,
                _engineDrowned,
                IsStructurallyDisabled,
                AviationConfig.NoiseIdleRangeMeters,
                AviationConfig.NoiseFullRangeMeters);
            float distanceMeters = UnityEngine.Vector3.Distance(((UnityEngine.Component)ai).transform.position, EngineAnchor.position);
            return AviationMath.IsEligibleNoiseTarget(
                hasAi: true,
                isDead: character.IsDead(),
                isPlayer: character.IsPlayer(),
                isTamed: character.IsTamed(),
                isHostileFaction: IsHostileMonsterFaction(character.GetFaction()),
                hasExistingTarget: hasTarget,
                isAggravatableAndNotYetAggravated: aggravatable,
                distanceMeters: distanceMeters,
                radiusMeters: radiusMeters);
        }

        /// <summary>
        /// Test helper: a recheck override that always returns the given result.
        /// </summary>
        public static System.Func<BaseAI, bool> DebugMakeFixedRecheckResult(bool result)
        {
            return delegate (BaseAI ai) { return result; };
        }

        // -----------------------------------------------------------------
        // Engine-noise pulse: keeps the static target's flags in step with the
        // noise radius every call, and evaluates candidates once per
        // NoisePulseIntervalSeconds.
        // -----------------------------------------------------------------
        private void UpdateEngineNoiseAndAttackEligibility(float dt)
        {
            float radius = AviationMath.EngineNoiseRadiusMeters(
                _engineState,
                _engineRpm01,
                _engineDrowned,
                IsStructurallyDisabled,
                AviationConfig.NoiseIdleRangeMeters,
                AviationConfig.NoiseFullRangeMeters);

            if (_noiseStaticTarget != null)
            {
                // The static target's flags follow the current radius every call, not only on
                // pulse ticks, so a silenced engine stops being a target at once.
                _noiseStaticTarget.m_primaryTarget = radius > 0f;
                _noiseStaticTarget.m_randomTarget = radius > 0f;
            }

            _noisePulseTimer -= dt;
            if (_noisePulseTimer > 0f)
            {
                return;
            }
            // The timer is reset to the full interval rather than carrying the overshoot, so
            // pulses drift slightly later when dt overshoots.
            _noisePulseTimer = AviationConfig.NoisePulseIntervalSeconds;

            DebugNoisePulseCount++;

            // Passive monsters: no candidate evaluation at all, counted as a
            // distinct skip reason.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.PassiveMobs))
            {
                DebugNoisePassiveMobsSkipCount++;
                DebugLastNoisePulseRadiusMeters = radius;
                DebugLastNoiseEligibleCount = 0;
                DebugLastNoiseReactingCount = 0;
                return;
            }

            UnityEngine.Vector3 originPos = EngineAnchor.position;
            DebugLastNoisePulseOrigin = originPos;
            DebugLastNoisePulseRadiusMeters = radius;

            // Expired listener marks are pruned each pulse before any new marks are made.
            _noiseStaticTarget?.PruneExpired();

            // A silent engine marks nothing eligible.
            if (radius <= 0f)
            {
                LogNoisePulseTransitionIfChanged(0, 0, false);
                DebugLastNoiseEligibleCount = 0;
                DebugLastNoiseReactingCount = 0;
                return;
            }

            int eligible, reactingBalanced;
            IEnumerable<NoiseCandidate> candidates = DebugNoiseCandidatesOverride ?? RealNoiseCandidates(originPos);
            eligible = 0;
            reactingBalanced = 0;
            foreach (NoiseCandidate candidate in candidates)
            {
                if (AviationMath.IsEligibleNoiseTarget(
                    candidate.HasAi,
                    candidate.IsDead,
                    candidate.IsPlayer,
                    candidate.IsTamed,
                    candidate.IsHostileFaction,
                    candidate.HasExistingTarget,
                    candidate.IsAggravatableAndNotYetAggravated,
                    candidate.DistanceMeters,
                    radius))
                {
                    eligible++;
                    // Only locally owned candidates are marked on the static target, matching the
                    // ownership rule in RecheckNoiseEligibilityNow; non-owned ones still count as
                    // eligible.
                    if (candidate.Ai != null && candidate.IsLocallyOwned)
                    {
                        _noiseStaticTarget?.MarkEligible(candidate.Ai, AviationConfig.NoiseListenerExpirySeconds);
                    }
                    // Already-alerted candidates are counted as eligible but never invoke their
                    // reactor again.
                    if (!candidate.AlreadyAlerted && candidate.Reactor != null && candidate.Reactor())
                    {
                        reactingBalanced++;
                    }
                }
            }
            DebugLastNoiseEligibleCount = eligible;
            DebugLastNoiseReactingCount = reactingBalanced;
            LogNoisePulseTransitionIfChanged(eligible, reactingBalanced, true);
        }

        private void LogNoisePulseTransitionIfChanged(int eligible, int reacting, bool active)
        {
            // Logs only on the first pulse or when active/eligible/reacting changes, so a steady
            // state does not flood the log.
            if (_hasLoggedNoiseOnce
                && active == _lastLoggedNoiseActive
                && eligible == _lastLoggedNoiseEligible
                && reacting == _lastLoggedNoiseReacting)
            {
                return;
            }

            _hasLoggedNoiseOnce = true;
            _lastLoggedNoiseActive = active;
            _lastLoggedNoiseEligible = eligible;
            _lastLoggedNoiseReacting = reacting;

            UnityEngine.Vector3 origin = DebugLastNoisePulseOrigin;
            UnityEngine.Debug.Log(string.Format(
                "AVIATION_ENGINE_NOISE_PULSE: origin=({0:F1},{1:F1},{2:F1}) radiusM={3:F1} eligible={4} reacting={5}",
                origin.x,
                origin.y,
                origin.z,
                DebugLastNoisePulseRadiusMeters,
                eligible,
                reacting));
        }

        /// <summary>
        /// Hammer repair entry: restores health only when
        /// AviationMath.DecideHammerRepair allows it, and returns the decision.
        /// </summary>
        public AviationMath.HammerRepairDecision RepairForHammer()
        {
            AviationMath.HammerRepairDecision decision = AviationMath.DecideHammerRepair(
                AviationConfig.DamageEnabled,
                _destroyed,
                _health,
                AviationConfig.MaxHealth);
            if (decision == AviationMath.HammerRepairDecision.RestoreHealth)
            {
                Repair();
            }

            return decision;
        }

        public void Repair()
        {
            // Never restore a destroyed aircraft or one at zero health.
            if (_destroyed || _health <= 0f)
            {
                Debug.Log("AVIATION_REPAIR: aircraft is destroyed/at zero health - cannot be repaired.");
                return;
            }

            float healthBefore = _health;
            _health = AviationConfig.MaxHealth;
            LogDamageEvent(
                "aircraftRepaired",
                "aviation_repair",
                healthBefore < AviationConfig.MaxHealth ? AviationConfig.MaxHealth - healthBefore : 0f,
                0f,
                healthBefore,
                _health,
                false);
        }

        public int DebugPendingDamageEventCount { get { return _pendingDamageEventsForNextFlight.Count; } }

        private void LogDamageEvent(string kind, string detail, float actualDamage, float requestedDamage, float healthBefore, float healthAfter, bool justDisabled)
        {
            if (_recorder != null)
            {
                // Captured now so the event keeps the flight time at which the
                // damage happened.
                double elapsed = _recorderElapsedSeconds;
                SafeRecorderCall((System.Action)(() =>
                {
                    _recorder?.RecordEvent(kind, elapsed, w => w
                        .Field("detail", detail)
                        .Field("appliedDamage", actualDamage)
                        .Field("requestedDamage", requestedDamage)
                        .Field("healthBefore", healthBefore)
                        .Field("healthAfter", healthAfter)
                        .Field("enginesFailed", justDisabled));
                }));
            }
            else
            {
                // No active recorder (parked, not a flight) - keep the event for
                // the next recorded flight.  Bounded at 16 entries; the oldest is
                // dropped first.
                if (_pendingDamageEventsForNextFlight.Count >= 16)
                {
                    _pendingDamageEventsForNextFlight.RemoveAt(0);
                }

                _pendingDamageEventsForNextFlight.Add((kind, detail, actualDamage, requestedDamage, healthBefore, healthAfter));
            }

            Debug.Log(string.Format(
                "AVIATION_DAMAGE: {0} - {1} applied={2:F1} requested={3:F1} health={4:F1}/{5:F1}",
                kind,
                detail,
                actualDamage,
                requestedDamage,
                healthAfter,
                AviationConfig.MaxHealth));
        }

        private void FlushPendingDamageEvents()
        {
            if (_recorder == null || _pendingDamageEventsForNextFlight.Count == 0)
            {
                return;
            }

            foreach (var queued in _pendingDamageEventsForNextFlight)
            {
                var kind = queued.Item1;
                var detail = queued.Item2 + " (occurred while unmounted - recorded at the start of this flight)";
                var actual = queued.Item3;
                var requested = queued.Item4;
                var before = queued.Item5;
                var after = queued.Item6;
                SafeRecorderCall((System.Action)(() =>
                {
                    // Queued events are stamped at time 0 of the new flight, because their real
                    // time was outside any recording.
                    _recorder?.RecordEvent(kind, 0.0, w => w
                        .Field("detail", detail)
                        .Field("appliedDamage", actual)
                        .Field("requestedDamage", requested)
                        .Field("healthBefore", before)
                        .Field("healthAfter", after));
                }));
            }

            // The queue is cleared after queueing all recorder calls, even if individual calls
            // fail inside SafeRecorderCall.
            _pendingDamageEventsForNextFlight.Clear();
        }

        /// <summary>
        /// Directly sets aircraft health (clamped to 0..MaxHealth) without going
        /// through ApplyDamage.
        /// </summary>
        public void DebugSetHealth(float health)
        {
            _health = UnityEngine.Mathf.Clamp(health, 0f, AviationConfig.MaxHealth);
        }

        /// <summary>Debug wrappers that apply damage through ApplyDamage.</summary>
        public void DebugApplyDamage(float amount, string source)
        {
            ApplyDamage(amount, source, "debug", default(UnityEngine.Vector3?), default(UnityEngine.Vector3?));
        }

        public void DebugApplyDamageAtPoint(float amount, string source, UnityEngine.Vector3 hitPoint, UnityEngine.Vector3 hitNormal)
        {
            ApplyDamage(amount, source, "debug", hitPoint, hitNormal);
        }

        public void DebugClearSpawnDamageGrace()
        {
            _spawnDamageGraceRemainingSeconds = 0f;
        }

        public float DebugSpawnDamageGraceRemainingSeconds
        {
            get { return _spawnDamageGraceRemainingSeconds; }
        }

        public void DebugSetSpawnDamageGraceRemainingSeconds(float seconds)
        {
            _spawnDamageGraceRemainingSeconds = seconds;
        }

        // Matches the registered prefab name (FuelItemPrefabName) when the item
        // has a drop prefab, otherwise the shared item name (FuelItemName).
        private static bool IsFuelItem(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return false;
            }

            if (item.m_dropPrefab != null)
            {
                // A drop prefab decides by prefab name alone; the shared name is only checked when
                // there is no prefab.
                return item.m_dropPrefab.name == FuelItemPrefabName;
            }

            return item.m_shared != null && item.m_shared.m_name == FuelItemName;
        }

        public string PersistentId { get; set; }

        /// <summary>
        /// Wreck-decay rain-shelter test seams.
        /// </summary>
        internal void DebugInvalidateRainShelter()
        {
            if (_rainShelter != null)
            {
                _rainShelter.Invalidate();
            }
        }

        internal AviationRainShelter DebugRainShelter { get { return _rainShelter; } }

        internal bool DebugComputeRainExposedShare(out float exposedShare)
        {
            // Creates the shelter on demand and always invalidates it, so the
            // share is recomputed for this read.
            if (_rainShelter == null)
            {
                _rainShelter = new AviationRainShelter(transform);
            }
            _rainShelter.Invalidate();
            return _rainShelter.TryGetExposedShare(out exposedShare);
        }

        internal WreckDecayState DebugDecayState { get { return _wreckDecay.State; } }

        /// <summary>
        /// Rain sample for one decay step.  Only a parked, unpiloted aircraft
        /// reads the weather; only a raining read measures the shelter.  Any
        /// failed read makes the sample Unknown.
        /// </summary>
        private RainSample BuildRainSample()
        {
            RainSample sample = new RainSample();
            sample.Known = true;
            if (_rb == null)
            {
                sample.Known = false;
                return sample;
            }

            // A step already marked piloted counts as piloted even if no local player is in the
            // seat now.
            bool piloted = _decayStepPiloted || IsPilotedByLocalPlayer();
            // Parked needs at least half ground contact and near-stillness: speed at most 0.25 m/s
            // and spin at most 0.15 rad/s.
            bool parked = !piloted
                && _decayGroundFraction >= 0.5f
                && _rb.linearVelocity.magnitude <= 0.25f
                && _rb.angularVelocity.magnitude <= 0.15f;
            sample.Parked = parked;
            if (!parked)
            {
                // Not parked: no weather read, no ray work.
                return sample;
            }

            bool raining;
            if (!AviationRainWeather.TryGetRaining(_rb.position, out raining))
            {
                sample.Known = false;
                return sample;
            }

            sample.Raining = raining;
            // Only a raining read does shelter ray work; a dry sample stays Known with no exposed
            // share set.
            if (!raining)
            {
                // A dry read leaves the shelter cache alone.
                return sample;
            }

            if (_rainShelter == null)
            {
                _rainShelter = new AviationRainShelter(transform);
            }

            float exposedShare;
            // A failed shelter measurement makes the whole sample Unknown instead of assuming full
            // exposure.
            if (!_rainShelter.TryGetExposedShare(out exposedShare))
            {
                sample.Known = false;
                return sample;
            }

            DebugRainExposedShare = exposedShare;
            sample.ExposedShare01 = exposedShare;
            return sample;
        }

        internal int DebugDecayRollbackCount { get { return _wreckDecay.DebugRollbackCount; } }

        /// <summary>
        /// Test hook: restores the wreck-decay tracker to the given state.
        /// </summary>
        internal void DebugSetDecayState(WreckDecayState s)
        {
            _wreckDecay.Restore(s);
        }

        internal int DebugDecayHeldCount { get { return _wreckDecay.DebugHeldCount; } }
    }
}
