using System;

namespace GALNONIX.Satmon.CoreLib
{
    /// <summary>
    /// One value of a parameter with its time. Samples order by time, so sorted lists of them can
    /// be binary-searched.
    /// </summary>
    public class Sample : IComparable
    {
        /// <summary>A sample taken now.</summary>
        public Sample(object value) : this(DateTime.UtcNow, value)
        {
        }

        public Sample(DateTime time, object value)
        {
            Time = time;
            Value = value;
        }

        public DateTime Time { get; }

        public object Value { get; }

        public int CompareTo(object obj)
        {
            return Time.CompareTo(((Sample)obj).Time);
        }
    }

    /// <summary>
    /// A telemetry sample: the converted value, the raw value and the status the server gave it.
    /// </summary>
    public class EpochSample : Sample
    {
        public EpochSample(DateTime time, object value, object rawValue, ParamStatus status) : base(time, value)
        {
            RawValue = rawValue;
            Status = status;
        }

        public object RawValue { get; }

        public ParamStatus Status { get; }
    }
}
