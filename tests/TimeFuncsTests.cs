/*
 * Checks that TimeFuncs formats a time as year, day of year and time to milliseconds, parses that
 * text back to the same DateTime, and on bad text returns false with DateTime.MinValue.
 */
using System;
using GALNONIX.TMPropagator;
using Xunit;

namespace Satmon.Tests
{
    public class TimeFuncsTests
    {
        [Fact]
        public void FormatAndParseRoundTrip()
        {
            var t = new DateTime(2024, 3, 1, 12, 34, 56, 789);
            Assert.Equal("2024-061-12:34:56.789", TimeFuncs.FormatTime(t));
            Assert.True(TimeFuncs.TryParseTime("2024-061-12:34:56.789", out DateTime back));
            Assert.Equal(t, back);
            Assert.False(TimeFuncs.TryParseTime("yesterday", out back));
            Assert.Equal(DateTime.MinValue, back);
        }
    }
}
