/*
 * Turns a wreck's time spent submerged, shallow-immersed or parked in rain into slow health loss.
 * WreckDecayTracker samples immersion ranges and rain facts, runs entry/exit hysteresis with
 * confirmation timers, and accumulates exposure seconds per track in a WreckDecayState. The static
 * AviationWreckDecay methods convert each track's exposure into damage, linear after a grace
 * period, and pay the pending difference out of health: the full track can reach zero, while the
 * partial and rain tracks stop at their floors. AdvanceUnloaded credits elapsed world time to the
 * full or partial track without sampling, and ToNode, TryParse and Sanitize move state through a
 * dictionary form.
 */
using System;
using System.Collections.Generic;

namespace ValheimAviation
{
    // World-scoped wreck weathering. Nothing here reads or samples terrain: exposure is the caller's
    // integration of surface immersion over world time.
    internal readonly struct WreckDecaySettings
    {
        /// <summary>
        /// Exposure seconds that must accumulate before a track does any damage; beyond it,
        /// DurationSeconds of exposure cost MaxHealth on the full track and that track's loss
        /// fraction of MaxHealth on the partial and rain tracks.
        /// </summary>
        public readonly double GraceSeconds;
        public readonly double DurationSeconds;
        public readonly float MaxHealth;
        public readonly float PartialLossFraction;
        public readonly float RainLossFraction;

        public WreckDecaySettings(double graceSeconds, double durationSeconds, float maxHealth,
            float partialLossFraction = 0.5f, float rainLossFraction = 0.5f)
        {
            GraceSeconds = graceSeconds;
            DurationSeconds = durationSeconds;
            MaxHealth = maxHealth;
            // NaN disables the track (0) and values are clamped to [0, 0.95], so 2.0 becomes 0.95
            // and a floor always keeps at least 5% of MaxHealth, and never less than 1 HP.
            PartialLossFraction = float.IsNaN(partialLossFraction) ? 0f
                : Math.Max(0f, Math.Min(0.95f, partialLossFraction));
            RainLossFraction = float.IsNaN(rainLossFraction) ? 0f
                : Math.Max(0f, Math.Min(0.95f, rainLossFraction));
        }

        public bool RainEnabled => RainLossFraction > 0f;
        /// <summary>
        /// Health the rain track never goes below: MaxHealth 200 with fraction 0.5 gives 100;
        /// MaxHealth 0.5 gives max(1, 0.25) = 1.
        /// </summary>
        public float RainFloorHealth => Math.Max(1f, MaxHealth * (1f - RainLossFraction));

        public bool PartialEnabled => PartialLossFraction > 0f;
        public float PartialFloorHealth => Math.Max(1f, MaxHealth * (1f - PartialLossFraction));
        /// <summary>
        /// Every damage method returns 0 for invalid settings; DurationSeconds &gt;= 1 keeps the
        /// divisor in those formulas away from zero, and the NaN values produced by FromDays fail
        /// here.
        /// </summary>
        public bool IsValid => IsFinite(GraceSeconds) && GraceSeconds >= 0
            && IsFinite(DurationSeconds) && DurationSeconds >= 1
            && MaxHealth > 0f && !float.IsNaN(MaxHealth) && !float.IsInfinity(MaxHealth);

        private static bool IsFinite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

        public static WreckDecaySettings FromDays(double graceDays, double durationDays,
            double dayLengthSeconds, float maxHealth,
            float partialLossFraction = 0.5f, float rainLossFraction = 0.5f)
        {
            // A non-finite or non-positive day length produces NaN grace and duration instead of
            // throwing, so the result reports IsValid false.
            if (double.IsNaN(dayLengthSeconds) || double.IsInfinity(dayLengthSeconds) || dayLengthSeconds <= 0)
                return new WreckDecaySettings(double.NaN, double.NaN, maxHealth,
                    partialLossFraction, rainLossFraction);
            // Days become seconds: 2 grace days and 5 duration days at 1800 s per day give 3600
            // and 9000 seconds.
            return new WreckDecaySettings(graceDays * dayLengthSeconds,
                durationDays * dayLengthSeconds, maxHealth,
                partialLossFraction, rainLossFraction);
        }
    }

