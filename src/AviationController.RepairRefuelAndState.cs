/*
 * Engine noise, repair, damage and fuel logging, wreck weathering, persistence, refuelling checks
 * and the unloaded-world physics hold for one aircraft, all sharing the controller's health, fuel,
 * engine and recorder fields. Noise pulses decide which nearby creatures may target the running
 * engine. Damage and fuel events go straight to the recorder when one exists; otherwise they wait
 * in capped pending lists, and the flush methods replay them at time zero once a recorder is
 * present. Refuelling is a RequestRefuel then CompleteRefuel pair, with PeekRefuel as a
 * side-effect-free re-check. CaptureState and RestoreState turn this state into a record and back.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace ValheimAviation
{
    public partial class AviationController : MonoBehaviour, IDestructible
    {
        /// <summary>
        /// The radius and target flags are recomputed on every call, but the creature scan runs
        /// only when the pulse timer runs out. For example, with a 2 s interval and dt of 0.02 s,
        /// the scan runs about once every 100 calls.
        /// </summary>
        private void UpdateEngineNoiseAndAttackEligibility(float dt)
        {
            float radiusMeters = AviationMath.EngineNoiseRadiusMeters(
                _engineState, _engineRpm01, _engineDrowned, IsStructurallyDisabled,
                AviationConfig.NoiseIdleRangeMeters, AviationConfig.NoiseFullRangeMeters);

            if (_noiseStaticTarget != null)
            {
                // While the engine is audible it is a target creatures can pick up.
                _noiseStaticTarget.m_primaryTarget = radiusMeters > 0f;
                _noiseStaticTarget.m_randomTarget = radiusMeters > 0f;
            }

            // The timer counts down by frame time. When it reaches zero or below, it is reset to
            // the full interval rather than carrying the overshoot, so a late frame does not
            // shorten the next gap.
            _noisePulseTimer -= dt;
            if (_noisePulseTimer > 0f)
            {
                return;
            }
            _noisePulseTimer = AviationConfig.NoisePulseIntervalSeconds;

            DebugNoisePulseCount++;
            // With the passive-mobs world key set, the pulse is counted but no creatures are
            // scanned and the debug counts read zero. The target flags set above still follow the
            // radius.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.PassiveMobs))
            {
                DebugNoisePassiveMobsSkipCount++;
                DebugLastNoisePulseRadiusMeters = radiusMeters;
                DebugLastNoiseEligibleCount = 0;
                DebugLastNoiseReactingCount = 0;
                return;
            }

            Vector3 origin = EngineAnchor.position;
            DebugLastNoisePulseOrigin = origin;
            DebugLastNoisePulseRadiusMeters = radiusMeters;

            // Prune first so the responder-cap counts already exclude expired listeners.
            _noiseStaticTarget?.PruneExpired();

            // A radius of zero or less means the engine cannot be heard. An inactive transition is
            // logged and the scan is skipped. Expired listeners have already been pruned at this
            // point.
            if (radiusMeters <= 0f)
            {
                LogNoisePulseTransitionIfChanged(0, 0, false);
                DebugLastNoiseEligibleCount = 0;
                DebugLastNoiseReactingCount = 0;
                return;
            }

            // A debug override, when set, replaces the real scan around the engine anchor.
            IEnumerable<NoiseCandidate> candidates = DebugNoiseCandidatesOverride ?? RealNoiseCandidates(origin);
            int eligible = 0;
            int reacting = 0;
            foreach (NoiseCandidate candidate in candidates)
            {
                // Eligibility weighs the AI, death, player, tamed, faction, existing-target and
                // aggravation flags together with the distance against this pulse's radius.
                // Candidates that fail are neither counted nor marked.
                if (!AviationMath.IsEligibleNoiseTarget(
                        candidate.HasAi, candidate.IsDead, candidate.IsPlayer, candidate.IsTamed,
                        candidate.IsHostileFaction, candidate.HasExistingTarget,
                        candidate.IsAggravatableAndNotYetAggravated, candidate.DistanceMeters, radiusMeters))
                {
                    continue;
                }

                eligible++;

                // Only AIs owned by this machine are registered as listeners on the static target,
                // each with an expiry. Other eligible candidates count toward the total but are
                // not marked.
                if (candidate.Ai != null && candidate.IsLocallyOwned)
                {
                    _noiseStaticTarget?.MarkEligible(candidate.Ai, AviationConfig.NoiseListenerExpirySeconds);
                }

                // The reactor delegate runs only for candidates not already alerted, because the
                // && stops evaluation early. A reactor that returns true counts toward reacting.
                if (!candidate.AlreadyAlerted && candidate.Reactor != null && candidate.Reactor())
                {
                    reacting++;
                }
            }

            DebugLastNoiseEligibleCount = eligible;
            DebugLastNoiseReactingCount = reacting;
            LogNoisePulseTransitionIfChanged(eligible, reacting, true);
        }

        // Transition-logging so a running engine produces 1-2 log lines, not one per pulse.
        private void LogNoisePulseTransitionIfChanged(int eligible, int reacting, bool active)
        {
            // A line is written only when the active flag, eligible count or reacting count
            // differs from the last logged triple. The first call always logs because the flag
            // starts false. For example, pulses of (3,1), (3,1), (4,1) produce two lines.
            if (_hasLoggedNoiseOnce && active == _lastLoggedNoiseActive
                && eligible == _lastLoggedNoiseEligible && reacting == _lastLoggedNoiseReacting)
            {
                return;
            }

            _hasLoggedNoiseOnce = true;
            _lastLoggedNoiseActive = active;
            _lastLoggedNoiseEligible = eligible;
            _lastLoggedNoiseReacting = reacting;
            Vector3 o = DebugLastNoisePulseOrigin;
            // The origin and radius come from the debug fields set earlier in the same pulse, so
            // the inactive case logs this pulse's values too.
            Debug.Log($"AVIATION_ENGINE_NOISE_PULSE: origin=({o.x:F1},{o.y:F1},{o.z:F1}) radiusM={DebugLastNoisePulseRadiusMeters:F1} eligible={eligible} reacting={reacting}");
        }

        public AviationMath.HammerRepairDecision RepairForHammer()
        {
            // The decision is returned whatever it is. Health changes only when it is Repair.
            AviationMath.HammerRepairDecision decision = AviationMath.DecideHammerRepair(
                AviationConfig.DamageEnabled, _destroyed, _health, AviationConfig.MaxHealth);
            // Any decision other than Repair leaves health untouched. The caller receives the
            // decision either way, so it can tell why nothing happened.
            if (decision == AviationMath.HammerRepairDecision.Repair)
            {
                Repair();
            }
            return decision;
        }

        public void Repair()
        {
            // A destroyed or zero-health aircraft cannot be repaired here. Only a living aircraft
            // is brought back to full.
            if (_destroyed || _health <= 0f)
            {
                Debug.Log("AVIATION_REPAIR: aircraft is destroyed/at zero health - cannot be repaired.");
                return;
            }
            float before = _health;
            _health = AviationConfig.MaxHealth;
            // The applied-damage field records the amount restored. For example, with a maximum of
            // 100 and health at 60 it records 40; at full health it records 0.
            LogDamageEvent("aircraftRepaired", "aviation_repair", actualDamage: before < AviationConfig.MaxHealth ? AviationConfig.MaxHealth - before : 0f,
                requestedDamage: 0f, healthBefore: before, healthAfter: _health, justDisabled: false);
        }

        // ---- Damage events (split into inputs / outputs) ----

        public int DebugPendingDamageEventCount => _pendingDamageEventsForNextFlight.Count;

        /// <summary>
        /// With a recorder present, the event is written at the current recorder time. Without one,
        /// it is queued for the next flight, but the justDisabled flag is not part of the queued
        /// tuple. A Debug.Log line is written in both cases.
        /// </summary>
        private void LogDamageEvent(string kind, string detail, float actualDamage, float requestedDamage, float healthBefore, float healthAfter, bool justDisabled)
        {
            if (_recorder != null)
            {
                // The time is copied into a local, and the lambda reads that local rather than the
                // field.
                double elapsed = _recorderElapsedSeconds;
                SafeRecorderCall(() =>
                {
                    _recorder?.RecordEvent(kind, elapsed, w => w
                        .Field("detail", detail)
                        .Field("appliedDamage", actualDamage)
                        .Field("requestedDamage", requestedDamage)
                        .Field("healthBefore", healthBefore)
                        .Field("healthAfter", healthAfter)
                        .Field("justDisabled", justDisabled));
                });
            }
            else
            {
                // The queue is capped by dropping the oldest entry first. For example, with a cap
                // of 3 holding A, B, C, adding D leaves B, C, D.
                if (_pendingDamageEventsForNextFlight.Count >= MaxPendingDamageEvents)
                {
                    _pendingDamageEventsForNextFlight.RemoveAt(0);
                }
                _pendingDamageEventsForNextFlight.Add((kind, detail, actualDamage, requestedDamage, healthBefore, healthAfter));
            }
            Debug.Log($"AVIATION_DAMAGE: {kind} - {detail} applied={actualDamage:F1} requested={requestedDamage:F1} health={healthAfter:F1}/{AviationConfig.MaxHealth:F1}");
        }

        private void FlushPendingDamageEvents()
        {
            // Without a recorder there is nowhere to replay to, so the queue is kept for a later
            // flush.
            if (_recorder == null || _pendingDamageEventsForNextFlight.Count == 0)
            {
                return;
            }
            foreach ((string kind, string detail, float actual, float requested, float before, float after) in _pendingDamageEventsForNextFlight)
            {
                string localKind = kind;
                // Replayed events are stamped at elapsed 0 and their detail says they happened
                // while unmounted. They carry no justDisabled field.
                string localDetail = detail + " (occurred while unmounted - recorded at the start of this flight)";
                float localActual = actual;
                float localRequested = requested;
                float localBefore = before;
                float localAfter = after;
                SafeRecorderCall(() => _recorder?.RecordEvent(localKind, 0d, w => w
                    .Field("detail", localDetail)
                    .Field("appliedDamage", localActual)
                    .Field("requestedDamage", localRequested)
                    .Field("healthBefore", localBefore)
                    .Field("healthAfter", localAfter)));
            }
            // Clearing after the loop means each queued event is replayed by one flush only.
            _pendingDamageEventsForNextFlight.Clear();
        }

        // ---- Debug seams ----

        public void DebugSetHealth(float health)
        {
            // The value is clamped to the range 0 to MaxHealth. For example, -5 becomes 0. This
            // seam only sets the number and starts no destruction.
            _health = Mathf.Clamp(health, 0f, AviationConfig.MaxHealth);
        }

        public void DebugApplyDamage(float amount, string source)
        {
            // Goes through the normal damage path tagged "debug". With no hit point or normal, the
            // point-based handling gets nulls.
            ApplyDamage(amount, source, "debug", null, null);
        }

        public void DebugApplyDamageAtPoint(float amount, string source, Vector3 hitPoint, Vector3 hitNormal)
        {
            ApplyDamage(amount, source, "debug", hitPoint, hitNormal);
        }

        public void DebugClearSpawnDamageGrace()
        {
            _spawnDamageGraceRemainingSeconds = 0f;
        }

        public float DebugSpawnDamageGraceRemainingSeconds => _spawnDamageGraceRemainingSeconds;

        public void DebugSetSpawnDamageGraceRemainingSeconds(float seconds)
        {
            // The value is stored as given, with no clamping.
            _spawnDamageGraceRemainingSeconds = seconds;
        }

        private static bool IsFuelItem(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return false;
            }
            // When the item has a drop prefab, only the prefab name decides. The shared display
            // name is consulted only for items without a prefab, so an item with a different
            // prefab is rejected even if its shared name matches.
            if (item.m_dropPrefab != null)
            {
                return item.m_dropPrefab.name == FuelItemPrefabName;
            }
            return item.m_shared != null && item.m_shared.m_name == FuelItemName;
        }

        /// <summary>
        /// A null or empty id means the aircraft is unsaved. Wreck decay skips such aircraft, and
        /// world-hold logs show them as "unsaved".
        /// </summary>
        public string? PersistentId { get; set; }

        // The propeller tip colour: see AviationPropellerStyles. Stored, restored and
        // forwarded to the black-box `aircraft` object.
        public int PropellerVariant { get; private set; }

        // The receipt's parts.
        internal AviationReceiptLine[] Receipt { get; set; } = Array.Empty<AviationReceiptLine>();

        /// <summary>
        /// When true, CaptureState writes a null receipt instead of the parts.
        /// </summary>
        internal bool SalvageReleased { get; private set; }

        // True when a record carried a variant index the game cannot show in this build.
        internal bool VariantUnreadable => _variantUnreadable;

        /// <summary>
        /// int.MinValue marks that no separate livery was given, so the livery follows the
        /// propeller variant. The unreadable flag is judged on the raw livery value before
        /// normalising: with 5 styles, 7 or -1 set it. The livery is resolved from the raw value,
        /// while the propeller uses the normalised one.
        /// </summary>
        internal void ApplyPropellerVariant(int variant, int liveryVariant = int.MinValue)
        {
            int live = liveryVariant == int.MinValue ? variant : liveryVariant;
            _variantUnreadable = live < 0 || live >= AviationPropellerStyles.Count;
            LiveryVariant = AviationLiveries.Resolve(live);
            variant = AviationPropellerStyles.Normalize(variant);
            PropellerVariant = variant;
            try
            {
                AviationAircraftAppearance.ApplyPropellerVariant(transform, variant);
            }
            catch (Exception ex)
            {
                // An exception from the propeller visuals is logged and swallowed. The variant is
                // already stored and the livery is still applied on the next line.
                Debug.LogWarning($"AVIATION_ASSEMBLY: showing the propeller tip colour threw (the aircraft keeps its look; the colour is still saved): {ex.Message}");
            }
            AviationLiveryAppearance.Apply(transform, LiveryVariant);
        }

        // Debug/test seam: drops the cached rain-shelter result.
        internal void DebugInvalidateRainShelter() => _rainShelter?.Invalidate();

        internal AviationRainShelter? DebugRainShelter => _rainShelter;

        /// <summary>
        /// The shelter object is created on first use and invalidated before every query, so this
        /// seam always computes afresh. It returns false when the shelter query fails.
        /// </summary>
        internal bool DebugComputeRainExposedShare(out float exposedShare)
        {
            if (_rainShelter == null)
            {
                _rainShelter = new AviationRainShelter(transform);
            }
            _rainShelter.Invalidate();
            return _rainShelter.TryGetExposedShare(out exposedShare);
        }

        internal WreckDecayState DebugDecayState => _wreckDecay.State;

        // The weather-step inputs sampled on the host: parked gate + exposure share.
        private RainSample BuildRainSample()
        {
            // Known starts true and is cleared when the rigidbody, the weather query or the
            // shelter query is missing. A sample that is not parked, or not raining, returns early
            // with the remaining fields at their defaults, so the exposed share stays 0.
            RainSample s = new RainSample { Known = true };
            if (_rb == null)
            {
                s.Known = false;
                return s;
            }
            // The aircraft counts as piloted if the decay step was flagged as piloted or the local
            // player is flying it.
            bool piloted = _decayStepPiloted || IsPilotedByLocalPlayer();
            // Parked needs all four conditions together: no pilot, enough of the airframe on the
            // ground, and both linear and angular speed at or under their limits.
            s.Parked = !piloted && _decayGroundFraction >= AviationWreckDecay.ParkedMinGroundFraction
                && _rb.linearVelocity.magnitude <= AviationWreckDecay.ParkedMaxLinearSpeedMps
                && _rb.angularVelocity.magnitude <= AviationWreckDecay.ParkedMaxAngularSpeedRadPerSec;
            if (!s.Parked)
            {
                return s;
            }
            // Parked: sample the game's own precipitation state.
            if (!AviationRainWeather.TryGetRaining(_rb.position, out bool raining))
            {
                s.Known = false;
                return s;
            }
            s.Raining = raining;
            if (!raining)
            {
                return s;
            }
            // Raining: ask the shelter query for this airframe's exposed share.
            if (_rainShelter == null)
            {
                // Created lazily like the debug seam. Unlike that seam, no invalidation happens
                // here, so a cached share may be reused.
                _rainShelter = new AviationRainShelter(transform);
            }
            if (!_rainShelter.TryGetExposedShare(out float share))
            {
                s.Known = false;
                return s;
            }
            // The debug share is updated only on a successful shelter query.
            DebugRainExposedShare = share;
            s.ExposedShare01 = share;
            return s;
        }

        internal int DebugDecayRollbackCount => _wreckDecay.DebugRollbackCount;

        internal void DebugSetDecayState(WreckDecayState s)
        {
            _wreckDecay.Restore(s);
        }

        internal int DebugDecayHeldCount => _wreckDecay.DebugHeldCount;

        // The per-range weathering assessment: submerged decay, partial-submersion weathering
        // and rain weathering, integrated on the world clock.
        private void AssessWreckDecay(float overallImmersion01, float upperImmersion01)
        {
            // The whole step is wrapped in a try. An exception is logged once per aircraft and the
            // step is skipped, with no effect on the physics.
            try
            {
                // Destroyed aircraft, unsaved aircraft and aircraft that are not live-tracked are
                // never assessed.
                if (_destroyed || string.IsNullOrEmpty(PersistentId)
                    || !AviationPersistenceRuntime.IsLiveTracked(PersistentId!))
                {
                    return;
                }
                AviationWreckDecayClock.Gate gate = AviationWreckDecayClock.Evaluate(
                    out double now, out WreckDecaySettings settings);
                // Samples count as unavailable when the upper bound exceeds the answered immersion
                // by more than a float tolerance, meaning some parts' water state is unknown. For
                // example, 0.40 answered with 0.70 upper is unavailable.
                bool unavailable = upperImmersion01 > overallImmersion01 + 0.000001f;
                // Log ONLY on a state change - this body runs repeatedly while a host is in a
                // wet zone, so a per-sample line here would flood the 30-line budget.
                if (unavailable != _wreckDecaySamplesWereUnavailable)
                {
                    _wreckDecaySamplesWereUnavailable = unavailable;
                    // The counter is static, so all aircraft share its 30-line allowance.
                    if (s_wreckDecayUnavailableLogs++ < 30)
                    {
                        Debug.Log(unavailable
                            ? $"AVIATION_DECAY: aircraft {PersistentId}: water samples UNAVAILABLE for part of the airframe (no water volume and the zone is not loaded/ready; answered immersion {overallImmersion01:F2}, up to {upperImmersion01:F2} with the unknown parts) - this is NOT dry recovery: confirmed eligibility ({_wreckDecay.State.Eligible}) and history ({_wreckDecay.State.ExposureSeconds:F0} world s) are held."
                            : $"AVIATION_DECAY: aircraft {PersistentId}: water samples available again (immersion {overallImmersion01:F2}); assessment resumes (eligible={_wreckDecay.State.Eligible}).");
                    }
                }
                // While the gate is Disabled, the clock is rebased to now on every call. An
                // existing assessment is still run with rain turned off, and the method returns
                // before any damage is applied.
                if (gate == AviationWreckDecayClock.Gate.Disabled)
                {
                    _wreckDecay.Rebase(now);
                    if (_wreckDecay.State.HasAssessment)
                    {
                        _wreckDecay.AssessRange(now, overallImmersion01, upperImmersion01,
                            partialEnabled: true, default(RainSample), rainEnabled: false);
                    }
                    return;
                }
                // Any gate that is neither Disabled nor Active leaves the state untouched.
                if (gate != AviationWreckDecayClock.Gate.Active)
                {
                    return;
                }
                // Crossing-only logging: snapshot flags around the assessment, then at most
                // one line per category.
                bool wasEligible = _wreckDecay.State.Eligible;
                bool wasPartial = _wreckDecay.State.PartialEligible;
                bool wasRain = _wreckDecay.State.RainEligible;
                // The rain sample, along with its physics and weather queries, is built only when
                // rain weathering is enabled.
                RainSample rain = settings.RainEnabled ? BuildRainSample() : default(RainSample);
                // A false result skips both the crossing logs and all damage for this step.
                if (!_wreckDecay.AssessRange(now, overallImmersion01, upperImmersion01,
                        settings.PartialEnabled, rain, settings.RainEnabled))
                {
                    return;
                }
                WreckDecayState st = _wreckDecay.State;
                // The counter is incremented only when a flag actually changed, because && stops
                // evaluation early. The three categories share one static limit of 40 lines.
                if (st.RainEligible != wasRain
                    && s_wreckDecayLogs++ < 40)
                {
                    Debug.Log($"AVIATION_DECAY: aircraft {PersistentId} {(st.RainEligible ? $"CONFIRMED parked in rain - rain weathering exposure now accruing (exposed share {rain.ExposedShare01:F2}, never below {settings.RainFloorHealth:F0} HP)" : "rain weathering paused (dry, roofed, moving, piloted, in water, or weather/shelter data unavailable)")} (rain exposure {st.RainExposureSeconds:F0} world s, rain wear applied so far {st.RainDamageApplied:F1} HP).");
                }
                if (st.PartialEligible != wasPartial
                    && s_wreckDecayLogs++ < 40)
                {
                    Debug.Log($"AVIATION_DECAY: aircraft {PersistentId} {(st.PartialEligible ? $"CONFIRMED partially submerged - weathering exposure now accruing (never below {settings.PartialFloorHealth:F0} HP)" : "weathering paused (no longer partially submerged, deep-submerged takes over, or the world clock moved backwards)")} (immersion {overallImmersion01:F2}; partial exposure {st.PartialExposureSeconds:F0} world s, weathering applied so far {st.PartialDamageApplied:F1} HP).");
                }
                if (st.Eligible != wasEligible
                    && s_wreckDecayLogs++ < 40)
                {
                    Debug.Log($"AVIATION_DECAY: aircraft {PersistentId} {(st.Eligible ? "CONFIRMED submerged - decay exposure now accruing" : "decay paused (no longer substantially submerged, or the world clock moved backwards - must be re-confirmed)")} (immersion {overallImmersion01:F2}; exposure {st.ExposureSeconds:F0} world s, grace {settings.GraceSeconds:F0} s then {settings.DurationSeconds:F0} s to expire; decay applied so far {st.DamageApplied:F1} HP).");
                }
                // preHp is taken once, before all three applications, and every event below
                // reports it as health before.
                float preHp = _health;
                // Damage is applied in order: submerged decay, then partial weathering, then rain.
                // The last two run only while health is still above zero. The final flag to
                // ApplyPending is true only when decay is pending and the local player is
                // piloting.
                float dealt = AviationWreckDecay.ApplyPending(ref _health, ref st, settings,
                    AviationWreckDecay.Pending(in st, settings) > 0.0 && IsPilotedByLocalPlayer());
                float weatherDealt = _health > 0f ? AviationWreckDecay.ApplyPartial(ref _health, ref st, settings) : 0f;
                float rainDealt = _health > 0f ? AviationWreckDecay.ApplyRain(ref _health, ref st, settings) : 0f;
                // The state updated by reference is written back before any logging or
                // destruction.
                _wreckDecay.State = st;
                if (weatherDealt > 0f)
                {
                    LogDamageEvent("aircraftDamaged", "weathering:partial", weatherDealt, weatherDealt,
                        preHp, _health, justDisabled: false);
                }
                if (rainDealt > 0f)
                {
                    LogDamageEvent("aircraftDamaged", "weathering:rain", rainDealt, rainDealt,
                        preHp, _health, justDisabled: false);
                }
                // Weathering events are logged even when submerged decay dealt nothing. The
                // disabled check and BeginDestruction happen only when submerged decay dealt
                // damage this step.
                if (dealt <= 0f)
                {
                    return;
                }
                bool disabled = _health <= 0f;
                LogDamageEvent("aircraftDamaged", "decay:submerged", dealt, dealt, preHp, _health, disabled);
                if (disabled)
                {
                    BeginDestruction("decay:submerged exposure");
                }
            }
            catch (Exception ex)
            {
                if (!_wreckDecayThrewLogged)
                {
                    _wreckDecayThrewLogged = true;
                    Debug.LogWarning($"AVIATION_DECAY: decay step threw (physics unaffected; skipped): {ex.Message}");
                }
            }
        }

        // ---- Persistence (snapshot + restore) ----

        internal AviationAircraftState? CaptureState()
        {
            // Returns null for a destroyed aircraft or one without a rigidbody. Pose is read from
            // the rigidbody, and ignition is stored inverted as IgnitionOff.
            if (_destroyed || _rb == null)
            {
                return null;
            }
            Vector3 p = _rb.position;
            Quaternion q = _rb.rotation;
            return new AviationAircraftState
            {
                X = p.x, Y = p.y, Z = p.z,
                Qx = q.x, Qy = q.y, Qz = q.z, Qw = q.w,
                Health = _health,
                FuelUnits = _fuelUnits,
                FloodedFraction01 = _floodedFraction,
                EngineDrowned = _engineDrowned,
                IgnitionOff = !_ignitionOn,
                PropellerVariant = PropellerVariant,
                VariantUnreadable = _variantUnreadable,
                // A released receipt writes no parts.
                Receipt = SalvageReleased ? null : Receipt,
                Decay = _wreckDecay.State,
            };
        }

        /// <summary>
        /// Rejections come in this order: destroyed or no rigidbody, record validation, then zero
        /// health. Validation takes the record by ref against max health and tank capacity, so the
        /// values restored are the validated ones.
        /// </summary>
        internal bool RestoreState(AviationAircraftState s, out string? why)
        {
            why = null;
            if (_destroyed || _rb == null)
            {
                why = "aircraft is destroyed or has no rigidbody";
                return false;
            }
            if (!AviationRecordFormat.TryValidateState(ref s, AviationConfig.MaxHealth, AviationConfig.FuelCapacityUnits, out why))
            {
                return false;
            }
            if (s.Health <= 0f)
            {
                why = "zero-health (destroyed) aircraft is never restored";
                return false;
            }
            Vector3 pos = new Vector3(s.X, s.Y, s.Z);
            Quaternion rot = new Quaternion(s.Qx, s.Qy, s.Qz, s.Qw);
            transform.SetPositionAndRotation(pos, rot);
            // Write the rigidbody too, not just the transform - they must agree.
            _rb.position = pos;
            _rb.rotation = rot;
            // Velocities are zeroed so the restored aircraft does not keep motion from before the
            // restore.
            _rb.linearVelocity = Vector3.zero;
            _rb.angularVelocity = Vector3.zero;
            _restoredRealtime = Time.realtimeSinceStartup;
            _parkedTilt.Reset();
            _health = s.Health;
            _fuelUnits = s.FuelUnits;
            _engineDrowned = s.EngineDrowned;
            // Receipt first; variant second.
            Receipt = s.Receipt;
            // A record flagged unreadable passes -1 as the livery, which sets the unreadable flag
            // again so the next capture keeps it. Otherwise int.MinValue makes the livery follow
            // the variant.
            ApplyPropellerVariant(s.PropellerVariant, s.VariantUnreadable ? -1 : int.MinValue);
            _ignitionOn = !s.IgnitionOff;
            _handCrank.Cancel();
            // Negative infinity lets the next ignition toggle pass any repeat interval.
            _lastIgnitionToggleAccepted = double.NegativeInfinity;
            _floodedFraction = s.FloodedFraction01;
            // 0.999 is treated as fully flooded, so for example 0.9995 counts as full.
            _wasFullyFloodedForTransition = _floodedFraction >= 0.999f;
            _wreckDecay.Restore(s.Decay);

            // A restored aircraft always starts with its engine stopped.
            _engineState = AviationMath.EngineLifecycleState.Stopped;
            // Throttle and RPM go to zero, and the engine timestamp is reset so the first engine
            // interaction after restore is accepted.
            _engineStateTimer = 0f;
            _engineRpm01 = 0f;
            _throttle01 = 0f;
            _lastEngineInteractionAccepted = double.NegativeInfinity;
            EnterUnattendedSafeState();

            // Let the levers see the restored pose, then snap them to its state.
            Physics.SyncTransforms();
            AviationEngineSwitchLever[] levers = GetComponentsInChildren<AviationEngineSwitchLever>(true);
            foreach (AviationEngineSwitchLever lever in levers)
            {
                lever.SnapToState();
            }
            return true;
        }
        // ---- Refuelling ----

        public Vector3 FuelTankWorldPosition
        {
            get
            {
                // Lookup order: the interaction-point child found by Transform.Find, then the
                // named tank's mesh-bounds centre or its position, then the aircraft root.
                Transform? interact = transform.Find("FuelTankInteractionPoint");
                if (interact != null)
                {
                    return interact.position;
                }
                Transform? tank = FindByName("Frame_FuelTank_Copper");
                if (tank != null)
                {
                    MeshRenderer? rend = tank.GetComponent<MeshRenderer>();
                    return rend != null ? rend.bounds.center : tank.position;
                }
                return transform.position;
            }
        }

        // The shared pre-checks for every refuel entry point; each caller runs them in its
        // own order.
        private bool RefuelRejectedBasic(bool playerEligible, out string result, out RefuelOutcome outcome)
        {
            // Returns true with a message and outcome when refuelling is rejected. On a pass,
            // result is left null. Fuel being disabled is checked before player eligibility.
            result = null!;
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

        /// <summary>
        /// Checks come in this order: units per item, room for one whole item, inventory, then the
        /// first fuel item. Because capacity is checked before the inventory, a full tank is
        /// reported even with a null inventory.
        /// </summary>
        private bool RefuelRejectedStock(Inventory inventory, out string result, out RefuelOutcome outcome,
            out ItemDrop.ItemData? match)
        {
            result = null!;
            outcome = RefuelOutcome.Accepted;
            match = null;
            float units = AviationConfig.FuelUnitsPerItem;
            if (units <= 0f)
            {
                result = "fuel-per-item is misconfigured (<= 0) - refuelling disabled until corrected";
                outcome = RefuelOutcome.RejectedInvalidUnitsPerItem;
                return true;
            }
            // The tank must hold one whole item. For example, with capacity 10 and 2 per item, a
            // tank at 8.0 reaches exactly 10 and passes, while 8.5 reaches 10.5 and is full.
            if (_fuelUnits + units > AviationConfig.FuelCapacityUnits + 0.0001f)
            {
                result = TankFullMessage;
                outcome = RefuelOutcome.RejectedTankFull;
                return true;
            }
            if (inventory == null)
            {
                result = "no inventory";
                outcome = RefuelOutcome.RejectedNoInventory;
                return true;
            }
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (IsFuelItem(item))
                {
                    match = item;
                    break;
                }
            }
            if (match == null)
            {
                result = NoFuelItemMessage;
                outcome = RefuelOutcome.RejectedNoItem;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Only starts a refuel and moves no fuel. CompleteRefuel performs the transfer. On a pass,
        /// outcome is Started.
        /// </summary>
        public bool RequestRefuel(Inventory inventory, bool hold, bool playerEligible,
            out string result, out RefuelOutcome outcome)
        {
            if (RefuelRejectedBasic(playerEligible, out result, out outcome))
            {
                return false;
            }
            // Held interactions are ignored: the interaction must be pressed and released fresh.
            // The timestamp is only committed once refuelling has started.
            if (!AviationMath.InteractionAccepted(hold, _engineClockSeconds, _lastFuelInteractionAccepted, 0.5))
            {
                result = hold ? "held interaction ignored" : "repeat too soon";
                outcome = RefuelOutcome.RejectedHeldOrRepeat;
                return false;
            }
            if (RefuelRejectedStock(inventory, out result, out outcome, out _))
            {
                return false;
            }
            // The timestamp is set only after every check passes, so a rejected press does not
            // block the next one.
            _lastFuelInteractionAccepted = _engineClockSeconds;
            result = "refuelling started";
            outcome = RefuelOutcome.Started;
            return true;
        }

        // Removes exactly one fuel item and adds its units to the tank; if the item cannot be
        // removed, no fuel is added.
        public bool CompleteRefuel(Inventory inventory, bool playerEligible, out string result, out RefuelOutcome outcome)
        {
            // No held or repeat check happens here. Both rejection checks run again so that
            // changes since RequestRefuel, such as the item leaving the inventory, are caught.
            if (RefuelRejectedBasic(playerEligible, out result, out outcome))
            {
                return false;
            }
            if (RefuelRejectedStock(inventory, out result, out outcome, out ItemDrop.ItemData? match))
            {
                return false;
            }
            float units = AviationConfig.FuelUnitsPerItem;
            if (!inventory.RemoveOneItem(match!))
            {
                result = "the fuel item could not be removed from the inventory";
                outcome = RefuelOutcome.RejectedNoItem;
                return false;
            }
            // The stock check already ensured one item fits. The clamp keeps the tank between
            // empty and capacity.
            _fuelUnits = Mathf.Clamp(_fuelUnits + units, 0f, AviationConfig.FuelCapacityUnits);
            LogFuelEvent("fuelRefuelled", $"+{units:F2} units from {FuelItemName}");
            result = "refuelled";
            outcome = RefuelOutcome.Accepted;
            return true;
        }
        // Non-mutating re-check: same accepted/rejected verdicts as CompleteRefuel, but no item
        // is removed.
        public bool PeekRefuel(Inventory inventory, bool playerEligible,
            out string result, out RefuelOutcome outcome)
        {
            // Runs the same checks as CompleteRefuel but reports Started on success, not Accepted.
            if (RefuelRejectedBasic(playerEligible, out result, out outcome))
            {
                return false;
            }
            if (RefuelRejectedStock(inventory, out result, out outcome, out _))
            {
                return false;
            }
            result = "ok";
            outcome = RefuelOutcome.Started;
            return true;
        }

        // Adds poured fuel through the tank's clamp and returns what it accepted.
        public double AddPouredFuel(double units)
        {
            // With fuel disabled, nothing is added and 0 is returned. Otherwise the helper writes
            // the tank by reference and returns the amount accepted.
            if (!AviationConfig.FuelEnabled)
            {
                return 0d;
            }
            return CanPour.AddToTank(ref _fuelUnits, units, AviationConfig.FuelCapacityUnits);
        }
        // Takes a previously poured amount back out of the tank, never below empty.
        public void UndoPouredFuel(double units)
        {
            // NaN, zero and negative amounts are ignored.
            if (double.IsNaN(units) || units <= 0d)
            {
                return;
            }
            // The tank never goes below empty. For example, 1.2 units minus 2.0 leaves 0.
            _fuelUnits = (float)System.Math.Max(0d, _fuelUnits - units);
        }

        public void RecordPour(double totalUnits, string how)
        {
            // Only logs the pour. The fuel itself was already added through AddPouredFuel.
            LogFuelEvent("fuelPoured", $"+{totalUnits:F3} units ({how})");
        }

        /// <summary>
        /// A preview clamped to capacity. For example, 9 units plus 2 per item with capacity 10
        /// gives 10.
        /// </summary>
        public float FuelUnitsAfterOneBottle => Mathf.Clamp(_fuelUnits + AviationConfig.FuelUnitsPerItem, 0f, AviationConfig.FuelCapacityUnits);

        public int DebugPendingFuelEventCount => _pendingFuelEventsForNextFlight.Count;

        /// <summary>
        /// Follows the same recorder-or-queue rule as damage events, with the current fuel level
        /// captured at the time of the call.
        /// </summary>
        private void LogFuelEvent(string kind, string detail)
        {
            if (_recorder != null)
            {
                double elapsed = _recorderElapsedSeconds;
                float units = _fuelUnits;
                SafeRecorderCall(() =>
                {
                    _recorder?.RecordEvent(kind, elapsed, w => w
                        .Field("detail", detail)
                        .Field("fuelUnits", units));
                });
            }
            else
            {
                // Oldest-first dropping keeps the queue at MaxPendingFuelEvents.
                if (_pendingFuelEventsForNextFlight.Count >= MaxPendingFuelEvents)
                {
                    _pendingFuelEventsForNextFlight.RemoveAt(0);
                }
                _pendingFuelEventsForNextFlight.Add((kind, detail, _fuelUnits));
            }
            Debug.Log($"AVIATION_FUEL: {kind} - {detail} (now {_fuelUnits:F2}/{AviationConfig.FuelCapacityUnits:F2})");
        }

        private void FlushPendingFuelEvents()
        {
            // Same replay pattern as the damage queue: stamped at time 0, marked as happening
            // while unmounted, then cleared.
            if (_recorder == null || _pendingFuelEventsForNextFlight.Count == 0)
            {
                return;
            }
            foreach ((string kind, string detail, float units) in _pendingFuelEventsForNextFlight)
            {
                string localKind = kind;
                string localDetail = detail + " (occurred while unmounted - recorded at the start of this flight)";
                float localUnits = units;
                SafeRecorderCall(() => _recorder?.RecordEvent(localKind, 0d, w => w
                    .Field("detail", localDetail)
                    .Field("fuelUnits", localUnits)));
            }
            _pendingFuelEventsForNextFlight.Clear();
        }

        private void LogEngineTransition(string kind, string detail)
        {
            // Engine transitions have no pending queue. Without a recorder, only the Debug.Log
            // line remains and nothing is replayed later.
            if (_recorder != null)
            {
                double elapsed = _recorderElapsedSeconds;
                string state = _engineState.ToString();
                SafeRecorderCall(() =>
                {
                    _recorder?.RecordEvent(kind, elapsed, w => w
                        .Field("detail", detail)
                        .Field("engineState", state));
                });
            }
            Debug.Log($"AVIATION_ENGINE_STATE: {kind} - {detail}");
        }

        public void DebugStartEngine()
        {
            // Jumps straight to Running, with no fuel, ignition or start sequence checks.
            _engineState = AviationMath.EngineLifecycleState.Running;
            _engineStateTimer = 0f;
            // EngineIdleRpm01 is passed as the running-RPM floor argument for the current throttle.
            _engineRpm01 = AviationMath.RunningRpm01(_throttle01, AviationMath.EngineIdleRpm01);
        }

        public void DebugResetEngineToStopped()
        {
            // Returns the engine to Stopped much like RestoreState does, but without entering the
            // unattended safe state.
            _engineState = AviationMath.EngineLifecycleState.Stopped;
            _engineStateTimer = 0f;
            _engineRpm01 = 0f;
            _throttle01 = 0f;
            _lastEngineInteractionAccepted = double.NegativeInfinity;
        }

        public bool DebugParkingBrake => _parkingBrake;

        // ---- Unloaded-world physics hold ----

        internal bool IsHeldForUnloadedWorld => _worldHold.Held;
        internal AviationUnloadedWorldHold DebugWorldHold => _worldHold;

        private bool InsideActiveArea()
        {
            // The debug override, when set, decides alone.
            if (DebugInsideActiveAreaOverride != null)
            {
                return DebugInsideActiveAreaOverride();
            }
            try
            {
                ZNet net = ZNet.instance;
                if (net == null || ZNetScene.instance == null || _rb == null)
                {
                    // The query answers true when the world cannot say otherwise, so an aircraft
                    // is never frozen because the query failed.
                    return true; // a lone machine: there is no active-area boundary to respect
                }
                // The active area is measured from the network reference position to the
                // rigidbody's position.
                return ZNetScene.InActiveArea(_rb.position, net.GetReferencePosition());
            }
            catch (Exception)
            {
                return true; // never let the query itself fail a frozen aircraft forever
            }
        }

        // One frame of the hold: outside the active area the aircraft is frozen kinematic with
        // zero velocity; on release it gets back the kinematic state it had before.
        private bool ApplyUnloadedWorldHold(bool piloted)
        {
            // Without a rigidbody there is nothing to hold, so the method reports false.
            if (_rb == null)
            {
                return false;
            }
            // The hold object decides each frame whether to freeze, thaw or do nothing, based on
            // whether the aircraft is piloted and inside the active area.
            AviationUnloadedWorldHold.HoldAction action = _worldHold.Step(piloted, InsideActiveArea());
            if (action == AviationUnloadedWorldHold.HoldAction.Freeze)
            {
                // Velocities are zeroed and the current kinematic flag is saved before the
                // rigidbody is made kinematic, so a thaw can restore it.
                _rb.linearVelocity = Vector3.zero;
                _rb.angularVelocity = Vector3.zero;
                _heldWasKinematic = _rb.isKinematic;
                _rb.isKinematic = true;
                // Freeze and thaw logs share one static limit of 20 lines across all aircraft.
                if (s_worldHoldLogs++ < 20)
                {
                    string id = string.IsNullOrEmpty(PersistentId) ? "unsaved" : PersistentId!;
                    Debug.Log($"AVIATION_WORLD_HOLD: aircraft {id} at {_rb.position} is outside the game's active area - held (no physics) until the world around it is back.");
                }
            }
            else if (action == AviationUnloadedWorldHold.HoldAction.Thaw)
            {
                // Thaw restores the saved kinematic flag and wakes the body only if it is dynamic
                // again.
                _rb.isKinematic = _heldWasKinematic;
                if (!_rb.isKinematic)
                {
                    _rb.WakeUp();
                }
                if (s_worldHoldLogs++ < 20)
                {
                    string id = string.IsNullOrEmpty(PersistentId) ? "unsaved" : PersistentId!;
                    string reason = piloted ? "a pilot sat down" : "the world around it has been back for 1.5 s";
                    Debug.Log($"AVIATION_WORLD_HOLD: aircraft {id} at {_rb.position} released ({reason}).");
                }
            }
            // Returns the hold's own Held flag, whatever this frame's action was.
            return _worldHold.Held;
        }
    }
}
