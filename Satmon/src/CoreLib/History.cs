using System;
using System.Collections.Generic;

namespace GALNONIX.Satmon.CoreLib
{
    public class TimePeriod
    {
        public TimePeriod(DateTime start, DateTime end)
        {
            StartTime = start;
            EndTime = end;
        }

        public DateTime StartTime { get; }

        public DateTime EndTime { get; }
    }

    /// <summary>
    /// The samples of one parameter within a time range, in time order.
    /// </summary>
    public class ParamHistoryBlock
    {
        private IList<Sample> mSamples;

        public ParamHistoryBlock(TimePeriod timeRange, IList<Sample> samples)
        {
            TimeRange = timeRange;
            mSamples = samples;
        }

        public TimePeriod TimeRange { get; }

        public int Count => mSamples.Count;

        public Sample this[int i] => mSamples[i];
    }

    /// <summary>
    /// The answer to IParameter.GetHistory: the history blocks that cover the requested period.
    /// </summary>
    public class HistoryResponse
    {
        public HistoryResponse(ParamHistoryBlock[] blocks)
        {
            Blocks = blocks;
        }

        public ParamHistoryBlock[] Blocks { get; }
    }

    /// <summary>
    /// Whether the server could deliver a history block (wire byte of the history block message).
    /// </summary>
    public enum SliceAvailability : byte
    {
        Available = 0,
        ErrorDatabase = 1
    }
}