    internal static class AviationWreckDecay
    {
        /// <summary>
        /// Full-immersion hysteresis: readings must stay at 0.75 or more for ConfirmSeconds of
        /// world time to become eligible, and eligibility lasts until the evidence falls below 0.5;
        /// the partial pair (0.30 / 0.15, 30 s) works the same way one level shallower.
        /// </summary>
        internal const float EnterImmersion01 = 0.75f;
        internal const float ExitImmersion01 = 0.5f;
        internal const double ConfirmSeconds = 10.0;
        internal const float PartialEnterImmersion01 = 0.30f;
        internal const float PartialExitImmersion01 = 0.15f;
        internal const double PartialConfirmSeconds = 30.0;
        internal const double RainConfirmSeconds = 30.0;
        internal const float RainMinExposedShare01 = 0.10f;
        internal const float ParkedMinGroundFraction = 0.5f;
        internal const float ParkedMaxLinearSpeedMps = 0.25f;
        internal const float ParkedMaxAngularSpeedRadPerSec = 0.15f;
        internal const float RainMaxPlayerDistanceMeters = 100f;
        /// <summary>
        /// Ceiling for every exposure and applied-damage counter, enforced on accrual, parse and
        /// sanitize so the counters stay finite.
        /// </summary>
        internal const double MaxExposureSeconds = 1e9;
        internal const float OccupiedMinHealth = 1f;
        /// <summary>
        /// Smallest pending damage worth applying, further capped at 1% of MaxHealth; smaller
        /// amounts keep accumulating as pending.
        /// </summary>
        internal const float QuantumHp = 1f;

        private static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }

        /// <summary>
        /// Linear in exposure past the grace period: grace 3600, duration 9000, MaxHealth 300 and
        /// exposure 8100 give 300 * 4500 / 9000 = 150. The value is unbounded; the Apply methods
        /// limit what reaches health.
        /// </summary>
        internal static double DamageAtExposure(double exposureSeconds, WreckDecaySettings s)
        {
            if (!s.IsValid || !Finite(exposureSeconds) || exposureSeconds <= s.GraceSeconds) return 0;
            return s.MaxHealth * (exposureSeconds - s.GraceSeconds) / s.DurationSeconds;
        }

        /// <summary>
        /// Damage owed but not yet charged, clamped at 0 so an applied total above the curve never
        /// yields a negative amount.
        /// </summary>
        internal static double Pending(in WreckDecayState d, WreckDecaySettings s)
        {
            return Math.Max(0, DamageAtExposure(d.ExposureSeconds, s) - d.DamageApplied);
        }

        /// <summary>
        /// Same curve scaled by PartialLossFraction, so with 0.5 the partial track loses health
        /// half as fast as full immersion.
        /// </summary>
        internal static double PartialDamageAtExposure(double exposureSeconds, WreckDecaySettings s)
        {
            if (!s.IsValid || !s.PartialEnabled || !Finite(exposureSeconds) || exposureSeconds <= s.GraceSeconds)
                return 0;
            return s.PartialLossFraction * s.MaxHealth * (exposureSeconds - s.GraceSeconds) / s.DurationSeconds;
        }

        internal static double PartialPending(in WreckDecayState d, WreckDecaySettings s)
        {
            return Math.Max(0, PartialDamageAtExposure(d.PartialExposureSeconds, s) - d.PartialDamageApplied);
        }

        /// <summary>
        /// Rain uses the partial formula with RainLossFraction and its own exposure counter.
        /// </summary>
        internal static double RainDamageAtExposure(double exposureSeconds, WreckDecaySettings s)
        {
            if (!s.IsValid || !s.RainEnabled || !Finite(exposureSeconds)
                || exposureSeconds <= s.GraceSeconds) return 0;
            return s.RainLossFraction * s.MaxHealth * (exposureSeconds - s.GraceSeconds) / s.DurationSeconds;
        }

        internal static double RainPending(in WreckDecayState d, WreckDecaySettings s)
        {
            return Math.Max(0, RainDamageAtExposure(d.RainExposureSeconds, s) - d.RainDamageApplied);
        }

