using System;
using System.Linq;

namespace EvleVo
{
    public static class Utils
    {
        /// <summary>
        /// Recorder time (UTC) shown in the zone, or with toRecorderTime the zone's time back in
        /// recorder time. A missing date counts as DateTime's default.
        /// </summary>
        public static DateTime ToSpecificTimeZone(DateTime? date, TimeZoneInfo zone, bool toRecorderTime = false)
        {
            var time = DateTime.SpecifyKind(date.GetValueOrDefault(), DateTimeKind.Unspecified);
            var converted = toRecorderTime ? TimeZoneInfo.ConvertTimeToUtc(time, zone) : TimeZoneInfo.ConvertTimeFromUtc(time, zone);
            return DateTime.SpecifyKind(converted, DateTimeKind.Unspecified);
        }

        /// <summary>
        /// The zone's abbreviation at the date, daylight time included: "Eastern Daylight Time"
        /// gives "EDT"; a name that already is an abbreviation stays as it is.
        /// </summary>
        public static string GetTzAbbreviation(TimeZoneInfo zone, DateTime? date)
        {
            string name = zone.IsDaylightSavingTime(DateTime.SpecifyKind(date ?? DateTime.Now, DateTimeKind.Unspecified)) ? zone.DaylightName : zone.StandardName;
            if (!name.Contains(" "))
            {
                return name;
            }
            return string.Concat(name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(word => word[0]));
        }
    }
}
