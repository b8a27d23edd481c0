/*
 * Runs the aircraft's engine start/stop requests, its damage intake, its destruction and deferred
 * removal, its per-contact impact accounting and its engine-noise checks against nearby creatures.
 * Attacks arrive through Damage, and collisions are gathered per contact episode and charged once
 * per step by ApplyPendingImpactDamage; both paths end in ApplyDamage. When health reaches zero,
 * BeginDestruction runs once: it captures velocities, files salvage, shuts the engine down,
 * releases the pilot, freezes the hull and sets _removalPending. LateUpdate then drives
 * ProcessPendingRemoval, which retries a failed pilot release and holds the inert hull until the
 * seat is clear. Only then does RemoveDestroyedAircraft spawn the breakup and destroy the object.
 */
using UnityEngine;

namespace ValheimAviation
{
    public partial class AviationController : MonoBehaviour, IDestructible
    {
        /// <summary>
        /// Checks run in a fixed order: destroyed, player eligibility, interaction debounce, the
        /// AviationMath decision, then the start-only checks. Every path sets both result and
        /// outcome. The method returns true only for Started, Stopped and StartupCancelled.
        /// Rejections leave _lastEngineInteractionAccepted untouched, so they do not restart the
        /// debounce window. The ignition-off crank is the only exception.
        /// </summary>
        private bool RequestEngine(AviationMath.EngineRequestIntent intent, bool hold, bool playerEligible, out string result, out EngineToggleOutcome outcome)
        {
            if (_destroyed)
            {
                result = AircraftDisabledStartMessage;
                outcome = EngineToggleOutcome.RejectedDisabled;
                return false;
            }
            if (!playerEligible)
            {
                result = "not eligible (too far / wrong player state)";
                outcome = EngineToggleOutcome.RejectedIneligible;
                return false;
            }
            // The held flag, the engine clock, the last accepted time and 0.5 go to
            // AviationMath.InteractionAccepted. When it refuses, the message says whether the
            // press was a held one or a quick repeat.
            bool interactionAccepted = AviationMath.InteractionAccepted(hold, _engineClockSeconds, _lastEngineInteractionAccepted, 0.5);
            if (!interactionAccepted)
            {
                result = hold ? "held interaction ignored" : "repeat too soon";
                outcome = EngineToggleOutcome.RejectedHeldOrRepeat;
                return false;
            }
            // Dividing the propeller's degrees per second by 6 converts it to revolutions per
            // minute. For example, 360 deg/s becomes 60 rpm, which is what the decision compares
            // against for a still-turning propeller.
            AviationMath.EngineRequestAction action = AviationMath.DecideEngineRequest(intent, _engineState, _engineDrowned, PropellerVisualDegPerSec / 6d, out AviationMath.EngineRequestRefusal refusal);
            // A None action from an explicit Start or Stop intent is reported with its specific
            // refusal. A None action from Toggle skips this block and reaches the generic
            // busy/drowned result at the end.
            if (action == AviationMath.EngineRequestAction.None && intent != AviationMath.EngineRequestIntent.Toggle)
            {
                switch (refusal)
                {
                    case AviationMath.EngineRequestRefusal.AlreadyRunning:
                        result = "engine already running";
                        outcome = EngineToggleOutcome.RejectedAlreadyRunning;
                        break;
                    case AviationMath.EngineRequestRefusal.AlreadyStopped:
                        result = "engine already stopped";
                        outcome = EngineToggleOutcome.RejectedAlreadyStopped;
                        break;
                    case AviationMath.EngineRequestRefusal.PropellerStillTurning:
                        result = PropellerTurningStartMessage;
                        outcome = EngineToggleOutcome.RejectedPropellerTurning;
                        break;
                    default:
                        result = _engineDrowned ? "drowned - respawn required" : "engine busy";
                        outcome = EngineToggleOutcome.RejectedBusyOrDrowned;
                        break;
                }
                return false;
            }
            if (action == AviationMath.EngineRequestAction.CancelStart)
            {
                // A cancelled start counts as an accepted interaction, so the debounce window
                // restarts from now.
                _lastEngineInteractionAccepted = _engineClockSeconds;
                BeginEngineStopping("engineStartCancelled", "start cancelled at the cut-off switch");
                result = "start cancelled";
                outcome = EngineToggleOutcome.StartupCancelled;
                return true;
            }
            if (action == AviationMath.EngineRequestAction.Start)
            {
                // The structural check applies only to starting; stopping or cancelling a disabled
                // aircraft is still allowed. Destroyed aircraft were already turned away at the
                // top.
                if (IsStructurallyDisabled)
                {
                    result = AircraftDisabledStartMessage;
                    outcome = EngineToggleOutcome.RejectedDisabled;
                    return false;
                }
                // A blocked rotor increments a debug counter and logs the name of the blocking
                // hit, so denied starts can be traced.
                if (IsRotorBlockedNow(out string rotorHit))
                {
                    DebugRotorStartDenials++;
                    RotorLog($"AVIATION_PROPELLER: engine start DENIED - blades blocked by '{rotorHit}'.", false);
                    result = PropellerBlockedStartMessage;
                    outcome = EngineToggleOutcome.RejectedPropellerBlocked;
                    return false;
                }
                // A crank already in progress refuses a new start. It does not touch the debounce
                // time.
                if (_handCrank.Active)
                {
                    result = "the propeller is still being turned";
                    outcome = EngineToggleOutcome.RejectedCrankInProgress;
                    return false;
                }
                // With ignition off, the press still counts as accepted and starts a hand-crank
                // attempt, yet the call reports failure. Rapid repeated presses are therefore
                // debounced like a real attempt.
                if (!IgnitionEnabled)
                {
                    _lastEngineInteractionAccepted = _engineClockSeconds;
                    _handCrank.TryBegin();
                    result = "ignition off - crank attempt failed";
                    outcome = EngineToggleOutcome.RejectedIgnitionOff;
                    return false;
                }
                // Fuel is checked only when fuel is enabled in config. A tank at zero or below
                // refuses the start.
                if (AviationConfig.FuelEnabled && _fuelUnits <= 0f)
                {
                    result = EmptyTankStartMessage;
                    outcome = EngineToggleOutcome.RejectedNoFuel;
                    return false;
                }
                _lastEngineInteractionAccepted = _engineClockSeconds;
                // Entering Starting resets the state timer and throttle to zero, so every start
                // begins from idle and a fresh timer.
                _engineState = AviationMath.EngineLifecycleState.Starting;
                _engineStateTimer = 0f;
                _throttle01 = 0f;
                LogEngineTransition("engineStarting", "manual kickstart");
                result = "starting";
                outcome = EngineToggleOutcome.Started;
                return true;
            }
            if (action == AviationMath.EngineRequestAction.Stop)
            {
                _lastEngineInteractionAccepted = _engineClockSeconds;
                BeginEngineStopping("engineStopping", "manual shutdown");
                result = "stopping";
                outcome = EngineToggleOutcome.Stopped;
                return true;
            }
            // Any action not handled above ends here, including a Toggle that the decision turned
            // down.
            result = _engineDrowned ? "drowned - respawn required" : "engine busy";
            outcome = EngineToggleOutcome.RejectedBusyOrDrowned;
            return false;
        }

