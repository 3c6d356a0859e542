using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GALNONIX.Satmon.CoreLib
{
    /// <summary>
    /// Base of the time scale and the plot area of a line plot: a time range across the control's
    /// width, the conversion between pixels and times, the tick intervals of the time axis, the
    /// time cursor, the vertical grid and the highlight of a dragged sub-range.
    /// </summary>
    public class TimePlot : UserControl
    {
        private DateTime mStartTime = DateTime.UtcNow;
        private TimeSpan mDuration = new TimeSpan(1, 0, 0);
        private DateTime mCursorTime = DateTime.UtcNow;
        private bool mLayoutisDirty = true;
        private bool mCursorHidden;

        // Axis parameters: set from the width and the time range, then ComputeAxisParams picks
        // the tick intervals and the label format.
        protected int RangePix;
        protected long RangeTicks;
        protected double TicksPerPix;
        protected long LTickInterval;
        protected long STickInterval;
        protected string DateFormat = "H:mm";

        // Major tick intervals, smallest first, each with its minor interval and label format.
        private static readonly TimeSpan[] LargeIntervals =
        {
            TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10),
            TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2),
            TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(30),
            TimeSpan.FromHours(1), TimeSpan.FromHours(2), TimeSpan.FromHours(3), TimeSpan.FromHours(6),
            TimeSpan.FromHours(12), TimeSpan.FromDays(1), TimeSpan.FromDays(2), TimeSpan.FromDays(7)
        };
        private static readonly TimeSpan[] SmallIntervals =
        {
            TimeSpan.FromMilliseconds(200), TimeSpan.FromMilliseconds(500), TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2),
            TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30),
            TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(10),
            TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(30), TimeSpan.FromHours(1), TimeSpan.FromHours(1),
            TimeSpan.FromHours(3), TimeSpan.FromHours(6), TimeSpan.FromHours(12), TimeSpan.FromDays(1)
        };

        // Major ticks at least this far apart, before the time scale widens them to fit labels.
        private const int MinLargeTickSpacing = 40;

        public DateTime StartTime
        {
            get { return mStartTime; }
            set
            {
                mStartTime = value;
                mLayoutisDirty = true;
            }
        }

        public TimeSpan Duration
        {
            get { return mDuration; }
            set
            {
                mDuration = value;
                mLayoutisDirty = true;
            }
        }

        public DateTime EndTime
        {
            get { return mStartTime.Add(mDuration); }
        }

        /// <summary>
        /// The current time of the data, marked by a line drawn with the vertical grid.
        /// </summary>
        public DateTime CursorTime
        {
            get { return mCursorTime; }
            set { mCursorTime = value; }
        }

        /// <summary>
        /// Set when the axis parameters must be computed again from the width and time range
        /// before the grid is next drawn; cleared to draw with the ones already computed.
        /// </summary>
        public bool LayoutisDirty
        {
            get { return mLayoutisDirty; }
            set { mLayoutisDirty = value; }
        }

        public DateTime TimefromPixel(int x)
        {
            return mStartTime.AddTicks(Convert.ToInt64((double)x * mDuration.Ticks / Width));
        }

        /// <summary>
        /// The x pixel of t, clamped to ±1,000,000 so that far-off times still fit an int.
        /// </summary>
        public int PixelFromTime(DateTime t)
        {
            double x = (double)(t.Ticks - mStartTime.Ticks) * Width / mDuration.Ticks;
            if (x < -1000000)
                x = -1000000;
            else if (x > 1000000)
                x = 1000000;
            return Convert.ToInt32(x);
        }

        /// <summary>Shows the mouse pointer again after HideCursor.</summary>
        public void ShowCursor()
        {
            if (mCursorHidden)
            {
                Cursor.Show();
                mCursorHidden = false;
            }
        }

        /// <summary>Hides the mouse pointer (while a cross-hair marks the position).</summary>
        public void HideCursor()
        {
            if (!mCursorHidden)
            {
                Cursor.Hide();
                mCursorHidden = true;
            }
        }

        /// <summary>
        /// Inverts the full-height band between t1 and t2 on the screen; the same call again
        /// restores it.
        /// </summary>
        public void HighlightSubrange(DateTime t1, DateTime t2)
        {
            int x1 = PixelFromTime(t1);
            int x2 = PixelFromTime(t2);
            if (x1 == x2)
                return;
            Graphics g = Graphics.FromHwnd(this.Handle);
            GraphicsHelper.FillReversibleRectangle(g, new Rectangle(Math.Min(x1, x2), 0, Math.Abs(x2 - x1), Height));
            g.Dispose();
        }

        /// <summary>
        /// Picks the major and minor tick intervals and the label format for TicksPerPix: the
        /// smallest major interval at least MinLargeTickSpacing pixels wide.
        /// </summary>
        protected void ComputeAxisParams()
        {
            int i = 0;
            while (i < LargeIntervals.Length - 1 && LargeIntervals[i].Ticks / TicksPerPix < MinLargeTickSpacing)
                i++;
            LTickInterval = LargeIntervals[i].Ticks;
            STickInterval = SmallIntervals[i].Ticks;

            if (LTickInterval < TimeSpan.TicksPerMinute)
                DateFormat = "H:mm:ss";
            else if (LTickInterval < 6 * TimeSpan.TicksPerHour)
                DateFormat = "H:mm";
            else
                DateFormat = "ddd H:mm";    // the time scale shows the day of the year for this one
        }

        /// <summary>
        /// The first time at or after t that is a whole multiple of interval (in ticks).
        /// </summary>
        protected DateTime GetNextLargeTickTime(DateTime t, long interval)
        {
            long ticks = (t.Ticks + interval - 1) / interval * interval;
            return new DateTime(ticks);
        }

        /// <summary>
        /// Draws a dotted line at each major tick of the time axis, and the cursor line.
        /// </summary>
        protected void DrawVerticalGrid(Graphics g)
        {
            if (mLayoutisDirty)
            {
                RangePix = Width;
                RangeTicks = EndTime.Ticks - StartTime.Ticks;
                TicksPerPix = (double)RangeTicks / RangePix;
                ComputeAxisParams();
                mLayoutisDirty = false;
            }

            Pen pen = new Pen(Color.Green);
            pen.DashPattern = new float[] { 1, 2 };
            pen.DashStyle = DashStyle.Custom;
            for (long ticks = GetNextLargeTickTime(StartTime, LTickInterval).Ticks; ticks <= EndTime.Ticks; ticks += LTickInterval)
            {
                int x = PixelFromTime(new DateTime(ticks));
                g.DrawLine(pen, x, 0, x, Height);
            }
            pen.Dispose();

            if (mCursorTime >= StartTime && mCursorTime <= EndTime)
            {
                int x = PixelFromTime(mCursorTime);
                g.DrawLine(Pens.Yellow, x, 0, x, Height);
            }
        }

        protected override void OnResize(EventArgs e)
        {
            mLayoutisDirty = true;
            base.OnResize(e);
        }
    }
}