        // Rain subtrack with its own pending and floor. At or below the floor, pending damage is consumed
        // without touching health.
        internal static float ApplyRain(ref float health, ref WreckDecayState d, WreckDecaySettings s)
        {
            // The rain track yields to both immersion tracks: it pays out only while rain-eligible
            // and while neither full nor partial eligibility holds.
            if (!d.RainEligible || d.Eligible || d.PartialEligible || !s.IsValid || !s.RainEnabled
                || health <= 0f || float.IsNaN(health)) return 0f;
            double pending = RainPending(in d, s);
            if (pending <= 0) return 0f;
            float headroom = health - s.RainFloorHealth;
            // Already at the floor: the pending amount is booked as applied, so it cannot pile up
            // and land later if health rises above the floor.
            if (headroom <= 1e-4f) { d.RainDamageApplied += pending; return 0f; }
            float quantum = Math.Min(QuantumHp, s.MaxHealth * 0.01f);
            // Below the quantum nothing is booked, so the pending amount keeps growing until it is
            // worth applying.
            if (pending < quantum) return 0f;
            double apply = Math.Min(pending, headroom);
            float before = health;
            health = (float)Math.Max(s.RainFloorHealth, health - apply);
            float lost = before - health;
            // The whole pending amount is booked even when the floor clipped it: MaxHealth 100,
            // fraction 0.5, health 52 and pending 5 lose 2 HP down to the floor of 50 and book 5.
            d.RainDamageApplied += pending;
            return lost;
        }

        /// <summary>
        /// Mirrors ApplyRain with the partial floor and counter; it yields only to the
        /// full-immersion track.
        /// </summary>
        internal static float ApplyPartial(ref float health, ref WreckDecayState d, WreckDecaySettings s)
        {
            if (!d.PartialEligible || d.Eligible || !s.IsValid || !s.PartialEnabled
                || health <= 0f || float.IsNaN(health)) return 0f;
            double pending = PartialPending(in d, s);
            if (pending <= 0) return 0f;
            float headroom = health - s.PartialFloorHealth;
            if (headroom <= 1e-4f) { d.PartialDamageApplied += pending; return 0f; }
            float quantum = Math.Min(QuantumHp, s.MaxHealth * 0.01f);
            if (pending < quantum) return 0f;
            double apply = Math.Min(pending, headroom);
            float before = health;
            health = (float)Math.Max(s.PartialFloorHealth, health - apply);
            float lost = before - health;
            d.PartialDamageApplied += pending;
            return lost;
        }

        // No-op unless there is actionable pending damage. Occupied pending is held above a 1-HP floor.
        internal static float ApplyPending(ref float health, ref WreckDecayState d, WreckDecaySettings s, bool occupied)
        {
            if (!d.Eligible || !s.IsValid || health <= 0f || float.IsNaN(health)) return 0f;
            double pending = Pending(in d, s);
            if (pending <= 0) return 0f;
            float quantum = Math.Min(QuantumHp, s.MaxHealth * 0.01f);
            // Pending damage that would finish the wreck is applied even below the quantum, so a
            // final remainder smaller than the quantum still takes it to 0 HP.
            bool terminalRemainder = pending >= health - 1e-9;
            if (pending < quantum && !terminalRemainder) return 0f;
            double apply = pending;
            if (apply >= health) apply = health;
            // An occupied wreck keeps at least OccupiedMinHealth: health 10 with pending 15 drops
            // to 1 and loses 9, leaving 6 pending; at 1 HP or below nothing is applied.
            if (occupied)
            {
                float floor = health - OccupiedMinHealth;
                if (floor <= 1e-3f) return 0f;
                if (apply > floor) apply = floor;
            }
            float before = health;
            health = (float)Math.Max(0, health - apply);
            float lost = before - health;
            // Budget movement intentionally equals applied movement, so damage held back by the occupied
            // floor stays pending.
            d.DamageApplied += lost;
            return lost;
        }

