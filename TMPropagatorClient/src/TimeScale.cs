/*
 * Draws a horizontal time axis for the inherited StartTime to EndTime range across the control's
 * full width, redrawing it on every paint and resize. DrawScale works out the ticks per pixel and
 * draws a baseline at ScaleTop. It doubles the major interval until a label fits between ticks and
 * the minor interval until minor ticks are more than 5 pixels apart. Major ticks get centred date
 * labels beneath them, and minor ticks are drawn afterwards. The tick and colour properties only
 * store values, so changes show on the next paint.
 */
using GALNONIX.Satmon.CoreLib;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GALNONIX.TMPropagator
{
    public class TimeScale : TimePlot
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            this.DrawScale(e.Graphics);
        }

        #region rest of code

        public void DrawScale(Graphics g)
        {
            // Without a width there is no scale to draw, and the tick spacing would be zero.
            if (this.Width <= 0) return;

            long ticks = 0;
            Pen largepen = null;
            Pen smallpen = null;
            int intPos = 0;
            int scaleTop = 0;

            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            SolidBrush textBrush = new SolidBrush(this.ForeColor);

            StringFormat drawFormat = new StringFormat();
            drawFormat.Alignment = StringAlignment.Center;

            long startLargeTicks = 0;
            long startSmallTicks = 0;

            largepen = new Pen(mScaleColor, mLTickWidth);
            smallpen = new Pen(mScaleColor, mSTickWidth);
            scaleTop = mScaleTop;

            // For example, a width of 600 px over one hour (36,000,000,000 ticks) gives 60,000,000
            // ticks, or 6 seconds, per pixel.
            RangePix = this.Width;
            RangeTicks = EndTime.Ticks - StartTime.Ticks;
            TicksPerPix = ((double)RangeTicks) / ((double)RangePix);
            ComputeAxisParams();

            float largeTickSpacing = (float)LTickInterval / (float)TicksPerPix;

            float smallTickSpacing = (float)STickInterval / (float)TicksPerPix;


            SizeF stringSize = new SizeF();
            String testString = null;

            g.DrawLine(largepen, 0, scaleTop, this.Width, scaleTop);

            // For the day-of-year format, the test string reserves padding plus three digits for
            // the day, so the measured width allows for any day number.
            if (DateFormat == "ddd H:mm")
            {
                testString = "  000 " + StartTime.ToString("H:mm");
            }
            else
            {
                testString = StartTime.ToString(DateFormat);
            }

            stringSize = g.MeasureString(testString, this.Font);

            // The major interval doubles until one label fits between two ticks, e.g. a 60 px
            // label over 40 px spacing becomes 80 px. The spacing is positive, since the width is.
            while (stringSize.Width >= largeTickSpacing)
            {
                LTickInterval = LTickInterval * 2;
                largeTickSpacing = (float)LTickInterval / (float)TicksPerPix;
            }


            // Minor spacing doubles until it exceeds 5 px: at 6 s per pixel, a 10 s interval (1.67
            // px) becomes 20 s (3.33 px) and then 40 s (6.67 px). The doubled intervals are
            // written back to LTickInterval and STickInterval.
            while (smallTickSpacing <= 5)
            {
                STickInterval = STickInterval * 2;
                smallTickSpacing = (float)STickInterval / (float)TicksPerPix;
            }


            // GetNextLargeTickTime gives the first tick time from StartTime for the interval.
            // Ticks then step by that interval up to and including EndTime, and PixelFromTime maps
            // each one to x.
            startLargeTicks = this.GetNextLargeTickTime(StartTime, LTickInterval).Ticks;

            ticks = startLargeTicks;

            while (ticks <= EndTime.Ticks)
            {
                intPos = this.PixelFromTime(new DateTime(ticks));

                g.DrawLine(largepen, intPos, scaleTop, intPos, scaleTop + mLTickHeight);

                System.DateTime tickTime = new DateTime(ticks);

                // Day-of-year labels are built from DayOfYear plus hours and minutes, rather than
                // passing this format to ToString.
                if (DateFormat == "ddd H:mm")
                {
                    testString = tickTime.DayOfYear.ToString() + " " + tickTime.ToString("H:mm");
                }
                else
                {
                    testString = tickTime.ToString(DateFormat);
                }

                // The centred StringFormat puts the middle of each label under its tick, just
                // below the tick's bottom end.
                g.DrawString(testString, this.Font, textBrush, intPos, scaleTop + mLTickHeight, drawFormat);

                ticks = ticks + LTickInterval;
            }

            // Minor ticks are drawn after the major ones, so where both fall at the same time the
            // short tick is drawn over the long one.
            startSmallTicks = this.GetNextLargeTickTime(StartTime, STickInterval).Ticks;

            ticks = startSmallTicks;
            while (ticks <= EndTime.Ticks)
            {
                intPos = this.PixelFromTime(new DateTime(ticks));
                g.DrawLine(smallpen, intPos, scaleTop, intPos, scaleTop + mSTickHeight);

                ticks = ticks + STickInterval;
            }

            // The pens, brush and format are created on each paint and disposed here.
            largepen.Dispose();
            smallpen.Dispose();
            textBrush.Dispose();
            drawFormat.Dispose();
        }
        #endregion

        #region properties

        /// <summary>
        /// Y position of the baseline; ticks hang down from it, and labels sit below the major
        /// ticks.
        /// </summary>
        private int mScaleTop = 0;
        public Color ScaleColor
        {
            get
            {
                return mScaleColor;
            }
            set
            {
                mScaleColor = value;
            }
        }
        public int LTickWidth
        {
            get
            {
                return mLTickWidth;
            }
            set
            {
                mLTickWidth = value;
            }
        }
        public int LTickHeight
        {
            get
            {
                return mLTickHeight;
            }
            set
            {
                mLTickHeight = value;
            }
        }
        public int STickWidth
        {
            get
            {
                return mSTickWidth;
            }
            set
            {
                mSTickWidth = value;
            }
        }
        public int STickHeight
        {
            get
            {
                return mSTickHeight;
            }
            set
            {
                mSTickHeight = value;
            }
        }

        public int ScaleTop
        {
            get
            {
                return mScaleTop;
            }
            set
            {
                mScaleTop = value;
            }
        }

        #endregion

        #region private data

        private int mLTickWidth = 1;
        private int mSTickWidth = 1;
        private int mLTickHeight = 6;
        private int mSTickHeight = 2;
        private Color mScaleColor = Color.Black;

        #endregion

        /// <summary>
        /// Tick spacing depends on Width, so a resize forces a full redraw.
        /// </summary>
        protected override void OnResize(EventArgs eventargs)
        {
            this.Invalidate();
        }

    }
}
