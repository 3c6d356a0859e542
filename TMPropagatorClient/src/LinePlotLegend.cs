/*
 * Shows one plot line's legend row: a small swatch with the line's point symbol, a label with the
 * line's legend text or mnemonic, and a label with the line's latest formatted value. The row
 * reads these from a PlotLineDef and repaints when that definition raises DefChanged. Parameter
 * updates reach the value label through OnValueUpdated and SetValue, unless IgnoreCurrentValues is
 * set. Clicks on any part of the row raise LegendClicked with the definition. Moving the mouse
 * over the value label raises ValueEntered and ValueLeft.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using GALNONIX.Satmon.CoreLib;
using GALNONIX.Satmon.Controls;

namespace GALNONIX.TMPropagator
{
    public class LinePlotLegend : UserControl
    {
        /// <summary>
        /// Raised with this legend as sender when the mouse enters the value label; ValueLeft pairs
        /// with it when the mouse leaves.
        /// </summary>
        public delegate void ValueEnteredEventHandler(object sender, EventArgs ea);
        public event ValueEnteredEventHandler ValueEntered;

        public delegate void ValueLeftEventHandler(object sender, EventArgs ea);
        public event ValueLeftEventHandler ValueLeft;

        /// <summary>
        /// Carries the legend's current definition, which is null if no definition has been
        /// assigned.
        /// </summary>
        public delegate void LegendClickedEventHandler(PlotLineDef def);
        public event LegendClickedEventHandler LegendClicked;

        /// <summary>Required designer variable.</summary>
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// A 14 by 14 swatch whose Paint handler draws the line's point symbol centred at (7,7).
        /// </summary>
        internal System.Windows.Forms.Panel pnlColor;
        /// <summary>
        /// While true, OnValueUpdated leaves the value label alone, but a direct call to SetValue
        /// still writes to it.
        /// </summary>
        private bool mIgnoreCurrentValues = false;

        /// <summary>
        /// The labels are created after InitializeComponent and assigned through the lblMnemonic
        /// and lblValue properties, whose setters wire their click and mouse handlers. The
        /// definition stays null here, so it must be set through PlotlineDef before the control
        /// paints or receives values.
        /// </summary>
        public LinePlotLegend()
        {
            //This call is required by the Windows.Forms Designer.
            InitializeComponent();
            lblMnemonic = new MonoSpaceLabel();
            lblMnemonic.Location = new Point(20, 2);
            lblMnemonic.Size = new Size(100, 14);
            lblMnemonic.ForeColor = Color.Lime;
            lblValue = new MonoSpaceLabel();
            lblValue.Location = new Point(125, 2);
            lblValue.Size = new Size(70, 14);
            lblValue.ForeColor = Color.White;
            lblValue.TextAlign = ContentAlignment.MiddleRight;
            this.Controls.Add(lblMnemonic);
            this.Controls.Add(lblValue);
        }

        /// <summary>Clean up any resources being used.</summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unhooks DefChanged, so a definition that lives on no longer calls this legend.
                mDef = null;
                if (!(components == null))
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region "Windows.Forms.Designer code"
        [System.Diagnostics.DebuggerStepThrough()]
        private void InitializeComponent()
        {
            this.pnlColor = new System.Windows.Forms.Panel();
            this.SuspendLayout();
            // 
            // pnlColor
            // 
            this.pnlColor.Location = new System.Drawing.Point(2, 2);
            this.pnlColor.Name = "pnlColor";
            this.pnlColor.Size = new System.Drawing.Size(14, 14);
            this.pnlColor.TabIndex = 3;
            // 
            // LinePlotLegend
            // 
            this.BackColor = System.Drawing.SystemColors.ControlText;
            this.Controls.Add(this.pnlColor);
            this.Name = "LinePlotLegend";
            this.Size = new System.Drawing.Size(560, 160);
            this.ResumeLayout(false);

            pnlColor.Paint += pnlColor_Paint;
            pnlColor.Click += pnlColor_Click;
        }
        #endregion

        private PlotLineDef _mDef = null;
        /// <summary>
        /// The setter moves the DefChanged subscription from the old definition to the new one, so
        /// reassigning never leaves this legend subscribed twice or still hooked to a replaced
        /// definition. Synchronized locks the instance while the swap happens.
        /// </summary>
        private PlotLineDef mDef
        {
            get { return _mDef; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                if (_mDef != null)
                    _mDef.DefChanged -= mDef_DefChanged;
                _mDef = value;
                if (value != null)
                    _mDef.DefChanged += mDef_DefChanged;
            }
        }

        private MonoSpaceLabel _lblValue;
        /// <summary>
        /// Same swap pattern as mDef, here for Click, MouseEnter and MouseLeave, so each label has
        /// exactly one set of handlers attached.
        /// </summary>
        internal MonoSpaceLabel lblValue
        {
            get { return _lblValue; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                if (_lblValue != null)
                {
                    _lblValue.Click -= lblValue_Click;
                    _lblValue.MouseEnter -= lblValue_MouseEnter;
                    _lblValue.MouseLeave -= lblValue_MouseLeave;
                }
                _lblValue = value;
                if (value != null)
                {
                    _lblValue.Click += lblValue_Click;
                    _lblValue.MouseEnter += lblValue_MouseEnter;
                    _lblValue.MouseLeave += lblValue_MouseLeave;
                }
            }
        }

        private MonoSpaceLabel _lblMnemonic;
        internal MonoSpaceLabel lblMnemonic
        {
            get { return _lblMnemonic; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                if (_lblMnemonic != null)
                    _lblMnemonic.Click -= lblMnemonic_Click;
                _lblMnemonic = value;
                if (value != null)
                    _lblMnemonic.Click += lblMnemonic_Click;
            }
        }

        /// <summary>
        /// def must not be null because it is read at once. The label shows LegendText and falls
        /// back to Mnemonic when that text is null or empty.
        /// </summary>
        public LinePlotLegend(PlotLineDef def)
            : this()
        {
            mDef = def;
            if (string.IsNullOrEmpty(mDef.LegendText))
                lblMnemonic.Text = mDef.Mnemonic;
            else
                lblMnemonic.Text = mDef.LegendText;
        }

        /// <summary>
        /// Setting it to false at once refreshes the label from the parameter's current value, if
        /// the definition has a parameter. Setting it to true keeps whatever text is already
        /// showing.
        /// </summary>
        public bool IgnoreCurrentValues
        {
            get { return mIgnoreCurrentValues; }
            set
            {
                mIgnoreCurrentValues = value;
                if (!mIgnoreCurrentValues)
                {
                    if (mDef.Param != null)
                        SetValue(mDef.Param.Value);
                }
            }
        }

        /// <summary>
        /// A null value is stored in the definition but leaves the label unchanged. An empty string
        /// does blank the label, unlike the constructor, which falls back to Mnemonic in that case.
        /// </summary>
        public string LegendText
        {
            get { return mDef.LegendText; }
            set
            {
                mDef.LegendText = value;
                if (mDef.LegendText != null)
                    lblMnemonic.Text = mDef.LegendText;
            }
        }

        public IParameter Param => mDef.Param;

        public PlotLineDef PlotlineDef
        {
            get { return mDef; }
            set { mDef = value; }
        }

        public System.Drawing.Color LineColor
        {
            get { return mDef.LineColor; }
            set { mDef.LineColor = value; }
        }

        public PointSymbol PointSymbol
        {
            get { return mDef.PointSymbol; }
            set { mDef.PointSymbol = value; }
        }

        /// <summary>
        /// Intended as a parameter update handler. Updates are dropped while IgnoreCurrentValues is
        /// set.
        /// </summary>
        public void OnValueUpdated(object sender, ParamUpdateEventArgs ea)
        {
            if (!mIgnoreCurrentValues)
                SetValue(ea.NewValue);
        }

        /// <summary>
        /// A null value clears the label. Otherwise the definition's format is used, except when it
        /// is Default and the parameter is an EpochParam. In that case the parameter's
        /// DefaultConversion attribute picks the format: NoConversion gives Epoch, GSEOS gives
        /// Epoch_GSEOS, and any other value keeps Default. Precision always comes from the
        /// definition.
        /// </summary>
        public void SetValue(object newVal)
        {
            if (newVal == null)
            {
                lblValue.Text = string.Empty;
                return;
            }

            DisplayFormat df = mDef.DisplayFormat;
            

            if (df == DisplayFormat.Default)
            {

                if (Param is EpochParam)
                {
                    EpochParam ep = (EpochParam)Param;
                    TLMConversionType rc = (TLMConversionType)(ep.GetAttribute("DefaultConversion"));
                    switch (rc)
                    {
                        case TLMConversionType.NoConversion:
                            df = DisplayFormat.Epoch;
                            break;

                        case TLMConversionType.GSEOS:
                            df = DisplayFormat.Epoch_GSEOS;
                            break;

                        default:
                            df = DisplayFormat.Default;
                            break;
                    }
                }
            }
            lblValue.Text = CoreLib.FormatValue(newVal, df, mDef.PointValuePrecision); ;
        }

        private void pnlColor_Paint(object sender, PaintEventArgs e)
        {
            DrawSymbol(e.Graphics, mDef.PointSymbol, mDef.LineColor, 7, 7);
        }

        /// <summary>
        /// X and Y are the symbol's centre, and ix and iy are the top-left corner of a square that
        /// is PointSymbolWidth wide. Convert.ToInt32 rounds halves to even. With width 7 and centre
        /// 7, the half-width 3.5 becomes 4 and the box starts at 3. With width 5, 2.5 becomes 2 and
        /// the box starts at 5.
        /// </summary>
        public void DrawSymbol(System.Drawing.Graphics g, PointSymbol PSymbol, System.Drawing.Color LColor, int X, int Y)
        {
            int ix, iy;

            ix = X - Convert.ToInt32(mDef.PointSymbolWidth / 2.0);
            iy = Y - Convert.ToInt32(mDef.PointSymbolWidth / 2.0);
            if (PSymbol == PointSymbol.Point)
            {
                using (System.Drawing.SolidBrush br = new System.Drawing.SolidBrush(LColor))
                    g.FillEllipse(br, ix, iy, mDef.PointSymbolWidth, mDef.PointSymbolWidth);
            }
            else
            {
                // Point is the only filled symbol; the others are outlines drawn with this pen,
                // which is disposed after the switch. A symbol not listed in the switch draws
                // nothing.
                System.Drawing.Pen pn = new System.Drawing.Pen(LColor);
                switch (PSymbol)
                {
                    case PointSymbol.Circle:
                        g.DrawEllipse(pn, ix, iy, mDef.PointSymbolWidth, mDef.PointSymbolWidth);
                        break;

                    case PointSymbol.Cross:
                        g.DrawLine(pn, ix, Y, ix + mDef.PointSymbolWidth, Y);
                        g.DrawLine(pn, X, iy, X, iy + mDef.PointSymbolWidth);
                        break;

                    case PointSymbol.Diamond:
                        System.Drawing.Point[] Diamond = new System.Drawing.Point[4];
                        Diamond[0] = new System.Drawing.Point(ix, Y);
                        Diamond[1] = new System.Drawing.Point(X, iy);
                        Diamond[2] = new System.Drawing.Point(ix + mDef.PointSymbolWidth, Y);
                        Diamond[3] = new System.Drawing.Point(X, iy + mDef.PointSymbolWidth);
                        g.DrawPolygon(pn, Diamond);
                        break;

                    case PointSymbol.Square:
                        g.DrawRectangle(pn, ix, iy, mDef.PointSymbolWidth, mDef.PointSymbolWidth);
                        break;

                    // The apex sits at the bottom because screen y grows downward.
                    case PointSymbol.Triangle:
                        System.Drawing.Point[] Triangle = new System.Drawing.Point[3];
                        Triangle[0] = new System.Drawing.Point(ix, iy);
                        Triangle[1] = new System.Drawing.Point(ix + mDef.PointSymbolWidth, iy);
                        Triangle[2] = new System.Drawing.Point(X, iy + mDef.PointSymbolWidth);
                        g.DrawPolygon(pn, Triangle);
                        break;
                }
                pn.Dispose();
            }
        }

        /// <summary>
        /// Picks up new legend text and repaints, so a changed colour, symbol or width shows in the
        /// swatch. Null text keeps the old label.
        /// </summary>
        private void mDef_DefChanged()
        {
            if (mDef.LegendText != null)
                lblMnemonic.Text = mDef.LegendText;
            Refresh();
        }

        /// <summary>
        /// The control's background, the swatch and both labels all report the same definition
        /// through LegendClicked.
        /// </summary>
        protected override void OnClick(EventArgs e)
        {
            if (LegendClicked != null) LegendClicked(mDef);
        }

        private void lblMnemonic_Click(object sender, EventArgs e)
        {
            if (LegendClicked != null) LegendClicked(mDef);
        }

        private void lblValue_Click(object sender, EventArgs e)
        {
            if (LegendClicked != null) LegendClicked(mDef);
        }

        private void pnlColor_Click(object sender, EventArgs e)
        {
            if (LegendClicked != null) LegendClicked(mDef);
        }

        private void lblValue_MouseEnter(object sender, EventArgs e)
        {
            if (ValueEntered != null) ValueEntered(this, e);
        }

        private void lblValue_MouseLeave(object sender, EventArgs e)
        {
            if (ValueLeft != null) ValueLeft(this, e);
        }
    }
}
