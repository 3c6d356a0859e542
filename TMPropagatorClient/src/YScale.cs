using System;
using System.Drawing;
using System.Windows.Forms;

namespace GALNONIX.TMPropagator
{
    /// <summary>
    /// Value axis of a line plot: a vertical line at the right edge with labelled ticks from YMin
    /// (bottom) to YMax (top), and the control's Text written upwards along the left edge. The
    /// ticks fall on the same values as the plot area's horizontal grid lines.
    /// </summary>
    public class YScale : UserControl
    {
        private double mYMin = -1;
        private double mYMax = 1;
        private int mLTickLength = 5;
        private int mLTickWidth = 1;
        private int mScaleRight = 0;
        private Color mScaleColor = Color.Black;

        public YScale()
        {
            this.SetStyle(ControlStyles.ResizeRedraw, true);
        }

        public double YMin
        {
            get { return mYMin; }
            set { mYMin = value; }
        }

        public double YMax
        {
            get { return mYMax; }
            set { mYMax = value; }
        }

        public int LTickLength
        {
            get { return mLTickLength; }
            set { mLTickLength = value; }
        }

        public int LTickWidth
        {
            get { return mLTickWidth; }
            set { mLTickWidth = value; }
        }

        public Color ScaleColor
        {
            get { return mScaleColor; }
            set { mScaleColor = value; }
        }

        /// <summary>Distance of the scale line from the right edge, in pixels.</summary>
        public int ScaleRight
        {
            get { return mScaleRight; }
            set { mScaleRight = value; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            DrawScale(e.Graphics);
        }

        public void DrawScale(Graphics g)
        {
            int x = Width - 1 - mScaleRight;
            Pen pen = new Pen(mScaleColor, mLTickWidth);
            SolidBrush textBrush = new SolidBrush(this.ForeColor);
            StringFormat format = new StringFormat();
            format.Alignment = StringAlignment.Far;
            format.LineAlignment = StringAlignment.Center;

            g.DrawLine(pen, x, 0, x, Height);

            double range = mYMax - mYMin;
            if (range > 0 && Height > 0)
            {
                double sep = ComputeYTickSep(range);
                for (double tick = Math.Floor(mYMin / sep) * sep + sep; tick <= mYMax; tick += sep)
                {
                    int y = YPixelFromValue(tick);
                    g.DrawLine(pen, x - mLTickLength, y, x, y);
                    // Rounded to the step, so the sums above do not show as 0.30000000000000004.
                    double label = Math.Round(tick / sep) * sep;
                    g.DrawString(label.ToString("G6"), this.Font, textBrush, x - mLTickLength, y, format);
                }
            }

            if (!string.IsNullOrEmpty(this.Text))
            {
                StringFormat vertical = new StringFormat();
                vertical.Alignment = StringAlignment.Center;
                g.TranslateTransform(0, Height / 2);
                g.RotateTransform(-90);
                g.DrawString(this.Text, this.Font, textBrush, 0, 0, vertical);
                g.RotateTransform(90);
                g.TranslateTransform(0, -(Height / 2));
                vertical.Dispose();
            }

            format.Dispose();
            textBrush.Dispose();
            pen.Dispose();
        }

        private int YPixelFromValue(double value)
        {
            return Convert.ToInt32(Height * (mYMax - value) / (mYMax - mYMin));
        }

        /// <summary>
        /// 1, 2 or 5 times a power of ten, doubled until the labels are a text line apart: the
        /// rule of the plot area's grid, so ticks and grid lines meet.
        /// </summary>
        private double ComputeYTickSep(double range)
        {
            double minSep = range * this.FontHeight / this.Height;
            double tenPower = Math.Pow(10, Math.Floor(Math.Log10(range)));
            double normalized = range / tenPower;
            double sep;
            if (normalized < 2)
                sep = 0.1 * tenPower;
            else if (normalized <= 4)
                sep = 0.2 * tenPower;
            else if (normalized <= 7)
                sep = 0.5 * tenPower;
            else
                sep = tenPower;
            while (sep < minSep)
                sep = sep * 2;
            return sep;
        }
    }
}