        /// <summary>
        /// Accepts any float except NaN and the infinities. It is used to reject bad damage
        /// amounts, hit positions, normals and impact dots.
        /// </summary>
        private static bool IsFiniteNumber(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// IDestructible entry for attacks. It sums every damage type in the hit into one amount.
        /// The hit direction is negated to serve as the feedback surface normal, pointing back
        /// toward the attacker.
        /// </summary>
        public void Damage(HitData hit)
        {
            if (!AviationConfig.DamageEnabled || hit == null)
            {
                return;
            }

            float totalDamage = hit.m_damage.GetTotalDamage();
            ApplyDamage(totalDamage, "attack", hit.m_hitType.ToString(), hit.m_point, -hit.m_dir);
        }

        public DestructibleType GetDestructibleType()
        {
            return DestructibleType.Default;
        }

        /// <summary>
        /// All damage, from attacks and impacts alike, passes through here. It ignores the call
        /// when damage is disabled, the aircraft is destroyed, the amount is non-finite or not
        /// positive, or health is already zero. Health is clamped to between 0 and MaxHealth. For
        /// example, with health 30 and an amount of 50, health after is 0, the loss is 30, and
        /// destruction begins. LastDamagedRealtime moves only when some health was actually lost.
        /// </summary>
        private void ApplyDamage(float amount, string source, string detail, Vector3? hitPoint = null, Vector3? hitNormal = null)
        {
            if (!AviationConfig.DamageEnabled)
            {
                return;
            }

            if (_destroyed)
            {
                return;
            }
            if (!IsFiniteNumber(amount) || amount <= 0f)
            {
                return;
            }

            float healthBefore = _health;
            if (healthBefore <= 0f)
            {
                return;
            }

            float healthAfter = Mathf.Clamp(healthBefore - amount, 0f, AviationConfig.MaxHealth);
            float actualHealthLoss = healthBefore - healthAfter;
            if (actualHealthLoss > 0f)
            {
                LastDamagedRealtime = Time.realtimeSinceStartupAsDouble;
            }
            _health = healthAfter;
            // Destruction is decided from the stored health, after logging and feedback inputs are
            // known but before BeginDestruction runs. The damage event is therefore logged even
            // for the killing blow.
            bool destroyed = _health <= 0f;
            LogDamageEvent("aircraftDamaged", source + ":" + detail, actualHealthLoss, amount, healthBefore, _health, destroyed);
            TriggerDamageFeedbackSafely(actualHealthLoss, hitPoint, hitNormal);
            if (destroyed)
            {
                BeginDestruction(source + ":" + detail);
            }
        }

        /// <summary>
        /// Runs at most once: SalvageReleased is set before any work, so a throw inside does not
        /// lead to a second payout. The receipt is taken and cleared first. An empty receipt only
        /// records the removal. A filled one is retired with salvage dropped at the hull's centre
        /// of mass. Any exception is logged and swallowed so destruction carries on.
        /// </summary>
        private void RetireAndReturnSalvage(string source)
        {
            if (SalvageReleased)
            {
                return;
            }
            SalvageReleased = true;
            const string RetiredReason = "destroyed at zero health";
            try
            {
                AviationReceiptLine[] receipt = Receipt;
                Receipt = null;
                if (!AviationReceipt.HasContent(receipt))
                {
                    AviationPersistenceRuntime.RecordRemoval(PersistentId, RetiredReason);
                    return;
                }
                Vector3 hullCenter = _rb != null ? _rb.worldCenterOfMass : transform.position;
                // The outcome is kept as text and the drop count accumulates, for debug
                // inspection.
                DebugSalvageOutcome = AviationPersistenceRuntime.RetireWithSalvage(PersistentId, receipt, hullCenter, source, out int drops).ToString();
                DebugSalvageDropCount += drops;
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"AVIATION_SALVAGE: filing / returning the paid components threw (the destruction continues): {ex.Message}");
            }
        }