        internal static WreckDecayOutcome AdvanceUnloaded(ref float health, ref WreckDecayState d,
            double worldNow, WreckDecaySettings s)
        {
            // Catches up across a gap with no samples by assuming the last assessed eligibility
            // held throughout; without a prior assessment there is no start time to measure from.
            if (!Finite(worldNow) || !s.IsValid) return WreckDecayOutcome.None;
            if (!d.HasAssessment) return WreckDecayOutcome.None;
            // World time went backwards: restart the clock at worldNow and drop full eligibility
            // without crediting anything.
            if (worldNow < d.AssessedAt)
            {
                d.AssessedAt = worldNow;
                d.Eligible = false;
                return WreckDecayOutcome.None;
            }
            if (d.Eligible)
            {
                d.PartialEligible = false;
                // Full immersion credits the whole gap: assessed at 1000 and advanced at 4600 adds
                // 3600 exposure seconds.
                d.ExposureSeconds = Math.Min(MaxExposureSeconds,
                    d.ExposureSeconds + (worldNow - d.AssessedAt));
            }
            else if (d.PartialEligible)
            {
                if (s.PartialEnabled)
                    d.PartialExposureSeconds = Math.Min(MaxExposureSeconds,
                        d.PartialExposureSeconds + (worldNow - d.AssessedAt));
                else d.PartialEligible = false;
            }
            // No parked/player/world-preparation fact reaches this pure path: offline rain exposure is forfeit.
            d.RainEligible = false;
            d.AssessedAt = worldNow;
            // Full damage is paid first, without the occupied floor; if it kills the wreck the
            // partial track is not applied, and the rain track is never paid here.
            float lost = ApplyPending(ref health, ref d, s, false);
            if (health <= 0f) return WreckDecayOutcome.Expired;
            lost += ApplyPartial(ref health, ref d, s);
            return lost > 0f ? WreckDecayOutcome.Damaged : WreckDecayOutcome.None;
        }

        /// <summary>
        /// Moves the assessment time to worldNow without crediting the gap, so the interval since
        /// the last assessment does no damage; a backward jump also ends both immersion
        /// eligibilities.
        /// </summary>
        internal static void Rebase(ref WreckDecayState d, double worldNow)
        {
            if (!Finite(worldNow) || !d.HasAssessment) return;
            if (worldNow < d.AssessedAt) { d.Eligible = false; d.PartialEligible = false; }
            d.RainEligible = false;
            d.AssessedAt = worldNow;
        }

        /// <summary>
        /// Serializes to a dictionary whose values are doubles and bools, the exact types TryParse
        /// accepts; RainEligible is never written.
        /// </summary>
        internal static Dictionary<string, object> ToNode(in WreckDecayState d)
        {
            var node = new Dictionary<string, object>
            {
                { "exposureSeconds", d.ExposureSeconds },
                { "damageApplied", d.DamageApplied },
                { "eligible", d.Eligible }
            };
            if (d.HasAssessment) node["assessedAt"] = d.AssessedAt;
            // Partial and rain groups are written only when they hold data, so states that never
            // used those tracks keep the three-key form.
            if (d.PartialExposureSeconds > 0 || d.PartialDamageApplied > 0 || d.PartialEligible)
            {
                node["partialExposureSeconds"] = d.PartialExposureSeconds;
                node["partialDamageApplied"] = d.PartialDamageApplied;
                node["partialEligible"] = d.PartialEligible;
            }
            if (d.RainExposureSeconds > 0 || d.RainDamageApplied > 0)
            {
                node["rainExposureSeconds"] = d.RainExposureSeconds;
                node["rainDamageApplied"] = d.RainDamageApplied;
            }
            return node;
        }

        /// <summary>
        /// True when the state carries anything worth keeping; eligibility flags on their own do
        /// not count.
        /// </summary>
        internal static bool HasContent(in WreckDecayState d)
        {
            return d.HasAssessment || d.ExposureSeconds > 0 || d.DamageApplied > 0
                || d.PartialExposureSeconds > 0 || d.PartialDamageApplied > 0
                || d.RainExposureSeconds > 0 || d.RainDamageApplied > 0;
        }

