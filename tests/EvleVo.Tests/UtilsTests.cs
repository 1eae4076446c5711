/*
 * Checks conversion between recorder time and a chosen zone, and the zone abbreviations, for New
 * York's summer and winter offsets.
 */
using System;
using EvleVo;
using Xunit;

namespace EvleVo.Tests
{
    public class UtilsTests
    {
        private static readonly TimeZoneInfo NewYork = TimeZoneInfo.FindSystemTimeZoneById("America/New_York");

        [Fact]
        public void RecorderTimeIsShownInTheZoneAndBack()
        {
            var recorder = new DateTime(2024, 7, 1, 16, 30, 0);
            var local = Utils.ToSpecificTimeZone(recorder, NewYork);
            // 16:30 recorder time is 12:30 in July at UTC-4 and 11:30 in January at UTC-5. Passing
            // true converts back.
            Assert.Equal(new DateTime(2024, 7, 1, 12, 30, 0), local);
            Assert.Equal(recorder, Utils.ToSpecificTimeZone(local, NewYork, true));
            Assert.Equal(new DateTime(2024, 1, 1, 11, 30, 0), Utils.ToSpecificTimeZone(new DateTime(2024, 1, 1, 16, 30, 0), NewYork));
        }

        [Fact]
        public void AbbreviationFollowsDaylightTime()
        {
            Assert.Equal("EDT", Utils.GetTzAbbreviation(NewYork, new DateTime(2024, 7, 1)));
            Assert.Equal("EST", Utils.GetTzAbbreviation(NewYork, new DateTime(2024, 1, 1)));
            // Windows names its zones in words.
            var rule = TimeZoneInfo.AdjustmentRule.CreateAdjustmentRule(DateTime.MinValue.Date, DateTime.MaxValue.Date, TimeSpan.FromHours(1),
                TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 2, 0, 0), 3, 2, DayOfWeek.Sunday),
                TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 2, 0, 0), 11, 1, DayOfWeek.Sunday));
            // The custom zone has only worded names and daylight time from the second Sunday of
            // March to the first Sunday of November. So July must give EDT from "Eastern Daylight
            // Time".
            var windowsNames = TimeZoneInfo.CreateCustomTimeZone("Eastern", TimeSpan.FromHours(-5), "Eastern", "Eastern Standard Time", "Eastern Daylight Time", new[] { rule });
            Assert.Equal("EDT", Utils.GetTzAbbreviation(windowsNames, new DateTime(2024, 7, 1)));
        }
    }
}
