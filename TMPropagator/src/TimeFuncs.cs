/*
 * Converts between DateTime and a year and day-of-year text form, "yyyy-ddd-HH:mm:ss.fff";
 * FormatTime writes this form and TryParseTime reads it back.
 */
using System;
using System.Text.RegularExpressions;

namespace GALNONIX.TMPropagator
{
    public static class TimeFuncs
    {
        public static bool TryParseTime(string input, out DateTime time)
        {
            // The pattern is not anchored, so the first match anywhere in the input is used and
            // any surrounding text is ignored.
            var re1 = new Regex(@"(\d{4})-(\d{3})-(\d{2}):(\d{2}):(\d{2})\.(\d{3})");
            var res = re1.Match(input);
            if(!res.Success)
            {
                time = DateTime.MinValue;
                return false;
            }
            int year = int.Parse(res.Groups[1].ToString());
            int dayOfYear = int.Parse(res.Groups[2].ToString());
            int hour = int.Parse(res.Groups[3].ToString());
            int minute = int.Parse(res.Groups[4].ToString());
            int second = int.Parse(res.Groups[5].ToString());
            int millisecond = int.Parse(res.Groups[6].ToString());

            try
            {
                // The day of year is applied by adding days to the first of January, so 032 lands
                // on the first of February. An hour of 24, or a minute or second of 60, throws
                // here and the method returns false.
                time = new DateTime(year, 1, 1, hour, minute, second, millisecond).AddDays(dayOfYear - 1);
            }
            catch (ArgumentOutOfRangeException)
            {
                time = DateTime.MinValue;
                return false;
            }
            return true;
        }

        public static string FormatTime(DateTime input)
        {
            return string.Format("{0:yyyy}-{1:D3}-{2:HH:mm:ss.fff}", input, input.DayOfYear, input);
        }
    }
}