        internal string DebugSalvageOutcome { get; private set; }
        internal int DebugSalvageDropCount { get; private set; }

        /// <summary>
        /// Guarded by _destroyed, so repeated calls after the first do nothing. Velocities are
        /// captured first, because FreezeHullForRemoval later zeroes them and the breakup needs the
        /// motion at the moment of failure. Each cosmetic or shutdown step sits in its own
        /// try/catch, so a failure in one never stops the method from reaching _removalPending.
        /// </summary>
        private void BeginDestruction(string source)
        {
            if (_destroyed)
            {
                return;
            }
            _destroyed = true;
            if (_rb != null)
            {
                _breakupLinearVelocity = _rb.linearVelocity;
                _breakupAngularVelocity = _rb.angularVelocity;
                // DebugBreakupClock, when set, replaces Time.time, so tests can control the
                // elapsed spin time used by the breakup.
                _breakupCapturedAt = DebugBreakupClock != null ? DebugBreakupClock() : Time.time;
            }
            DebugDestructionCount++;
            RetireAndReturnSalvage(source);
            DebugDestructionSource = source;
            Debug.Log($"AVIATION_DESTRUCTION: aircraft '{name}' destroyed at zero health (source={source}).");

            try
            {
                // Only a Running or Starting engine is sent into stopping; a stopped engine is
                // left as it is.
                if (_engineState == AviationMath.EngineLifecycleState.Running || _engineState == AviationMath.EngineLifecycleState.Starting)
                {
                    BeginEngineStopping("aircraftDestroyed", "structural failure - aircraft destroyed");
                }
                EnterUnattendedSafeState();
                // Both target flags on the noise static target are cleared, so the wreck stops
                // offering itself as a creature target.
                if (_noiseStaticTarget != null)
                {
                    _noiseStaticTarget.m_primaryTarget = false;
                    _noiseStaticTarget.m_randomTarget = false;
                }
                DebugLastNoisePulseRadiusMeters = 0f;
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"AVIATION_DESTRUCTION: engine/noise shutdown step threw (continuing destruction): {ex.Message}");
            }

            // The pilot is released before the hull is frozen. A successful release also disables
            // the aircraft's own solid colliders.
            TryReleasePilot();
            FreezeHullForRemoval();

            try
            {
                Vector3 center = _rb != null ? _rb.worldCenterOfMass : transform.position;
                DebugNativeDestructionEffectInstances = AviationNativeEffects.SpawnDestruction(center, Quaternion.identity);
                if (DebugNativeDestructionEffectInstances == 0)
                {
                    Debug.Log("AVIATION_DESTRUCTION: native destruction effects unavailable/capped - aircraft is still removed (cosmetic only).");
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"AVIATION_DESTRUCTION: native effect step threw (continuing destruction): {ex.Message}");
            }

