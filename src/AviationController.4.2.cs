/*
 * Runs the aircraft's fixed-step loop together with its wreck decay, save and restore, refuelling
 * and flight-recorder plumbing. FixedUpdate reads pilot inputs or forces the parked safe state,
 * then opens or closes a recorder on mount and dismount edges. It then runs one physics step
 * inside the recorder's begin, end, sample and tick calls. AssessWreckDecay asks the decay clock
 * for a gate and applies submerged, partial and rain damage, which can begin destruction.
 * Refuelling goes through RequestRefuel, then CompleteRefuel, with PeekRefuel as a read-only
 * preview; all three share the same gate helpers. Fuel events reach the live recorder or wait in a
 * 16-entry queue, and SafeRecorderCall nulls the shared _recorder field on any exception.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimAviation.BlackBox;

namespace ValheimAviation
{
    public partial class AviationController : MonoBehaviour, IDestructible
    {
        /// <summary>
        /// One unmanned-wreck decay step. Skipped while destroyed or untracked. Logs flips in
        /// water-sample availability and in the submerged/partial/rain eligibility, applies the
        /// pending submerged decay plus partial and rain weathering, and begins destruction
        /// when health reaches zero. Any exception is logged once and swallowed.
        /// </summary>
        /// <param name="overallImmersion01">Whole-hull wet fraction.</param>
        /// <param name="upperImmersion01">Upper bound of the wet fraction including the
        /// parts whose water samples were unavailable.</param>
        private void AssessWreckDecay(float overallImmersion01, float upperImmersion01)
        {
            try
            {
                // This guard runs before the decay clock is read, so a torn-down or untracked
                // instance keeps its decay state exactly as it was, with no rebase.
                if (_destroyed || string.IsNullOrEmpty(PersistentId)
                    || !AviationPersistenceRuntime.IsLiveTracked(PersistentId))
                {
                    return; // teardown/untracked: never tick, apply, or rebase.
                }

                double nowWorld;
                WreckDecaySettings settings;
                // Evaluate returns the gate and also hands back the current world time and the
                // decay settings as out values. Only the Disabled and Active branches below use
                // those values.
                AviationWreckDecayClock.Gate gate = AviationWreckDecayClock.Evaluate(
                    out nowWorld, out settings);

                // Samples flipping available <-> unknown is logged independently of the gate.
                bool samplesUnavailableNow = upperImmersion01
                    > overallImmersion01 + 1e-6f;
                // A log line is written only when availability changes, tracked in
                // _wreckDecaySamplesWereUnavailable. For example, overall 0.40 and upper 0.55
                // count as unavailable, while an upper value within 1e-6 of the overall counts as
                // available. The tolerance stops float noise from toggling the flag.
                if (samplesUnavailableNow != _wreckDecaySamplesWereUnavailable)
                {
                    _wreckDecaySamplesWereUnavailable = samplesUnavailableNow;
                    // The post-increment logs only the first 30 flips counted by this counter;
                    // after that, flips still update the flag but write nothing.
                    if (s_wreckDecayUnavailableLogs++ < 30)
                    {
                        Debug.Log(samplesUnavailableNow
                            ? string.Format(
                                "AVIATION_DECAY: aircraft {0}: water samples UNAVAILABLE "
                                + "for part of the airframe (no water volume and the zone is not "
                                + "loaded/ready; answered immersion {1:F2}, up to {2:F2} with the unknown "
                                + "parts) - this is NOT dry recovery: confirmed eligibility ({3}) and "
                                + "history ({4:F0} world s) are held.",
                                PersistentId, overallImmersion01, upperImmersion01,
                                _wreckDecay.State.Eligible, _wreckDecay.State.ExposureSeconds)
                            : string.Format(
                                "AVIATION_DECAY: aircraft {0}: water samples available "
                                + "again (immersion {1:F2}); assessment resumes (eligible={2}).",
                                PersistentId, overallImmersion01,
                                _wreckDecay.State.Eligible));
                    }
                }

                // With decay disabled, the clock is rebased to the current world time. An existing
                // assessment is refreshed with partial enabled and rain disabled, so eligibility
                // keeps following immersion. This branch returns before any damage is applied.
                if (gate == AviationWreckDecayClock.Gate.Disabled)
                {
                    _wreckDecay.Rebase(nowWorld);
                    if (_wreckDecay.State.HasAssessment)
                    {
                        _wreckDecay.AssessRange(nowWorld, overallImmersion01, upperImmersion01,
                            true, default(RainSample), false);
                    }

                    return;
                }

                // Any gate other than Disabled or Active returns here without assessing, rebasing
                // or damaging.
                if (gate != AviationWreckDecayClock.Gate.Active)
                {
                    return;
                }

                // The three flags are captured before AssessRange so their flips can be detected
                // and logged once it has run.
                bool wasEligible = _wreckDecay.State.Eligible;
                bool wasPartial = _wreckDecay.State.PartialEligible;
                bool wasRain = _wreckDecay.State.RainEligible;

                // A real rain sample is built only when rain weathering is enabled; otherwise the
                // default sample is passed along with RainEnabled false.
                RainSample rain = settings.RainEnabled
                    ? BuildRainSample() : default(RainSample);

                // When AssessRange reports false, the step ends before any eligibility logging or
                // damage.
                if (!_wreckDecay.AssessRange(nowWorld, overallImmersion01, upperImmersion01,
                    settings.PartialEnabled, rain, settings.RainEnabled))
                {
                    return;
                }

                // The local st goes by ref into the Apply calls and is assigned back to State
                // after them. The updated decay values are stored only if the step reaches that
                // assignment.
                WreckDecayState st = _wreckDecay.State;

                // Because of the short-circuit &&, the shared s_wreckDecayLogs counter advances
                // only on an actual flip. The rain, partial and submerged messages together are
                // capped at 40.
                if (st.RainEligible != wasRain && s_wreckDecayLogs++ < 40)
                {
                    Debug.Log(string.Format(
                        "AVIATION_DECAY: aircraft {0} {1} (rain exposure {2:F0} world s, "
                        + "rain wear applied so far {3:F1} HP).",
                        PersistentId, st.RainEligible
                            ? "CONFIRMED parked in rain - rain weathering "
                              + "exposure now accruing (exposed share "
                              + rain.ExposedShare01.ToString("F2") + ", never below "
                              + settings.RainFloorHealth.ToString("F0") + " HP)"
                            : "rain weathering paused (dry, roofed, moving, piloted, in water, "
                              + "or weather/shelter data unavailable)",
                        st.RainExposureSeconds, st.RainDamageApplied));
                }

                // The partial-immersion flip is logged with the same shared cap and the current
                // immersion.
                if (st.PartialEligible != wasPartial && s_wreckDecayLogs++ < 40)
                {
                    Debug.Log(string.Format(
                        "AVIATION_DECAY: aircraft {0} {1} (immersion {2:F2}; partial exposure "
                        + "{3:F0} world s, weathering applied so far {4:F1} HP).",
                        PersistentId, st.PartialEligible
                            ? "CONFIRMED partially submerged - weathering "
                              + "exposure now accruing (never below "
                              + settings.PartialFloorHealth.ToString("F0") + " HP)"
                            : "weathering paused (no longer partially submerged, "
                              + "deep-submerged takes over, or the world clock moved "
                              + "backwards)",
                        overallImmersion01,
                        st.PartialExposureSeconds, st.PartialDamageApplied));
                }

                // The submerged-eligibility flip message includes the grace and duration settings,
                // so the log shows how long until decay expires.
                if (st.Eligible != wasEligible && s_wreckDecayLogs++ < 40)
                {
                    Debug.Log(string.Format(
                        "AVIATION_DECAY: aircraft {0} {1} (immersion {2:F2}; exposure {3:F0} "
                        + "world s, grace {4:F0} s then {5:F0} s to expire; decay applied so "
                        + "far {6:F1} HP).",
                        PersistentId, st.Eligible
                            ? "CONFIRMED submerged - decay exposure now accruing"
                            : "decay paused (no longer substantially submerged, or the "
                              + "world clock moved backwards - "
                              + "must be re-confirmed)",
                        overallImmersion01, st.ExposureSeconds,
                        settings.GraceSeconds, settings.DurationSeconds,
                        st.DamageApplied));
                }

                // Health is captured once, before all three damage kinds, and every damage log
                // below uses it as its "before" value.
                float healthBefore = _health;

                // Pending submerged pulses are withheld while the local player is piloting.
                float applied = AviationWreckDecay.ApplyPending(
                    ref _health, ref st, settings,
                    AviationWreckDecay.Pending(in st, settings) > 0
                    && IsPilotedByLocalPlayer());
                // Partial and rain weathering run only while health stays above zero. The order is
                // fixed: submerged pulses first, then partial, then rain.
                float partially = _health > 0f
                    ? AviationWreckDecay.ApplyPartial(ref _health, ref st, settings) : 0f;
                float weathered = _health > 0f
                    ? AviationWreckDecay.ApplyRain(ref _health, ref st, settings) : 0f;

                // The mutated copy is stored back only after all three Apply calls, so they see
                // each other's changes through st.
                _wreckDecay.State = st;

                // Partial and rain damage are logged with destroyed=false; in this method only the
                // submerged path can begin destruction.
                if (partially > 0f)
                {
                    LogDamageEvent("aircraftDamaged", "weathering:partial", partially,
                        partially, healthBefore, _health, false);
                }
                if (weathered > 0f)
                {
                    LogDamageEvent("aircraftDamaged", "weathering:rain", weathered,
                        weathered, healthBefore, _health, false);
                }
                // With no submerged damage this step, nothing else is logged and no destruction
                // check runs.
                if (applied <= 0f)
                {
                    return;
                }

                // Destroyed means health ended at or below zero after all three Apply calls in
                // this step.
                bool destroyed = _health <= 0f;
                LogDamageEvent("aircraftDamaged", "decay:submerged", applied, applied,
                    healthBefore, _health, destroyed);
                if (destroyed)
                {
                    BeginDestruction("decay:submerged exposure");
                }
            }
            catch (Exception ex)
            {
                // A failing decay step must never abort the physics step that called it.
                if (!_wreckDecayThrewLogged)
                {
                    // The flag makes only the first exception for this instance produce a warning;
                    // later failures are swallowed silently.
                    _wreckDecayThrewLogged = true;
                    Debug.LogWarning("AVIATION_DECAY: decay step threw (physics unaffected; "
                        + "skipped): " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Captures this live instance's durable physical state, or null when it cannot. The
        /// position/rotation read rb.position/rb.rotation; velocity is
        /// deliberately excluded; the restore zeroes it.
        /// </summary>
        internal AviationAircraftState? CaptureState()
        {
            // No snapshot is produced for a destroyed aircraft or one without a rigidbody, and
            // callers get null.
            if (_destroyed || _rb == null)
            {
                return null;
            }

            Vector3 p = _rb.position;
            Quaternion q = _rb.rotation;
            // The snapshot holds the pose, health, fuel, flooding, drowned engine and the full
            // wreck-decay state, which is enough for RestoreState to rebuild the parked aircraft.
            return new AviationAircraftState
            {
                X = p.x, Y = p.y, Z = p.z,
                Qx = q.x, Qy = q.y, Qz = q.z, Qw = q.w,
                Health = _health, FuelUnits = _fuelUnits,
                FloodedFraction01 = _floodedFraction, EngineDrowned = _engineDrowned,
                Decay = _wreckDecay.State,
            };
        }

        /// <summary>
        /// Applies a validated saved state. Validation precedes any mutation; a zero-health
        /// (destroyed) state is refused ("why" set, nothing changed). The engine is left
        /// stopped and the aircraft parked.
        /// </summary>
        internal bool RestoreState(AviationAircraftState s, out string why)
        {
            // why stays null on success and is set on every refusal path.
            why = null;
            if (_destroyed || _rb == null) { why = "aircraft is destroyed or has no rigidbody"; return false; }
            // s is passed by ref, so whatever the validator leaves in it is what gets applied
            // below; a refusal leaves the aircraft untouched.
            if (!AviationRecordFormat.TryValidateState(ref s,
                AviationConfig.MaxHealth, AviationConfig.FuelCapacityUnits, out why))
            {
                return false;
            }

            // This check comes after validation, so a zero-health state is refused here even when
            // the validator accepts it.
            if (s.Health <= 0f)
            {
                why = "zero-health (destroyed) aircraft is never restored";
                return false;
            }

            Vector3 pos = new Vector3(s.X, s.Y, s.Z);
            Quaternion rot = new Quaternion(s.Qx, s.Qy, s.Qz, s.Qw);
            // Place both the visual transform and the Rigidbody.
            transform.SetPositionAndRotation(pos, rot);
            // The rigidbody is set as well as the transform, and both velocities are zeroed, so
            // the aircraft starts at rest at the saved pose.
            _rb.position = pos;
            _rb.rotation = rot;
            _rb.linearVelocity = Vector3.zero;
            _rb.angularVelocity = Vector3.zero;

            _health = s.Health;
            _fuelUnits = s.FuelUnits;
            _engineDrowned = s.EngineDrowned;
            _floodedFraction = s.FloodedFraction01;
            // The fully-flooded marker follows the restored fraction with a 0.999 threshold:
            // 0.9995 sets it and 0.998 clears it.
            _wasFullyFloodedForTransition = _floodedFraction >= 0.999f;
            _wreckDecay.Restore(s.Decay);

            // The engine always restarts from Stopped with zero timer, rpm and throttle, whatever
            // state was running when the snapshot was taken.
            _engineState = AviationMath.EngineLifecycleState.Stopped;
            _engineStateTimer = 0.0f;
            _engineRpm01 = 0.0f;
            _throttle01 = 0.0f;
            // Reset the engine interaction debounce and clear every transient input so the
            // aircraft starts parked.
            _lastEngineInteractionAccepted = double.NegativeInfinity;
            EnterUnattendedSafeState();
            // SyncTransforms pushes the new transform to the physics engine at once, so physics
            // queries before the next simulation step see the restored pose.
            Physics.SyncTransforms();
            return (true);
        }

        /// <summary>
        /// World position of the fuel tank: the "FuelTankInteractionPoint" child if present,
        /// otherwise the mesh-bounds center (or position) of the "Frame_FuelTank_Copper"
        /// descendant, otherwise the aircraft's own position.
        /// </summary>
        public Vector3 FuelTankWorldPosition
        {
            get
            {
                // transform.Find with a plain name looks only at direct children, so the
                // interaction point must be a child of this object.
                Transform fuelChild = transform.Find("FuelTankInteractionPoint");
                if (fuelChild != null)
                {
                    return (fuelChild.position);
                }

                Transform fuelTankObject = FindByName("Frame_FuelTank_Copper");
                if (fuelTankObject != null)
                {
                    MeshRenderer mr = fuelTankObject.GetComponent<MeshRenderer>();
                    // The renderer's bounds centre is in world space and marks the visible middle
                    // of the tank mesh rather than the object's pivot.
                    if (mr != null) { return (mr.bounds.center); }
                    return (fuelTankObject.position);
                }

                return (transform.position);
            }
        }

        // Basic refusals shared by RequestRefuel, CompleteRefuel and PeekRefuel:
        // fuel disabled or ineligible player. True when the request was rejected.
        private bool RefuelRejectedBasic(bool playerEligible, out string result,
            out RefuelOutcome outcome)
        {
            // The defaults mean "not rejected". Fuel-disabled is checked first, so it is reported
            // even when the player is also ineligible.
            result = null;
            outcome = RefuelOutcome.Accepted;
            if (!AviationConfig.FuelEnabled)
            {
                result = "fuel disabled";
                outcome = RefuelOutcome.RejectedDisabled;
                return true;
            }

            if (!playerEligible)
            {
                result = "not eligible (too far / wrong player state)";
                outcome = RefuelOutcome.RejectedIneligible;
                return true;
            }

            return false;
        }

        // Stock rejections: misconfigured amount per item, a full tank, no inventory,
        // and no fuel item in the inventory. On success the matching item is returned.
        private bool RefuelRejectedStock(Inventory inventory, out string result,
            out RefuelOutcome outcome, out ItemDrop.ItemData match)
        {
            result = null;
            outcome = RefuelOutcome.Accepted;
            match = null;
            // The per-item amount is read from config on each call, so a config change takes
            // effect on the next request or completion.
            float addAmount = AviationConfig.FuelUnitsPerItem;
            if (addAmount <= 0.0f)
            {
                result = "fuel-per-item is misconfigured (<= 0) - refuelling disabled until corrected";
                outcome = RefuelOutcome.RejectedInvalidUnitsPerItem;
                return true;
            }

            // The tank counts as full if one whole item would overflow it, with a 0.0001
            // tolerance. With capacity 100 and 25 per item, 75 is accepted (100 ≤ 100.0001) and
            // 75.5 is rejected (100.5). A partial item never fits.
            if (_fuelUnits + addAmount > AviationConfig.FuelCapacityUnits + 0.0001f)
            {
                result = TankFullMessage;
                outcome = RefuelOutcome.RejectedTankFull;
                return true;
            }

            // The inventory is checked after the tank, so a full tank is reported even when no
            // inventory was passed.
            if (inventory == null)
            {
                result = "no inventory";
                outcome = RefuelOutcome.RejectedNoInventory;
                return true;
            }

            // The first fuel item in GetAllItems order is the one chosen and later removed.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (IsFuelItem(item)) { match = item; break; }
            }

            if (match == null)
            {
                result = NoFuelItemMessage;
                outcome = RefuelOutcome.RejectedNoItem;
                return true;
            }

            return false;
        }

        // Starts a refuel: the basic gates, the repeat guard, and the stock gates.
        // Mutates nothing but the repeat-guard timestamp.
        public bool RequestRefuel(Inventory inventory, bool hold, bool playerEligible, out string result, out RefuelOutcome outcome)
        {
            if (RefuelRejectedBasic(playerEligible, out result, out outcome))
            {
                return false;
            }

            // The repeat guard compares the engine clock with the last accepted refuel time using
            // a 0.5 interval. A refusal is worded as held or too-soon depending on hold.
            if (!AviationMath.InteractionAccepted(hold, _engineClockSeconds, _lastFuelInteractionAccepted,
                0.5))
            {
                result = hold ? "held interaction ignored" : "repeat too soon";
                outcome = RefuelOutcome.RejectedHeldOrRepeat;
                return false;
            }

            RefuelOutcome stockRejected;
            ItemDrop.ItemData matchUnused;
            // The matched item is discarded here; an item is consumed only by CompleteRefuel.
            if (RefuelRejectedStock(inventory, out result, out stockRejected, out matchUnused))
            {
                outcome = stockRejected;
                return false;
            }

            // The timestamp moves only when every gate passes, so a rejected attempt does not
            // restart the repeat window.
            _lastFuelInteractionAccepted = _engineClockSeconds;
            result = "refuelling started";
            outcome = RefuelOutcome.Started;
            return true;
        }

        // Completion: the same basic and stock gates re-read, then one fuel item is removed
        // and the capped amount added.
        public bool CompleteRefuel(Inventory inventory, bool playerEligible,
            out string result, out RefuelOutcome outcome)
        {
            // Completion re-runs the basic and stock gates because the tank, inventory or
            // eligibility may have changed since the request. The repeat guard is not re-checked.
            if (RefuelRejectedBasic(playerEligible, out result, out outcome))
            {
                return (false);
            }

            RefuelOutcome stockRejected;
            ItemDrop.ItemData match;
            if (RefuelRejectedStock(inventory, out result, out stockRejected, out match))
            {
                outcome = stockRejected;
                return (false);
            }

            float addAmount = AviationConfig.FuelUnitsPerItem;
            // If removal fails, nothing has been added, the tank stays unchanged, and the result
            // is reported as no item.
            if (!inventory.RemoveOneItem(match))
            {
                result = "the fuel item could not be removed from the inventory";
                outcome = RefuelOutcome.RejectedNoItem;
                return (false);
            }

            // The stock gate already guaranteed a fit within 0.0001, so the clamp trims at most
            // that excess. For example, 75.00005 + 25 becomes 100.
            _fuelUnits = Mathf.Clamp(_fuelUnits + addAmount, 0.0f, AviationConfig.FuelCapacityUnits);
            // The log is written after the tank changes, so the "now" figure in the log line shows
            // the new level.
            LogFuelEvent("fuelRefuelled", string.Format("+{0:F2} units from {1}", addAmount, FuelItemName));
            result = "refuelled";
            outcome = RefuelOutcome.Accepted;
            return (true);
        }

        /// <summary>
        /// Same basic gates and stock checks as CompleteRefuel,
        /// with NO mutation.
        /// </summary>
        public bool PeekRefuel(Inventory inventory, bool playerEligible,
            out string result, out RefuelOutcome outcome)
        {
            if (RefuelRejectedBasic(playerEligible, out result, out outcome))
            {
                return (false);
            }

            RefuelOutcome stockRejected;
            ItemDrop.ItemData match;
            if (RefuelRejectedStock(inventory, out result, out stockRejected, out match))
            {
                outcome = stockRejected;
                return (false);
            }

            // Success reports the same Started outcome that a successful RequestRefuel returns.
            result = "ok";
            outcome = RefuelOutcome.Started;
            return (true);
        }

        /// <summary>
        /// The fuel amount after adding one item's worth, clamped to [0, FuelCapacityUnits],
        /// without touching the inventory or the tank.
        /// </summary>
        public float FuelUnitsAfterOneBottle
        {
            get
            {
                // With capacity 100 and 25 per item, a tank at 90 reads 100. A non-positive
                // per-item value can only lower the result, and it is floored at 0.
                return (Mathf.Clamp(
                    _fuelUnits + AviationConfig.FuelUnitsPerItem,
                    0.0f, AviationConfig.FuelCapacityUnits));
            }
        }

        /// <summary>
        /// Count of fuel events queued while no recorder existed (between
        /// flights).
        /// </summary>
        public int DebugPendingFuelEventCount { get { return (_pendingFuelEventsForNextFlight.Count); } }

        private void LogFuelEvent(string kind, string detail)
        {
            // Always one concise log line. With a live recorder the event is recorded now;
            // otherwise it is queued (at most 16, oldest dropped) for the next flight.
            string capturedKind = kind;
            string capturedDetail = detail;
            // Kind, detail and units are copied into locals so the recorder entry or queued tuple
            // keeps the values from the moment of the event.
            float capturedUnits = _fuelUnits;
            if (_recorder != null)
            {
                // The elapsed recorder time is likewise captured before the call so the event is
                // stamped at this step's time.
                double elapsed = _recorderElapsedSeconds;
                SafeRecorderCall(() =>
                {
                    _recorder?.RecordEvent(capturedKind, elapsed,
                        w => { w.Field("detail", capturedDetail).Field("fuelUnits", capturedUnits); });
                });
            }
            else
            {
                // At 16 queued entries the oldest, at index 0, is removed before adding, so a 17th
                // event drops the first one.
                if (_pendingFuelEventsForNextFlight.Count >= 16)
                {
                    _pendingFuelEventsForNextFlight.RemoveAt(0);
                }

                _pendingFuelEventsForNextFlight.Add((capturedKind, capturedDetail, capturedUnits));
            }

            Debug.Log(string.Format("AVIATION_FUEL: {0} - {1} (now {2:F2}/{3:F2})",
                kind, detail, _fuelUnits, AviationConfig.FuelCapacityUnits));
        }

        /// <summary>
        /// Writes any queued fuel events into the freshly started recorder at time zero.
        /// A no-op when the queue is empty.
        /// </summary>
        private void FlushPendingFuelEvents()
        {
            if (_recorder == null || _pendingFuelEventsForNextFlight.Count == 0)
            {
                return;
            }

            // Every queued event is stamped at elapsed 0 of the new flight, with its detail
            // extended to say it happened while unmounted.
            foreach ((string kind, string detail, float units) in _pendingFuelEventsForNextFlight)
            {
                // Per-iteration copies keep each lambda bound to its own entry.
                string pendingKind = kind;
                string pendingDetail = detail + " (occurred while unmounted - "
                    + "recorded at the start of this flight)";
                float pendingUnits = units;
                // If one recording throws, SafeRecorderCall nulls _recorder and the ?. makes the
                // remaining iterations no-ops.
                SafeRecorderCall(() =>
                {
                    _recorder?.RecordEvent(pendingKind, 0d,
                        w => { w.Field("detail", pendingDetail).Field("fuelUnits", pendingUnits); });
                });
            }

            // The queue is cleared whether or not every entry was actually recorded.
            _pendingFuelEventsForNextFlight.Clear();
        }

        private void LogEngineTransition(string kind, string detail)
        {
            // Always one concise log line; the structured recorder entry mirrors it.
            if (_recorder != null)
            {
                double elapsed = _recorderElapsedSeconds;
                // The engine state is turned into a string now, so the entry shows the state at
                // the time of the transition.
                string state = _engineState.ToString();
                SafeRecorderCall(() =>
                {
                    _recorder?.RecordEvent(kind, elapsed,
                        w => { w.Field("detail", detail).Field("engineState", state); });
                });
            }

            Debug.Log("AVIATION_ENGINE_STATE: " + kind + " - " + detail);
        }

        // Debug helpers: force the engine straight to RUNNING at the current throttle, or
        // back to STOPPED.
        public void DebugStartEngine()
        {
            _engineState = AviationMath.EngineLifecycleState.Running;
            _engineStateTimer = 0.0f;
            // The rpm is taken from the current throttle, and the start timer is reset to zero as
            // in a finished start.
            _engineRpm01 = AviationMath.RunningRpm01(_throttle01, 0.12f);
        }

        public void DebugResetEngineToStopped()
        {
            _engineState = AviationMath.EngineLifecycleState.Stopped;
            _engineStateTimer = 0.0f;
            _engineRpm01 = 0.0f;
            _throttle01 = 0.0f;
            // This resets the engine like RestoreState does but leaves the parking brake and pilot
            // inputs as they are.
            _lastEngineInteractionAccepted = double.NegativeInfinity;
        }

        public bool DebugParkingBrake
        {
            get { return (_parkingBrake); }
        }

        /// <summary>
        /// Puts the flight state back to its parked safe state: zero throttle, parking
        /// brake set, every input cleared.
        /// </summary>
        public void EnterUnattendedSafeState()
        {
            // This runs on every unpiloted fixed step and from RestoreState, so the parked state
            // is re-applied every step rather than once.
            _throttle01 = 0.0f;
            _parkingBrake = true;
            _pitchCommand = _pitchInputRaw = _turnInputRaw = _rudderInputRaw = 0.0f;
            _brakeHeld = false;
            _dismountHeld = false;
            _dismountHoldTimer = 0.0f;
        }

        private void FixedUpdate()
        {
            if (_destroyed)
            {
                return;
            }

            // The step index advances only for non-destroyed steps, and the recorder's BeginStep
            // receives it.
            _stepIndex++;

            bool piloted = IsPilotedByLocalPlayer();
            bool uiBlocked = false;

            // While piloted, inputs are read on every step (honouring a UI block) and the parking
            // brake is released each time.
            if (piloted)
            {
                uiBlocked = IsUiBlockingInput();
                ReadInputs(uiBlocked);
                _parkingBrake = false;
            }
            else
            {
                // Nobody mounted: gas off and parking brake on. The physics still run.
                EnterUnattendedSafeState();
            }

            // Recorder lifecycle: begin a new flight at the unmounted-to-mounted edge,
            // close it at the mounted-to-unmounted edge.
            if (piloted && !_wasPilotedLastFixedUpdate)
            {
                // Recorder edges are handled before the physics step, so the first mounted step is
                // already recorded and the recorder is closed before the first unmounted step.
                StartRecorder();
            }
            else if (!piloted && _wasPilotedLastFixedUpdate)
            {
                CloseRecorder("pilotDetached");
            }

            // This remembered value is what makes the next step's mount and dismount edges
            // detectable.
            _wasPilotedLastFixedUpdate = piloted;

            RunOneRecordedPhysicsStep(piloted, uiBlocked);

            // The trace is written at most once per second of game time and only while actively
            // flying without a UI block.
            if (piloted && !uiBlocked && Time.time >= _nextFlightTrace)
            {
                _nextFlightTrace = Time.time + 1.0f;
                Debug.Log(string.Format(
                    "AVIATION_FLIGHT_TRACE throttle={0:F2} speed={1:F2} air={2:F2} aoa={3:F1} support={4:F2} pitchInput={5:F2} rollInput={6:F2} rudderInput={7:F2} velocity={8:F2} forward={9:F3} up={10:F3} angularVelocity={11:F3} wind={12:F2} dt={13:F4} brake={14} gravity={15:F2} mass={16:F1} pos={17:F2}",
                    _throttle01,
                    _rb.linearVelocity.magnitude,
                    LastAirspeedMps,
                    LastAngleOfAttackDeg,
                    LastGroundContactFraction,
                    _pitchInputRaw,
                    _turnInputRaw,
                    _rudderInputRaw,
                    _rb.linearVelocity,
                    transform.forward,
                    transform.up,
                    _rb.angularVelocity,
                    SampleWorldWind(),
                    Time.fixedDeltaTime,
                    _brakeHeld,
                    Physics.gravity.y,
                    _rb.mass,
                    _rb.position));
            }
        }

        // One physics step wrapped by the recorder's step bookkeeping: begin, physics,
        // then end/sample/tick while a recorder exists.
        private void RunOneRecordedPhysicsStep(bool piloted, bool uiBlocked)
        {
            // The config toggle is handled before BeginStep, so a recorder started by the toggle
            // records this same step.
            HandleRecorderEnabledToggle(piloted);
            SafeRecorderCall(() => { _recorder?.BeginStep(_stepIndex); });

            // Controls count as active only while piloted and not blocked by UI; physics runs
            // either way.
            RunPhysicsStep(piloted, piloted && !uiBlocked);

            if (_recorder != null)
            {
                // Elapsed time advances only while a recorder exists; for example, 50 steps at
                // 0.02 s give 1.0 s.
                _recorderElapsedSeconds += Time.fixedDeltaTime;
                double elapsed = _recorderElapsedSeconds;
                // Each recorder call is wrapped on its own, so a failure in EndStep drops the
                // recorder and the later calls skip through ?. or the null check.
                SafeRecorderCall(() => { _recorder?.EndStep(elapsed); });
                SafeRecorderCall(() => { RecordRegularSample(elapsed, uiBlocked); });
                SafeRecorderCall(() => { _recorder?.Tick(Time.fixedDeltaTime); });
            }
        }

        // Recorder failures never reach gameplay: the exception is logged and the
        // recorder is dropped for the rest of the flight.
        private void SafeRecorderCall(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Debug.LogWarning(string.Format(
                    "AVIATION_BLACKBOX_ERROR: recorder integration threw an unexpected exception - disabling recorder for this flight (gameplay unaffected). {0}",
                    ex));
                // After this, every ?. recorder call in the current flight is skipped until
                // StartRecorder sets a new recorder.
                _recorder = null;
            }
        }

        // Reacts to the recorder being switched off or on mid-flight.
        private void HandleRecorderEnabledToggle(bool piloted)
        {
            // The effective enabled flag is compared with the previous step's value, so only an on
            // or off change acts.
            bool enabled = EffectiveFlightRecorderEnabled;
            if (!enabled && _recorderEnabledLastFixedUpdate && _recorder != null)
            {
                // Switching off mid-flight closes the live recorder. Switching on starts one only
                // if piloted and none exists yet.
                SafeRecorderCall(() => { CloseRecorder("disabledByConfig"); });
            }
            else if (enabled && !_recorderEnabledLastFixedUpdate && piloted && _recorder == null)
            {
                SafeRecorderCall(StartRecorder);
            }

            _recorderEnabledLastFixedUpdate = enabled;
        }

        private static bool EffectiveFlightRecorderEnabled
        {
            // A non-null debug override wins over the config value.
            get { return (DebugFlightRecorderEnabledOverride ?? AviationConfig.FlightRecorderEnabled); }
        }

        // Builds and records one regular sample, emitting ground/stall/water/invalid edge
        // events on the way.
        private void RecordRegularSample(double elapsed, bool uiBlocked)
        {
            if (_recorder == null)
            {
                return;
            }

            Vector3 forward = transform.forward;
            Vector3 up = transform.up;
            Vector3 velocity = _rb.linearVelocity;
            Vector3 angularVelocity = _rb.angularVelocity;
            float dt = Time.fixedDeltaTime;

            // Acceleration is a finite difference against the previous sample; the first sample
            // records zero acceleration.
            Vector3 accel = _hasLastVelocityForAccel
                ? new Vector3(
                    FlightRecorderMath.RateOfChange(_lastVelocityForAccel.x, velocity.x, dt),
                    FlightRecorderMath.RateOfChange(_lastVelocityForAccel.y, velocity.y, dt),
                    FlightRecorderMath.RateOfChange(_lastVelocityForAccel.z, velocity.z, dt))
                : Vector3.zero;
            Vector3 angularAccel = _hasLastVelocityForAccel
                ? new Vector3(
                    FlightRecorderMath.RateOfChange(_lastAngularVelocityForAccel.x, angularVelocity.x, dt),
                    FlightRecorderMath.RateOfChange(_lastAngularVelocityForAccel.y, angularVelocity.y, dt),
                    FlightRecorderMath.RateOfChange(_lastAngularVelocityForAccel.z, angularVelocity.z, dt))
                : Vector3.zero;
            _lastVelocityForAccel = velocity;
            _lastAngularVelocityForAccel = angularVelocity;
            _hasLastVelocityForAccel = true;

            // World up is projected onto the plane normal to forward. When the nose points
            // straight up or down this is nearly zero, and heading and bank are recorded as null.
            Vector3 worldUpOnPlane = Vector3.ProjectOnPlane(Vector3.up, forward);
            bool bankHeadingDefined = FlightRecorderMath.IsBankHeadingDefined(worldUpOnPlane.sqrMagnitude);
            // Heading uses atan2(x, z), so +Z is 0°, +X is 90° and -X is wrapped from -90° to
            // 270°.
            float? headingDeg = bankHeadingDefined
                ? Mathf.Repeat(Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg, 360f)
                : (float?)null;
            // Pitch is clamped before Asin so rounding past ±1 cannot give NaN; for example,
            // forward.y 0.5 gives 30°.
            float pitchDeg = Mathf.Asin(Mathf.Clamp(forward.y, -1f, 1f)) * Mathf.Rad2Deg;
            float? bankDeg = null;
            if (bankHeadingDefined)
            {
                Vector3 reference = worldUpOnPlane.normalized;
                bankDeg = FlightRecorderMath.BankDegSigned(reference.x, reference.y, reference.z,
                    up.x, up.y, up.z, forward.x, forward.y, forward.z);
            }

            // Ground speed is horizontal only, and the velocity heading is null below 0.1 m/s,
            // where direction is meaningless.
            float groundSpeed = new Vector3(velocity.x, 0f, velocity.z).magnitude;
            float? velocityHeadingDeg = groundSpeed > 0.1f
                ? Mathf.Repeat(Mathf.Atan2(velocity.x, velocity.z) * Mathf.Rad2Deg, 360f)
                : (float?)null;

            // Half or more ground contact counts as grounded. Edge events need a previous value,
            // so the first sample emits none.
            bool grounded = LastGroundContactFraction >= 0.5f;
            if (_lastGroundedForRecorder.HasValue && _lastGroundedForRecorder.Value != grounded)
            {
                _recorder.RecordEvent(grounded ? "groundContact" : "airborne", elapsed, null);
            }
            _lastGroundedForRecorder = grounded;

            // The aircraft counts as stalled only outside the ±StallAngleDeg band; exactly at the
            // limit is not a stall.
            bool stalled = LastAngleOfAttackDeg > AviationConfig.StallAngleDeg
                || LastAngleOfAttackDeg < -AviationConfig.StallAngleDeg;
            if (_lastStalledForRecorder.HasValue && _lastStalledForRecorder.Value != stalled)
            {
                _recorder.RecordEvent(stalled ? "stallEnter" : "stallExit", elapsed, null);
            }
            _lastStalledForRecorder = stalled;

            float? cachedWaterLevel = _recorder.CachedWaterLevel;
            // The aircraft counts as submerged when the cached water level is above the rigidbody
            // position. Only entry (dry to wet) is recorded, not exit.
            bool submerged = cachedWaterLevel.HasValue && cachedWaterLevel.Value > _rb.position.y;
            if (_lastSubmergedForRecorder.HasValue && !_lastSubmergedForRecorder.Value && submerged)
            {
                _recorder.RecordEvent("waterEntry", elapsed,
                    w => { w.Field("waterLevel", cachedWaterLevel); });
            }
            _lastSubmergedForRecorder = submerged;

            // A missing previous value counts as valid here, so an invalid first sample does emit
            // the event, unlike the other edges.
            bool wasInvalid = _lastInvalidForRecorder.GetValueOrDefault();
            if (LastInvalidStateThisStep && !wasInvalid)
            {
                _recorder.RecordEvent("invalidState", elapsed, null);
            }
            _lastInvalidForRecorder = LastInvalidStateThisStep;

            RecordControlEdgeEventIfChanged(elapsed, uiBlocked);

            Vector3? ambientWindDir = null;
            float? ambientWindIntensity = null;
            // Without an environment manager the ambient wind fields stay null.
            if (EnvMan.instance != null)
            {
                ambientWindDir = EnvMan.instance.GetWindDir();
                ambientWindIntensity = EnvMan.instance.GetWindIntensity();
            }

            string gearProbesJson = BuildGearProbesJson();

            // Raw and applied inputs come from separate fields. The wind source gives a debug
            // override precedence over live wind, then disabled.
            FlightRecorder.SampleInput sample = new FlightRecorder.SampleInput
            {
                Position = transform.position,
                RbPosition = _rb.position,
                Rotation = _rb.rotation,
                InertiaTensorRotation = _rb.inertiaTensorRotation,
                Forward = forward,
                Up = up,
                HeadingDeg = headingDeg,
                PitchDeg = pitchDeg,
                BankDeg = bankDeg,
                VelocityWorld = velocity,
                VelocityLocal = transform.InverseTransformDirection(velocity),
                AngularVelocityWorld = angularVelocity,
                AngularVelocityLocal = transform.InverseTransformDirection(angularVelocity),
                AccelWorld = accel,
                AngularAccelWorld = angularAccel,
                GroundSpeedMps = groundSpeed,
                AirspeedMps = LastAirspeedMps,
                VerticalSpeedMps = velocity.y,
                VelocityHeadingDeg = velocityHeadingDeg,
                AoaDeg = LastAngleOfAttackDeg,
                SideslipDeg = LastSideslipDeg,
                PitchInputRaw = _pitchTrueRaw,
                PitchInputApplied = _pitchCommand,
                RollInputRaw = _rollTrueRaw,
                RollInputApplied = _turnInputRaw,
                RudderInputRaw = _rudderTrueRaw,
                RudderInputApplied = _rudderInputRaw,
                GasHeldRaw = _gasTrueRaw,
                BrakeHeld = _brakeHeld,
                Throttle01 = _throttle01,
                DismountHoldProgress01 = DismountHoldProgress01,
                UiBlocked = uiBlocked,
                WindVelocity = LastWindVelocity,
                WindSource = _debugWindOverride.HasValue
                    ? "debugOverride"
                    : (AviationConfig.WindEnabled ? "live" : "disabled"),
                WindEnabled = AviationConfig.WindEnabled,
                AmbientWindDir = ambientWindDir,
                AmbientWindIntensityRaw = ambientWindIntensity,
                PropellerVisualDegPerSec = PropellerVisualDegPerSec,
                GroundContactFraction = LastGroundContactFraction,
                WheelGroundContact = _wheelGroundContact,
                GearProbesJson = gearProbesJson,
                GravityY = Physics.gravity.y,
                GravityApplied = _rb.useGravity,
                RbLinearDamping = _rb.linearDamping,
                RbAngularDamping = _rb.angularDamping,
                InertiaTensor = _rb.inertiaTensor,
                WaterImmersion01 = LastWaterImmersion01,
                WaterFloodedFraction01 = _floodedFraction,
                EngineDrowned = _engineDrowned,
                EngineState = (int)_engineState,
                EngineRpm01 = _engineRpm01,
                StormExtrasEnabled = AviationConfig.StormExtrasEnabled,
                StormRawIntensity01 = LastStormRawIntensity01,
                StormGustForce = LastStormGustForce,
                StormGustTorque = LastStormGustTorque,
                StormPointsJson = BuildStormPointsJson(),
                WeatherPreset = EnvMan.instance != null
                    ? EnvMan.instance.GetCurrentEnvironment()?.m_name
                    : null,
                DebugWindActive = EnvMan.instance != null
                    ? EnvMan.instance.m_debugWind
                    : (bool?)null,
                FuelEnabled = AviationConfig.FuelEnabled,
                FuelUnits = _fuelUnits,
                FuelCapacityUnits = AviationConfig.FuelCapacityUnits,
                FuelBurnRateUnitsPerSecond = _lastFuelBurnUnitsPerSecond,
                DamageEnabled = AviationConfig.DamageEnabled,
                Health = _health,
                MaxHealth = AviationConfig.MaxHealth,
            };

            // The recorder decides whether to keep this sample; the result is ignored.
            _recorder.TryRecordSample(elapsed, sample);
        }
    }
}
