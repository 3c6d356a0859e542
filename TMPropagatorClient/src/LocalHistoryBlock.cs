/*
 * Holds a block of samples kept in ascending time order, along with availability and request state
 * flags for the block. AddPoint is the class's only way to add samples, and it preserves that
 * order. The binary-search lookups for the nearest sample at or before, or at or after, a given
 * time depend on this order. Lookups probe with Sample(dt, null) through Sample's default
 * comparer, so they assume that comparer orders by time, as AddPoint's append check does.
 * LastAccessTime is stamped by AddPoint, Availability, Points, IsEmpty and the flags, but not by
 * the index or time lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GALNONIX.Satmon.CoreLib;

namespace GALNONIX.TMPropagator
{
    /// <summary>Maintains a list of points and information about their state.</summary>
    public class LocalHistoryBlock
    {
        /// <summary>
        /// No two entries compare equal, because adding a matching sample replaces the existing
        /// one.
        /// </summary>
        protected List<Sample> mPnts = new List<Sample>();

        protected SliceAvailability mAvailability;
        protected bool mRequested;
        protected bool mReceived;
        protected bool mStartComplete;
        protected bool mEndComplete;

        public LocalHistoryBlock()
        {
            LastAccessTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Samples with a null value are ignored and return 0, which is the same result as
        /// inserting at the front. A sample later than the last one is appended without a search.
        /// Otherwise a miss inserts at the complement of the search result and a hit replaces the
        /// entry. With times 10, 20, 30: adding 25 gets ~2 from the search and is inserted at index
        /// 2; adding 20 replaces index 1.
        /// </summary>
        public virtual int AddPoint(Sample pnt)
        {
            LastAccessTime = DateTime.UtcNow;
            if (pnt.Value == null) return 0;
            if (mPnts.Count == 0)
            {
                mPnts.Add(pnt);
                return 0;
            }

            Sample lastPoint = GetLastPoint();
            if (DateTime.Compare(pnt.Time,lastPoint.Time) > 0)
            {
                mPnts.Add(pnt);
                return mPnts.Count - 1;
            }

            int ix = mPnts.BinarySearch(pnt);
            if (ix < 0)
            {
                ix = ~ix;
                mPnts.Insert(ix, pnt);
            }
            else
            {
                mPnts[ix] = pnt;
            }

            return ix;
        }

        /// <summary>
        /// With times 10, 20, 30 and dt 25, the search returns ~2, so the index becomes 1 and the
        /// sample at 20 is returned. A dt of 5 gives index -1 and null.
        /// </summary>
        public Sample GetLastPointBeforeTime(DateTime dt)
        {
            if (mPnts.Count == 0) return null;

            int ix = mPnts.BinarySearch(new Sample(dt, null));

            if (ix < 0)
            {
                ix = ~ix - 1;
                if (ix < 0)
                {
                    return null;
                }
            }

            return mPnts[ix];
        }

        /// <summary>
        /// With times 10, 20, 30, a dt of 25 yields the sample at 30. A dt of 35 points past the
        /// end and yields null.
        /// </summary>
        public Sample GetNextPointAfterTime(DateTime dt)
        {
            if (mPnts.Count == 0) return null;

            int ix = mPnts.BinarySearch(new Sample(dt, null));

            if (ix < 0)
            {
                ix = ~ix;
                if (ix >= mPnts.Count)
                {
                    return null;
                }
            }
            return mPnts[ix];
        }

        /// <summary>
        /// Out-of-range indexes return null rather than throwing.
        /// </summary>
        public Sample GetPoint(int ix)
        {
            if (ix < 0)
                return null;

            if (ix >= mPnts.Count)
                return null;

            return mPnts[ix];
        }

        public int PointCount  => mPnts.Count;

        public Sample GetLastPoint()
        {
            return mPnts.Count > 0 ? mPnts[mPnts.Count - 1] : null;
        }

        public Sample GetFirstPoint()
        {
            return mPnts.Count > 0 ? mPnts[0] : null;
        }

        public DateTime LastAccessTime
        {
            get;
            set;
        }

        public SliceAvailability Availability
        {
            get
            {
                LastAccessTime = DateTime.UtcNow;
                return mAvailability;
            }

            set
            {
                LastAccessTime = DateTime.UtcNow;
                mAvailability = value;
            }
        }

        /// <summary>
        /// Returns the live list, so adding to it directly skips AddPoint's ordering, which the
        /// lookups rely on.
        /// </summary>
        public ICollection<Sample> Points
        {
            get
            {
                LastAccessTime = DateTime.UtcNow;
                return mPnts;
            }
        }

        internal bool IsEmpty
        {
            get
            {
                LastAccessTime = DateTime.UtcNow;
                return mPnts.Count == 0;
            }
        }

        internal bool Requested
        {
            get
            {
                LastAccessTime = DateTime.UtcNow;
                return mRequested;
            }

            set
            {
                LastAccessTime = DateTime.UtcNow;
                mRequested = value;
            }
        }

        internal bool Received
        {
            get
            {
                LastAccessTime = DateTime.UtcNow;
                return mReceived;
            }

            set
            {
                LastAccessTime = DateTime.UtcNow;
                mReceived = value;
            }
        }

        internal bool StartComplete
        {
            get
            {
                LastAccessTime = DateTime.UtcNow;
                return mStartComplete;
            }

            set
            {
                LastAccessTime = DateTime.UtcNow;
                mStartComplete = value;
            }
        }

        internal bool EndComplete
        {
            get
            {
                LastAccessTime = DateTime.UtcNow;
                return mEndComplete;
            }

            set
            {
                LastAccessTime = DateTime.UtcNow;
                mEndComplete = value;
            }
        }

    }
}