            try
            {
                CloseRecorder("destroyed");
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"AVIATION_DESTRUCTION: recorder close threw: {ex.Message}");
            }
            // Removal is deferred to LateUpdate, where ProcessPendingRemoval can still hold the
            // hull if the pilot release failed.
            _removalPending = true;
        }

        private void LateUpdate()
        {
            ProcessPendingRemoval();
        }

        /// <summary>
        /// Called every LateUpdate. It does nothing until destruction has set _removalPending. If
        /// the release outcome is Released or NoPilot, the hull is removed at once. While the
        /// outcome is Failed and attempts remain, it retries once per frame and returns if that
        /// retry also fails. Once the limit is reached it sets _releaseGaveUp and keeps the inert
        /// hull. From then on, each frame it only watches for the attachment to clear before
        /// finishing the late release and removing the hull.
        /// </summary>
        private void ProcessPendingRemoval()
        {
            if (!_removalPending)
            {
                return;
            }
            if (_pilotReleaseOutcome == AviationPilotRelease.Outcome.Failed)
            {
                if (!_releaseGaveUp)
                {
                    if (DebugPilotReleaseAttempts < AviationPilotRelease.MaxReleaseAttempts)
                    {
                        TryReleasePilot();
                        if (_pilotReleaseOutcome == AviationPilotRelease.Outcome.Failed && DebugPilotReleaseAttempts < AviationPilotRelease.MaxReleaseAttempts)
                        {
                            return;
                        }
                    }
                    // Reached when the retry just used the last attempt, or when the count was
                    // already at the limit on entry.
                    if (_pilotReleaseOutcome == AviationPilotRelease.Outcome.Failed)
                    {
                        _releaseGaveUp = true;
                        DebugPilotReleaseExhausted = true;
                        Debug.LogError($"AVIATION_DESTRUCTION: pilot release FAILED after {DebugPilotReleaseAttempts} attempt(s) ({DebugPilotReleaseDetail}) - FAILING CLOSED: the destroyed hull/seat is kept inert and is NOT removed while the pilot is attached; it will be removed only after the attachment is observed cleared (ordinary detach/death/aviation_remove).");
                        return;
                    }
                }
                else
                {
                    if (!ObserveAttachmentCleared())
                    {
                        return;
                    }
                    CompleteLateRelease();
                }
            }
            RemoveDestroyedAircraft();
        }

        /// <summary>
        /// Prefers the attachment seen by the last release attempt, then the debug attachment, then
        /// a fresh one built from the rigidbody. A null attachment, or one with no IsAttached
        /// delegate, counts as cleared. Each call increments the observation counter.
        /// </summary>
        private bool ObserveAttachmentCleared()
        {
            DebugRetainedObservationCount++;
            try
            {
                AviationPilotRelease.Attachment attachment = _lastAttachment ?? _debugAttachment
                                                             ?? AviationPatches.CreateDestructionAttachment(_rb);
                return attachment == null || attachment.IsAttached == null || !attachment.IsAttached();
            }
            catch
            {
                // Observation itself failed: keep the hull held (fail closed), never assume the attachment is clear.
                return false;
            }
        }

        /// <summary>
        /// Cleanup runs only when an attachment was recorded. With no recorded attachment,
        /// cleanupFailure stays null and the detail reads "cleanup ok". The outcome becomes
        /// Released whether or not cleanup succeeded; a failed cleanup is flagged and logged as an
        /// error instead.
        /// </summary>
        private void CompleteLateRelease()
        {
            string cleanupFailure = _lastAttachment != null ? AviationPilotRelease.RunCleanup(_lastAttachment) : null;
            _pilotReleaseOutcome = AviationPilotRelease.Outcome.Released;
            DebugPilotReleaseDetail = $"attachment observed cleared after retry exhaustion (ordinary detach/death/removal); {cleanupFailure ?? "cleanup ok"}";
            if (cleanupFailure != null)
            {
                DebugPilotCleanupFailed = true;
                Debug.LogError($"AVIATION_DESTRUCTION: late release cleanup FAILED - camera/control recovery is NOT confirmed: {cleanupFailure}");
            }
            else
            {
                Debug.Log($"AVIATION_DESTRUCTION: {DebugPilotReleaseDetail} - removing the retained hull.");
            }
        }

        /// <summary>
        /// Each call counts as an attempt, even when it throws. The attachment is kept in
        /// _lastAttachment so later observation and late cleanup use the same one. With no
        /// attachment the outcome is NoPilot. A throw maps to Failed. The aircraft's own colliders
        /// are disabled only when a pilot was actually released, not for NoPilot or Failed.
        /// </summary>
        private void TryReleasePilot()
        {
            DebugPilotReleaseAttempts++;
            try
            {
                AviationPilotRelease.Attachment attachment = _debugAttachment ?? AviationPatches.CreateDestructionAttachment(_rb);
                _lastAttachment = attachment;
                if (attachment == null)
                {
                    _pilotReleaseOutcome = AviationPilotRelease.Outcome.NoPilot;
                    DebugPilotReleaseDetail = "no local pilot attached to this aircraft";
                }
                else
                {
                    _pilotReleaseOutcome = AviationPilotRelease.Run(attachment, out string detail, out bool cleanupFailed);
                    DebugPilotReleaseDetail = detail;
                    if (cleanupFailed)
                    {
                        DebugPilotCleanupFailed = true;
                        Debug.LogError($"AVIATION_DESTRUCTION: pilot release cleanup FAILED - camera/control recovery is NOT confirmed: {detail}");
                    }
                }
            }
            catch (System.Exception ex)
            {
                _pilotReleaseOutcome = AviationPilotRelease.Outcome.Failed;
                DebugPilotReleaseDetail = $"release step threw: {ex.GetType().Name}: {ex.Message}";
            }
            if (_pilotReleaseOutcome == AviationPilotRelease.Outcome.Failed)
            {
                Debug.LogWarning($"AVIATION_DESTRUCTION: pilot release attempt {DebugPilotReleaseAttempts}/{AviationPilotRelease.MaxReleaseAttempts} FAILED: {DebugPilotReleaseDetail}");
                return;
            }
            Debug.Log($"AVIATION_DESTRUCTION: pilot release {_pilotReleaseOutcome} (attempt {DebugPilotReleaseAttempts}): {DebugPilotReleaseDetail}");
            if (_pilotReleaseOutcome != AviationPilotRelease.Outcome.NoPilot)
            {
                DisableOwnCollidersForRemoval();
            }
        }

        /// <summary>
        /// Velocities are zeroed before the body is made kinematic, so the hull stays where it
        /// failed. Without a rigidbody nothing is done.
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
            catch (System.Exception ex)
            {
                Debug.LogWarning($"AVIATION_DESTRUCTION: hull freeze threw (continuing): {ex.Message}");
            }
        }

        /// <summary>
        /// Disables every enabled, non-trigger collider on this object and its children, counting
        /// each one. Triggers are left enabled.
        /// </summary>
        private void DisableOwnCollidersForRemoval()
        {
            try
            {
                Collider[] ownColliders = GetComponentsInChildren<Collider>();
                foreach (Collider col in ownColliders)
                {
                    if (col != null && col.enabled && !col.isTrigger)
                    {
                        col.enabled = false;
                        DebugOwnCollidersDisabled++;
                    }
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"AVIATION_DESTRUCTION: disabling own colliders threw (continuing): {ex.Message}");
            }
        }

        internal int DebugBreakupChunks { get; private set; }

        /// <summary>
        /// _removalPending is cleared first, so later calls return early and the breakup and
        /// destroy happen once. The instance leaves s_instances before the breakup runs. The
        /// breakup gets the captured velocities and the time elapsed since capture, clamped to at
        /// least 0; for example, captured at 12.0 and removed at 12.4, it gets 0.4. A breakup
        /// failure is logged and the object is still destroyed.
        /// </summary>
        private void RemoveDestroyedAircraft()
        {
            if (!_removalPending)
            {
                return;
            }
            _removalPending = false;
            s_instances.Remove(this);
            try
            {
                float nowForSpin = DebugBreakupClock != null ? DebugBreakupClock() : Time.time;
                DebugBreakupChunks = AviationBreakup.Spawn(
                    transform,
                    _rb != null ? _rb.worldCenterOfMass : transform.position,
                    _breakupLinearVelocity,
                    _breakupAngularVelocity,
                    Mathf.Max(0f, nowForSpin - _breakupCapturedAt),
                    name);
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"AVIATION_BREAKUP: breakup step threw (removal continues): {ex.Message}");
            }
            // Destroy is used in play mode. DestroyImmediate is used otherwise, such as in
            // edit-mode tests.
            if (Application.isPlaying)
            {
                Destroy(gameObject);
            }
            else
            {
                DestroyImmediate(gameObject);
            }
        }

        // Debug/test only: drive the pending removal to its fail-closed exhaustion inside one synchronous step.
        public void DebugFlushPendingRemoval()
        {
            // Makes up to five ProcessPendingRemoval calls (steps 0 to 4) and stops early once
            // removal has happened. This is enough to use up retries or reach the held state in
            // one call.
            for (int step = 0; step <= 4 && _removalPending; step++)
            {
                ProcessPendingRemoval();
            }
        }

        // Runs exactly one ProcessPendingRemoval tick.
        public void DebugStepPendingRemoval()
        {
            ProcessPendingRemoval();
        }

        /// <summary>
        /// Stays true while the hull is held waiting for the pilot attachment to clear.
        /// </summary>
        public bool DebugRemovalPending
        {
            get
            {
                return _removalPending;
            }
        }

        /// <summary>
        /// Falls back to the centre of mass (or the transform position) when the hit point is
        /// missing, non-finite, or farther than MaxPlausibleFeedbackDistanceMeters from that
        /// centre.
        /// </summary>
        private Vector3 ResolveFeedbackPosition(Vector3? hitPoint)
        {
            Vector3 center = _rb != null ? _rb.worldCenterOfMass : transform.position;
            if (!hitPoint.HasValue)
            {
                return center;
            }
            Vector3 p = hitPoint.Value;
            if (!IsFiniteNumber(p.x) || !IsFiniteNumber(p.y) || !IsFiniteNumber(p.z))
            {
                return center;
            }
            if (Vector3.Distance(p, center) > MaxPlausibleFeedbackDistanceMeters)
            {
                return center;
            }
            return p;
        }

        /// <summary>
        /// Falls back to world up when the normal is missing or non-finite, or when its squared
        /// length is at or below 0.0001, a length of 0.01 or less. Otherwise it returns the
        /// unit-length normal.
        /// </summary>
        private static Vector3 ResolveFeedbackNormal(Vector3? hitNormal)
        {
            if (!hitNormal.HasValue)
            {
                return Vector3.up;
            }
            Vector3 n = hitNormal.Value;
            if (!IsFiniteNumber(n.x) || !IsFiniteNumber(n.y) || !IsFiniteNumber(n.z))
            {
                return Vector3.up;
            }
            if (n.sqrMagnitude <= 0.0001f)
            {
                return Vector3.up;
            }
            return n.normalized;
        }

        /// <summary>
        /// Feedback is only cosmetic. It is skipped when no health was lost, when the severity
        /// computed against MaxHealth is zero, or when there is no presentation component. Any
        /// exception is logged and never reaches the damage path.
        /// </summary>
        private void TriggerDamageFeedbackSafely(float actualHealthLoss, Vector3? hitPoint, Vector3? hitNormal)
        {
            if (actualHealthLoss <= 0f)
            {
                return; // an ignored/clamped-to-zero event implies no health was lost, so no feedback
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
            catch (System.Exception ex)
            {
                Debug.LogWarning($"AVIATION_DAMAGE_FEEDBACK_ERROR (cosmetic-only, health unaffected): {ex.Message}");
            }
        }

        /// <summary>
        /// The health ratio is forced to 0 when maxHealth is zero or negative. The default branch
        /// covers any classification other than the four named ones and reports "Disabled".
        /// </summary>
        public static string DescribeAirframeCondition(float health, float maxHealth)
        {
            float ratio = maxHealth > 0f ? health / maxHealth : 0f;
            switch (AviationMath.ClassifyAirframeCondition(ratio))
            {
                case AviationMath.AirframeCondition.Sound:
                    return "Sound";
                case AviationMath.AirframeCondition.Worn:
                    return "Worn";
                case AviationMath.AirframeCondition.Damaged:
                    return "Damaged";
                case AviationMath.AirframeCondition.BadlyDamaged:
                    return "Badly damaged";
                default:
                    return "Disabled";
            }
        }

        public int DebugImpactCandidateCallCount { get; private set; }
        public float DebugLastRawImpactDot { get; private set; }
        public float DebugFirstImpactRawDot { get; private set; }
        public Vector3 DebugFirstImpactNormal { get; private set; }
        public Vector3 DebugFirstImpactPoint { get; private set; }
        public Vector3 DebugFirstImpactRelativeVelocity { get; private set; }
        public Vector3 DebugFirstImpactOwnLinearVelocity { get; private set; }
        public Vector3 DebugFirstImpactOwnAngularVelocity { get; private set; }

        /// <summary>
        /// Counts contact episodes currently tracked, including ones kept while damage is disabled.
        /// </summary>
        public int DebugTrackedImpactEpisodeCount => _impactEpisodes.Count;

        // Key by the owning Rigidbody when present (multi-collider rigs must share one episode identity),
        // the Collider reference as the fallback identity key.
        private static object BuildImpactEpisodeKey(Collision collision)
        {
            // The cast to object lets both key types share the episode dictionary.
            return collision.rigidbody != null ? (object)collision.rigidbody : collision.collider;
        }

        /// <summary>
        /// Runs after each new episode is inserted, so the dictionary exceeds
        /// MaxTrackedImpactEpisodes by at most one at a time. It then evicts the single entry with
        /// the smallest LastActiveStep.
        /// </summary>
        private void PruneImpactEpisodesIfNeeded()
        {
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

        /// <summary>
        /// Each call counts one more active contact for the episode and stamps it with the current
        /// step. A speed of zero or below only updates tracking. Pending candidates are keyed by
        /// episode state, so colliders sharing a rigidbody merge into one entry. Within a step only
        /// the highest speed is kept: contacts at 4 and then 7 m/s leave 7. The default prior has
        /// speed 0, so the first positive speed always wins.
        /// </summary>
        private void RegisterImpactCandidateForKey(object key, float worstApproachSpeed, Vector3 point, Vector3 normal)
        {
            ImpactEpisodeState state;
            if (!_impactEpisodes.TryGetValue(key, out state))
            {
                state = new ImpactEpisodeState();
                _impactEpisodes[key] = state;
                PruneImpactEpisodesIfNeeded();
            }
            state.ActiveContactCount++;
            state.LastActiveStep = _impactEpisodeStepCounter;
            if (worstApproachSpeed <= 0f)
            {
                return;
            }
            PendingImpactCandidate prior;
            _pendingImpactCandidatesThisStep.TryGetValue(state, out prior);
            if (worstApproachSpeed > prior.SpeedMps)
            {
                _pendingImpactCandidatesThisStep[state] = new PendingImpactCandidate { SpeedMps = worstApproachSpeed, Point = point, Normal = normal };
            }
        }

        /// <summary>
        /// Unknown keys are ignored. When the count of active contacts reaches zero, the episode is
        /// dropped. A later contact then starts a new state whose charged speed begins again.
        /// </summary>
        private void RegisterImpactExitForKey(object key)
        {
            ImpactEpisodeState state;
            if (!_impactEpisodes.TryGetValue(key, out state))
            {
                return;
            }
            state.ActiveContactCount--;
            if (state.ActiveContactCount <= 0)
            {
                _impactEpisodes.Remove(key);
            }
        }

        /// <summary>
        /// Contacts with any collider under a Player are ignored entirely, including for episode
        /// tracking.
        /// </summary>
        internal void RegisterImpactCandidate(Collision collision)
        {
            DebugImpactCandidateCallCount++;
            if (collision == null)
            {
                return;
            }
            if (collision.collider != null && collision.collider.GetComponentInParent<Player>() != null)
            {
                return;
            }
            object key = BuildImpactEpisodeKey(collision);

            // Keep episode start/end tracking even while damage is gated, just without charging any damage.
            if (!AviationConfig.DamageEnabled)
            {
                RegisterImpactCandidateForKey(key, 0f, Vector3.zero, Vector3.up);
                return;
            }
            int contactCount = collision.contactCount;
            float worstRawDot = 0f;
            Vector3 worstContactPoint = Vector3.zero;
            Vector3 worstNormal = Vector3.up;
            for (int i = 0; i < contactCount; i++)
            {
                ContactPoint contact = collision.GetContact(i);
                Vector3 normal = contact.normal;
                // The dot of relative velocity with the contact normal is the closing speed along
                // the normal. The worst value starts at 0, so only positive dots can become the
                // candidate.
                float rawDot = Vector3.Dot(collision.relativeVelocity, normal);
                if (!IsFiniteNumber(rawDot))
                {
                    continue;
                }
                DebugLastRawImpactDot = rawDot;
                // Only the very first finite contact since this component began is captured for
                // debugging; later impacts leave it unchanged.
                if (!_debugFirstImpactCaptured)
                {
                    _debugFirstImpactCaptured = true;
                    DebugFirstImpactRawDot = rawDot;
                    DebugFirstImpactNormal = normal;
                    DebugFirstImpactPoint = contact.point;
                    DebugFirstImpactRelativeVelocity = collision.relativeVelocity;
                    DebugFirstImpactOwnLinearVelocity = _rb != null ? _rb.linearVelocity : Vector3.zero;
                    DebugFirstImpactOwnAngularVelocity = _rb != null ? _rb.angularVelocity : Vector3.zero;
                }
                if (rawDot > worstRawDot)
                {
                    worstRawDot = rawDot;
                    worstContactPoint = contact.point;
                    worstNormal = normal;
                }
            }
            RegisterImpactCandidateForKey(key, worstRawDot, worstContactPoint, worstNormal);
        }

        internal void RegisterImpactExit(Collision collision)
        {
            if (collision == null)
            {
                return;
            }
            RegisterImpactExitForKey(BuildImpactEpisodeKey(collision));
        }

        /// <summary>
        /// Test hooks keyed by a string obstacle id. Negative speeds are clamped to 0, which only
        /// tracks the episode without charging.
        /// </summary>
        public void DebugRegisterImpactCandidate(float normalClosingSpeedMps, string obstacleId)
        {
            RegisterImpactCandidateForKey(obstacleId, Mathf.Max(0f, normalClosingSpeedMps), transform.position, Vector3.up);
        }

        public void DebugRegisterImpactCandidateAtPoint(float normalClosingSpeedMps, string obstacleId, Vector3 point)
        {
            RegisterImpactCandidateForKey(obstacleId, Mathf.Max(0f, normalClosingSpeedMps), point, Vector3.up);
        }

        public void DebugRegisterImpactExit(string obstacleId)
        {
            RegisterImpactExitForKey(obstacleId);
        }

        /// <summary>
        /// Runs once per physics step and advances the episode step counter. During the spawn grace
        /// period, that step's candidates are discarded rather than deferred. Each episode charges
        /// only the increase above its ratcheted worst speed. For example, with 6 already charged
        /// and a candidate at 9, IncrementalImpactDamage(9, 6, ...) is charged and the ratchet
        /// moves to 9; a later 8 charges nothing. All increments in the step are applied as one
        /// ApplyDamage.
        /// </summary>
        private void ApplyPendingImpactDamage(float dt)
        {
            _impactEpisodeStepCounter++;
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
            float worstSpeed = 0f;
            float largestDamage = 0f;
            Vector3 worstPoint = Vector3.zero;
            Vector3 worstNormal = Vector3.up;
            foreach (System.Collections.Generic.KeyValuePair<ImpactEpisodeState, PendingImpactCandidate> kvp in _pendingImpactCandidatesThisStep)
            {
                PendingImpactCandidate candidate = kvp.Value;
                float speed = candidate.SpeedMps;
                if (!IsFiniteNumber(speed) || speed <= 0f)
                {
                    continue;
                }
                ImpactEpisodeState state = kvp.Key;
                state.LastActiveStep = _impactEpisodeStepCounter;
                if (speed <= state.ChargedNormalSpeedMps)
                {
                    continue; // charge only the deterioration above this episode's ratcheted worst speed, never a re-charge after recovery
                }
                float damage = AviationMath.IncrementalImpactDamage(speed, state.ChargedNormalSpeedMps, AviationConfig.ImpactDamageThresholdMps, AviationConfig.ImpactDamagePerMpsAboveThreshold);
                // The ratchet moves even when the increment is zero, so a speed below the
                // threshold still raises the baseline.
                state.ChargedNormalSpeedMps = speed;
                if (damage <= 0f)
                {
                    continue;
                }
                totalDamage += damage;
                worstSpeed = Mathf.Max(worstSpeed, speed);
                if (damage > largestDamage) // track the candidate credited with the largest single-candidate increment, for honest attribution on a shared ApplyDamage
                {
                    largestDamage = damage;
                    worstPoint = candidate.Point;
                    worstNormal = candidate.Normal;
                }
            }
            _pendingImpactCandidatesThisStep.Clear();
            if (totalDamage <= 0f)
            {
                return;
            }
            // The detail reports the highest speed charged this step. The point and normal come
            // from the candidate with the largest single increment.
            ApplyDamage(totalDamage, "impact", string.Format("normalClosingSpeedMps={0:F2}", worstSpeed), worstPoint, worstNormal);
        }

        public void DebugResetNoisePulseTimer()
        {
            // Sets the timer to the full interval from config.
            _noisePulseTimer = AviationConfig.NoisePulseIntervalSeconds;
        }

        public Vector3 DebugLastNoisePulseOrigin { get; private set; }
        public float DebugLastNoisePulseRadiusMeters { get; private set; }
        public int DebugLastNoiseEligibleCount { get; private set; }
        public int DebugLastNoiseReactingCount { get; private set; }
        public int DebugNoisePulseCount { get; private set; }
        public int DebugNoisePassiveMobsSkipCount { get; private set; }

        /// <summary>
        /// Returns a delegate that always gives the fixed result.
        /// </summary>
        public static System.Func<bool> DebugMakeNoiseReactor(bool result)
        {
            return () => result;
        }

        /// <summary>
        /// Matches the listed monster factions, the boss faction and the faction with numeric value
        /// 13.
        /// </summary>
        private static bool IsHostileMonsterFaction(Character.Faction faction)
        {
            return faction == Character.Faction.ForestMonsters || faction == Character.Faction.Undead || faction == Character.Faction.Demon || faction == Character.Faction.MountainMonsters || faction == Character.Faction.SeaMonsters || faction == Character.Faction.PlainsMonsters || faction == Character.Faction.Boss || faction == Character.Faction.MistlandsMonsters || faction == (Character.Faction)13;
        }

        // Recomputes eligibility for an explicitly supplied candidate without needing a full engine-pulse scan.
        // Safe to call with a null/destroyed target (returns false).
        public bool RecheckNoiseEligibilityNow(BaseAI ai)
        {
            // A set debug override replaces the whole check.
            if (DebugRecheckNoiseEligibilityOverride != null)
            {
                return DebugRecheckNoiseEligibilityOverride(ai);
            }
            // Noise is ignored when it is disabled in config or when the PassiveMobs global key is set.
            if (!AviationConfig.NoiseEnabled || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.PassiveMobs)))
            {
                return false;
            }
            if (ai == null)
            {
                return false;
            }
            // A BaseAI without a Character on the same object is never eligible.
            Character ch = ai.GetComponent<Character>();
            if (ch == null)
            {
                return false;
            }
            MonsterAI ma = ai as MonsterAI;
            bool hasStaticTarget = ma != null && ma.GetStaticTarget() != null;
            bool stillAggravatable = ai.IsAggravatable() && !ai.IsAggravated();
            bool hasPreexistingTarget = ai.GetTargetCreature() != null || hasStaticTarget;
            ZNetView zn = ch.GetComponent<ZNetView>();
            // Only the peer that owns the creature's network view may react; others get false.
            if (zn == null || !zn.IsValid() || !zn.IsOwner())
            {
                return false;
            }
            // The radius comes from the current engine state, rpm, drowned flag and structural
            // state, between the idle and full noise ranges. Distance is measured to the engine
            // anchor.
            float radius = AviationMath.EngineNoiseRadiusMeters(_engineState, _engineRpm01, _engineDrowned, IsStructurallyDisabled, AviationConfig.NoiseIdleRangeMeters, AviationConfig.NoiseFullRangeMeters);
            float distance = Vector3.Distance(ai.transform.position, EngineAnchor.position);
            return AviationMath.IsEligibleNoiseTarget(true, ch.IsDead(), ch.IsPlayer(), ch.IsTamed(), IsHostileMonsterFaction(ch.GetFaction()), hasPreexistingTarget, stillAggravatable, distance, radius);
        }

        // Deterministic test double for the noise eligibility recheck.
        public static System.Func<BaseAI, bool> DebugMakeFixedRecheckResult(bool result)
        {
            // Returns a delegate that ignores its argument and always gives the fixed result.
            return _ => result;
        }

        /// <summary>
        /// The real world scan behind the noise pulse: every live creature with a BaseAI, with
        /// the same inputs RecheckNoiseEligibilityNow computes and its distance to the origin.
        /// The pulse itself applies the radius and the eligibility rules.
        /// </summary>
        private System.Collections.Generic.IEnumerable<NoiseCandidate> RealNoiseCandidates(Vector3 origin)
        {
            // A snapshot, so a reaction during the pulse cannot disturb the enumeration.
            var candidates = new System.Collections.Generic.List<NoiseCandidate>();
            // Every non-null character with a BaseAI becomes a candidate. Distance and eligibility
            // are not filtered here.
            foreach (Character ch in Character.GetAllCharacters())
            {
                if (ch == null)
                {
                    continue;
                }
                BaseAI ai = ch.GetComponent<BaseAI>();
                if (ai == null)
                {
                    continue;
                }
                MonsterAI ma = ai as MonsterAI;
                ZNetView zn = ch.GetComponent<ZNetView>();
                // IsLocallyOwned reflects ownership at snapshot time. The Reactor checks it again
                // through RecheckNoiseEligibilityNow before alerting.
                candidates.Add(new NoiseCandidate
                {
                    HasAi = true,
                    IsDead = ch.IsDead(),
                    IsPlayer = ch.IsPlayer(),
                    IsTamed = ch.IsTamed(),
                    IsHostileFaction = IsHostileMonsterFaction(ch.GetFaction()),
                    HasExistingTarget = ai.GetTargetCreature() != null || (ma != null && ma.GetStaticTarget() != null),
                    IsAggravatableAndNotYetAggravated = ai.IsAggravatable() && !ai.IsAggravated(),
                    AlreadyAlerted = ai.IsAlerted(),
                    DistanceMeters = Vector3.Distance(ai.transform.position, origin),
                    // The recheck right before the reaction also keeps it to the creature's owner,
                    // the only peer that may change its state.
                    Reactor = () =>
                    {
                        // The reaction counts only if the creature is actually alerted after Alert
                        // is called.
                        if (ai == null || !RecheckNoiseEligibilityNow(ai))
                        {
                            return false;
                        }
                        ai.Alert();
                        return ai.IsAlerted();
                    },
                    Ai = ai,
                    IsLocallyOwned = zn != null && zn.IsValid() && zn.IsOwner()
                });
            }
            // The built list is returned, so callers enumerate the snapshot and not the live
            // character set.
            return candidates;
        }
    }
}
