/*
 * Holds the moonshine still's batch state machine and the jerrycan item's constants and saved
 * contents. A batch enters through TryInsert, which accepts only fermented mash, only while Idle,
 * and only after the consume callback succeeds. Advance moves the batch forward only while heated,
 * and TryCollect or Dismantle returns the still to Idle. ToSaved and FromSaved carry phase,
 * progress and serial as doubles, and FromSaved repairs bad progress and promotes a finished batch
 * to Ready. StillFuelCan keeps a can's units and capacity as invariant round-trip strings in a
 * string dictionary, and Read rejects entries that are missing, unparsable, non-finite or have no
 * positive capacity.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimAviation
{
    /// <summary>
    /// Pure state machine and persistence keys for the moonshine still.
    /// </summary>
    internal sealed class StillMachine
    {
        /// <summary>
        /// Seconds of heated time a batch needs; because Advance clamps each step to
        /// MaxStepSeconds, at least 180 calls are needed to finish.
        /// </summary>
        internal const double DurationSeconds = 180d;
        internal const double MaxStepSeconds = 1d;
        /// <summary>
        /// Written by ToSaved under KeyVersion; FromSaved takes no version argument, so it is not
        /// checked on load here.
        /// </summary>
        internal const int Version = 1;
        internal const string KeyVersion = "avi_still_v";
        internal const string KeyPhase = "avi_still_phase";
        internal const string KeyProgress = "avi_still_progress";
        internal const string KeySerial = "avi_still_serial";

        public StillPhase Phase { get; private set; }
        public double ProgressSeconds { get; private set; }
        /// <summary>
        /// Incremented once per accepted insert and never reset by collect or dismantle; FromSaved
        /// clamps negative saved values to zero.
        /// </summary>
        public long Serial { get; private set; }
        /// <summary>
        /// Set by Dismantle so a second call returns Nothing; cleared again by the next accepted
        /// insert.
        /// </summary>
        public bool Dismantled { get; private set; }

        public double RemainingSeconds
        {
            get
            {
                // Example: Processing with 60 s of progress gives 120 s remaining; Idle and Ready
                // both report 0.
                return this.Phase == StillPhase.Processing
                    ? Math.Max(0, DurationSeconds - this.ProgressSeconds)
                    : 0;
            }
        }

        public double Fraction
        {
            get
            {
                if (this.Phase == StillPhase.Ready)
                {
                    return 1;
                }

                // Example: 90 s of progress gives 90 / 180 = 0.5; Min caps it at 1, and Idle gives
                // 0.
                return this.Phase == StillPhase.Processing
                    ? Math.Min(1, this.ProgressSeconds / DurationSeconds)
                    : 0;
            }
        }

        public static StillItemKind Classify(
            string dropPrefab,
            string sharedName,
            string fermentedPrefab,
            string fermentedName,
            string rawPrefab,
            string rawName)
        {
            // A match on either the shared name or the drop prefab is enough, and a null value
            // skips its test; fermented is checked first, so an item matching both the raw and
            // fermented entries counts as fermented.
            if (sharedName != null && sharedName == fermentedName
                || dropPrefab != null && string.Equals(dropPrefab, fermentedPrefab, StringComparison.Ordinal))
            {
                return StillItemKind.FermentedMash;
            }

            return sharedName != null && sharedName == rawName
                || dropPrefab != null && string.Equals(dropPrefab, rawPrefab, StringComparison.Ordinal)
                ? StillItemKind.RawMash
                : StillItemKind.Other;
        }

        /// <summary>
        /// Consumption happens exactly once, only after the item is definitely gone.
        /// A failed remove cannot strand a half transition: we stay Idle with Serial
        /// unchanged.  The returned result says which message/consume closure runs.
        /// </summary>
        public StillInsertOutcome TryInsert(StillItemKind kind, Func<bool> consume)
        {
            if (kind != StillItemKind.FermentedMash)
            {
                return StillInsertOutcome.WrongItem;
            }

            if (this.Phase != StillPhase.Idle)
            {
                return StillInsertOutcome.Occupied;
            }

            // consume runs only after the kind and phase checks pass, so a wrong item or an
            // occupied still never takes anything from the player; a null callback counts as a
            // failed consume.
            if (consume == null || !consume())
            {
                return StillInsertOutcome.ConsumeFailed;
            }

            this.Phase = StillPhase.Processing;
            this.ProgressSeconds = 0;
            // The only place Serial changes, so each accepted batch gets a new number.
            this.Serial++;
            this.Dismantled = false;
            return StillInsertOutcome.Accepted;
        }

        /// <summary>
        /// Progress advances only while heated.  Each step is clamped to
        /// <see cref="MaxStepSeconds"/> so one oversized step cannot finish the batch.
        /// Returns true on the step that completes it.
        /// </summary>
        public bool Advance(double stepSeconds, bool heated)
        {
            if (this.Phase != StillPhase.Processing || !heated)
            {
                return false;
            }

            // NaN, zero and negative steps are ignored; positive infinity passes this check and is
            // then clamped by Min to one second.
            if (double.IsNaN(stepSeconds) || stepSeconds <= 0)
            {
                return false;
            }

            this.ProgressSeconds += Math.Min(stepSeconds, MaxStepSeconds);
            // The 1e-9 tolerance lets an accumulated sum that lands a hair under 180, such as many
            // fractional steps, still complete; progress is then snapped to exactly
            // DurationSeconds.
            if (this.ProgressSeconds + 1e-9 < DurationSeconds)
            {
                return false;
            }

            this.ProgressSeconds = DurationSeconds;
            this.Phase = StillPhase.Ready;
            return true;
        }

        public StillCollectOutcome TryCollect(Func<bool> deliver)
        {
            if (this.Phase != StillPhase.Ready)
            {
                return StillCollectOutcome.NotReady;
            }

            // deliver runs only when Ready; a null or failed deliver leaves phase and progress
            // untouched so collection can be retried, and it is reported as InventoryFull whatever
            // the cause.
            if (deliver == null || !deliver())
            {
                return StillCollectOutcome.InventoryFull;
            }

            this.Phase = StillPhase.Idle;
            this.ProgressSeconds = 0;
            return StillCollectOutcome.Collected;
        }

        /// <summary>
        /// Dismantle refunds the mash of an unfinished batch or the full jerrycan of a ready
        /// one, and only once.
        /// </summary>
        public StillReturn Dismantle()
        {
            if (this.Dismantled)
            {
                return StillReturn.Nothing;
            }

            // Processing refunds mash, Ready refunds the full can, and Idle refunds nothing but
            // still marks the still as dismantled.
            var result = this.Phase == StillPhase.Processing
                ? StillReturn.Mash
                : this.Phase == StillPhase.Ready
                    ? StillReturn.JerrycanFull
                    : StillReturn.Nothing;
            // The machine ends Idle, so a later accepted TryInsert clears Dismantled and a new
            // refund becomes possible.
            this.Dismantled = true;
            this.Phase = StillPhase.Idle;
            this.ProgressSeconds = 0;
            return result;
        }

        public Dictionary<string, double> ToSaved()
        {
            // Phase is stored as its enum's numeric value; the long serial becomes a double and is
            // exact only up to 2^53.
            return new Dictionary<string, double>
            {
                { KeyVersion, Version },
                { KeyPhase, (double)this.Phase },
                { KeyProgress, this.ProgressSeconds },
                { KeySerial, this.Serial }
            };
        }

        public static StillMachine FromSaved(bool hasKeys, int phase, double progress, long serial)
        {
            var machine = new StillMachine();
            // Without saved keys the result is a fresh Idle machine with serial 0.
            if (!hasKeys)
            {
                return machine;
            }

            machine.Serial = Math.Max(0, serial);
            // A saved Ready batch ignores its saved progress and is restored full.
            if (phase == (int)StillPhase.Ready)
            {
                machine.Phase = StillPhase.Ready;
                machine.ProgressSeconds = DurationSeconds;
                return machine;
            }

            // Any other phase number, Idle or unknown, yields Idle with zero progress but keeps
            // the restored serial.
            if (phase != (int)StillPhase.Processing)
            {
                return machine;
            }

            if (double.IsNaN(progress) || double.IsInfinity(progress) || progress < 0)
            {
                progress = 0;
            }

            // Example: saved progress 200 becomes Ready at 180, while 179.5 stays Processing at
            // 179.5; NaN, infinite or negative progress has already been reset to 0.
            if (progress + 1e-9 >= DurationSeconds)
            {
                machine.Phase = StillPhase.Ready;
                machine.ProgressSeconds = DurationSeconds;
            }
            else
            {
                machine.Phase = StillPhase.Processing;
                machine.ProgressSeconds = progress;
            }

            return machine;
        }

        public string StatusText(bool heated)
        {
            switch (this.Phase)
            {
                case StillPhase.Processing:
                    // Heat changes only the Processing text, matching Advance, which makes no
                    // progress without heat.
                    return heated
                        ? "Stilling in process"
                        : "Paused - needs a burning fire under the vessel";
                case StillPhase.Ready:
                    return "Finished: collect the jerrycan at the outlet";
                default:
                    return "Empty: add one Fermented Moonshine Mash";
            }
        }
    }

    /// <summary>
    /// The miniature tin jerrycan: metadata, model dimensions and saved contents.
    /// </summary>
    internal static class StillFuelCan
    {
        internal const string PrefabName = "AviationMoonshineJerrycan";
        internal const string ItemName = "Moonshine Jerrycan";
        internal const string Description =
            "A tin jerrycan of strong moonshine fuel. Hold E at an aircraft's fuel cap to pour it "
            + "into the tank; stop at any time and the rest stays in the can.";
        internal const string KeyUnits = "avi_can_units";
        internal const string KeyCapacity = "avi_can_cap";
        // Non-stackable: independent cans keep independent contents.
        internal const int MaxStack = 1;
        internal const float Weight = 4f;
        // Procedural geometry: can body, cap and handle dimensions.
        internal const float BodyWidth = 0.26f;
        internal const float BodyHeight = 0.32f;
        internal const float BodyDepth = 0.12f;
        internal const float BodyChamfer = 0.018f;
        internal const float CapRadius = 0.026f;
        internal const float CapHeight = 0.034f;
        internal const float CapOffsetX = 0.075f;
        internal const float HandleOffsetX = -0.055f;
        internal const float HandleHalfWidth = 0.055f;
        internal const float HandleHeight = 0.06f;
        internal const float HandleWire = 0.008f;
        internal const string IconResourceName =
            "ValheimAviation.Jerrycan.AviationMoonshineJerrycan.png";

        /// <summary>
        /// Known is false when Read found no valid saved data; Units is kept within 0 to Capacity
        /// by both Write and Read.
        /// </summary>
        internal struct Content
        {
            public bool Known;
            public double Units;
            public double Capacity;

            public double Fraction
            {
                get
                {
                    // Example: 3 units of 4 capacity gives 0.75; a capacity of zero or less gives
                    // 0.
                    return this.Capacity > 0
                        ? Math.Max(0, Math.Min(1, this.Units / this.Capacity))
                        : 0;
                }
            }

            public int Percent
            {
                get
                {
                    // Example: 0.125 becomes 12.5 and rounds away from zero to 13, not to the even
                    // 12.
                    return (int)Math.Round(this.Fraction * 100, MidpointRounding.AwayFromZero);
                }
            }
        }

        internal static Content NewFull(double tankCapacityUnits)
        {
            // The 0.01 floor keeps capacity positive even for a zero or negative tank capacity, so
            // a new can always passes Read's capacity check.
            var capacity = Math.Max(0.01, tankCapacityUnits);
            return new Content { Known = true, Units = capacity, Capacity = capacity };
        }

        internal static string Format(double value)
        {
            // The "R" format with the invariant culture lets Read's invariant parse return the
            // same double.
            return value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        }

        internal static void Write(IDictionary<string, string> data, Content content)
        {
            // Units are clamped to the range 0 to capacity on write; capacity is written
            // unchanged.
            data[KeyUnits] = Format(Math.Max(0, Math.Min(content.Units, content.Capacity)));
            data[KeyCapacity] = Format(content.Capacity);
        }

        internal static Content Read(IDictionary<string, string> data)
        {
            var none = new Content { Known = false, Units = 0, Capacity = 0 };
            string rawU;
            string rawC;
            // Both keys are required; if either is missing, the can reads as unknown rather than
            // empty with a default capacity.
            if (data == null || !data.TryGetValue(KeyUnits, out rawU)
                || !data.TryGetValue(KeyCapacity, out rawC))
            {
                return none;
            }

            double units;
            double capacity;
            if (!double.TryParse(
                    rawU,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out units)
                || !double.TryParse(
                    rawC,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out capacity)
                || double.IsNaN(units)
                || double.IsInfinity(units)
                || double.IsNaN(capacity)
                || double.IsInfinity(capacity)
                || capacity <= 0)
            {
                return none;
            }

            // Units are clamped again, so hand-edited or out-of-range saved units cannot exceed
            // capacity or go negative.
            return new Content
            {
                Known = true,
                Units = Math.Max(0, Math.Min(units, capacity)),
                Capacity = capacity
            };
        }

        internal static string TooltipLine(Content content)
        {
            // The negated test also treats NaN units as empty; a tiny positive amount such as
            // 0.001 of 4 still shows "Contents: 0%".
            if (!content.Known || !(content.Units > 0))
            {
                return "Contents: empty";
            }

            return "Contents: " + content.Percent + "%";
        }

        internal static bool IsCan(string dropPrefab, string sharedName)
        {
            // Uses the same match rule as Classify: an equal shared name or an ordinal prefab
            // match, with nulls skipped.
            return sharedName != null && sharedName == ItemName
                   || dropPrefab != null && string.Equals(dropPrefab, PrefabName, StringComparison.Ordinal);
        }
    }
}
