using System;
using System.Collections.Generic;
using System.Linq;
using GALNONIX.Satmon.CoreLib;

namespace GALNONIX.TMPropagator
{
    /// <summary>
    /// A telemetry parameter of an ORSF data source. It is registered with the server while it has
    /// Update handlers, and keeps its history in 5-minute blocks that are requested from the
    /// server as they are first asked for.
    /// </summary>
    public class EpochParam : GALNONIX.Satmon.CoreLib.Parameter
    {
        public delegate void DBInfoArrivedEventHandler(object sender, EventArgs ea);

        /// <summary>Raised when the server's database info or an attribute arrives.</summary>
        public event DBInfoArrivedEventHandler DBInfoArrived;

        /// <summary>Raised as the first Update handler is added; the data source then registers the parameter.</summary>
        public event EventHandler FirstHandlerAdded;

        /// <summary>Raised as the last Update handler is removed; the data source then unregisters the parameter.</summary>
        public event EventHandler LastHandlerRemoved;

        protected ORSFDataSource mDataSource;
        private Dictionary<int, LocalHistoryBlock> mHistoryBlocks = new Dictionary<int, LocalHistoryBlock>();
        private Dictionary<string, object> mAttributes = new Dictionary<string, object>();

        public EpochParam(string name, ORSFDataSource dataSource) : base(name, null)
        {
            mDataSource = dataSource;
            DataSource = dataSource;
            // Until the database info arrives the conversion is not known. Readers unbox this
            // attribute without a null check.
            mAttributes["DefaultConversion"] = TLMConversionType.Unknown;
        }

        /// <summary>The ID the server gave at registration; 0 while not registered.</summary>
        public int ID { get; set; }

