/*
 * Tests the flight recorder storage and its budget arithmetic without a game session. The storage
 * gets a delegate that receives written chunks and a byte budget, and the tests check what reaches
 * the delegate. Appended records are held until Flush and counted in UTF-8 bytes with a newline
 * each. A budget overrun or a throwing sink stops the flight for good, and a latched sink error
 * also refuses final records.
 */
using System;
using System.Text;
using ValheimAviation.BlackBox;
using Xunit;

namespace ValheimAviation.Tests
{
    public class FlightRecorderStorageTests
    {
        [Fact]
        public void TheFirstRecordOverTheByteBudgetTruncatesTheFlightButTheClosingRecordsStillGoIn()
        {
            var file = new StringBuilder();
            // 10 bytes: "abcd\n" is 5, "é\n" is 3 in UTF-8, so "ab\n" no longer fits.
            var storage = new FlightRecorderStorage(chunk => file.Append(chunk), 10);
            Assert.True(storage.TryAppend("abcd"));
            Assert.True(storage.TryAppend("é"));
            // Nothing has been written yet: accepted records stay buffered until Flush.
            Assert.Equal("", file.ToString());
            Assert.False(storage.TryAppend("ab"));
            Assert.True(storage.IsTruncated);
            Assert.False(storage.IsActive);
            Assert.False(storage.TryAppend(""), "a stopped flight takes nothing more, even what would fit");
            // Two drops: the over-budget "ab", and the empty record refused after the stop.
            Assert.Equal(2, storage.DroppedRecordCount);
            // The final record is accepted even though the flight has stopped and it exceeds the
            // budget, so closing records still land after a truncation.
            Assert.True(storage.TryAppendFinal("{\"type\":\"end\"}"));
            storage.Flush();
            Assert.Equal("abcd\né\n{\"type\":\"end\"}\n", file.ToString());
            Assert.Null(storage.LastErrorMessage);
        }

        [Fact]
        public void ASinkFailureLatchesAndNothingMoreIsWritten()
        {
            int calls = 0;
            var storage = new FlightRecorderStorage(chunk => { calls++; throw new InvalidOperationException("disk full"); }, 1000);
            Assert.True(storage.TryAppend("a"));
            storage.Flush();
            // The flush makes one sink call. The exception message is kept and the flight stops,
            // but it is not reported as truncated because no budget was hit.
            Assert.Equal((1, "disk full", false, false), (calls, storage.LastErrorMessage, storage.IsActive, storage.IsTruncated));
            Assert.False(storage.TryAppend("b"));
            Assert.False(storage.TryAppendFinal("end"));
            storage.Flush();
            Assert.Equal(1, calls);
            // Only the refused "b" counts as dropped; the refused final record does not add to the
            // count.
            Assert.Equal(1, storage.DroppedRecordCount);
        }

        [Fact]
        public void TheFlightBudgetIsWhatTheTotalLeavesLessTheReserveAndNeverBelowZero()
        {
            // The reserve comes off whichever is smaller, the per-flight limit or what the total
            // leaves: min(100, 1000 - 0) - 10 = 90, min(100, 1000 - 950) - 10 = 40, and min(100,
            // 1000 - 995) - 10 = -5, clamped to 0.
            Assert.Equal(90L, FlightRecorderMath.EffectiveMaxBytesPerFlight(100, 0, 1000, 10));
            Assert.Equal(40L, FlightRecorderMath.EffectiveMaxBytesPerFlight(100, 950, 1000, 10));
            Assert.Equal(0L, FlightRecorderMath.EffectiveMaxBytesPerFlight(100, 995, 1000, 10));
            // The total counts as exceeded at equality, not only beyond it.
            Assert.True(FlightRecorderMath.TotalBudgetExceeded(1000, 1000));
            Assert.False(FlightRecorderMath.TotalBudgetExceeded(999, 1000));
            // A last-sample time of negative infinity makes the first sample emit. A gap of 0.04 s
            // is under the 0.05 s interval, so no sample is emitted, while a zero interval emits
            // on every call.
            Assert.True(FlightRecorderMath.ShouldEmitRegularSample(0, double.NegativeInfinity, 0.05f));
            Assert.False(FlightRecorderMath.ShouldEmitRegularSample(0.04, 0, 0.05f));
            Assert.True(FlightRecorderMath.ShouldEmitRegularSample(0.25, 0.2, 0f));
        }
    }
}
