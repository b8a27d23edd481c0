/*
 * Tests the wreck decay arithmetic in AviationWreckDecay directly on a health value and a
 * WreckDecayState passed by reference. AdvanceUnloaded brings exposure up to a new time and
 * applies the damage due. ApplyPending, ApplyRain and their Pending counterparts work on exposure
 * that is already recorded. Damage builds linearly after the grace period. Full submersion can
 * take the wreck to zero, while partial submersion and rain stop at a floor. An occupied wreck
 * keeps its last hit point.
 */
using ValheimAviation;
using Xunit;

namespace ValheimAviation.Tests
{
    public class WreckDecayTests
    {
        // Grace 100 s, then the full 200 HP over 1000 s; the partial and rain floors sit at 100 HP.
        private static readonly WreckDecaySettings Settings = new WreckDecaySettings(100, 1000, 200f);

        /// <summary>
        /// Starts a fully submerged wreck, assessed at time 0 with no exposure yet.
        /// </summary>
        private static WreckDecayState Submerged() => new WreckDecayState { HasAssessment = true, AssessedAt = 0, Eligible = true };

        [Fact]
        public void AnUnloadedSubmergedWreckWaitsOutTheGraceThenLosesHealthUntilItExpires()
        {
            float health = 200f;
            WreckDecayState d = Submerged();
            // At 50 s the wreck is still inside the 100 s grace, so nothing is lost.
            Assert.Equal(WreckDecayOutcome.None, AviationWreckDecay.AdvanceUnloaded(ref health, ref d, 50, Settings));
            Assert.Equal(200f, health);
            // At 600 s, 500 s lie past the grace, and 500 / 1000 × 200 = 100 HP. The assessment
            // time moves up to 600 so the same span is not counted twice.
            Assert.Equal(WreckDecayOutcome.Damaged, AviationWreckDecay.AdvanceUnloaded(ref health, ref d, 600, Settings));
            Assert.Equal((100f, 100d, 600d), (health, d.DamageApplied, d.AssessedAt));
            // At 1100 s, 1000 s lie past the grace, which is the full 200 HP, so the wreck expires
            // at 0.
            Assert.Equal(WreckDecayOutcome.Expired, AviationWreckDecay.AdvanceUnloaded(ref health, ref d, 1100, Settings));
            Assert.Equal(0f, health);

            // A clock that ran backwards counts nothing and drops eligibility.
            health = 200f;
            d = Submerged();
            d.AssessedAt = 5000;
            // A time earlier than the last assessment adds no exposure and drops eligibility. It
            // also resets the assessment time to 4000.
            Assert.Equal(WreckDecayOutcome.None, AviationWreckDecay.AdvanceUnloaded(ref health, ref d, 4000, Settings));
            Assert.Equal((200f, false, 4000d, 0d), (health, d.Eligible, d.AssessedAt, d.ExposureSeconds));

            // Nothing happens before the first assessment, or with a bad day length.
            d = new WreckDecayState { Eligible = true };
            Assert.Equal(WreckDecayOutcome.None, AviationWreckDecay.AdvanceUnloaded(ref health, ref d, 1e6, Settings));
            d = Submerged();
            Assert.Equal(WreckDecayOutcome.None, AviationWreckDecay.AdvanceUnloaded(ref health, ref d, 1e6,
                WreckDecaySettings.FromDays(1, 1, 0, 200f)));
            // Health is still 200 after both refused advances.
            Assert.Equal(200f, health);
        }

