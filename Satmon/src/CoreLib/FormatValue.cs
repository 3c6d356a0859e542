using System;
using System.Globalization;
using System.Text;

namespace GALNONIX.Satmon.CoreLib
{
    public static partial class CoreLib
    {
        /// <summary>
        /// The value as text in the display format; null gives an empty string.
        /// Default and CC: floating point values with precision decimals, other numbers in decimal.
        /// RAW: the number as it is, without rounding. RAWHEX: integers in hex, floating point
        /// values as the hex of their IEEE 754 bits. PVS: numbers as whole state numbers.
        /// Epoch and Epoch_GSEOS: floating point values with precision significant digits.
        /// Times are "yyyy-MM-dd HH:mm:ss.fff", in Epoch as "yyyy-ddd-HH:mm:ss.fff" and in
        /// Epoch_GSEOS as "yyyy.ddd.HH.mm.ss.fff" (ddd: day of the year). Strings are shown as they
        /// are, byte blocks as hex bytes.
        /// </summary>
        public static string FormatValue(object value, DisplayFormat fmt, int precision)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            if (value == null)
                return string.Empty;

            if (value is string)
                return (string)value;

            if (value is byte[])
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in (byte[])value)
                {
                    if (sb.Length > 0)
                        sb.Append(' ');
                    sb.Append(b.ToString("X2"));
                }
                return sb.ToString();
            }

            if (value is DateTime)
            {
                DateTime t = (DateTime)value;
                switch (fmt)
                {
                    case DisplayFormat.Epoch:
                        return string.Format(inv, "{0:yyyy}-{1:000}-{0:HH:mm:ss.fff}", t, t.DayOfYear);
                    case DisplayFormat.Epoch_GSEOS:
                        return string.Format(inv, "{0:yyyy}.{1:000}.{0:HH.mm.ss.fff}", t, t.DayOfYear);
                    default:
                        return TimeToString(t, true);
                }
            }

            if (value is double || value is float)
            {
                double d = Convert.ToDouble(value);
                switch (fmt)
                {
                    case DisplayFormat.RAW:
                        return d.ToString("R", inv);
                    case DisplayFormat.RAWHEX:
                        return "0x" + BitConverter.DoubleToInt64Bits(d).ToString("X16");
                    case DisplayFormat.PVS:
                        return Math.Round(d).ToString("F0", inv);
                    case DisplayFormat.Epoch:
                    case DisplayFormat.Epoch_GSEOS:
                        return d.ToString("G" + precision, inv);
                    default:
                        return d.ToString("F" + precision, inv);
                }
            }

            if (value is Enum || value is byte || value is sbyte || value is short || value is ushort || value is int
                || value is uint || value is long || value is ulong)
            {
                // Enums (system status) are shown as their number.
                if (fmt == DisplayFormat.RAWHEX)
                    return "0x" + (value is Enum ? Convert.ToInt64(value).ToString("X") : string.Format("{0:X}", value));
                return Convert.ToDecimal(value).ToString(inv);
            }

            return Convert.ToString(value, inv);
        }
    }
}
