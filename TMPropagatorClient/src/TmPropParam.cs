using System;
using GALNONIX.Satmon.CoreLib;

namespace GALNONIX.TMPropagator
{
    /// <summary>
    /// A "tmprop/..." parameter: a monitoring value of the TMPropagator servers and gateways. Its
    /// samples come from the monitoring updates, and its history from RequestTmPropHistory in
    /// blocks of TmPropHistoryBlock.BlockDuration (one hour). The block ID is the block's start
    /// in ticks divided by that duration.
    /// </summary>
    public class TmPropParam : EpochParam
    {
        public TmPropParam(string path, ORSFDataSource dataSource) : base(path, dataSource)
        {
        }

        /// <summary>Stores one hour of history sent by the server.</summary>
        public void OnHistorySliceArrived(TmPropHistoryBlock block)
        {
            DateTime startTime = block.StartTime.UtcDateTime;
            var entries = new Sample[block.Timeoffsets.Count];
            for (int i = 0; i < entries.Length; i++)
                entries[i] = new Sample(startTime.AddMilliseconds(block.Timeoffsets[i]), block.GetValue(i));
            AddHistorySlice(GetBlockID(startTime), entries, true, true);
        }

        protected override int GetBlockID(DateTime t)
        {
            return (int)(t.Ticks / TmPropHistoryBlock.BlockDuration.Ticks);
        }

        protected override DateTime GetBlockStartTime(int blockID)
        {
            return new DateTime(blockID * TmPropHistoryBlock.BlockDuration.Ticks);
        }

        protected override bool RequestHistory(int[] blockIDs)
        {
            return mDataSource.RequestTmPropHistory(Name, blockIDs);
        }
    }
}