        public override event UpdateEventHandler Update
        {
            add
            {
                bool hadHandlers = mUpdate != null;
                mUpdate += value;
                if (!hadHandlers && mUpdate != null)
                    FirstHandlerAdded?.Invoke(this, EventArgs.Empty);
            }
            remove
            {
                bool hadHandlers = mUpdate != null;
                mUpdate -= value;
                if (hadHandlers && mUpdate == null)
                    LastHandlerRemoved?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// A realtime sample becomes the current sample and is also kept in the history. A null
        /// sample (broken link) only goes to the Update handlers.
        /// </summary>
        public override void UpdateSample(Sample s)
        {
            if (s != null)
                UpdateHandlerForHistory(this, new ParamUpdateEventArgs(s));
            base.UpdateSample(s);
        }

        /// <summary>
        /// Adds a sample to the history block of its time, without changing the current sample,
        /// and tells the HistoryUpdate handlers about that block.
        /// </summary>
        public void UpdateHandlerForHistory(object sender, ParamUpdateEventArgs ea)
        {
            Sample s = ea.Sample;
            if (s == null || s.Value == null)
                return;

            int blockID = GetBlockID(s.Time);
            LocalHistoryBlock block = GetOrAddBlock(blockID);
            block.AddPoint(s);
            OnHistoryUpdate(blockID, block);
        }

        /// <summary>
        /// Stores one answer of the server to RequestHistory. A block may come in several slices;
        /// firstBlock and lastBlock mark its first and last one. entries is null when the slice
        /// holds no samples.
        /// </summary>
        public void OnHistorySliceArrived(int blockID, EpochSample[] entries, SliceAvailability status, bool firstBlock, bool lastBlock)
        {
            LocalHistoryBlock block = AddHistorySlice(blockID, entries, firstBlock, lastBlock);
            block.Availability = status;
        }

        /// <summary>
        /// Returns the cached blocks that cover the period, and asks the server for those not yet
        /// requested. Blocks still on their way are returned with what they hold so far.
        /// </summary>
        public override HistoryResponse GetHistory(TimePeriod period)
        {
            var blocks = new List<ParamHistoryBlock>();
            var missing = new List<int>();
            int lastID = GetBlockID(period.EndTime);
            for (int blockID = GetBlockID(period.StartTime); blockID <= lastID; blockID++)
            {
                LocalHistoryBlock block = GetOrAddBlock(blockID);
                if (!block.Requested && !block.Received)
                    missing.Add(blockID);
                blocks.Add(ToParamHistoryBlock(blockID, block));
            }

            // When the request cannot be sent (not registered yet, no server), the blocks stay
            // unrequested and are asked for on a later call.
            if (missing.Count > 0 && RequestHistory(missing.ToArray()))
            {
                foreach (int blockID in missing)
                    mHistoryBlocks[blockID].Requested = true;
            }

            return new HistoryResponse(blocks.ToArray());
        }

        /// <summary>
        /// Returns the value of the last cached sample at or before t, or null if none is cached.
        /// </summary>
        public object GetCachedValueAtTime(DateTime t)
        {
            int blockID = GetBlockID(t);
            LocalHistoryBlock block;
            if (mHistoryBlocks.TryGetValue(blockID, out block))
            {
                Sample s = block.GetLastPointBeforeTime(t);
                if (s != null)
                    return s.Value;
            }
            // Nothing before t in its own block: the last sample of the block before holds.
            if (mHistoryBlocks.TryGetValue(blockID - 1, out block))
            {
                Sample s = block.GetLastPoint();
                if (s != null)
                    return s.Value;
            }
            return null;
        }

        /// <summary>
        /// Drops the blocks not used since cutoff, so they are requested again when next needed.
        /// </summary>
        public void PurgeExpiredHistoryBlocks(DateTime cutoff)
        {
            foreach (int blockID in mHistoryBlocks.Where(kv => kv.Value.LastAccessTime < cutoff).Select(kv => kv.Key).ToList())
                mHistoryBlocks.Remove(blockID);
        }

        public void DeleteHistory()
        {
            mHistoryBlocks.Clear();
        }

        /// <summary>Stores the database info of type 1 or 2 and raises DBInfoArrived.</summary>
        public void SetInfo(string description, string units, string algorithm, int sfptr, TLMConversionType conversion)
        {
            mAttributes["Description"] = description;
            mAttributes["Units"] = units;
            mAttributes["Algorithm"] = algorithm;
            mAttributes["SFPtr"] = sfptr;
            mAttributes["DefaultConversion"] = conversion;
            DBInfoArrived?.Invoke(this, EventArgs.Empty);
        }

        public void SetAttribute(string name, object value)
        {
            mAttributes[name] = value;
            DBInfoArrived?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Returns the attribute, or null if it is not set.</summary>
        public override object GetAttribute(string name)
        {
            object value;
            mAttributes.TryGetValue(name, out value);
            return value;
        }

        /// <summary>
        /// Puts the samples of one slice into their block and tells the HistoryUpdate handlers.
        /// </summary>
        protected LocalHistoryBlock AddHistorySlice(int blockID, Sample[] entries, bool firstBlock, bool lastBlock)
        {
            LocalHistoryBlock block = GetOrAddBlock(blockID);
            if (entries != null)
            {
                foreach (Sample s in entries)
                    block.AddPoint(s);
            }
            if (firstBlock)
                block.StartComplete = true;
            if (lastBlock)
                block.EndComplete = true;
            block.Received = true;
            OnHistoryUpdate(blockID, block);
            return block;
        }

        protected virtual int GetBlockID(DateTime t)
        {
            return ORSFDataSource.BlockIDFromTime(t);
        }

        protected virtual DateTime GetBlockStartTime(int blockID)
        {
            return ORSFDataSource.BlockTimeFromID(blockID);
        }

        protected virtual bool RequestHistory(int[] blockIDs)
        {
            return mDataSource.RequestHistory(ID, blockIDs);
        }

        private LocalHistoryBlock GetOrAddBlock(int blockID)
        {
            LocalHistoryBlock block;
            if (!mHistoryBlocks.TryGetValue(blockID, out block))
            {
                block = new LocalHistoryBlock();
                mHistoryBlocks[blockID] = block;
            }
            return block;
        }

        private ParamHistoryBlock ToParamHistoryBlock(int blockID, LocalHistoryBlock block)
        {
            var range = new TimePeriod(GetBlockStartTime(blockID), GetBlockStartTime(blockID + 1));
            return new ParamHistoryBlock(range, block.Points.ToArray());
        }

        private void OnHistoryUpdate(int blockID, LocalHistoryBlock block)
        {
            mHistoryUpdate?.Invoke(this, new HistoryUpdateEventArgs(ToParamHistoryBlock(blockID, block)));
        }
    }
}