        /// <summary>
        /// Rebuilds a state from ToNode output. The three core keys are required and must be
        /// non-negative finite values of exactly double or bool, so a boxed float or long fails the
        /// parse.
        /// </summary>
        internal static bool TryParse(object node, out WreckDecayState d)
        {
            d = default(WreckDecayState);
            var dict = node as Dictionary<string, object>;
            if (dict == null) return false;
            object o; double exposure, damage; bool eligible;
            if (!dict.TryGetValue("exposureSeconds", out o) || !(o is double)) return false;
            exposure = (double)o;
            if (!Finite(exposure) || exposure < 0) return false;
            if (!dict.TryGetValue("damageApplied", out o) || !(o is double)) return false;
            damage = (double)o;
            if (!Finite(damage) || damage < 0) return false;
            if (!dict.TryGetValue("eligible", out o) || !(o is bool)) return false;
            eligible = (bool)o;
            var state = new WreckDecayState
            {
                ExposureSeconds = Math.Min(exposure, MaxExposureSeconds),
                DamageApplied = Math.Min(damage, MaxExposureSeconds),
                Eligible = eligible
            };
            // assessedAt is optional, but a malformed value that is present rejects the whole
            // node.
            if (dict.TryGetValue("assessedAt", out o))
            {
                if (!(o is double)) return false;
                var assessed = (double)o;
                if (!Finite(assessed) || assessed < 0) return false;
                state.AssessedAt = assessed;
                state.HasAssessment = true;
            }
            // The partial group, like the rain group below, is all-or-nothing: if any of its keys
            // is missing or malformed the group stays zeroed and the parse still succeeds.
            if (dict.ContainsKey("partialExposureSeconds") || dict.ContainsKey("partialDamageApplied")
                || dict.ContainsKey("partialEligible"))
            {
                if (dict.TryGetValue("partialExposureSeconds", out o) && o is double
                    && Finite((double)o) && (double)o >= 0
                    && dict.TryGetValue("partialDamageApplied", out o) && o is double
                    && Finite((double)o) && (double)o >= 0
                    && dict.TryGetValue("partialEligible", out o) && o is bool)
                {
                    state.PartialExposureSeconds = Math.Min((double)dict["partialExposureSeconds"],
                        MaxExposureSeconds);
                    state.PartialDamageApplied = Math.Min((double)dict["partialDamageApplied"],
                        MaxExposureSeconds);
                    state.PartialEligible = (bool)dict["partialEligible"];
                }
            }
            if (dict.ContainsKey("rainExposureSeconds") || dict.ContainsKey("rainDamageApplied"))
            {
                if (dict.TryGetValue("rainExposureSeconds", out o) && o is double
                    && Finite((double)o) && (double)o >= 0
                    && dict.TryGetValue("rainDamageApplied", out o) && o is double
                    && Finite((double)o) && (double)o >= 0)
                {
                    state.RainExposureSeconds = Math.Min((double)dict["rainExposureSeconds"], MaxExposureSeconds);
                    state.RainDamageApplied = Math.Min((double)dict["rainDamageApplied"], MaxExposureSeconds);
                }
            }
            // Enforce the state invariants: eligibility requires an assessment time, and partial
            // eligibility is exclusive with full eligibility.
            if (state.Eligible && !state.HasAssessment) state.Eligible = false;
            if (state.PartialEligible && (!state.HasAssessment || state.Eligible)) state.PartialEligible = false;
            d = state;
            return true;
        }

