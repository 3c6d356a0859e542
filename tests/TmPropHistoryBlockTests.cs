/*
 * Writes a TmPropHistoryBlock with two samples through Serialize, reads it back with Deserialize,
 * and checks that the start, the value type, the time offsets and the values survive, for
 * integers, floats and strings.
 */
using System;
using GALNONIX.TMPropagator;
using Xunit;
using static Satmon.Tests.LibraryHelpers;

namespace Satmon.Tests
{
    public class TmPropHistoryBlockTests
    {
        [Theory]
        [InlineData(TypeCode.Int32, -5, 70000, 0)]
        [InlineData(TypeCode.Int64, 5000000000L, -1L, 0)]
        [InlineData(TypeCode.Single, 1.5f, -0.25f, 0)]
        [InlineData(TypeCode.String, "on", "", 2)]
        public void Samples_WrittenAndReadBack(TypeCode type, object first, object second, int offsetHours)
        {
            // A start taken with an offset (local time) comes back as the same instant.
            var start = new DateTimeOffset(2024, 3, 1, 12, 0, 0, TimeSpan.FromHours(offsetHours));
            var block = new TmPropHistoryBlock(start, type);
            block.AddSample(start.AddMilliseconds(1500), first);
            block.AddSample(start.AddSeconds(3599), second);

            var back = Read(Write(block.Serialize), TmPropHistoryBlock.Deserialize);

            // DateTimeOffset equality compares the instant, not the offset, so with a two-hour
            // offset this holds as long as the same moment comes back.
            Assert.Equal(start, back.StartTime);
            Assert.Equal(type, back.ValueType);
            // Offsets are whole milliseconds from the start: 1.5 s gives 1500 and 3599 s gives
            // 3599000.
            Assert.Equal(new[] { 1500, 3599000 }, back.Timeoffsets);
            Assert.Equal(new[] { first, second }, new[] { back.GetValue(0), back.GetValue(1) });
        }
    }
}