        [Fact]
        public void PartialAndRainDecayStopAtTheirFloorAndOfflineRainIsForfeit()
        {
            float health = 200f;
            // A partial wreck loses 50 HP over the same 500 s past the grace that costs a
            // submerged wreck 100 HP.
            var d = new WreckDecayState { HasAssessment = true, PartialEligible = true };
            Assert.Equal(WreckDecayOutcome.Damaged, AviationWreckDecay.AdvanceUnloaded(ref health, ref d, 600, Settings));
            Assert.Equal(150f, health);
            // A huge jump stops at the 100 HP floor. Further advances then report None because
            // nothing more is taken.
            Assert.Equal(WreckDecayOutcome.Damaged, AviationWreckDecay.AdvanceUnloaded(ref health, ref d, 1e6, Settings));
            Assert.Equal(100f, health);
            Assert.Equal(WreckDecayOutcome.None, AviationWreckDecay.AdvanceUnloaded(ref health, ref d, 2e6, Settings));
            Assert.Equal(100f, health);

            // Full submersion wins over partial.
            d = Submerged();
            d.PartialEligible = true;
            AviationWreckDecay.AdvanceUnloaded(ref health, ref d, 10, Settings);
            // The 10 s count toward full exposure only. The partial flag and partial exposure are
            // cleared.
            Assert.Equal((false, 10d, 0d), (d.PartialEligible, d.ExposureSeconds, d.PartialExposureSeconds));

            health = 200f;
            d = new WreckDecayState { HasAssessment = true, RainEligible = true, RainExposureSeconds = 600 };
            Assert.Equal(WreckDecayOutcome.None, AviationWreckDecay.AdvanceUnloaded(ref health, ref d, 1e6, Settings));
            // Unloaded, the rain track applies nothing. It loses its eligibility but keeps the 600
            // s already banked.
            Assert.Equal((200f, false, 600d), (health, d.RainEligible, d.RainExposureSeconds));
            // Live, the rain track wears the wreck to its floor and writes off what lies below it.
            d.RainEligible = true;
            d.RainExposureSeconds = 1e6;
            // ApplyRain returns the health removed. The first call takes 100 to reach the floor,
            // and a second call takes 0.
            Assert.Equal(100f, AviationWreckDecay.ApplyRain(ref health, ref d, Settings));
            Assert.Equal(0f, AviationWreckDecay.ApplyRain(ref health, ref d, Settings));
            Assert.Equal(100f, health);
            // No rain damage stays pending, because what lay below the floor was written off.
            Assert.Equal(0d, AviationWreckDecay.RainPending(in d, Settings));
        }

        [Fact]
        public void AnOccupiedWreckKeepsItsLastHitPointAndTheHeldDamageStaysPending()
        {
            float health = 10f;
            WreckDecayState d = Submerged();
            d.ExposureSeconds = 1100;
            // 1100 s of exposure make the full 200 HP due. An occupied wreck at 10 HP keeps 1, so
            // 9 are applied.
            Assert.Equal(9f, AviationWreckDecay.ApplyPending(ref health, ref d, Settings, true), 4);
            Assert.Equal(1f, health);
            Assert.Equal(0f, AviationWreckDecay.ApplyPending(ref health, ref d, Settings, true));
            // The held amount stays owed: 200 - 9 = 191.
            Assert.Equal(191d, AviationWreckDecay.Pending(in d, Settings), 4);
            // Once unoccupied, the last 1 HP is applied and health reaches 0.
            Assert.Equal(1f, AviationWreckDecay.ApplyPending(ref health, ref d, Settings, false), 4);
            Assert.Equal(0f, health);

            // Below the 1 HP quantum nothing is applied, unless it would finish the wreck.
            health = 50f;
            d = Submerged();
            // 2 s past the grace is 200 × 2 / 1000 = 0.4 HP, under the 1 HP quantum, so nothing is
            // applied at 50 HP.
            d.ExposureSeconds = 100 + 2;
            Assert.Equal(0f, AviationWreckDecay.ApplyPending(ref health, ref d, Settings, false));
            health = 0.3f;
            // At 0.3 HP the pending 0.4 would finish the wreck, so the remaining 0.3 is applied.
            Assert.Equal(0.3f, AviationWreckDecay.ApplyPending(ref health, ref d, Settings, false));
        }
    }
}
