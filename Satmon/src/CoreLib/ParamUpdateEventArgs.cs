using System;

namespace GALNONIX.Satmon.CoreLib
{
    public delegate void UpdateEventHandler(object sender, ParamUpdateEventArgs ea);

    public delegate void HistoryUpdateEventHandler(object sender, HistoryUpdateEventArgs ea);

    /// <summary>
    /// A new sample of a parameter. IsRealtime is false for a sample that comes from history.
    /// </summary>
    public class ParamUpdateEventArgs : EventArgs
    {
        public ParamUpdateEventArgs(Sample sample) : this(sample, true)
        {
        }

        public ParamUpdateEventArgs(Sample sample, bool isRealtime)
        {
            Sample = sample;
            IsRealtime = isRealtime;
        }

        /// <summary>The new sample; null when the link to the source is broken.</summary>
        public Sample Sample { get; }

        public object NewValue => Sample?.Value;

        public bool IsRealtime { get; }
    }

    /// <summary>
    /// History of a parameter has changed. A null HistoryBlock means all of it may have changed.
    /// </summary>
    public class HistoryUpdateEventArgs : EventArgs
    {
        public HistoryUpdateEventArgs(ParamHistoryBlock block)
        {
            HistoryBlock = block;
        }

        public ParamHistoryBlock HistoryBlock { get; }
    }
}
