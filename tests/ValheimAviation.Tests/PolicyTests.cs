/*
 * Checks three small pure policies with fixed inputs: a version check that applies only with the
 * hash-set layout, splitting an amount into stacks, and when a new craft gets the unpainted
 * default.
 */
using System;
using ValheimAviation;
using Xunit;

namespace ValheimAviation.Tests
{
    public class PolicyTests
    {
        [Fact]
        public void JotunnVersionMattersOnlyWithTheHashSetLayout()
        {
            // With the layout flag set, 2.30.0 passes while 2.29.9 and a null version fail;
            // without the flag even null passes.
            Assert.True(AviationJotunnPolicy.IsCompatible(new System.Version(2, 30, 0), true));
            Assert.False(AviationJotunnPolicy.IsCompatible(new System.Version(2, 29, 9), true));
            Assert.False(AviationJotunnPolicy.IsCompatible(null, true));
            Assert.True(AviationJotunnPolicy.IsCompatible(null, false));
        }

        [Fact]
        public void SalvageSplitsIntoStacks()
        {
            // 30 at 20 per stack gives 20 then 10; a stack size of 0 gives stacks of 1; an amount
            // of 0 gives none.
            Assert.Equal(new[] { 20, 10 }, AviationSalvagePolicy.SplitStacks(30, 20));
            Assert.Equal(new[] { 1, 1 }, AviationSalvagePolicy.SplitStacks(2, 0));
            Assert.Empty(AviationSalvagePolicy.SplitStacks(0, 20));
        }

        [Fact]
        public void UnpaintedDefaultOnlyForANewPropellerCraft()
        {
            // The default applies only when both flags are true and the item is the propeller.
            Assert.True(AviationCraftPolicy.ShouldApplyDefault(true, true, "AviationPropellerItem"));
            Assert.False(AviationCraftPolicy.ShouldApplyDefault(true, false, "AviationPropellerItem"));
            Assert.False(AviationCraftPolicy.ShouldApplyDefault(true, true, "AviationEngineItem"));
        }
    }
}
