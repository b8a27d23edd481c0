using System;
using System.Collections.Generic;
using System.Linq;

namespace ValheimAviation
{
    /// <summary>
    /// Whole-can start gate + continuous fuel-unit drain for pouring a jerrycan into an aircraft
    /// tank. The jerrycan stores a fractional number of fuel units; AviationConfig.FuelUnitsPerItem
    /// over AviationConfig.RefuelSeconds gives the pour rate.
    ///
    /// Pure and engine-free.
    /// </summary>
    internal static class CanPour
    {
        /// <summary>
        /// Flush-to-zero epsilon: when a non-empty can has less than this left AND fits the remaining
        /// tank room, the pour is treated as emptying the can.
        /// </summary>
        internal const double EmptyEpsilon = 1e-5;

        /// <summary>A single simulation step moves at most this many seconds of pour.</summary>
        internal const double MaxStepSeconds = 0.5;

        /// <summary>Nothing cancels the pour in the first moments (mirrors the aircraft refuel).</summary>
        internal const double GraceSeconds = 0.15;

        /// <summary>Fuel units per second while passing the can. 0 for a misconfigured table.</summary>
        internal static double RatePerSecond(double unitsPerItem, double refuelSeconds)
        {
            // Example: 10 units per item over 5 s gives 2 units/s.
            if (double.IsNaN(unitsPerItem) || double.IsInfinity(unitsPerItem) || unitsPerItem <= 0d) return 0d;
            if (double.IsNaN(refuelSeconds) || double.IsInfinity(refuelSeconds) || refuelSeconds <= 0d) return 0d;
            return unitsPerItem / refuelSeconds;
        }

        /// <summary>Tank room left; every input is sanitized to a non-negative finite value first.</summary>
        internal static double FreeRoom(double tankUnits, double tankCapacity)
        {
            // A NaN or negative tank level reads as empty. A NaN, infinite or non-positive
            // capacity means no room. Example: capacity 100, tank 95.5 gives 4.5.
            if (double.IsNaN(tankUnits) || double.IsNaN(tankCapacity) || double.IsInfinity(tankCapacity)
                || tankCapacity <= 0d) return 0d;
            return Math.Max(0d, tankCapacity - Math.Max(0d, tankUnits));
        }

        internal static bool IsPourable(StillFuelCan.Content can)
        {
            // A NaN unit count fails the greater-than test, so it is never pourable.
            return can.Known && can.Capacity > 0d && can.Units > 0d;
        }

        /// <summary>What a pour intends to move: the can, bounded by the tank's free room.</summary>
        internal static double Planned(double canUnits, double tankUnits, double tankCapacity)
        {
            // Example: can 30, room 12 gives 12.
            return Math.Max(0d, Math.Min(canUnits, FreeRoom(tankUnits, tankCapacity)));
        }

        /// <summary>The previous representable single-precision value (positive, finite input).</summary>
        private static float StepDown(float f)
        {
            if (!(f > 0f)) return 0f;
            // For positive floats the bit patterns order like integers, so subtracting one gives
            // the next lower float.
            return BitConverter.ToSingle(BitConverter.GetBytes(
                BitConverter.ToInt32(BitConverter.GetBytes(f), 0) - 1), 0);
        }

        /// <summary>One unit of least precision of a stored tank value.</summary>
        internal static double FloatUlp(float f)
        {
            if (!(f > 0f) || float.IsInfinity(f)) return 0d;
            // Example: FloatUlp(100f) = 2^-17, about 7.63e-6.
            return (double)BitConverter.ToSingle(BitConverter.GetBytes(
                BitConverter.ToInt32(BitConverter.GetBytes(f), 0) + 1), 0) - f;
        }

        /// <summary>
        /// Add a pour into the authoritative float tank value, never beyond capacity, and report what
        /// the tank actually changed by. The float result is then stepped DOWN as little as possible
        /// (at most two single-precision ulps) until it is no greater than the double sum and no
        /// greater than the capacity — a pour must never conjure fuel beyond what the can spent.
        /// </summary>
        internal static double AddToTank(ref float tank, double units, double capacity)
        {
            if (double.IsNaN(units) || double.IsInfinity(units) || units <= 0d
                || double.IsNaN(capacity) || capacity <= 0d) return 0d;
            // The tank is read as a float and widened. The double sum is then rounded back to
            // float.
            double before = tank;
            if (double.IsNaN(before) || before < 0d) before = 0d;
            double moved = Math.Min(units, Math.Max(0d, capacity - before));
            if (moved <= 0d) return 0d;
            double target = before + moved;
            float result = (float)target;
            // Rounding to float can land above the exact sum; one step down removes that excess.
            if (result > target) result = StepDown(result);
            if (result > capacity) result = StepDown(result);
            // Never below the starting value, so a pour never takes fuel from the tank. Example:
            // 1f plus 1e-8 rounds back to 1f and reports 0 added.
            if (result < before) result = (float)before;
            tank = result;
            return result - before;
        }

        /// <summary>
        /// The can's remaining units after a step: what was actually added is subtracted; when the
        /// step's stop rule said the can would be drained but the float tank arithmetic stops a hair
        /// short, a remainder no larger than one tank ulp is dropped.
        /// </summary>
        internal static double CanAfter(double canBefore, double added, bool stepIntendedToEmpty,
            float tankAfter)
        {
            double after = canBefore - added;
            if (after < 0d) after = 0d;
            // Example: tank at 100f, can left with 5e-6 and 0 added. 5e-6 is under the ulp of
            // about 7.63e-6, so the can reads 0.
            if (stepIntendedToEmpty && after <= FloatUlp(tankAfter)) after = 0d;
            return after;
        }