        /// <summary>
        /// Repairs a state in memory: non-finite core counters or a bad assessment time discard
        /// everything, while a non-finite partial or rain pair zeroes only that track; all counters
        /// are clamped to [0, MaxExposureSeconds].
        /// </summary>
        internal static void Sanitize(ref WreckDecayState d)
        {
            if (!Finite(d.ExposureSeconds) || !Finite(d.DamageApplied)
                || (d.HasAssessment && (!Finite(d.AssessedAt) || d.AssessedAt < 0)))
            {
                d = default(WreckDecayState);
                return;
            }
            d.ExposureSeconds = Math.Max(0, Math.Min(MaxExposureSeconds, d.ExposureSeconds));
            d.DamageApplied = Math.Max(0, Math.Min(MaxExposureSeconds, d.DamageApplied));
            if (!Finite(d.PartialExposureSeconds) || !Finite(d.PartialDamageApplied))
            {
                d.PartialExposureSeconds = 0;
                d.PartialDamageApplied = 0;
                d.PartialEligible = false;
            }
            d.PartialExposureSeconds = Math.Max(0, Math.Min(MaxExposureSeconds, d.PartialExposureSeconds));
            d.PartialDamageApplied = Math.Max(0, Math.Min(MaxExposureSeconds, d.PartialDamageApplied));
            if (!Finite(d.RainExposureSeconds) || !Finite(d.RainDamageApplied))
            { d.RainExposureSeconds = 0; d.RainDamageApplied = 0; }
            d.RainExposureSeconds = Math.Max(0, Math.Min(MaxExposureSeconds, d.RainExposureSeconds));
            d.RainDamageApplied = Math.Max(0, Math.Min(MaxExposureSeconds, d.RainDamageApplied));
            // Rain eligibility never survives a sanitize, matching ToNode, which does not save it,
            // so rain must be confirmed again.
            d.RainEligible = false;
            if (d.Eligible && !d.HasAssessment) d.Eligible = false;
            if (d.PartialEligible && (!d.HasAssessment || d.Eligible)) d.PartialEligible = false;
        }
    }

    /// <summary>
    /// Turns successive immersion and rain samples into the eligibility flags and exposure counters
    /// of State. The candidate timestamps live only here, not in the state, so Restore and Rebase
    /// restart every confirmation timer.
    /// </summary>
    internal sealed class WreckDecayTracker
    {
        public WreckDecayState State;
        public int DebugRollbackCount;
        public int DebugHeldCount;
        /// <summary>
        /// World time at which the current run of qualifying samples began, or NaN when no run is
        /// in progress; promotion needs the run to last the confirm time.
        /// </summary>
        private double _candidateSince = double.NaN;
        private double _partialCandidateSince = double.NaN;
        private double _rainCandidateSince = double.NaN;

        public void Rebase(double worldNow)
        {
            var s = State; AviationWreckDecay.Rebase(ref s, worldNow); State = s;
            _candidateSince = double.NaN;
            _partialCandidateSince = double.NaN;
            _rainCandidateSince = double.NaN;
        }

        /// <summary>
        /// Adopts a loaded state as given apart from dropping rain eligibility; it does not
        /// sanitize.
        /// </summary>
        public void Restore(WreckDecayState s) { s.RainEligible = false; State = s; _candidateSince = double.NaN;
            _partialCandidateSince = double.NaN; _rainCandidateSince = double.NaN; }

        public bool Assess(double worldNow, float immersion01)
        {
            // Single-value sample with partial weathering on and rain off.
            return AssessRange(worldNow, immersion01, immersion01, true, default(RainSample), false);
        }

        /// <summary>
        /// lower01 and upper01 bound the immersion seen since the last sample. Returns false when
        /// nothing was recorded (bad input or a held ambiguous range); AssessedAt is then
        /// unchanged, so the next accepted sample's interval includes the held time.
        /// </summary>
        public bool AssessRange(double worldNow, float lower01, float upper01,
            bool partialEnabled = true, RainSample rain = default(RainSample), bool rainEnabled = false)
        {
            if (double.IsNaN(worldNow) || double.IsInfinity(worldNow)
                || float.IsNaN(lower01) || float.IsInfinity(lower01)
                || float.IsNaN(upper01) || float.IsInfinity(upper01))
                return false;
            // An inverted range collapses to the single value lower01.
            if (upper01 < lower01) upper01 = lower01;
            // Ranges narrower than 1e-6 count as a single reading.
            bool mixed = upper01 > lower01 + 1e-6f;
            float leadEvidence = lower01;
            float partialEvidence = lower01;
            var s = State;
            // A backward jump clears all eligibility and timers and restarts from worldNow without
            // crediting time; it still counts as a recorded assessment.
            if (s.HasAssessment && worldNow < s.AssessedAt)
            {
                s.AssessedAt = worldNow;
                s.Eligible = false;
                s.PartialEligible = false;
                s.RainEligible = false;
                _candidateSince = double.NaN;
                _partialCandidateSince = double.NaN;
                _rainCandidateSince = double.NaN;
                DebugRollbackCount++;
                State = s;
                return true;
            }
            if (mixed)
            {
                float floor = partialEnabled ? AviationWreckDecay.PartialEnterImmersion01
                    : AviationWreckDecay.EnterImmersion01;
                // With no prior assessment, a mixed range whose lower bound is below the
                // shallowest entry threshold in use is held rather than recorded.
                if (!s.HasAssessment && lower01 < floor) { DebugHeldCount++; return false; }
                if (s.Eligible)
                {
                    // A mixed range wholly below ExitImmersion01 ends eligibility, one wholly at or above it
                    // continues, and a range straddling it is held.
                    if (upper01 < AviationWreckDecay.ExitImmersion01) leadEvidence = upper01;
                    else if (lower01 >= AviationWreckDecay.ExitImmersion01) leadEvidence = lower01;
                    else { DebugHeldCount++; return false; }
                }
                else if (s.PartialEligible)
                {
                    if (upper01 < AviationWreckDecay.PartialExitImmersion01) partialEvidence = upper01;
                    else if (lower01 >= AviationWreckDecay.PartialExitImmersion01) partialEvidence = lower01;
                    else { DebugHeldCount++; return false; }
                }
            }
            // The first assessment credits nothing; it only starts the clock.
            double elapsed = s.HasAssessment ? worldNow - s.AssessedAt : 0;
            if (!partialEnabled) { s.PartialEligible = false; _partialCandidateSince = double.NaN; }
            if (s.Eligible)
            {
                _partialCandidateSince = double.NaN;
                // Evidence at or above 0.5 keeps full eligibility and credits the whole interval.
                if (leadEvidence >= AviationWreckDecay.ExitImmersion01)
                    s.ExposureSeconds = Math.Min(AviationWreckDecay.MaxExposureSeconds,
                        s.ExposureSeconds + elapsed);
                else
                {
                    s.Eligible = false;
                    // Leaving full immersion drops to partial at once, without a confirm period,
                    // when lower01 is still at least 0.15; the interval of the drop is credited to
                    // neither track.
                    if (partialEnabled && lower01 >= AviationWreckDecay.PartialExitImmersion01)
                        s.PartialEligible = true;
                }
            }
            else
            {
                if (s.PartialEligible)
                {
                    if (partialEvidence >= AviationWreckDecay.PartialExitImmersion01)
                        s.PartialExposureSeconds = Math.Min(AviationWreckDecay.MaxExposureSeconds,
                            s.PartialExposureSeconds + elapsed);
                    else s.PartialEligible = false;
                }
                // Promotion needs an unbroken run of readings at 0.75 or more: samples at t=0, 5
                // and 10 make the wreck eligible at t=10, and exposure accrues from the next
                // sample on. Any reading below 0.75 resets the run.
                if (lower01 >= AviationWreckDecay.EnterImmersion01)
                {
                    if (double.IsNaN(_candidateSince)) _candidateSince = worldNow;
                    if (worldNow - _candidateSince >= AviationWreckDecay.ConfirmSeconds)
                    {
                        s.Eligible = true;
                        s.PartialEligible = false;
                        _candidateSince = double.NaN;
                        _partialCandidateSince = double.NaN;
                    }
                }
                else _candidateSince = double.NaN;
                // Partial candidacy runs only while neither track is eligible, using the 0.30
                // entry level and a 30 s run; the full-immersion run above is tracked in the same
                // call.
                if (!s.Eligible && !s.PartialEligible && partialEnabled)
                {
                    if (lower01 >= AviationWreckDecay.PartialEnterImmersion01)
                    {
                        if (double.IsNaN(_partialCandidateSince)) _partialCandidateSince = worldNow;
                        if (worldNow - _partialCandidateSince >= AviationWreckDecay.PartialConfirmSeconds)
                        {
                            s.PartialEligible = true;
                            _partialCandidateSince = double.NaN;
                        }
                    }
                    else _partialCandidateSince = double.NaN;
                }
            }
            // Rain counts only for a parked, rained-on wreck with known rain facts, at least 10%
            // of it exposed, an unambiguous reading below 0.15, and neither immersion track
            // eligible.
            bool rainCurrent = rainEnabled && rain.Known && rain.Parked && rain.Raining
                && rain.ExposedShare01 >= AviationWreckDecay.RainMinExposedShare01
                && !mixed && lower01 < AviationWreckDecay.PartialExitImmersion01
                && !s.Eligible && !s.PartialEligible;
            if (s.RainEligible)
            {
                // Rain exposure is scaled by the exposed share: 60 s at share 0.4 adds 24 s.
                // Eligibility ends on the first non-qualifying sample and returns only after a
                // fresh 30 s run.
                if (rainCurrent)
                    s.RainExposureSeconds = Math.Min(AviationWreckDecay.MaxExposureSeconds,
                        s.RainExposureSeconds + elapsed * Math.Max(0f, Math.Min(1f, rain.ExposedShare01)));
                else s.RainEligible = false;
                _rainCandidateSince = double.NaN;
            }
            else if (rainCurrent)
            {
                if (double.IsNaN(_rainCandidateSince)) _rainCandidateSince = worldNow;
                if (worldNow - _rainCandidateSince >= AviationWreckDecay.RainConfirmSeconds)
                {
                    s.RainEligible = true;
                    _rainCandidateSince = double.NaN;
                }
            }
            else _rainCandidateSince = double.NaN;
            // Each recorded path ends by stamping the assessment time, so the next call measures
            // its interval from here.
            s.AssessedAt = worldNow; s.HasAssessment = true; State = s;
            return true;
        }
    }
}
