using System;
using System.Collections.Generic;
using System.Linq;
using GALNONIX.TMPropagator.TcHistory;
using GALNONIX.Satmon.CoreLib;

namespace GALNONIX.TMPropagator
{
    /// <summary>
    /// Keeps the commands sorted by Telecommand's comparison order, with the time each history
    /// block was last requested, so stale blocks can be purged.
    /// </summary>
    public class TcHistoryCache : IDisposable
    {
        /// <summary>
        /// Must stay sorted at all times: both the insert and the range lookup in GetHistory rely
        /// on BinarySearch.
        /// </summary>
        List<Telecommand> _listCommands;
        /// <summary>
        /// Block ID mapped to the UTC time the block was last asked for by GetHistory.
        /// </summary>
        private Dictionary<int, DateTime> _cachedHistoryBlocks;

        public ORSFDataSource DataSource { get; set; }
        public DateTime LastUpdateTime { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="capacity">Initial size of commands list</param>
        public TcHistoryCache(int capacity)
        {
            _listCommands = new List<Telecommand>(capacity);
            _cachedHistoryBlocks = new Dictionary<int, DateTime>();
        }
        
        /// <summary>
        /// Adds TC history from a realtime data source. This is expected to be reported in
        /// time order.
        /// </summary>
        /// <param name="cmd">The next command in time order</param>
        public void AddRealtimeUpdate(Telecommand cmd)
        {
            // BinarySearch returns the complement of the insertion point when no match exists; an
            // equal command replaces the stored one, so updates to a known command do not
            // duplicate it.
            int cmdIndex = _listCommands.BinarySearch(cmd);
            if (cmdIndex < 0) _listCommands.Insert(~cmdIndex, cmd);
            else _listCommands[cmdIndex] = cmd;
           
            // Set after every insert, so during a history batch it is updated once per command as
            // well as at the end.
            LastUpdateTime = DateTime.UtcNow;
            
            if (Updated != null)
                Updated(this, null);
        }
        
        /// <summary>
        /// Adds a block of TC history (from history replay). These may arrive in arbitrary time order.
        /// </summary>
        /// <param name="cmds">Sorted history replay data to add</param>
        public void AddHistoryUpdate(IEnumerable<Telecommand> cmds)
        {
            // Each command also raises Updated, so a batch of N commands fires N+1 events.
            foreach (var cmd in cmds) AddRealtimeUpdate(cmd); // insert new in time ordered position.
            
            LastUpdateTime = DateTime.UtcNow;
            
            if (Updated != null)
                Updated(this, null);
        }

        /// <summary>
        /// Fetch a blocks of commands between two times in ascending or descending time order 
        /// and also ensure that the underlying history replay blocks are cached
        /// </summary>
        /// <param name="tp">the time period to fetch</param>
        /// <param name="ascending">the time ordering</param>
        /// <returns>the commands in the given timerange</returns>
        public Telecommand[] GetHistory(TimePeriod tp, bool ascending = true)
        {
            // Get the range of blocks to verify ttc cached
            int blockA = ORSFDataSource.BlockIDFromTime(tp.StartTime);
            // Every block from blockA to blockB inclusive is checked, including partly covered end
            // blocks.
            int blockB = ORSFDataSource.BlockIDFromTime(tp.EndTime);

            // Make history requests for uncached blocks
            List<int> blocksToFetch = new List<int>();
            for (int i = blockA; i <= blockB; i++)
            {
                if (!_cachedHistoryBlocks.ContainsKey(i)) blocksToFetch.Add(i);
            }

            // Without a data source nothing is fetched, but the blocks below are still marked
            // cached and will not be requested again until purged.
            if (blocksToFetch.Count > 0) DataSource?.RequestTcHistory(blocksToFetch.ToArray());

            // Update cache times
            DateTime now = DateTime.UtcNow;
            // Requested blocks are stamped with the current time so PurgeCache keeps recently
            // viewed ranges; this runs before any replay data arrives.
            for (int i = blockA; i <= blockB; i++)
            {
                _cachedHistoryBlocks[i] = now;
            }
            
            // Return the time period
            var commands = new List<Telecommand>();

            // Find start of requested time period
            Telecommand startTime = new Telecommand() { releaseTime = tp.StartTime, filingTime = tp.StartTime, createTime = tp.StartTime, createId = 0 };
            // The search key uses StartTime in every time field with createId 0, so where it falls
            // depends on Telecommand's comparer.
            int startTimeIndex = _listCommands.BinarySearch(startTime);
            if (startTimeIndex < 0)
                startTimeIndex = ~startTimeIndex;
            
            // If we're outside of cached range, no history is returned
            if (startTimeIndex == _listCommands.Count)
                return commands.ToArray();
                    
            // Find end of requested time period
            Telecommand endTime = new Telecommand() { releaseTime = tp.EndTime, filingTime = tp.EndTime, createTime = tp.EndTime, createId = 0 };
            int endTimeIndex = _listCommands.BinarySearch(endTime);
            if (endTimeIndex < 0)
            {
                // On a miss the complement gives the first greater element; one less is the last
                // element not after EndTime. Example: with 5 items and insertion point 5, the
                // index is min(4, 4) = 4.
                endTimeIndex = Math.Min(~endTimeIndex - 1, _listCommands.Count - 1);
                // If we're before cached range, no history is returned
                if (endTimeIndex < 0)
                    return commands.ToArray();
            }

            // If both ends fall between the same two commands, endTimeIndex is startTimeIndex - 1
            // and the count is 0, so an empty list is returned.
            commands.AddRange(_listCommands.GetRange(startTimeIndex, endTimeIndex - startTimeIndex + 1));
           
            if (!ascending)
                commands.Reverse();
            
            return commands.ToArray();
        }

        /// <summary>
        /// Called in regular intervals to remove stale entries from the cache
        /// </summary>
        /// <param name="cutoffTime">The age of telecommand history to retain in the cache. Anything older is purged from the cache</param>
        public void PurgeCache(DateTime cutoffTime)
        {
            // Any failure during the purge is swallowed, leaving the cache partly purged rather
            // than throwing to the timer caller.
            try
            {
                // Make a list of stale block IDs so we can purge the commands more effieciently
                HashSet<int> staleBlocks = new HashSet<int>();
                
                foreach (KeyValuePair<int, DateTime> cachedBlock in _cachedHistoryBlocks)
                {
                    // Blocks requested before cutoffTime are stale, however recently their
                    // commands arrived.
                    if (cachedBlock.Value < cutoffTime)
                    {
                        int blockID = cachedBlock.Key;
                        staleBlocks.Add(blockID);
                    }
                }

                // get the indexes of commands to delete
                HashSet<int> staleCommands = new HashSet<int>();
                for (int i = 0; i < _listCommands.Count; i++)
                {
                    // Commands are matched to blocks by release time, the same key GetHistory uses
                    // when it marks blocks.
                    int blockId = ORSFDataSource.BlockIDFromTime(_listCommands[i].releaseTime);
                    if (staleBlocks.Contains(blockId))
                        staleCommands.Add(i);
                }

                // delete commands in reverse order
                var reverseSortedStaleCommandIndexes = staleCommands.OrderByDescending(index => index);
                // Removing from the highest index down keeps the lower indexes valid after each
                // RemoveAt.
                foreach (var staleCommandIndex in reverseSortedStaleCommandIndexes)
                    try
                    {
                        _listCommands.RemoveAt(staleCommandIndex);
                    }
                    catch { }
                    
                // Remove older entries in the block cache
                foreach (var blockID in staleBlocks)
                {
                    // Dropping the block entry means the next GetHistory over that range will
                    // request it again.
                    _cachedHistoryBlocks.Remove(blockID);
                }
            }
            catch { }
        }

        /// <summary>
        /// Moves the data source time back to the newest release time that is strictly earlier than
        /// the latest one; commands that share the latest time are skipped.
        /// </summary>
        public void SetTimeToPreviousCommand()
        {
            if (_listCommands.Count == 0) return;
            List<Telecommand> rev = new List<Telecommand>(_listCommands);
            rev.Reverse();
            // The latest command in the sorted order is taken as the reference time.
            var lastTime = rev[0].releaseTime;
            foreach(var tc in rev)
            {
                if (tc.releaseTime < lastTime)
                {
                    // If every command shares one release time, nothing changes. A null DataSource
                    // throws here.
                    DataSource.CurrentSampleTime = tc.releaseTime;
                    break;
                }
            }
        }

        /// <summary>
        /// Clears the cache.
        /// </summary>
        public void Clear()
        {
            _listCommands.Clear();
            _cachedHistoryBlocks.Clear();
            LastUpdateTime = DateTime.UtcNow;
        }

        #region event handling
        /// <summary>
        /// Raised with null event args after each update.
        /// </summary>
        internal event EventHandler Updated;
        #endregion event handling

        #region IDisposable Members

        public void Dispose()
        {
            Clear();
        }

        #endregion
    }
}
