/*
 * Checks the pure arithmetic of CanPour without booting anything. The tests cover one pour step
 * from a can into a tank, and adding units to a tank stored as a float. They also cover how much
 * stays in the can after a step meant to empty it, and which of several cans is poured first.
 */
using ValheimAviation;
using Xunit;
using Can = ValheimAviation.StillFuelCan.Content;

namespace ValheimAviation.Tests
{
    public class CanPourTests
    {
        [Fact]
        public void APourStepMovesAtTheRateAndStopsWhenTheCanEmptiesOrTheTankFills()
        {
            // Each row is made of can units, tank units, tank capacity, rate per second, step
            // seconds, the expected amount moved and the expected stop. The amount moved is the
            // smallest of rate × dt (with dt capped at 0.5 s), the can's contents and the room
            // left in the tank. Fourth row: 2 × 0.5 = 1, but only 0.5 fits, so the stop is
            // TankFull. A NaN can counts as empty, a NaN capacity as full, and a NaN rate moves
            // nothing without a stop.
            var cases = new (double can, double tank, double capacity, double rate, double dt, double moved, CanPourStop stop)[]
            {
                (10, 0, 100, 2, 0.02, 0.04, CanPourStop.None),
                (10, 0, 100, 2, 3, 1, CanPourStop.None),                       // one step moves at most 0.5 s
                (0.03, 0, 100, 2, 0.02, 0.03, CanPourStop.CanEmpty),
                (10, 99.5, 100, 2, 0.5, 0.5, CanPourStop.TankFull),
                (5, 95, 100, 20, 0.5, 5, CanPourStop.CanEmpty),                 // both at once: the can wins
                (1.000004, 0, 100, 2, 0.5, 1.000004, CanPourStop.CanEmpty),     // a sub-epsilon remainder goes too
                (1.000004, 99, 100, 2, 0.5, 1, CanPourStop.TankFull),           // ... but only when it fits
                (0, 50, 100, 2, 0, 0, CanPourStop.CanEmpty),                    // stops are reported without time
                (double.NaN, 50, 100, 2, 0.02, 0, CanPourStop.CanEmpty),
                (5, 100, 100, 2, 0, 0, CanPourStop.TankFull),
                (5, 50, double.NaN, 2, 0.02, 0, CanPourStop.TankFull),
                (5, 50, 100, 2, 0, 0, CanPourStop.None),
                (5, 50, 100, double.NaN, 0.02, 0, CanPourStop.None),
            };
            foreach (var c in cases)
            {
                CanPourStep step = CanPour.Step(c.can, c.tank, c.capacity, c.rate, c.dt);
                // A tolerance of 1e-12 absorbs floating-point error. The message prints the whole
                // row next to the result.
                Assert.True(c.stop == step.Stop && System.Math.Abs(c.moved - step.Transferred) < 1e-12, $"{c} gave {step.Transferred}/{step.Stop}");
                // The after-values are checked only when something moved: the can loses exactly
                // that amount, and the tank never goes past capacity.
                if (step.Transferred > 0)
                {
                    Assert.Equal(c.can - step.Transferred, step.CanAfter, 12);
                    Assert.Equal(System.Math.Min(c.capacity, c.tank + step.Transferred), step.TankAfter, 12);
                }
            }
            // 10 / 5 = 2. A zero second argument yields 0 rather than the result of dividing by
            // zero.
            Assert.Equal(2d, CanPour.RatePerSecond(10, 5));
            Assert.Equal(0d, CanPour.RatePerSecond(10, 0));
        }

        [Fact]
        public void TheFloatTankNeverGainsMoreThanTheCanSpentNorPassesCapacity()
        {
            // Each case is a float tank, the units to add and the capacity. It covers a nearly
            // full tank, an amount too small for a float to register, a NaN tank (counted as 0 by
            // the next lines) and an already full tank.
            foreach (var (tank, units, capacity) in new[] { (0f, 0.1, 100.0), (99.99999f, 1.0, 100.0), (33.3f, 0.7, 100.0),
                         (1f, 1e-8, 100.0), (float.NaN, 5.0, 100.0), (100f, 1.0, 100.0), (7.77f, 3.3, 10.0) })
            {
                float t = tank;
                double before = float.IsNaN(tank) ? 0d : tank;
                double added = CanPour.AddToTank(ref t, units, capacity);
                Assert.True(added >= 0 && added <= units && t <= capacity, $"{tank}+{units} gave {t}");
                // The returned gain must equal the change the float really took, not the units
                // requested, so float rounding is never counted as fuel.
                Assert.Equal(t - before, added, 12);
            }
            float same = 1f;
            // 1f + 1e-8 rounds back to 1f in single precision, so nothing is added and 0 is
            // returned.
            Assert.Equal(0d, CanPour.AddToTank(ref same, 1e-8, 100));
            // A step meant to empty the can drops a remainder the float tank cannot hold.
            Assert.Equal(0d, CanPour.CanAfter(5e-6, 0, true, 100f));
            // With false, even a tiny remainder is kept in the can.
            Assert.Equal(5e-6, CanPour.CanAfter(5e-6, 0, false, 100f));
            // 1 − 0.4 leaves 0.6, which is too large to drop.
            Assert.Equal(0.6, CanPour.CanAfter(1, 0.4, true, 50f), 12);
        }

        [Fact]
        public void TheLeastFilledCanIsPouredFirstAndFullCansLast()
        {
            // Local helper that builds a can entry, with a capacity of 10 unless one is given.
            Can Of(double units, double capacity = 10, bool known = true) => new Can { Known = known, Units = units, Capacity = capacity };
            // The full can (2 of 2), the unknown can and the empty can are passed over. Of the two
            // 2.5 cans, the earlier one at index 2 is picked before 3.
            Assert.Equal(2, CanPour.Select(new[] { Of(2, 2), Of(3), Of(2.5), Of(1, known: false), Of(0), Of(2.5) }));
            // The empty can is skipped, and of the two full cans the first, at index 1, is chosen.
            Assert.Equal(1, CanPour.Select(new[] { Of(0), Of(10), Of(10) }));
            // -1 means no can qualifies: one is empty, one has zero capacity, one has NaN units
            // and one is unknown.
            Assert.Equal(-1, CanPour.Select(new[] { Of(0), Of(5, 0), Of(double.NaN), Of(4, known: false) }));
        }
    }
}