        /// <summary>
        /// Compute one pour step. Deterministic and pure double arithmetic: raw rate*elapsed is
        /// never stored in the item; the tank and the can each rewrite their own authoritative
        /// value.
        /// </summary>
        internal static CanPourStep Step(double canUnits, double tankUnits, double tankCapacity,
            double ratePerSecond, double elapsedSeconds)
        {
            var none = new CanPourStep { Transferred = 0d, CanAfter = canUnits, TankAfter = tankUnits,
                Stop = CanPourStop.None };

            if (double.IsNaN(canUnits) || double.IsInfinity(canUnits) || canUnits <= 0d)
            {
                // Positive infinity reports None. NaN, zero and negative report CanEmpty.
                none.Stop = canUnits > 0d ? CanPourStop.None : CanPourStop.CanEmpty;
                return none;
            }
            if (double.IsNaN(tankUnits) || double.IsInfinity(tankUnits))
            {
                none.Stop = CanPourStop.None;
                return none;
            }

            double room = FreeRoom(tankUnits, tankCapacity);
            // A NaN or non-positive capacity gives zero room and so reports TankFull.
            if (room <= 0d)
            {
                none.Stop = CanPourStop.TankFull;
                return none;
            }
            // Checked after the empty and full tests, so a zero-length step still reports those
            // stops.
            if (double.IsNaN(elapsedSeconds) || double.IsInfinity(elapsedSeconds) || elapsedSeconds <= 0d
                || double.IsNaN(ratePerSecond) || ratePerSecond <= 0d) return none;

            double seconds = Math.Min(elapsedSeconds, CanPour.MaxStepSeconds);
            // Example: 2 units/s over 0.02 s moves 0.04. A 3 s step is clamped to 0.5 s and moves
            // 1.
            double moved = Math.Min(ratePerSecond * seconds, Math.Min(canUnits, room));
            // Flush-to-zero: a non-empty can whose remainder is below epsilon and which fits
            // the tank room is reported as emptying exactly.
            double remainder = canUnits - moved;
            // Example: can 1.000004 moving 1.0 leaves 4e-6. That is within epsilon and fits the
            // room, so all 1.000004 moves.
            if (remainder > 0d && remainder <= EmptyEpsilon && moved + remainder <= room + 1e-12)
            {
                moved = canUnits;
            }

            double canAfter = canUnits - moved;
            if (canAfter < 0d) canAfter = 0d;
            double tankAfter = Math.Min(tankCapacity, tankUnits + moved);

            CanPourStop stop;
            // When the can and the room run out together, CanEmpty wins over TankFull.
            if (moved >= canUnits) stop = CanPourStop.CanEmpty;
            else if (moved >= room - 1e-12) stop = CanPourStop.TankFull;
            else stop = CanPourStop.None;

            return new CanPourStep { Transferred = moved, CanAfter = canAfter, TankAfter = tankAfter,
                Stop = stop };
        }

        /// <summary>
        /// Among the pourable cans that are not full, pick the one holding the fewest units — a
        /// nearly empty can is used up first so a fuller can is saved for later. Ties keep the first
        /// can (deterministic). Returns -1 when no can is pourable.
        /// </summary>
        internal static int Select(IList<StillFuelCan.Content> cans)
        {
            int best = -1;
            double bestUnits = double.MaxValue;
            for (int i = 0; i < cans.Count; i++)
            {
                var c = cans[i];
                if (!IsPourable(c)) continue;
                // Full cans are kept for last.
                if (c.Units >= c.Capacity - 1e-9) continue;
                if (c.Units < bestUnits) { bestUnits = c.Units; best = i; }
            }
            if (best >= 0) return best;
            // Only full cans remain: any full can is fine.
            for (int i = 0; i < cans.Count; i++) if (IsPourable(cans[i])) return i;
            return -1;
        }

        /// <summary>Rounded whole percent of a capacity; 0 on an unusable capacity.</summary>
        internal static int Percent(double units, double capacity)
        {
            // The negated test also rejects a NaN capacity.
            if (!(capacity > 0d)) return 0;
            double p = Math.Max(0d, Math.Min(1d, units / capacity));
            // Clamped to 0 to 100 and rounded half away from zero. Example: 44.5 % shows as 45.
            return (int)Math.Round(p * 100d, MidpointRounding.AwayFromZero);
        }

        /// <summary>The progress bar label while pouring: "Pouring - tank 45%, can 60%".</summary>
        internal static string BarLabel(double tankUnits, double tankCapacity, double canUnits,
            double canCapacity)
        {
            return "Pouring - tank " + Percent(tankUnits, tankCapacity) + "%, can "
                + Percent(canUnits, canCapacity) + "%";
        }

        /// <summary>
        /// End-of-pour summary in percent ("Poured 42% into the tank (tank 88%, can 90%)."), or the
        /// used-up wording when the can is gone. Null when nothing moved.
        /// </summary>
        internal static string Summary(double transferred, double tankUnits, double tankCapacity,
            double canUnits, double canCapacity, bool canRemoved)
        {
            if (transferred <= 0d) return null;
            // The poured share is a percentage of the tank's capacity, not of the can's.
            return "Poured " + Percent(transferred, tankCapacity) + "% into the tank (tank "
                + Percent(tankUnits, tankCapacity) + "%, "
                + (canRemoved || canUnits <= 0d ? "can empty and used up"
                    : "can " + Percent(canUnits, canCapacity) + "%") + ").";
        }
    }
}
