/*
 * Tests the hand-crank stroke and its failed-crank sound as pure calculations, without a game
 * session. The first test steps a stroke in 0.02 s ticks. It checks that the stroke slows
 * steadily, sweeps exactly 180 degrees, finishes within its time, and that LookAheadDegrees
 * predicts each step. The second test samples the sound curve across one second, checks that it
 * only ever dulls, and checks that each grain begins with the gate open.
 */
using System.Collections.Generic;
using ValheimAviation;
using Xunit;

namespace ValheimAviation.Tests
{
    public class HandCrankTests
    {
        [Fact]
        public void AStrokeTurnsHalfATurnSlowingToRestAndEndsOnTime()
        {
            var crank = new AviationHandCrank();
            // Stepping an idle crank turns nothing.
            Assert.Equal(0d, crank.Step(0.02f));
            Assert.True(crank.TryBegin());
            // A second begin during a stroke is refused; one stroke is counted, with the full fail
            // duration remaining.
            Assert.False(crank.TryBegin());
            Assert.Equal((1, AviationController.CrankFailSeconds), (crank.Count, crank.RemainingSeconds));

            double total = 0d, lastSwept = double.MaxValue;
            float lastRate = float.MaxValue, seconds = 0f;
            while (crank.Active)
            {
                Assert.True(crank.DegPerSecond < lastRate, "the stroke slows");
                lastRate = crank.DegPerSecond;
                double ahead = crank.LookAheadDegrees(0.02f);
                double swept = crank.Step(0.02f);
                // LookAheadDegrees must predict exactly what the following Step sweeps, to nine
                // places.
                Assert.Equal(ahead, swept, 9);
                Assert.True(swept < lastSwept, "each step sweeps less than the one before");
                lastSwept = swept;
                total += swept;
                seconds += 0.02f;
                // Guards the loop, so the test fails instead of spinning forever if the stroke
                // never ends.
                Assert.True(seconds < 1.2f, "the stroke outlasts its time");
            }
            // The shrinking sweeps add up to exactly half a turn, matching the 180-degree
            // propeller swing checked in the engine tests.
            Assert.Equal(180d, total, 9);
            Assert.Equal(180d, crank.TurnedDegrees, 9);
            Assert.Equal((0f, 0f, 0f), (crank.RemainingSeconds, crank.DegPerSecond, crank.Progress01));
            Assert.Equal(0d, crank.LookAheadDegrees(0.02f));

            // A cancelled stroke stops turning at once; the next stroke counts again.
            Assert.True(crank.TryBegin());
            crank.Step(0.5f);
            // Half a second in, progress equals 0.5 divided by the fail duration.
            Assert.Equal(0.5f / AviationController.CrankFailSeconds, crank.Progress01, 5);
            crank.Cancel();
            Assert.Equal(0d, crank.Step(0.02f));
            Assert.True(crank.TryBegin());
            // Count reaches 3: the completed stroke, the cancelled one and this one.
            Assert.Equal(3, crank.Count);
        }

        [Fact]
        public void TheFailedStrokeSoundPlaysEachGrainThenDullsAndFallsSilent()
        {
            var grains = new List<int>();
            HandCrankSoundFrame last = AviationHandCrankSound.At(0f);
            // At time zero the sound is on grain 0 with the gate open, at peak volume, unit pitch
            // and the starting cutoff.
            Assert.Equal((0, true, AviationEnginePresentation.CrankFailPeakVolume, 1f, AviationEnginePresentation.CrankFailStartCutoffHz),
                (last.Grain, last.Gate, last.Volume, last.Pitch, last.CutoffHz));
            for (int i = 0; i <= 1000; i++)
            {
                HandCrankSoundFrame f = AviationHandCrankSound.At(i / 1000f);
                // Across the stroke the grain never goes back, and volume, pitch and cutoff never
                // rise.
                Assert.True(f.Grain >= last.Grain && f.Volume <= last.Volume && f.Pitch <= last.Pitch && f.CutoffHz <= last.CutoffHz);
                // A new grain is re-seeked only with the gate open, so each one must start heard.
                if (grains.Count == 0 || f.Grain != grains[grains.Count - 1])
                {
                    Assert.True(f.Gate, "grain " + f.Grain + " starts silent");
                    grains.Add(f.Grain);
                }
                last = f;
            }
            // Exactly four grains are heard; by one second the gate has closed and the cutoff has
            // reached its end value.
            Assert.Equal(new[] { 0, 1, 2, 3 }, grains);
            Assert.False(last.Gate);
            Assert.Equal(AviationEnginePresentation.CrankFailEndCutoffHz, last.CutoffHz, 1);
            // Times past the end stay on the last grain, a negative grain index clamps to grain 0,
            // and grain start times rise with the index.
            Assert.Equal(last.Grain, AviationHandCrankSound.At(5f).Grain);
            Assert.Equal(AviationHandCrankSound.GrainStartSeconds(0), AviationHandCrankSound.GrainStartSeconds(-3));
            Assert.True(AviationHandCrankSound.GrainStartSeconds(3) > AviationHandCrankSound.GrainStartSeconds(2));
        }
    }
}
