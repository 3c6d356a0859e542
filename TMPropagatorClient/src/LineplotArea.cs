/*
 * Line plot control that keeps an off-screen bitmap of plot lines over its TimePlot base's visible
 * time period and paints itself by copying from that bitmap. Changes build up as a pending time
 * range, either through SetTimeRangeInvalid or the whole period through RepaintBmp.
 * RepaintInvalidTimeRange can autoscale the y-axis, then clears the affected strip, redraws grid
 * and plot lines from each line's parameter history, and invalidates the strip so OnPaint copies
 * it. Y values map linearly to pixels, with YMax at the top and YMin at the bottom. While the left
 * button is held, a cross-hair and an info panel show the time and y-value under the pointer.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using GALNONIX.Satmon.CoreLib;

namespace GALNONIX.TMPropagator
{
    public class LineplotArea : TimePlot
    {
        /// <summary>
        /// Read by DrawGridLines on every repaint; changing it takes effect at the next repaint of
        /// the bitmap.
        /// </summary>
        private bool mShowHorizontalGrid = true;
        private bool mShowVerticalGrid = true;

        /// <summary>
        /// The DefaultYMax and DefaultYMin setters copy into the current bounds as well, so setting
        /// a default also resets the visible axis.
        /// </summary>
        private double mDefaultYMax = 1d;
        private double mDefaultYMin = -1d;
        /// <summary>
        /// Current y-axis bounds used by every pixel conversion; autoscaling rewrites them through
        /// ref parameters.
        /// </summary>
        private double mYMin;
        private double mYMax;
        /// <summary>
        /// Recomputed by ArrayOfLargeYTicks on each grid draw, so the initial value is only a
        /// placeholder until then.
        /// </summary>
        private double mYTickSep = 0.5;
        private bool mAutoYScale = false;

        private bool mHighlightYSubrangeTrue;

        private double mMinValueYSubRange;
        private double mMaxValueYSubRange;
        private ArrayList mPlotLines = new ArrayList();
        /// <summary>
        /// Same size as the control (recreated in OnResize); null when the control has zero width
        /// or height, and every drawing path checks for that.
        /// </summary>
        private Bitmap mBackBmp;   // LineplotArea's off-screen "virtual canvas"
        private Rectangle mHighlightedRectangle;
        /// <summary>
        /// When true, OnPaint copies nothing; mouse move, mouse up and resize all reset it to
        /// false.
        /// </summary>
        private bool mSupressRepaints;
        /// <summary>
        /// Null means nothing is pending; SetTimeRangeInvalid widens it and RepaintInvalidTimeRange
        /// sets it back to null after drawing.
        /// </summary>
        private TimePeriod mInvalidTimeRange = null;   // Accumulated time range to be refreshed
        private bool mSymbolsAllowed = true;
        private Panel mVerticalCrossHair;
        private Panel mHorizontalCrossHair;
		private Panel mPnlInfo;
		private bool mDesignMode;
		/// <summary>
		/// Makes the string conversion warning appear at most once for the lifetime of this control
		/// instance.
		/// </summary>
		private bool mLookupTableWarningGiven;
        private DateTime mLastFullRedrawTime;
        /// <summary>
        /// Guards SubscribeToEvents so the mouse handlers are attached only once.
        /// </summary>
        private bool EventsSubscribed;

        public LineplotArea()
        {
            // UserPaint with AllPaintingInWmPaint, together with the empty OnPaintBackground,
            // leaves all painting to OnPaint's bitmap copy.
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
            this.UpdateStyles();

            mYMin = mDefaultYMin;
            mYMax = mDefaultYMax;

            mPnlInfo = new Panel();
            mPnlInfo.Hide();
            this.Controls.Add(mPnlInfo);
            // Height of three font lines matches the three rows drawn by drawInfoText (title,
            // time, y-value).
            mPnlInfo.Size = new Size(160, mPnlInfo.Font.Height * 3);
            mPnlInfo.BackColor = Color.FloralWhite;
            // Placed at the bottom-right corner; the anchor keeps it there when the control is
            // resized.
            mPnlInfo.Location = new Point(this.Width - mPnlInfo.Width, this.Height - mPnlInfo.Height);
            mPnlInfo.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            // The cross-hair lines are one-pixel child panels, not drawn pixels, so they can be
            // moved without touching the back bitmap.
            mVerticalCrossHair = new Panel();
            mVerticalCrossHair.Width = 1;
            mVerticalCrossHair.BackColor = Color.White;
            mVerticalCrossHair.BorderStyle = BorderStyle.None;
            mVerticalCrossHair.Visible = false;
            this.Controls.Add(mVerticalCrossHair);

            mHorizontalCrossHair = new Panel();
            mHorizontalCrossHair.Height = 1;
            mHorizontalCrossHair.BackColor = Color.White;
            mHorizontalCrossHair.BorderStyle = BorderStyle.None;
            mHorizontalCrossHair.Visible = false;
            this.Controls.Add(mHorizontalCrossHair);
            SubscribeToEvents();
        }

        public bool AutoYScale
        {
            get { return mAutoYScale; }
            set { mAutoYScale = value; }
        }

        public bool SymbolsAllowed
        {
            get { return mSymbolsAllowed; }
            set { mSymbolsAllowed = value; RepaintBmp(); }
        }

        public bool DesignMode
        {
            get { return mDesignMode; }
            set { mDesignMode = value; }
        }

        public void showInfoPanel()
        {
            mPnlInfo.Show();
        }

        public void hideInfoPanel()
        {
            mPnlInfo.Hide();
        }

		/// <summary>
		/// A left press in run mode starts cross-hair tracking: it raises
		/// InfoVisibilityChanged(true), shows the info panel and places both one-pixel lines
		/// through the pointer across the whole control.
		/// </summary>
		private void LineplotArea_MouseDown(object sender, MouseEventArgs e)
		{
			if(mDesignMode!=true)
			{
				if(e.Button==MouseButtons.Left)
				{
                    HideCursor();
                    if (InfoVisibilityChanged != null) InfoVisibilityChanged.Invoke(sender, true);

                    mPnlInfo.Show();
					mVerticalCrossHair.Top=0;
					mVerticalCrossHair.Height=this.Height;
					mVerticalCrossHair.Left=e.X;
					mVerticalCrossHair.Visible=true;

					mHorizontalCrossHair.Top=e.Y;
					mHorizontalCrossHair.Left=0;
					mHorizontalCrossHair.Width=this.Width;
					mHorizontalCrossHair.Visible=true;
				}
			}
		}

		/// <summary>
		/// Ends cross-hair tracking on left release, raising InfoVisibilityChanged(false) and
		/// hiding the panels; repaint suppression is cleared even in design mode or for other
		/// buttons.
		/// </summary>
		private void LineplotArea_MouseUp(object sender, MouseEventArgs e)
		{
			mSupressRepaints=false;

			if(DesignMode!=true)
			{
				if(e.Button==MouseButtons.Left)
				{
                    if (InfoVisibilityChanged != null) InfoVisibilityChanged.Invoke(sender, false);

                    mVerticalCrossHair.Visible=false;
					mHorizontalCrossHair.Visible=false;
					hideInfoPanel();
					ShowCursor();
				}	
			}
		}

        /// <summary>
        /// Tracking is active only while the info panel is visible, which the left press turns on.
        /// </summary>
        private void LineplotArea_MouseMove(object sender, MouseEventArgs e)
        {
            mSupressRepaints = false;

            if (DesignMode != true)
            {
                if (mPnlInfo.Visible == true)
                {
                    drawInfoText(e.X, e.Y);

                    // Old cross-hair positions are saved before moving so the pixels under them
                    // can be restored.
                    int x0 = mVerticalCrossHair.Left;
                    int y0 = mHorizontalCrossHair.Top;
                    mVerticalCrossHair.Left = e.X;
                    mHorizontalCrossHair.Top = e.Y;
                    // Copies the one-pixel column and row at the old positions straight from the
                    // back bitmap to the window, so the moved cross-hair leaves no trace without
                    // waiting for a paint message.
                    if (mBackBmp != null)
                    {
                        Graphics g;
                        g = Graphics.FromHwnd(this.Handle);
                        Rectangle r1 = new Rectangle(x0, 0, 1, this.Height);
                        g.DrawImage(mBackBmp, r1, r1, System.Drawing.GraphicsUnit.Pixel);

                        r1 = new Rectangle(0, y0, this.Width, 1);
                        g.DrawImage(mBackBmp, r1, r1, System.Drawing.GraphicsUnit.Pixel);
                        g.Dispose();
                    }
                }
            }            
        }

		/// <summary>
		/// Builds the panel content in a temporary bitmap and copies it onto the panel with one
		/// DrawImage. Time comes from the base class pixel mapping and the y-value from
		/// ValueFromYPixel. Values are right-aligned at Width - 1 through StringAlignment.Far.
		/// </summary>
		public void drawInfoText(int x,int y)
        {
            Bitmap bmp = new Bitmap(mPnlInfo.Width, mPnlInfo.Height);
            Graphics g;
            g = Graphics.FromImage(bmp);
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            DateTime t;
            t = TimefromPixel(x);
            string txt = null;
            int txtcount = 1;
            object val = null;
            StringFormat strFormat = new StringFormat();
            strFormat.Alignment = StringAlignment.Far;

            SolidBrush backBrush = new SolidBrush(mPnlInfo.BackColor);
            // Fills one pixel past every edge so no border of the bitmap is left unpainted.
            g.FillRectangle(backBrush, -1, -1, bmp.Width + 2, bmp.Height + 2);
            backBrush.Dispose();
            g.DrawString("Cross-hair coordinates", mPnlInfo.Font, Brushes.Black, 0, 0);
            txt = CoreLib.TimeToString(t, false);
            g.DrawString("time", mPnlInfo.Font, Brushes.Black, 0, mPnlInfo.Font.Height);
            g.DrawString(txt, mPnlInfo.Font, Brushes.Black, mPnlInfo.Width - 1, mPnlInfo.Font.Height, strFormat);
            txt = ValueFromYPixel(y).ToString("0.00000");
            g.DrawString("y-value", mPnlInfo.Font, Brushes.Black, 0, mPnlInfo.Font.Height * 2);
            g.DrawString(txt, mPnlInfo.Font, Brushes.Black, mPnlInfo.Width - 1, mPnlInfo.Font.Height * 2, strFormat);
            g.Dispose();
            g = Graphics.FromHwnd(mPnlInfo.Handle);
            g.DrawImage(bmp, 0, 0);
            g.Dispose();
            bmp.Dispose();
            // Each plot line that has a parameter also gets its value at the cross-hair time
            // pushed to its legend.
            foreach (PlotLine PL in mPlotLines)
            {
                if (PL.Param != null)
                {
                    val = PL.getValue(t);
                    PL.Legend.SetValue(val);
                    txtcount++;
                }
            }
        }

		public PlotLine[] PlotLines
		{
			// Returns a new array each call, so callers cannot change the internal list through
			// it.
			get{ return (PlotLine[])mPlotLines.ToArray(typeof(PlotLine)); }
		}

		public bool ShowHorizontalGrid
		{
			get { return mShowHorizontalGrid; }
			set { mShowHorizontalGrid = value; }
		}
		
		public bool ShowVerticalGrid
		{
			get { return mShowVerticalGrid; }
			set { mShowVerticalGrid = value; }
		}

		public double DefaultYMax
		{
			get { return mDefaultYMax; }
			set { mDefaultYMax = value; mYMax=value; }
		}

		public double DefaultYMin
		{
			get { return mDefaultYMin; }
			set { mDefaultYMin = value; mYMin=value; }
		}

		public double YMax
		{
			get { return mYMax; }
			set { mYMax = value; }
		}

		public double YMin
		{
			get { return mYMin; }
			set { mYMin = value; }
		}

        /// <summary>
        /// Draws a full-width line at each tick from ArrayOfLargeYTicks; invalidRect is not used,
        /// so lines always span the whole width.
        /// </summary>
        private void DrawHorizontalGrid(Graphics g, Rectangle invalidRect)
        {
            foreach (double yticklevel in ArrayOfLargeYTicks())
            {
                int y = 0;
                Pen pen = new Pen(Color.Green);
                float[] pattern = new float[] { 1, 2 };
                // Ticks come from repeated addition of the separation and may land near zero
                // rather than exactly on it, so a small tolerance picks the zero line, which is
                // drawn solid; other levels use a 1-on, 2-off dotted pattern.
                if (Math.Abs(yticklevel) < 1.0e-13)
                {
                    pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Solid;
                }
                else
                {
                    pen.DashPattern = pattern;
                    pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Custom;
                }
                y = YPixelFromValue(yticklevel);
                g.DrawLine(pen, 0, y, this.Width, y);
                pen.Dispose();
            }
        }

        /// <summary>
        /// Returns tick levels from the smallest multiple of the separation strictly above mYMin up
        /// to and including mYMax. Example: mYMin = -1, mYMax = 1, separation 0.2 gives Floor(-5) *
        /// 0.2 + 0.2 = -0.8 as the first tick, then steps of 0.2 up to 1.0, with possible
        /// floating-point drift.
        /// </summary>
        private ArrayList ArrayOfLargeYTicks()
        {
            ArrayList arrT = new ArrayList();
            double tempYValue = 0;
            double ytick = 0;
            // choose ytick-values so that the space betwwen the lines corresponds to the height of a letter:
            // distance between ticks=fontheight/plotting area height*yrange of the plot.
            {
                mYTickSep = ComputeYTickSep(mYMax - mYMin);


                tempYValue = Math.Floor(mYMin / mYTickSep) * mYTickSep + mYTickSep;
                arrT.Clear();
                for (ytick = tempYValue; ytick <= mYMax; ytick += mYTickSep)
                {
                    arrT.Add(ytick);
                }
            }
            return arrT;
		}

        /// <summary>
        /// Picks a 1, 2 or 5 step (times a power of ten) from the range's leading digit, then
        /// doubles it until ticks are at least one font height apart. Example: range 2 gives
        /// ten_power 1 and normalized 2, so 0.2; with FontHeight 13 and Height 100, minSep is 0.26,
        /// so it doubles to 0.4. YRange is expected positive for Log10 to give a decade.
        /// </summary>
        private double ComputeYTickSep(double YRange)
        {
            double ten_power = 0;

            double minSep = YRange * this.FontHeight / this.Height;

            ten_power = Math.Pow(10, Math.Floor(Math.Log10(YRange)));
            double normalized_range = YRange / ten_power;	// Normalized to [1.0;10.0]

            double YSep;
            // Branches are tested in order, so a normalized value of exactly 4 takes the 0.2 step
            // and exactly 7 the 0.5 step.
            if (normalized_range < 2)	// YRange=1.5
                YSep = 0.1 * ten_power;
            else if (normalized_range >= 2 && normalized_range <= 4)	// YRange=2.5
                YSep = 0.2 * ten_power;
            else if (normalized_range >= 4 && normalized_range <= 7)	// YRange=5.5
                YSep = 0.5 * ten_power;
            else
                YSep = 1 * ten_power;		// YRange=9.5


            // minSep is the value span covered by one font height of pixels.
            while (YSep < minSep)
                YSep = YSep * 2;

            return YSep;
        }

        /// <summary>
        /// Maps mYMax to pixel 0 and mYMin to pixel Height. Example: Height 200, range -1 to 1,
        /// value 0.5 gives 200 * 0.5 / 2 = 50.
        /// </summary>
        public int YPixelFromValue(double Value)
        {
            double YP;
            YP = Height * (mYMax - Value) / (mYMax - mYMin);
            // The clamp keeps values far outside the axis within int and drawing coordinate
            // limits; a NaN result passes both tests, and Convert.ToInt32 then throws, which
            // DrawPlotLine catches.
            if (YP > 30000)
                YP = 30000;
            if (YP < -30000)
                YP = -30000;
            return Convert.ToInt32(YP);
        }

        /// <summary>
        /// Inverse of YPixelFromValue without rounding: pixel 50 with Height 200 and range -1 to 1
        /// gives 1 - 50 * 2 / 200 = 0.5.
        /// </summary>
        public double ValueFromYPixel(float YPixel)
        {
            return mYMax - (YPixel * (mYMax - mYMin)) / Height;
        }

		/// <summary>
		/// Draws directly on the window, not on the back bitmap. The previous rectangle goes
		/// through the reversible fill again before the new one is filled, and the stored rectangle
		/// is the one the next call will refill; an empty rectangle skips that step.
		/// </summary>
		public void SetHighlightedRectangle(Rectangle rect)
		{   
			Graphics g=Graphics.FromHwnd(this.Handle);
			Rectangle prevHighlightedRectangle=mHighlightedRectangle;
			if(!prevHighlightedRectangle.IsEmpty)
			{   
				GraphicsHelper.FillReversibleRectangle(g, prevHighlightedRectangle);
			}
			if(!rect.IsEmpty)
			{
				GraphicsHelper.FillReversibleRectangle(g, rect);
			}
			this.mHighlightedRectangle=rect;
			g.Dispose();
		}

		/// <summary>
		/// Draws grid lines at all tick positions.
		/// </summary>
		/// <param name="g"></param>
		/// <param name="invalidRect"></param>
		internal void DrawGridLines(Graphics g, Rectangle invalidRect)
		{
			// Called with a Graphics on the back bitmap, after the invalid strip has been cleared,
			// so the grid sits under the plot lines.
			if(mShowHorizontalGrid)
            {
                DrawHorizontalGrid(g, invalidRect);
            }
			if(mShowVerticalGrid) DrawVerticalGrid(g);
		}

		/// <summary>
		/// Supress default painting (because behavior of UserPaint is unpredictable otherwise)
		/// </summary>
		/// <param name="pevent"></param>
		protected override void OnPaintBackground(PaintEventArgs pevent)
		{}

		/// <summary>
		/// The bitmap is the same size as the control, so the clip rectangle serves as both source
		/// and destination and only the damaged area is copied.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			if(mBackBmp!=null && mSupressRepaints==false)
			{
				e.Graphics.DrawImage(mBackBmp, e.ClipRectangle, e.ClipRectangle, System.Drawing.GraphicsUnit.Pixel);
			}
		}

		public bool SupressRepaints
		{
			get
			{
				return mSupressRepaints;
			}
			set
			{
				mSupressRepaints = value;
			}
		}

		/// <summary>
		/// Added lines are not drawn until the next repaint of the bitmap, for example through
		/// RepaintBmp.
		/// </summary>
		public void AddPlotLine(PlotLine pl)
		{
			mPlotLines.Add(pl);
		}

        public void removePlotLine(PlotLine pl)
		{
			mPlotLines.Remove(pl);
		}

		/// <summary>
		/// Lines without a parameter are skipped, as in drawInfoText and GetMinMaxYValues.
		/// </summary>
		public void DrawPlotLines(DateTime t1, DateTime t2, Graphics g)
		{
			foreach (PlotLine pl in mPlotLines)
			{
				if (pl.Param != null)
				{
					this.DrawPlotLine(pl, t1, t2, g,pl.LineColor);
				}
			}
		}

		/// <summary>
		/// Draws one line's history between t1 and t2, clipped to the visible period, into g.
		/// Strings with a mapping table are drawn as steps, other values as straight segments. A
		/// conversion failure stops the current block and drawing resumes with the next block.
		/// Points are joined only when x does not go backwards and they are closer in time than
		/// MaxPointSep seconds.
		/// </summary>
		public void DrawPlotLine(PlotLine pl, DateTime t1, DateTime t2,Graphics g, Color LineColor)
		{
			int P0x=0;
			int P0y=0;
			int P1x=0;			
			int P1y=0;
			DateTime prevTime;
			DateTime time;
			int i = 0;
			double y=0;
			bool isInLookupTable=false;
            prevTime = DateTime.MinValue;
			// prevTime and P1y start as markers; the first point of each block never connects
			// because P1x is reset to int.MaxValue below.
			P1y = int.MinValue;
			Pen pen = null;
            DateTime startTime;
			DateTime endTime;

			startTime = t1;
			endTime = t2;
			if(DateTime.Compare(startTime, this.StartTime)<0) startTime = this.StartTime;
			if(DateTime.Compare(endTime, this.EndTime)>0) endTime = this.EndTime;

            GALNONIX.Satmon.CoreLib.HistoryResponse res = pl.Param.GetHistory(new TimePeriod(startTime, endTime));
            if (res.Blocks != null)
            {
                pen = new Pen(LineColor);

                foreach (ParamHistoryBlock block in res.Blocks)
                {
                    if (block.Count > 0)
                    {
                        // Resetting P1x to int.MaxValue per block keeps the last point of one
                        // block from joining the first point of the next.
                        P1x = int.MaxValue;

                        for (i = 0; i < block.Count; i++)
                        {
                            P0x = PixelFromTime(block[i].Time);
                            if (block[i].Value is string)
                            {
                                if (pl.PlotlineDef.StringMappingTable != null)
                                {
                                    try
                                    {
                                        y = pl.PlotlineDef.StringMappingTable.GetNumericValue(block[i].Value == null ? null : Convert.ToString(block[i].Value));
                                        isInLookupTable = true;
                                    }
                                    catch (Exception)
                                    {
                                        if (mLookupTableWarningGiven == false)
                                        {
                                            // Shown once per control; after it, conversion
                                            // failures in string-mapped lines only end the block
                                            // silently.
                                            MessageBox.Show(string.Format("A string value cannot be converted to a numeric value for parameter {0}. Please make sure you have defined a string conversion table.", pl.PlotlineDef.Mnemonic),
                                                   "String value conversion error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                            mLookupTableWarningGiven = true;
                                        }
                                        break;
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        y = Convert.ToDouble(block[i].Value);
                                        isInLookupTable = false;
                                    }
                                    catch (Exception)
                                    {
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                try
                                {
                                    y = Convert.ToDouble(block[i].Value);
                                    isInLookupTable = false;
                                }
                                catch (Exception)
                                {
                                    break;
                                }
                            }

                            try
                            {
                                P0y = YPixelFromValue(y);
                            }
                            catch (Exception)
                            {
                                break;
                            }
                            // Symbols are drawn through g; otherwise only the single pixel is set
                            // in the back bitmap, bounds-checked because points from the time
                            // margin can fall outside it.
                            if (mSymbolsAllowed && pl.PointSymbol != PointSymbol.None && pl.PointSymbol != PointSymbol.Point)
                            {
                                pl.DrawSymbol(g, pl.PointSymbol, LineColor, P0x, P0y);
                            }
                            else
                            {
                                if (mBackBmp != null && P0x >= 0 && P0x < mBackBmp.Width && P0y >= 0 && P0y < mBackBmp.Height)
                                {
                                    mBackBmp.SetPixel(P0x, P0y, LineColor);
                                }
                            }

                            // With ShowPointsOnly, P1x stays int.MaxValue, so no segment is ever
                            // drawn.
                            if (pl.ShowPointsOnly == false)
                            {
                                // The && short-circuit matters: for the first point P1x is
                                // int.MaxValue, so the elapsed-time conversion, which would
                                // overflow Int32 for a span measured from DateTime.MinValue, is
                                // never evaluated.
                                if (P1x <= P0x && Convert.ToInt32(block[i].Time.Subtract(prevTime).TotalSeconds) < pl.PlotlineDef.MaxPointSep)
                                {
                                    // Step style for mapped strings holds the previous level until
                                    // the new x. Example: previous (10,50) and current (20,80)
                                    // give (10,50)-(20,50) then (20,50)-(20,80).
                                    if (isInLookupTable == true)
                                    {
                                        g.DrawLine(pen, P1x, P1y, P0x, P1y);
                                        g.DrawLine(pen, P0x, P1y, P0x, P0y);
                                    }
                                    else
                                    {
                                        g.DrawLine(pen, P1x, P1y, P0x, P0y);
                                    }
                                }
                                P1x = P0x;
                                P1y = P0y;
                            }
                            prevTime = block[i].Time;
                        }
                    }
                }
                pen.Dispose();
            }
		}

		/// <summary>
		/// The back bitmap must match the client size, so any resize disposes it and builds a new
		/// one with a full redraw.
		/// </summary>
		protected override void OnResize(EventArgs eventargs)
		{
			base.OnResize(eventargs);
			SupressRepaints=false;

			if(mBackBmp!=null)mBackBmp.Dispose();
			if(this.Width>0 && this.Height>0)
			{
				mBackBmp=new Bitmap(this.Width, this.Height);
				RepaintBmp();
			}
			else
			{
				mBackBmp=null;
			}
		}


        /// <summary>
        /// Redraws the pending time range into the back bitmap, then invalidates that strip on
        /// screen. With AutoYScale set, it first fits the axis to all visible data. If the bounds
        /// change, it raises YAutoScaled and returns without drawing, leaving the pending range set
        /// for a later call.
        /// </summary>
        internal void RepaintInvalidTimeRange()
        {
            double yMin = 0, yMax = 0;
            int X0, X1;
            Rectangle invalidRect;
            Graphics g;
            TimeSpan timeMargin;
            int invalidRectLeft;
            int invalidRectRight;
            int invalidRectWidth;
            if (mBackBmp != null)
            {
                if (mInvalidTimeRange != null)
                {
                    if (mAutoYScale == true)
                    {
                        GetMinMaxYValues(new TimePeriod(this.StartTime, this.EndTime), ref yMin, ref yMax);
                        // Both values become numbers at the same sample, so either test not being
                        // NaN means at least one numeric sample exists.
                        if (!Double.IsNaN(yMin) || !Double.IsNaN(yMax))
                        {
                            if (AutoscaleYRange(yMin, yMax, ref mYMin, ref mYMax))
                            {
                                if(YAutoScaled!=null)YAutoScaled.Invoke(this, mYMin, mYMax);
                                return;
                            }
                        }
                    }
                    X0 = PixelFromTime(mInvalidTimeRange.StartTime);
                    X1 = PixelFromTime(mInvalidTimeRange.EndTime);
                    // The strip covers both end pixels and the full height; clearing it to black
                    // erases old lines before the grid and data are redrawn.
                    invalidRect = new Rectangle(PixelFromTime(mInvalidTimeRange.StartTime),
                                                0, X1 - X0 + 1, this.Height);
                    g = Graphics.FromImage(mBackBmp);
                    g.FillRectangle(Brushes.Black, invalidRect);
                    DrawGridLines(g, invalidRect); // Regenerate grid lines along with data					

                    {	// Block added to make sure Graphics g is disposed before Invalidate is called
                        // Widening the data request by 5 seconds on each side fetches points just
                        // outside the strip, so segments crossing its edges are redrawn too.
                        timeMargin = new TimeSpan(0, 0, 5);	// 5 sec margin for clipping plot line
                        if (mInvalidTimeRange.StartTime > new DateTime(1969, 01, 01, 00, 00, 00))
                        {
                            DrawPlotLines(
                                mInvalidTimeRange.StartTime.Subtract(timeMargin), mInvalidTimeRange.EndTime.Add(timeMargin),
                                g);   // Regenerate plot lines
                        }
                        g.Dispose();

                        // Cleared before invalidating, so new SetTimeRangeInvalid calls start a
                        // fresh range.
                        mInvalidTimeRange = null;

                        invalidRectLeft = 0;
                        invalidRectRight = 0;
                        // Add margin to invalidRect in order to make the current cursor position repaint itself

                        invalidRectLeft = invalidRect.Left - 10;
                        if (invalidRectLeft < 0) invalidRectLeft = 0;
                        invalidRectRight = invalidRect.Right + 10;
                        // Example: a strip from 5 to 40 in a 300-wide control gives left 0 and
                        // right 50, so the width is 51.
                        if (invalidRectRight > this.Width) invalidRectRight = this.Width;
                        invalidRectWidth = invalidRectRight - invalidRectLeft + 1;
                    }

                    invalidRect = new Rectangle(invalidRectLeft, invalidRect.Top, invalidRectWidth, invalidRect.Height);
                    this.Invalidate(invalidRect);

                }
			}
		}

        /// <summary>
        /// Scans every plot line's history for the period and returns the extremes through the ref
        /// parameters.
        /// </summary>
        internal void GetMinMaxYValues(TimePeriod tRange, ref double yMin, ref double yMax)
        {
            double val;
            
                // NaN marks "no numeric sample yet". If no plot line yields a number, both outputs
                // stay NaN. Only strings with a mapping table, doubles, floats, UInt32 and Int32
                // values count; every other type is ignored.
                yMin = Double.NaN;
                yMax = Double.NaN;
                foreach (PlotLine pl in mPlotLines)
                {
                    if (pl.Param != null)
                    {
                        GALNONIX.Satmon.CoreLib.HistoryResponse data = pl.Param.GetHistory(tRange);
                        // A response without blocks gives no values, as in DrawPlotLines.
                        if (data.Blocks == null) continue;
                        foreach (ParamHistoryBlock block in data.Blocks)
                        {
                            for (int i = 0; i < block.Count; i++)
                            {
                                if (block[i].Value is string && pl.PlotlineDef.StringMappingTable != null)
                                    val = pl.PlotlineDef.StringMappingTable.GetNumericValue(block[i].Value == null ? null : Convert.ToString(block[i].Value));
                                else if (block[i].Value is Double)
                                    val = Convert.ToDouble(block[i].Value);
                                else if (block[i].Value is UInt32 || block[i].Value is Single || block[i].Value is Int32)
                                    val = Convert.ToDouble(block[i].Value);
                                else
                                    val = Double.NaN;

                                if (!Double.IsNaN(val))
                                {
                                    if (Double.IsNaN(yMin) || val < yMin) yMin = val;
                                    if (Double.IsNaN(yMax) || val > yMax) yMax = val;
                                }
                            }
                        }
                    }
		        }
        }

        /// <summary>
        /// Fits the axis to a data range with 5% margins and reports whether the bounds changed, by
        /// exact comparison. Flat data keeps the current span centred on the value: all values 5 on
        /// a -1 to 1 axis give 4 to 6. Data inside the axis tightens only a side with more than 5%
        /// of axis slack: axis 0 to 100, data 40 to 60 gives 39 to 61. Data reaching outside
        /// refits: -10 to 110 gives -16 to 116.
        /// </summary>
        internal bool AutoscaleYRange(double yPntMin, double yPntMax, ref double yAxisMin, ref double yAxisMax)
        {
            double yAxisMinProposed = 0;
            double yAxisMaxProposed = 0;
            double yPntRange = yPntMax - yPntMin;
            double yAxisRange = yAxisMax - yAxisMin;
            yAxisMinProposed = yAxisMin;
            yAxisMaxProposed = yAxisMax;

            if (yPntRange == 0 || Math.Abs(yPntRange / yPntMin) < 0.00000001)
            {
                if (yAxisRange == 0) yAxisRange = 1;
                yAxisMinProposed = yPntMin - 0.5 * yAxisRange;
                yAxisMaxProposed = yPntMin + 0.5 * yAxisRange;
            }
            else
            {
                // Compares with the mYMin and mYMax fields, not the ref parameters; the one call
                // here passes those same fields.
                if (yPntMin > mYMin && yPntMax < mYMax)
                {
                    if (yPntMin > (mYMin + (yAxisRange * 0.05)))
                        yAxisMinProposed = yPntMin - (yPntRange * 0.05);
                    if (yPntMax < (mYMax - (yAxisRange * 0.05)))
                        yAxisMaxProposed = yPntMax + (yPntRange * 0.05);
                }
                else
                {
                    yAxisMinProposed = yPntMin - (yPntRange * 0.05);
                    yAxisMaxProposed = yPntMax + (yPntRange * 0.05);
                }
            }

            bool IsChanged = (yAxisMinProposed != yAxisMin || yAxisMaxProposed != yAxisMax);
            yAxisMin = yAxisMinProposed;
            yAxisMax = yAxisMaxProposed;

            return IsChanged;
        }

        /// <summary>
        /// Marks the whole visible period as pending and redraws it at once, recording the time of
        /// this full redraw.
        /// </summary>
        internal void RepaintBmp()
        {
            mLastFullRedrawTime = DateTime.UtcNow;
            mInvalidTimeRange = new TimePeriod(this.StartTime, this.EndTime);
            RepaintInvalidTimeRange();
        }
        /// <summary>
        /// Returns the DateTime of the last full repaint
        /// </summary>
        internal DateTime LastFullRedrawTime
        {
            get { return mLastFullRedrawTime; }
        }

		/// <summary>
		/// Releases the back bitmap before the base control disposes; setting it to null keeps
		/// later paint paths from using it.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if(this.mBackBmp!=null)
			{
				this.mBackBmp.Dispose();	
				this.mBackBmp=null;
			}
			base.Dispose(disposing);
		}
	
		/// <summary>
		/// Invalidates the specified time range, setting in on hold for delayed repaint.
		/// </summary>
        protected internal void SetTimeRangeInvalid(TimePeriod range)
        {
            if (mInvalidTimeRange == null)
            {
                mInvalidTimeRange = range;
            }
            else
            {
                DateTime tStart;
                DateTime tEnd;
                if (DateTime.Compare(range.StartTime, mInvalidTimeRange.StartTime) < 0) { tStart = range.StartTime; } else { tStart = mInvalidTimeRange.StartTime; }
                if (DateTime.Compare(range.EndTime, mInvalidTimeRange.EndTime) < 0) { tEnd = mInvalidTimeRange.EndTime; } else { tEnd = range.EndTime; }
                mInvalidTimeRange = new TimePeriod(tStart, tEnd);
            }
        }

		/// <summary>
		/// Returns the currently invalidated time range (range to be repainted).
		/// </summary>
		protected internal TimePeriod InvalidTimeRange
		{
			get{ return mInvalidTimeRange; }
		}

        private void SubscribeToEvents()
        {
            if (EventsSubscribed) return;

            this.EventsSubscribed = true;

            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.LineplotArea_MouseDown);
            this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.LineplotArea_MouseUp);
            this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.LineplotArea_MouseMove);
        }

        /// <summary>
        /// InfoVisibilityChanged is raised with true on left press and false on release;
        /// YAutoScaled carries the new axis bounds after autoscaling changes them.
        /// </summary>
        public delegate void InfoChangedOnMouseMoveEventHandler(object sender, int x, int y);
        public event InfoChangedOnMouseMoveEventHandler InfoChangedOnMouseMove;
        public delegate void InfoVisibilityChangedEventHandler(object sender, bool isVisible);
        public event InfoVisibilityChangedEventHandler InfoVisibilityChanged;
        public delegate void YAutoScaledEventHandler(object sender, double newYMin, double newYMax);
        public event YAutoScaledEventHandler YAutoScaled;
    }
}
