/*
 * Builds a time-series line plot from a y-axis scale (YS), a time scale (TS), a plot area (LPA)
 * and a legend panel, and keeps them in step on one start time, duration and y range. Every view
 * change writes new values into this class's fields first and then pushes them into TS, YS and LPA
 * before those are invalidated or repainted. View changes include the pan and zoom buttons, the
 * resets, mouse drags on the two scales, and cursor moves while autoscroll is on. Each plot line
 * is added together with a legend control; hovering a legend for half a second opens a parameter
 * popup. Pan, zoom and drag changes raise TimeRangeChanged, the print methods draw every part onto
 * a Graphics scaled to a target rectangle, and a one-second timer keeps the plot area refreshed.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using GALNONIX.Satmon.CoreLib;
using GALNONIX.Satmon.Controls;

namespace GALNONIX.TMPropagator
{
	public class LinePlot : System.Windows.Forms.UserControl
	{
		System.ComponentModel.IContainer components;
		internal System.Windows.Forms.ImageList ImageList1;
		internal System.Windows.Forms.Panel pnlLP;
		internal System.Windows.Forms.Button btnUp;
		internal System.Windows.Forms.Button btnUpFast;
		internal System.Windows.Forms.Button btnDown;
		internal System.Windows.Forms.Button btnDownFast;
		internal System.Windows.Forms.Button btnResetY;
		internal System.Windows.Forms.Button btnZoomOutY;
		internal System.Windows.Forms.Panel xCmdPanel;
		internal System.Windows.Forms.Button btnLeftFast;
		internal System.Windows.Forms.Button btnLeft;
		internal System.Windows.Forms.Button btnRightFast;
		internal System.Windows.Forms.Button btnRight;
		internal System.Windows.Forms.Button btnZoomOutX;
		internal System.Windows.Forms.Button btnResetX;
		internal System.Windows.Forms.CheckBox chkAutoscroll;
		internal YScale YS;
		internal TimeScale TS;
		internal LineplotArea LPA;
		internal System.Windows.Forms.Panel pnlLegend;
		internal System.Windows.Forms.Panel yCmdPanel;
		internal System.Windows.Forms.Timer Timer1;
		internal System.Windows.Forms.ToolTip ToolTip1;
		internal System.Windows.Forms.CheckBox chkShowSymbol;
		internal System.Windows.Forms.CheckBox chkAutoYScale;


		/// <summary>
		/// Background of TS and YS while autoscroll is on; chkAutoscroll_CheckedChanged swaps in
		/// LightCoral while it is off.
		/// </summary>
		private Color mAxisColor = Color.MediumSlateBlue;
		private int mStartXDrag;      //The x position where the user started the mouse-drag
		private int mEndXDrag;        //The x position where the user ended the mouse-drag
		private bool mXDragging;      //Is the user dragging the mouse on the x axis?
		private bool mYDragging;
		private int mStartYDrag;
		private int mEndYDrag;

        private DateTime mStartTime;  //The time at the start of the screen
        private DateTime mEndTime;    //The time that corresponds to the right of the screen
        private TimeSpan mDuration;   //The duration of the plot area
		/// <summary>
		/// Upper bound for Duration and for the zoom-out button: one day. The default visible span,
		/// on the next line, is one hour.
		/// </summary>
		private TimeSpan mMaxDuration = new TimeSpan(1, 0, 0, 0);
		private TimeSpan mDefaultDuration = new TimeSpan(1, 0, 0);
		private double mDefaultYMax = 1.0;
		private double mDefaultYMin = -1.0;

		/// <summary>
		/// Set by the CursorTime property. It anchors btnResetX and the cursor line drawn in
		/// PrintPaint.
		/// </summary>
		private DateTime mCursorTime = DateTime.UtcNow; //The position of the virtual cursor

		/// <summary>
		/// Recomputed in LinePlot_Layout from the legend panel width. When it is zero, ResizeLegend
		/// does nothing.
		/// </summary>
		private int mLegendColCount = 1;           //number of columns in the legend
        /// <summary>
        /// Used for the spacing of the legend grid. ResizeLegend refreshes it from the first legend
        /// whenever that legend's width differs.
        /// </summary>
        private Size mLegendCtlSize = new Size(200, 18);   //legend controls in legend panel all have same size
		private bool mLegendColsChanged = false;
		private bool mDesignMode = false;          //disables most interactivity when true.

		private System.Windows.Forms.Timer _mPopupTimer;
		private LinePlotLegend mEnteredLegend = null;
		protected ParamPopupPanel mPopUpFrm = null;

		/// <summary>
		/// The constructor seeds the view through the public setters so that TS and LPA receive the
		/// same values. The start is 20 minutes before now, and with the one-hour default duration
		/// the visible range therefore ends 40 minutes after now.
		/// </summary>
		public LinePlot()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// force time scale and lp start and end time settings to 20 minutes ago and 20 minutes from now
			StartTime = DateTime.UtcNow.Subtract( new TimeSpan( 0, 20, 0 ) );
			// Runs after StartTime has been set, and through the Duration setter it recomputes
			// mEndTime from that start. While mDuration was still zero, the StartTime setter had
			// left the end equal to the start.
			DefaultDuration = mDefaultDuration;
			DefaultYMax = mDefaultYMax;
			DefaultYMin = mDefaultYMin;

			// Autoscroll is switched on here so that later CursorTime assignments scroll the view.
			chkAutoscroll.Checked = true;

            LPA.ShowCursor();

            LPA.BackColor = Color.Black;

		}


		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
        
		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		[System.Diagnostics.DebuggerStepThrough()]
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(LinePlot));
			this.ImageList1 = new System.Windows.Forms.ImageList(this.components);
			this.pnlLP = new System.Windows.Forms.Panel();
			this.yCmdPanel = new System.Windows.Forms.Panel();
			this.btnUp = new System.Windows.Forms.Button();
			this.btnUpFast = new System.Windows.Forms.Button();
			this.btnDown = new System.Windows.Forms.Button();
			this.btnDownFast = new System.Windows.Forms.Button();
			this.btnResetY = new System.Windows.Forms.Button();
			this.btnZoomOutY = new System.Windows.Forms.Button();
			this.xCmdPanel = new System.Windows.Forms.Panel();
			this.btnLeftFast = new System.Windows.Forms.Button();
			this.btnLeft = new System.Windows.Forms.Button();
			this.btnRightFast = new System.Windows.Forms.Button();
			this.btnRight = new System.Windows.Forms.Button();
			this.btnZoomOutX = new System.Windows.Forms.Button();
			this.btnResetX = new System.Windows.Forms.Button();
			this.chkAutoscroll = new System.Windows.Forms.CheckBox();
			this.chkShowSymbol = new System.Windows.Forms.CheckBox();
			this.chkAutoYScale = new System.Windows.Forms.CheckBox();
			this.YS = new GALNONIX.TMPropagator.YScale();
			this.TS = new GALNONIX.TMPropagator.TimeScale();
			this.LPA = new GALNONIX.TMPropagator.LineplotArea();
			this.pnlLegend = new System.Windows.Forms.Panel();
			this.Timer1 = new System.Windows.Forms.Timer(this.components);
			this.ToolTip1 = new System.Windows.Forms.ToolTip(this.components);
			this.pnlLP.SuspendLayout();
			this.yCmdPanel.SuspendLayout();
			this.xCmdPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// ImageList1
			// 
			this.ImageList1.ImageSize = new System.Drawing.Size(16, 16);
			this.ImageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("ImageList1.ImageStream")));
			this.ImageList1.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// pnlLP
			// 
			this.pnlLP.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.pnlLP.BackColor = System.Drawing.SystemColors.Control;
			this.pnlLP.Controls.Add(this.yCmdPanel);
			this.pnlLP.Controls.Add(this.xCmdPanel);
			this.pnlLP.Controls.Add(this.YS);
			this.pnlLP.Controls.Add(this.TS);
			this.pnlLP.Controls.Add(this.LPA);
			this.pnlLP.Location = new System.Drawing.Point(0, 24);
			this.pnlLP.Name = "pnlLP";
			this.pnlLP.Size = new System.Drawing.Size(672, 480);
			this.pnlLP.TabIndex = 0;
			// 
			// yCmdPanel
			// 
			this.yCmdPanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left)));
			this.yCmdPanel.Controls.Add(this.btnUp);
			this.yCmdPanel.Controls.Add(this.btnUpFast);
			this.yCmdPanel.Controls.Add(this.btnDown);
			this.yCmdPanel.Controls.Add(this.btnDownFast);
			this.yCmdPanel.Controls.Add(this.btnResetY);
			this.yCmdPanel.Controls.Add(this.btnZoomOutY);
			this.yCmdPanel.Location = new System.Drawing.Point(0, 0);
			this.yCmdPanel.Name = "yCmdPanel";
			this.yCmdPanel.Size = new System.Drawing.Size(18, 432);
			this.yCmdPanel.TabIndex = 9;
			// 
			// btnUp
			// 
			this.btnUp.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.btnUp.Image = ((System.Drawing.Image)(resources.GetObject("btnUp.Image")));
			this.btnUp.Location = new System.Drawing.Point(0, 0);
			this.btnUp.Name = "btnUp";
			this.btnUp.Size = new System.Drawing.Size(18, 16);
			this.btnUp.TabIndex = 0;
			this.ToolTip1.SetToolTip(this.btnUp, "Scroll up (small increment)");
			this.btnUp.Click += new System.EventHandler(this.btnUp_Click);
			// 
			// btnUpFast
			// 
			this.btnUpFast.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.btnUpFast.Image = ((System.Drawing.Image)(resources.GetObject("btnUpFast.Image")));
			this.btnUpFast.Location = new System.Drawing.Point(0, 16);
			this.btnUpFast.Name = "btnUpFast";
			this.btnUpFast.Size = new System.Drawing.Size(18, 16);
			this.btnUpFast.TabIndex = 0;
			this.ToolTip1.SetToolTip(this.btnUpFast, "Scroll up (large increment)");
			this.btnUpFast.Click += new System.EventHandler(this.btnUpFast_Click);
			// 
			// btnDown
			// 
			this.btnDown.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.btnDown.Image = ((System.Drawing.Image)(resources.GetObject("btnDown.Image")));
			this.btnDown.Location = new System.Drawing.Point(0, 416);
			this.btnDown.Name = "btnDown";
			this.btnDown.Size = new System.Drawing.Size(18, 16);
			this.btnDown.TabIndex = 0;
			this.ToolTip1.SetToolTip(this.btnDown, "Scroll down (small increment)");
			this.btnDown.Click += new System.EventHandler(this.btnDown_Click);
			// 
			// btnDownFast
			// 
			this.btnDownFast.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.btnDownFast.Image = ((System.Drawing.Image)(resources.GetObject("btnDownFast.Image")));
			this.btnDownFast.Location = new System.Drawing.Point(0, 400);
			this.btnDownFast.Name = "btnDownFast";
			this.btnDownFast.Size = new System.Drawing.Size(18, 16);
			this.btnDownFast.TabIndex = 0;
			this.ToolTip1.SetToolTip(this.btnDownFast, "Scroll down (large increment)");
			this.btnDownFast.Click += new System.EventHandler(this.btnDownFast_Click);
			// 
			// btnResetY
			// 
			this.btnResetY.Image = ((System.Drawing.Image)(resources.GetObject("btnResetY.Image")));
			this.btnResetY.Location = new System.Drawing.Point(0, 48);
			this.btnResetY.Name = "btnResetY";
			this.btnResetY.Size = new System.Drawing.Size(18, 16);
			this.btnResetY.TabIndex = 0;
			this.ToolTip1.SetToolTip(this.btnResetY, "Reset y-axis");
			this.btnResetY.Click += new System.EventHandler(this.btnResetY_Click);
			// 
			// btnZoomOutY
			// 
			this.btnZoomOutY.Image = ((System.Drawing.Image)(resources.GetObject("btnZoomOutY.Image")));
			this.btnZoomOutY.Location = new System.Drawing.Point(0, 32);
			this.btnZoomOutY.Name = "btnZoomOutY";
			this.btnZoomOutY.Size = new System.Drawing.Size(18, 16);
			this.btnZoomOutY.TabIndex = 0;
			this.ToolTip1.SetToolTip(this.btnZoomOutY, "Increase y-axis range");
			this.btnZoomOutY.Click += new System.EventHandler(this.btnZoomOutY_Click);
			// 
			// xCmdPanel
			// 
			this.xCmdPanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.xCmdPanel.Controls.Add(this.btnLeftFast);
			this.xCmdPanel.Controls.Add(this.btnLeft);
			this.xCmdPanel.Controls.Add(this.btnRightFast);
			this.xCmdPanel.Controls.Add(this.btnRight);
			this.xCmdPanel.Controls.Add(this.btnZoomOutX);
			this.xCmdPanel.Controls.Add(this.btnResetX);
			this.xCmdPanel.Controls.Add(this.chkAutoscroll);
			this.xCmdPanel.Controls.Add(this.chkShowSymbol);
			this.xCmdPanel.Controls.Add(this.chkAutoYScale);
			this.xCmdPanel.Location = new System.Drawing.Point(64, 464);
			this.xCmdPanel.Name = "xCmdPanel";
			this.xCmdPanel.Size = new System.Drawing.Size(608, 16);
			this.xCmdPanel.TabIndex = 8;
			// 
			// btnLeftFast
			// 
			this.btnLeftFast.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.btnLeftFast.Image = ((System.Drawing.Image)(resources.GetObject("btnLeftFast.Image")));
			this.btnLeftFast.Location = new System.Drawing.Point(16, 0);
			this.btnLeftFast.Name = "btnLeftFast";
			this.btnLeftFast.Size = new System.Drawing.Size(16, 16);
			this.btnLeftFast.TabIndex = 0;
			this.ToolTip1.SetToolTip(this.btnLeftFast, "Scroll left (large increment)");
			this.btnLeftFast.Click += new System.EventHandler(this.btnLeftFast_Click);
			// 
			// btnLeft
			// 
			this.btnLeft.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.btnLeft.Image = ((System.Drawing.Image)(resources.GetObject("btnLeft.Image")));
			this.btnLeft.Location = new System.Drawing.Point(0, 0);
			this.btnLeft.Name = "btnLeft";
			this.btnLeft.Size = new System.Drawing.Size(16, 16);
			this.btnLeft.TabIndex = 0;
			this.ToolTip1.SetToolTip(this.btnLeft, "Scroll left (small increment)");
			this.btnLeft.Click += new System.EventHandler(this.btnLeft_Click);
			// 
			// btnRightFast
			// 
			this.btnRightFast.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnRightFast.Image = ((System.Drawing.Image)(resources.GetObject("btnRightFast.Image")));
			this.btnRightFast.Location = new System.Drawing.Point(576, 0);
			this.btnRightFast.Name = "btnRightFast";
			this.btnRightFast.Size = new System.Drawing.Size(16, 16);
			this.btnRightFast.TabIndex = 0;
			this.ToolTip1.SetToolTip(this.btnRightFast, "Scroll right (large increment)");
			this.btnRightFast.Click += new System.EventHandler(this.btnRightFast_Click);
			// 
			// btnRight
			// 
			this.btnRight.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnRight.Image = ((System.Drawing.Image)(resources.GetObject("btnRight.Image")));
			this.btnRight.Location = new System.Drawing.Point(592, 0);
			this.btnRight.Name = "btnRight";
			this.btnRight.Size = new System.Drawing.Size(16, 16);
			this.btnRight.TabIndex = 0;
			this.ToolTip1.SetToolTip(this.btnRight, "Scroll right (small increment)");
			this.btnRight.Click += new System.EventHandler(this.btnRight_Click);
			// 
			// btnZoomOutX
			// 
			this.btnZoomOutX.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnZoomOutX.Image = ((System.Drawing.Image)(resources.GetObject("btnZoomOutX.Image")));
			this.btnZoomOutX.Location = new System.Drawing.Point(560, 0);
			this.btnZoomOutX.Name = "btnZoomOutX";
			this.btnZoomOutX.Size = new System.Drawing.Size(16, 16);
			this.btnZoomOutX.TabIndex = 0;
			this.ToolTip1.SetToolTip(this.btnZoomOutX, "Increase time-axis range");
			this.btnZoomOutX.Click += new System.EventHandler(this.btnZoomOutX_Click);
			// 
			// btnResetX
			// 
			this.btnResetX.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnResetX.Image = ((System.Drawing.Image)(resources.GetObject("btnResetX.Image")));
			this.btnResetX.Location = new System.Drawing.Point(544, 0);
			this.btnResetX.Name = "btnResetX";
			this.btnResetX.Size = new System.Drawing.Size(16, 16);
			this.btnResetX.TabIndex = 0;
			this.ToolTip1.SetToolTip(this.btnResetX, "Reset time axis");
			this.btnResetX.Click += new System.EventHandler(this.btnResetX_Click);
			// 
			// chkAutoscroll
			// 
			this.chkAutoscroll.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.chkAutoscroll.Checked = true;
			this.chkAutoscroll.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chkAutoscroll.Location = new System.Drawing.Point(432, 0);
			this.chkAutoscroll.Name = "chkAutoscroll";
			this.chkAutoscroll.Size = new System.Drawing.Size(112, 16);
			this.chkAutoscroll.TabIndex = 1;
			this.chkAutoscroll.Text = "Autoscroll";
			this.ToolTip1.SetToolTip(this.chkAutoscroll, "Toggle auto-scrolling to keep current time visible");
			this.chkAutoscroll.CheckedChanged += new System.EventHandler(this.chkAutoscroll_CheckedChanged);
			// 
			// chkShowSymbol
			// 
			this.chkShowSymbol.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.chkShowSymbol.Checked = true;
			this.chkShowSymbol.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chkShowSymbol.Location = new System.Drawing.Point(56, 0);
			this.chkShowSymbol.Name = "chkShowSymbol";
			this.chkShowSymbol.Size = new System.Drawing.Size(144, 16);
			this.chkShowSymbol.TabIndex = 1;
			this.chkShowSymbol.Text = "Show point symbols";
			this.ToolTip1.SetToolTip(this.chkShowSymbol, "Toggle point symbols");
			this.chkShowSymbol.CheckedChanged += new System.EventHandler(this.chkShowSymbol_CheckedChanged);
			// 
			// chkAutoYScale
			// 
			this.chkAutoYScale.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.chkAutoYScale.Location = new System.Drawing.Point(208, 0);
			this.chkAutoYScale.Name = "chkAutoYScale";
			this.chkAutoYScale.Size = new System.Drawing.Size(120, 16);
			this.chkAutoYScale.TabIndex = 1;
			this.chkAutoYScale.Text = "Autoscale y-axis";
			this.ToolTip1.SetToolTip(this.chkAutoYScale, "Enable/disable y-axis autoscaling");
			this.chkAutoYScale.CheckedChanged += new System.EventHandler(this.chkAutoYScale_CheckedChanged);
			// 
			// YS
			// 
			this.YS.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.YS.Location = new System.Drawing.Point(18, 0);
			this.YS.LTickLength = 5;
			this.YS.LTickWidth = 1;
			this.YS.Name = "YS";
			this.YS.ScaleColor = System.Drawing.SystemColors.ControlText;
			this.YS.ScaleRight = 0;
			this.YS.Size = new System.Drawing.Size(46, 432);
			this.YS.TabIndex = 7;
			this.YS.YMax = 1;
			this.YS.YMin = -1;
			this.YS.MouseDown += new System.Windows.Forms.MouseEventHandler(this.YS_MouseDown);
			this.YS.MouseMove += new System.Windows.Forms.MouseEventHandler(this.YS_MouseMove);
			this.YS.MouseUp += new System.Windows.Forms.MouseEventHandler(this.YS_MouseUp);
			// 
			// TS
			// 
			this.TS.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
			this.TS.CursorTime = new System.DateTime(2005, 5, 25, 13, 21, 0, 712);
			this.TS.Duration = System.TimeSpan.Parse("01:00:00");
			this.TS.LayoutisDirty = true;
			this.TS.Location = new System.Drawing.Point(64, 432);
			this.TS.LTickHeight = 6;
			this.TS.LTickWidth = 1;
			this.TS.Name = "TS";
			this.TS.ScaleColor = System.Drawing.Color.Black;
			this.TS.ScaleTop = 0;
			this.TS.Size = new System.Drawing.Size(608, 32);
			this.TS.StartTime = new System.DateTime(2005, 5, 25, 13, 21, 0, 712);
			this.TS.STickHeight = 3;
			this.TS.STickWidth = 1;
			this.TS.TabIndex = 6;
			this.TS.MouseUp += new System.Windows.Forms.MouseEventHandler(this.TS_MouseUp);
			this.TS.MouseDown += new System.Windows.Forms.MouseEventHandler(this.TS_MouseDown);
			this.TS.MouseMove += new System.Windows.Forms.MouseEventHandler(this.TS_MouseMove);
			// 
			// LPA
			// 
			this.LPA.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.LPA.AutoYScale = false;
			this.LPA.CursorTime = new System.DateTime(2005, 5, 25, 13, 20, 39, 102);
			this.LPA.DefaultYMax = 1;
			this.LPA.DefaultYMin = -1;
			this.LPA.Duration = System.TimeSpan.Parse("01:00:00");
			this.LPA.LayoutisDirty = false;
			this.LPA.Location = new System.Drawing.Point(64, 0);
			this.LPA.Name = "LPA";
			this.LPA.ShowHorizontalGrid = true;
			this.LPA.ShowVerticalGrid = true;
			this.LPA.Size = new System.Drawing.Size(608, 432);
			this.LPA.StartTime = new System.DateTime(2005, 5, 25, 13, 20, 39, 102);
			this.LPA.SupressRepaints = false;
			this.LPA.SymbolsAllowed = true;
			this.LPA.TabIndex = 5;
			this.LPA.YMax = 1;
			this.LPA.YMin = -1;
			this.LPA.InfoVisibilityChanged += new GALNONIX.TMPropagator.LineplotArea.InfoVisibilityChangedEventHandler(this.LPA_InfoVisibilityChanged);
			this.LPA.YAutoScaled += new GALNONIX.TMPropagator.LineplotArea.YAutoScaledEventHandler(this.LPA_YAutoScaled);
			// 
			// pnlLegend
			// 
			this.pnlLegend.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.pnlLegend.BackColor = System.Drawing.SystemColors.Control;
			this.pnlLegend.Location = new System.Drawing.Point(64, 0);
			this.pnlLegend.Name = "pnlLegend";
			this.pnlLegend.Size = new System.Drawing.Size(608, 24);
			this.pnlLegend.TabIndex = 1;
			// 
			// Timer1
			// 
			this.Timer1.Enabled = true;
			this.Timer1.Interval = 1000;
			this.Timer1.Tick += new System.EventHandler(this.Timer1_Tick);
			// 
			// LinePlot
			// 
			this.BackColor = System.Drawing.SystemColors.Control;
			this.Controls.Add(this.pnlLegend);
			this.Controls.Add(this.pnlLP);
			this.Name = "LinePlot";
			this.Size = new System.Drawing.Size(672, 504);
			this.Layout += new System.Windows.Forms.LayoutEventHandler(this.LinePlot_Layout);
			this.pnlLP.ResumeLayout(false);
			this.yCmdPanel.ResumeLayout(false);
			this.xCmdPanel.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Popup-delay timer. The setter moves the Tick handler from the old timer to the new one,
		/// so callers only assign or null this property and never wire events themselves. The
		/// setter is synchronized on the instance.
		/// </summary>
		private System.Windows.Forms.Timer mPopupTimer
		{
			get
			{
				return _mPopupTimer;
			}

			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			set
			{
				if (_mPopupTimer != null)
				{
					_mPopupTimer.Tick -= new System.EventHandler(this.mPopupTimer_Tick);
				}

				_mPopupTimer = value;

				if (value != null)
				{
					_mPopupTimer.Tick += new System.EventHandler(this.mPopupTimer_Tick);
				}
			}
		}


		//This event is triggerred when the user changes the duration using the zoom in/zoom out buttons, or selects
		//a subinterval with a mouse drag.
		public delegate void TimeRangeChangedEventHandler( object sender, bool HistoryRequest );
		/// <summary>
		/// The bool argument is false after a mouse-drag zoom and true after panning, the time-axis
		/// reset and zooming out.
		/// </summary>
		public event TimeRangeChangedEventHandler TimeRangeChanged;

		public delegate void AutoScrollChangedEventHandler( object sender, bool Autoscroll );
		public event AutoScrollChangedEventHandler AutoScrollChanged;

		public delegate void AllowSymbolsChangedEventHandler( object sender, bool AllowSymbols );
		public event AllowSymbolsChangedEventHandler AllowSymbolsChanged;

		public delegate void LegendClickedEventHandler( PlotLineDef def, LinePlot sender );
		public event LegendClickedEventHandler LegendClicked;

		public delegate void AutoYScaleChangedEventHandler( object sender, bool AutoYScale );
		public event AutoYScaleChangedEventHandler AutoYScaleChanged;

		public string YScaleText
		{
			set{YS.Text = value;}
		}

		/// <summary>
		/// Mirrored into LPA. Every button click and scale-mouse handler here returns at once while
		/// it is true; the symbol and y-autoscale checkbox handlers do not check it.
		/// </summary>
		public bool DesignMode
		{
			get
			{
				return mDesignMode;
			}
			set
			{
				mDesignMode = value;
				LPA.DesignMode = mDesignMode;
			}
		}

		public LineplotArea LineplotArea
		{
			get{return LPA;}
		}

		/// <summary>
		/// Exposes the legend panel's controls, which are all LinePlotLegend instances; the casts
		/// in ResizeLegend and the print code rely on that.
		/// </summary>
		public Control.ControlCollection LPLegends
		{
			get{return pnlLegend.Controls;}
		}

		public void SetAutoscroll( bool value )
		{
			chkAutoscroll.Checked = value;
		}

		/// <summary>
		/// Frees the 16-pixel command strip plus 24 more pixels. TS moves down by 40 and loses 24
		/// of its height, and LPA, YS and yCmdPanel grow by 40. ShowXAxisCmds undoes the same
		/// amounts, so the two calls should alternate.
		/// </summary>
		public void HideXAxisCmds()
		{
			xCmdPanel.Hide();
			TS.Top += (xCmdPanel.Height + 24);
			TS.Height -= 24;
			LPA.Height += (xCmdPanel.Height + 24);
			YS.Height = LPA.Height;
			yCmdPanel.Height = LPA.Height;
		}

		public void ShowXAxisCmds()
		{
			LPA.Height -= xCmdPanel.Height;
			LPA.Height -= 24;
			YS.Height = LPA.Height;
			yCmdPanel.Height = LPA.Height;
			TS.Top -= xCmdPanel.Height;
			TS.Top -= 24;
			TS.Height += 24;
			xCmdPanel.Show();
		}

		/// <summary>
		/// Repositions the legends, then repaints both scales and rebuilds the plot-area bitmap.
		/// The print methods call it before they draw.
		/// </summary>
		public void InvalidateLineplot()
		{
			ResizeLegend();
			TS.Invalidate();
			YS.Invalidate();
			LPA.RepaintBmp();
		}
		/// <summary>
		/// Pairs a new legend control with a new PlotLine for the same definition and registers the
		/// line with LPA. Legend positions are assigned later by ResizeLegend, which runs from
		/// InvalidateLineplot and the Layout handler.
		/// </summary>
		public void AddPlotLine( PlotLineDef def )
		{
			LinePlotLegend ctl = new LinePlotLegend( def );
			PlotLine pl = new PlotLine( def, LPA, ctl );

			LPA.AddPlotLine( pl );
			pnlLegend.Controls.Add( ctl );

			ctl.Width = mLegendCtlSize.Width;
			ctl.Height = mLegendCtlSize.Height;
			ctl.LegendClicked += new LinePlotLegend.LegendClickedEventHandler( onLegendClicked );
			ctl.ValueEntered += new LinePlotLegend.ValueEnteredEventHandler(OnLegendMouseEnter);
			ctl.ValueLeft += new LinePlotLegend.ValueLeftEventHandler(OnLegendMouseLeave);

			// A definition without a parameter gets no live updates. Otherwise live samples go to
			// the legend, history batches go to the plot line, and the legend is seeded at once
			// with the parameter's current value.
			if(def.Param != null)
			{
				def.Param.Update += new UpdateEventHandler( ctl.OnValueUpdated );
				def.Param.HistoryUpdate += new HistoryUpdateEventHandler(pl.onHistoryUpdate);

				ctl.OnValueUpdated(null, new ParamUpdateEventArgs(new Sample(def.Param.Value)));

			}
		}

		/// <summary>
		/// Starts a fresh 500 ms one-shot delay. mPopupTimer_Tick opens the popup only if
		/// mEnteredLegend is still set when the timer fires.
		/// </summary>
		private void OnLegendMouseEnter(object sender, EventArgs ea)
		{
			mEnteredLegend = (LinePlotLegend)sender;
			mPopupTimer = new System.Windows.Forms.Timer();
			mPopupTimer.Interval = 500;
			mPopupTimer.Enabled = true;
		}

		/// <summary>
		/// Undoes everything OnLegendMouseEnter and mPopupTimer_Tick may have started. Clearing
		/// mEnteredLegend makes a late tick return without showing anything.
		/// </summary>
		private void OnLegendMouseLeave(object sender, EventArgs ea)
		{
			if(mPopUpFrm != null)
			{
				// get rid of popup window
				mPopUpFrm.Hide();
				mPopUpFrm.RemoveParamEventHandler();
				mPopUpFrm = null;
			}

			if(mPopupTimer != null)
			{
				// dispose of the stopwatch
				mPopupTimer.Enabled = false;
				mPopupTimer.Dispose();
				mPopupTimer = null;
			}

			// clear this flag
			mEnteredLegend = null;
		}

		/// <summary>
		/// Finds the legend whose PlotlineDef matches the line's definition by ==, and removes and
		/// disposes it. The break stops the loop after the first match, so at most one legend is
		/// removed per call.
		/// </summary>
		public void RemovePlotLine( PlotLine pl )
		{
			LPA.removePlotLine( pl );
			foreach ( LinePlotLegend lpl in pnlLegend.Controls )
				if ( lpl.PlotlineDef == pl.PlotlineDef )
				{
					pnlLegend.Controls.Remove( lpl );
					// Each removal builds a new delegate instance; delegate removal matches on
					// target and method, so it detaches the handler that AddPlotLine attached.
					lpl.LegendClicked -= new LinePlotLegend.LegendClickedEventHandler( onLegendClicked );
					if( pl.PlotlineDef.Param != null )
					{
						pl.PlotlineDef.Param.Update -= new UpdateEventHandler( lpl.OnValueUpdated );
						pl.PlotlineDef.Param.HistoryUpdate -= new HistoryUpdateEventHandler(pl.onHistoryUpdate);
					}
					lpl.ValueEntered -= new LinePlotLegend.ValueEnteredEventHandler(OnLegendMouseEnter);
					lpl.ValueLeft -= new LinePlotLegend.ValueLeftEventHandler(OnLegendMouseLeave);
					lpl.Dispose();

					break;
				}
		}

		private void onLegendClicked(PlotLineDef def)
		{
			if( LegendClicked != null )
				LegendClicked( def, this );
		}

		/// <summary>
		/// Lays the legend controls out in a grid of mLegendColCount columns, fills it row by row,
		/// and resizes pnlLegend and pnlLP to match.
		/// </summary>
		public void ResizeLegend()
		{
			int count = pnlLegend.Controls.Count;
			if ( mLegendColCount > 0 )
			{
				int ctrlIndex = 0;
				LinePlotLegend ctrl = null;
				int top = 2;
				int oldPnlHeight = 0;

				if ( count > 0 )
				{
					ctrl = (LinePlotLegend)pnlLegend.Controls[0];
					if(mLegendCtlSize.Width != ctrl.Width)
					{
						mLegendCtlSize = new Size(ctrl.Width, ctrl.Height);
					}
				}

				// Example: seven legends in three columns give Ceiling(7 / 3) = 3 rows.
				int rows = Convert.ToInt32( Math.Ceiling( (double)count / (double)mLegendColCount ) );

				oldPnlHeight = pnlLegend.Height;
				// With three rows of 18-pixel controls the height is 3 × (18 + 2) + 2 = 62. pnlLP
				// then starts below the legend and shrinks by the growth, so its bottom edge stays
				// where it was.
				pnlLegend.Height = rows * (mLegendCtlSize.Height + 2) + 2;
				pnlLP.Top = pnlLegend.Height;
				pnlLP.Height = pnlLP.Height - pnlLegend.Height + oldPnlHeight;

				for ( int row = 0; row < rows; row++ )
				{
					for ( int col = 0; col < mLegendColCount; col++ )
					{
						// The last row may be partly filled, so the method returns as soon as
						// every control has been placed.
						if ( ctrlIndex >= count)
							return;
						ctrl = (LinePlotLegend)pnlLegend.Controls[ctrlIndex];
						ctrl.Top = top;
						ctrl.Left = col * (mLegendCtlSize.Width + 2) + 2;

						ctrlIndex++;
					}
					top += mLegendCtlSize.Height + 2;
				}
			}
		}

        /// <summary>
        /// Setting the cursor while autoscroll is on and the time lies outside [start, end)
        /// re-centres the view on the cursor.
        /// </summary>
        public DateTime CursorTime
        {
            get
            {
                return mCursorTime;
            }
            set
            {
                mCursorTime = value;
                LPA.CursorTime = mCursorTime;

                //If Autoscroll mode is on and the new time is outside of the visible time range, then shift the start time
                //so that the new time is near the middle of the time range.
                if (chkAutoscroll.Checked)
                {
                    if(mCursorTime >= mEndTime)
                    {
                        // Example: with a view from 12:00 to 13:00 and a cursor of 13:05, the half
                        // duration is 30 minutes, so the new start is 12:35 and the new end 13:35.
                        long halfDuration = Convert.ToInt64( ( mEndTime.Subtract(mStartTime).Ticks ) * .5 );
                        StartTime = mCursorTime.AddTicks(-halfDuration);
                        this.TS.Invalidate();
                        this.LPA.RepaintBmp();


                    }
                    else if (mCursorTime < mStartTime)
                    {
                        long halfDuration = Convert.ToInt64((mEndTime.Subtract(mStartTime).Ticks) * .5);

						// AddTicks throws when the result would fall before DateTime.MinValue, and
						// the view then starts at MinValue.
						try
						{
							StartTime = mCursorTime.AddTicks(-halfDuration);
						}
						//	Could happen if going back in time too far
						catch (Exception)
						{
							StartTime = DateTime.MinValue;
						}
                        this.TS.Invalidate();
                        this.LPA.RepaintBmp();
                    }
                }
            }
        }

		/// <summary>
		/// Every start change also recomputes mEndTime from the current mDuration, so start +
		/// duration = end holds after each call.
		/// </summary>
		public DateTime StartTime
		{
			get
			{
				return mStartTime;
			}
			set
			{
				mStartTime = value;
				mEndTime = mStartTime.Add(mDuration);
				TS.StartTime = mStartTime;
				LPA.StartTime = mStartTime;
			}
		}

		public TimeSpan MaxDuration
		{
			get
			{
				return mMaxDuration;
			}
			set
			{
				mMaxDuration = value;
			}
		}
		/// <summary>
		/// Values above mMaxDuration are clamped; for example, two days becomes one day under the
		/// default maximum. The end time is recomputed from the current start.
		/// </summary>
		public TimeSpan Duration
		{
			get
			{
				return mDuration;
			}
			set
			{
				if(value.Ticks > mMaxDuration.Ticks)
				{
					//if new duration exceeds max duration
					mDuration = mMaxDuration;
				}
				else
				{
					mDuration = value;
				}
				mEndTime = mStartTime.Add(mDuration);
				TS.Duration = mDuration;
				LPA.Duration = mDuration;
			}
		}

		//The duration of the initial time span
		public TimeSpan DefaultDuration
		{
			get{return mDefaultDuration;}
			set
			{
				// Passing through Duration applies the clamp, and the clamped value is what
				// becomes the default.
				Duration = value;
				mDefaultDuration = mDuration;
			}
		}

		public DateTime EndTime
		{
			get{return mEndTime;}
		}

		/// <summary>
		/// Writes the new default straight into the current y range of YS and LPA. btnResetY later
		/// returns to these values.
		/// </summary>
		public double DefaultYMax
		{
			get{return mDefaultYMax;}
			set
			{
				mDefaultYMax = value;
				YS.YMax = mDefaultYMax;
				LPA.YMax = mDefaultYMax;
			}
		}
		public double DefaultYMin
		{
			get{return mDefaultYMin;}
			set
			{
				mDefaultYMin = value;
				YS.YMin = mDefaultYMin;
				LPA.YMin = mDefaultYMin;
			}
		}
		public Color AxisColor
		{
			get
			{
				return mAxisColor;
			}
			set
			{
				mAxisColor = value;
				TS.BackColor = mAxisColor;
				YS.BackColor = mAxisColor;
			}
		}

		#region Event overloads for PlotArea mouse-drag time zoom
		/// <summary>
		/// Ends a time-scale drag. A movement under 10 pixels counts as a click and only clears the
		/// highlight; a longer drag turns the dragged pixels into the new start and duration.
		/// </summary>
		private void TS_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if(mDesignMode)
			{
				return;
			}

			// Repaints are held off for the whole drag and released when it ends: after a click, or
			// after the new range is applied.
			LPA.SupressRepaints = true;
			if(mXDragging) //If we were dragging
			{
				mXDragging = false;
				if(Math.Abs(mEndXDrag - mStartXDrag) < 10)
				{
					//If the user just clicks without dragging
					LPA.SupressRepaints = false;
					LPA.Invalidate(); //Repaint with highlight turned off
				}
				else
				{
					// Autoscroll is switched off so that the next CursorTime update does not
					// re-centre the view away from the zoomed range.
					if(chkAutoscroll.Checked)
					{
						//Turn off autoscroll
						chkAutoscroll.Checked = false;
					}




					//Swap start and end drag if start > end
					if(mEndXDrag >= mStartXDrag)
					{
						// TS converts the drag pixels because the drag coordinates come from TS's
						// own mouse events.
						mStartTime = TS.TimefromPixel(mStartXDrag);
						mEndTime = TS.TimefromPixel(mEndXDrag);
					}
					else
					{
						mStartTime = TS.TimefromPixel(mEndXDrag);
						mEndTime = TS.TimefromPixel(mStartXDrag);
					}

					//Time range has changed, set new start and duration on the LPA and the TimeScale and repaint them
					TS.StartTime = mStartTime;
					LPA.StartTime = mStartTime;

					// Derived from the two converted pixel times, so the zoom is not clamped to
					// mMaxDuration the way the Duration setter would clamp it.
					mDuration = mEndTime.Subtract(mStartTime);
					TS.Duration = mDuration;
					LPA.Duration = mDuration;

					//If any class wants to know about the zoom, call any delegates subscribed to the TimeRangeChanged event.
					if(TimeRangeChanged != null)
						TimeRangeChanged(this, false);


						

                    // Repaints are released only after the listeners have run and the new range
                    // has been applied.
                    TS.Invalidate();
					LPA.SupressRepaints = false;
					LPA.RepaintBmp();
				}
			}
		}

		/// <summary>
		/// Start and end are both set to the press point, so a release without movement has a
		/// distance of 0 and counts as a click.
		/// </summary>
		private void TS_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if(mDesignMode)
			{
				return;
			}

			mStartXDrag = e.X;
			mEndXDrag = e.X;
			mXDragging = true;
			// Repaints stay held off until TS_MouseUp.
			LPA.SupressRepaints = true;
		}

		private void TS_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if(mDesignMode)
			{
				return;
			}

			if(mXDragging)
			{
				//Clear old highlight
				LPA.HighlightSubrange(LPA.TimefromPixel(mStartXDrag), LPA.TimefromPixel(mEndXDrag));
				//Get end coordinate
				mEndXDrag = e.X;
				//Draw new highlight
				LPA.HighlightSubrange(LPA.TimefromPixel(mStartXDrag), LPA.TimefromPixel(mEndXDrag));
			}
		}
		#endregion

		#region MouseOverloads for YScale zoom
		/// <summary>
		/// Starts a y-axis drag; the y values are in YS pixels, with 0 at the top.
		/// </summary>
		private void YS_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if(mDesignMode)
			{
				return;
			}

			mStartYDrag = e.Y;
			mEndYDrag = e.Y;
			mYDragging = true;
			// Repaints stay held off until YS_MouseUp.
			LPA.SupressRepaints = true;
		}

		private void YS_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if(mDesignMode)
			{
				return;
			}

			if(mYDragging)
			{
				// The highlighted band always has a non-negative height. Example: a press at 100
				// and a move to 40 give a band from y = 40 with height 60.
				if(mStartYDrag < e.Y)
				{
					LPA.SetHighlightedRectangle(new Rectangle(0, mStartYDrag, LPA.Width, e.Y - mStartYDrag));
				}
				else
				{
					LPA.SetHighlightedRectangle(new Rectangle(0, e.Y, LPA.Width, mStartYDrag - e.Y));
				}

				mEndYDrag = e.Y;
			}

		}

		private void YS_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if(mDesignMode)
			{
				return;
			}

			// Repaints are restored and the highlight cleared before the click-or-drag test, so
			// both outcomes start from an unhighlighted area.
			LPA.SupressRepaints = false;
			LPA.SetHighlightedRectangle(Rectangle.Empty);
			if(mYDragging)
			{
				mYDragging = false;
				// Under 10 pixels of movement counts as a click, and the y range is left
				// unchanged.
				if(Math.Abs(mEndYDrag - mStartYDrag) < 10)
				{
					LPA.Invalidate();
				}
				else
				{
					// Screen y grows downward, so the larger pixel maps to the smaller value and
					// becomes YMin.
					if(mStartYDrag >= mEndYDrag)
					{
						YS.YMin = LPA.ValueFromYPixel(mStartYDrag);
						YS.YMax = LPA.ValueFromYPixel(mEndYDrag);
					}
					else
					{
						YS.YMin = LPA.ValueFromYPixel(mEndYDrag);
						YS.YMax = LPA.ValueFromYPixel(mStartYDrag);
					}

					LPA.YMin = YS.YMin;
					LPA.YMax = YS.YMax;

					YS.Invalidate();
					LPA.RepaintBmp();

				}
			}
		}
		#endregion



		#region Pan Commands
		/// <summary>
		/// Pans the y range by a fraction of its span without changing the span. Example: −1..1
		/// moved by 0.1 shifts by 0.2 and becomes −0.8..1.2. YS and LPA are shifted separately by
		/// the same amount.
		/// </summary>
		private void MoveYAxis(float percentage)
		{
			double yMax = 0; double yMin = 0; double range = 0;

			yMax = YS.YMax;
			yMin = YS.YMin;
			range = (yMax - yMin) * percentage;
			YS.YMax = YS.YMax + range;
			YS.YMin = YS.YMin + range;
			YS.Invalidate();

			LPA.YMax = LPA.YMax + range;
			LPA.YMin = LPA.YMin + range;
			LPA.RepaintBmp();
		}

		/// <summary>
		/// Pans the time range by a fraction of its duration and keeps the duration. Example: one
		/// hour moved by 0.9 shifts the start by 54 minutes.
		/// </summary>
		private void MoveXAxis(float percent)
		{
			long timeshift = 0;
			mDuration = mEndTime.Subtract(mStartTime);
			if(mEndTime.Ticks == 0)
			{
				mEndTime = mStartTime.Add(mDuration);
			}

			// Autoscroll is turned off first so that cursor updates do not pull the view back.
			if(chkAutoscroll.Checked)
			{
				chkAutoscroll.Checked = false;
			}
			timeshift = Convert.ToInt64( mEndTime.Subtract(mStartTime).Ticks * percent );

			// A shift that would go before tick zero pins the start at DateTime.MinValue.
			if(mStartTime.Ticks + timeshift < 0)
			{
				mStartTime = DateTime.MinValue;
			}
			else
			{
				mStartTime = mStartTime.AddTicks( timeshift );
			}

			// The end is rebuilt from the duration measured before the shift, so a clamped start
			// keeps the same span.
			mEndTime = mStartTime.Add(mDuration);
			TS.StartTime = mStartTime;
			TS.Duration = mDuration;
			LPA.StartTime = mStartTime;
			LPA.Duration = mDuration;

			if(TimeRangeChanged != null)
				TimeRangeChanged(this, true);

			TS.Invalidate();
			LPA.RepaintBmp();




		}

		#endregion

		//Initialze paint functions are written as:
		//ypixel = (Ymax - X) * Height/(Ymax - Ymin)
		//xpixel = (Time - start)* Width / (Duration)

		#region Pan Buttons
		private void btnUp_Click(object sender, System.EventArgs e)
		{
			if(mDesignMode)
			{
				return;
			}

			//move y axis up 10%
			MoveYAxis(0.1f);

		}

		private void btnUpFast_Click(object sender, System.EventArgs e)
		{
			if(mDesignMode)
			{
				return;
			}

			//Move y axis up 90%
			MoveYAxis(0.9f);
		}

		private void btnDownFast_Click(object sender, System.EventArgs e)
		{
			if(mDesignMode)
			{
				return;
			}

			MoveYAxis(-0.9f);
		}

		private void btnDown_Click(object sender, System.EventArgs e)
		{
			if(mDesignMode)
			{
				return;
			}

			MoveYAxis(-0.1f);
		}

		private void btnLeft_Click(object sender, System.EventArgs e)
		{
			if(mDesignMode)
			{
				return;
			}

			MoveXAxis(-0.1f);
		}

		private void btnLeftFast_Click(object sender, System.EventArgs e)
		{	if(mDesignMode)
			{
				return;
			}

			MoveXAxis(-0.9f);
		}



		private void btnRightFast_Click(object sender, System.EventArgs e)
		{	if(mDesignMode)
			{
				return;
			}

			MoveXAxis(0.9f);
		}

		private void btnRight_Click(object sender, System.EventArgs e)
		{	if(mDesignMode)
			{
				return;
			}

			MoveXAxis(0.1f);
		}


		/// <summary>
		/// Restores the default duration and places the cursor 80% of the way across. Example: with
		/// one hour, the start is 48 minutes before the cursor and the end 12 minutes after it.
		/// Autoscroll is switched back on at the end.
		/// </summary>
		private void btnResetX_Click(object sender, System.EventArgs e)
		{
			if(mDesignMode)
			{
				return;
			}

			if(chkAutoscroll.Checked)
			{
				//Turn off autoscroll
				chkAutoscroll.Checked = false;
			}


			//Return to default time range
			long timeshift = Convert.ToInt64( mDefaultDuration.Ticks * .8 );

			// A cursor closer to tick zero than the shift pins the start at DateTime.MinValue.
			if((mCursorTime.Ticks - timeshift) < 0)
			{
				mStartTime = DateTime.MinValue;
			}
			else
			{
				mStartTime = mCursorTime.AddTicks(-timeshift);
			}

			mDuration = mDefaultDuration;
			mEndTime = mStartTime.Add(mDuration);
			TS.StartTime = mStartTime;
			TS.Duration = mDuration;
			LPA.StartTime = mStartTime;
			LPA.Duration = mDuration;

			chkAutoscroll.Checked = true;

			if(TimeRangeChanged != null)
				TimeRangeChanged(this, true);

			TS.Invalidate();
			LPA.RepaintBmp();
		}

		/// <summary>
		/// Doubles the duration up to mMaxDuration and keeps the same centre. Example: one hour
		/// from 12:00 becomes two hours from 11:30.
		/// </summary>
		private void btnZoomOutX_Click(object sender, System.EventArgs e)
		{
			if(mDesignMode)
			{
				return;
			}

			long timeshift = 0;
			long newduration = 0;

			// Nothing to do when TS already shows the maximum span.
			if(TimeSpan.Compare(TS.Duration, mMaxDuration) == 0)
			{
				return;
			}

			newduration = mDuration.Ticks * 2;

			if(newduration > mMaxDuration.Ticks)
				newduration = mMaxDuration.Ticks;

			// Moves the start back by half of the added time, using TS's current start and
			// duration.
			timeshift = (TS.StartTime.Ticks) - ((newduration - TS.Duration.Ticks) / 2);

			if(timeshift < 0)
			{
				mStartTime = DateTime.MinValue;
			}
			else
			{
				mStartTime = new DateTime( timeshift );
			}
            
			// mStartTime is assigned before this call so that the setter computes mEndTime from
			// the new start.
			Duration = new TimeSpan(newduration);

			TS.StartTime = mStartTime;
			TS.Duration = mDuration;
			LPA.StartTime = mStartTime;
			LPA.Duration = mDuration;
			if(TimeRangeChanged != null)
				TimeRangeChanged(this, true);

			TS.Invalidate();
			LPA.RepaintBmp();
		}

		private void btnZoomOutY_Click(object sender, System.EventArgs e)
		{
			double offset = 0;

			if(mDesignMode)
			{
				return;
			}

			// Adds half the span on each side, so the span doubles. For example, -1..1 becomes
			// -2..2.
			offset = ((YS.YMax - YS.YMin) / 2);

			YS.YMax = YS.YMax + offset;
			YS.YMin = YS.YMin - offset;

			LPA.YMax = YS.YMax;
			LPA.YMin = YS.YMin;

			YS.Invalidate();
			LPA.RepaintBmp();
		}

		/// <summary>
		/// Puts YS and LPA back on the defaults set by DefaultYMin and DefaultYMax.
		/// </summary>
		private void btnResetY_Click(object sender, System.EventArgs e)
		{
			if(mDesignMode)
			{
				return;
			}

			LPA.YMin = mDefaultYMin;
			LPA.YMax = mDefaultYMax;

			YS.YMin = mDefaultYMin;
			YS.YMax = mDefaultYMax;

			YS.Invalidate();
			LPA.RepaintBmp();
		}
		#endregion

		/// <summary>
		/// Maps a value to a y pixel over the whole control height. Example: with −1..1 on a
		/// 504-pixel control, the value 0 maps to 252.
		/// </summary>
		public int YPixelFromValue(double Value)
		{
			double y = 0;

			y = this.Height * (YS.YMax - Value) / (YS.YMax - YS.YMin);

			// Results are limited to ±30000 so that values far outside the range still convert to
			// a bounded int.
			if(y > 30000)
				y = 30000;
			if(y < -30000)
				y = -30000;


			return Convert.ToInt32(y);

		}

		/// <summary>
		/// Inverse of YPixelFromValue over the same height: pixel 252 of a 504-pixel control with
		/// −1..1 gives 0.
		/// </summary>
		public double ValueFromYPixel(float YPixel)
		{
			return YS.YMax - (YPixel * (YS.YMax - YS.YMin) / (this.Height));
		}


		// Event for autoscroll checkbox
		private void chkAutoscroll_CheckedChanged(object sender, System.EventArgs e)
		{
			Color c = default(Color);

			if(mDesignMode)
				return;

			// The axis colour shows the autoscroll state: mAxisColor while on, LightCoral while
			// off.
			if(chkAutoscroll.Checked)
			{
				c = this.mAxisColor;
			}
			else
			{
				c = Color.LightCoral;
			}
			TS.BackColor = c;
			YS.BackColor = c;

			if(AutoScrollChanged != null)
				AutoScrollChanged( this, chkAutoscroll.Checked);

			LPA.RepaintBmp();
		}
		



    
        #region Print Painter
        /// <summary>
        /// Draws the whole control onto g at ClientArea's position and scale. It draws the time
        /// scale, y scale, grid, legend names and values, each plot line in print-adjusted colours,
        /// the cursor line and a border.
        /// </summary>
        public void PrintPaint(System.Drawing.Graphics g, System.Drawing.Rectangle ClientArea)
        {

			GraphicsState gs = null;
            string s;
            float plstrwidth = 0;

			// Brings the legend layout and panel sizes up to date before their positions are read.
			this.InvalidateLineplot();

            g.FillRectangle(Brushes.White, ClientArea);

            g.TranslateTransform(ClientArea.X, ClientArea.Y);

			// From here on, every coordinate is in the control's own pixels and scales to fit
			// ClientArea.
			g.ScaleTransform((float)ClientArea.Width / (float)this.Width, 
				(float)ClientArea.Height / (float)this.Height);

			// Each part is drawn between Save and Restore so that its translation and clip do not
			// add to the next part's. Parts inside pnlLP are offset by the legend height because
			// ResizeLegend sets pnlLP.Top to that height.
			gs = g.Save();
            //Draw the time scale
			g.TranslateTransform(TS.Left, TS.Top + this.pnlLegend.Height);
			g.SetClip(new Rectangle(0, 0, TS.Width, TS.Height));
			TS.DrawScale(g);

			g.Restore(gs);

            //Draw the y-scale
			gs = g.Save();
			g.TranslateTransform(YS.Left, YS.Top + this.pnlLegend.Height);
			g.SetClip(new Rectangle(0, 0, YS.Width, YS.Height));
			YS.DrawScale(g);

			g.Restore(gs);

			gs = g.Save();
			g.TranslateTransform(LPA.Left, LPA.Top + this.pnlLegend.Height);
			g.SetClip(new Rectangle(0, 0, LPA.Width, LPA.Height));
			LPA.LayoutisDirty = false;
			LPA.DrawGridLines(g, new Rectangle(0,0,LPA.Width, LPA.Height));
			g.Restore(gs);


            //draw the legend

			gs = g.Save();
			g.TranslateTransform(this.pnlLegend.Left, 0);

			float maxwidth = 0;

			// First pass: draws each name after its symbol and records the widest name. The second
			// pass then sets every value in one column 18 pixels past that width.
			foreach(LinePlotLegend ctrl in this.pnlLegend.Controls)
			{
				s = ctrl.lblMnemonic.Text;
                g.DrawString(s, ctrl.Font, Brushes.Black,ctrl.Left + 14, ctrl.Top + 2);
				plstrwidth = g.MeasureString(s, ctrl.Font ).Width;
				if(plstrwidth > maxwidth)
				{
					maxwidth = plstrwidth;
				}
				ctrl.DrawSymbol(g, ctrl.PointSymbol, this.GetPLColorForPrint(ctrl.LineColor), ctrl.Left + 4, ctrl.Top + (ctrl.Height/2));

			}
			foreach(LinePlotLegend ctrl in this.pnlLegend.Controls)
			{
				g.DrawString(ctrl.lblValue.Text, ctrl.Font, Brushes.Black,ctrl.Left + maxwidth + 18, ctrl.Top + 2);
			}
			g.Restore(gs);

            //plot all the lines
			gs = g.Save();
			// The state is restored and saved again for each line so that each translation starts
			// from the scaled base rather than from the previous line's offset.
			foreach(PlotLine pl in LPA.PlotLines)
			{
				g.TranslateTransform(LPA.Left, LPA.Top + this.pnlLegend.Height);
				g.SetClip(new Rectangle(0, 0, LPA.Width, LPA.Height));
				LPA.DrawPlotLine(pl, this.StartTime, this.EndTime, g, this.GetPLColorForPrint(pl.LineColor));
				g.Restore( gs );
				gs = g.Save();
			}
        	//Draw the cursor line
			g.TranslateTransform(LPA.Left, LPA.Top + this.pnlLegend.Height);
			g.SetClip(new Rectangle(0, 0, LPA.Width, LPA.Height));
			// The cursor x comes from PixelFromTime, which uses this control's start and duration
			// with LPA's width.
			g.DrawLine(Pens.Black, this.PixelFromTime(mCursorTime), 0, 
				this.PixelFromTime(mCursorTime), LPA.Height);
			g.Restore(gs);

			gs = g.Save();
			g.DrawRectangle(Pens.Black, 0, 0, this.Width, this.Height);

		}

		/// <summary>
		/// Converts a time to an x pixel in LPA: the offset from mStartTime divided by ticks per
		/// pixel. Continuing the example, a time 30 minutes after the start lands at pixel 300.
		/// </summary>
		public int PixelFromTime(DateTime Time)
		{
			double X = 0;
			int width = 0;
			long ticks = 0;
			double ticksPerPixel = 0;
			long xTicks = 0;

			width = LPA.Width;
			ticks = this.mDuration.Ticks;
			// For example, one hour (36,000,000,000 ticks) over 600 pixels gives 60,000,000
			// ticks per pixel.
			ticksPerPixel  = ticks / (double)width;
			xTicks = Time.Ticks - this.mStartTime.Ticks;
			X = xTicks / ticksPerPixel;
			// Clamped to ±1,000,000 so that times far outside the view still convert to a bounded
			// int.
			if(X < -1000000)
				X = -1000000;
			else if(X > 1000000)
				X = 1000000;
			return Convert.ToInt32(X);
		}
		/// <summary>
		/// Converts colors to a printable color
		/// </summary>
		/// <param name="c">input color</param>
		/// <returns>c, or a corresponding dark color</returns>
		private Color GetPLColorForPrint( Color c )
		{
			// Compares ARGB values, so a colour built from the same components matches as well as
			// the named one. Light colours that would fade on white paper become darker ones.
			if ( c.ToArgb() == Color.White.ToArgb( ) )
				return Color.Black;
			else if ( c.ToArgb() == Color.Yellow.ToArgb( ) )
				return Color.DarkOrange;
			else if ( c.ToArgb() == Color.Cyan.ToArgb( ) )
				return Color.DarkCyan;
			else if ( c.ToArgb() == Color.Magenta.ToArgb( ) )
				return Color.DarkMagenta;
			else if ( c.ToArgb() == Color.Green.ToArgb( ) )
				return Color.DarkGreen;
			return c;
		}
        #endregion

		#region PrintPreview
		/// <summary>
		/// Fills each region with a flat colour instead of drawing its content, which shows the
		/// layout at the scale ClientArea gives.
		/// </summary>
		public  void PrintPaintpreview(Graphics g, Rectangle ClientArea) 
		{
			GraphicsState gs = null;
			g.TranslateTransform(ClientArea.X, ClientArea.Y);
			g.ScaleTransform((float)ClientArea.Width / (float)this.Width, 
				(float)ClientArea.Height / (float)this.Height);
			gs = g.Save();

			this.InvalidateLineplot();

			g.FillRectangle(Brushes.Azure, LPA.Left, LPA.Top, LPA.Width, LPA.Height);
			g.TranslateTransform(LPA.Left, LPA.Top + this.pnlLegend.Height);
			LPA.LayoutisDirty = false;
			LPA.DrawGridLines(g, new Rectangle(LPA.Location, LPA.Size));
			g.Restore(gs);
			gs = g.Save();
			g.FillRectangle(Brushes.DarkOrange, YS.Left, YS.Top, YS.Width, YS.Height);
			g.FillRectangle(Brushes.ForestGreen, TS.Left, TS.Top, TS.Width, TS.Height);

			g.DrawRectangle(Pens.Red, pnlLegend.Left, pnlLegend.Top, pnlLegend.Width, pnlLegend.Height);
			g.DrawRectangle(Pens.Black, 0, 0, this.Width, this.Height);
		}

		#endregion

		/// <summary>
		/// Stretches the legend panel to the control's right edge, recounts how many legend columns
		/// fit, re-lays the legend and then fits pnlLP below it.
		/// </summary>
		private void LinePlot_Layout(object sender, System.Windows.Forms.LayoutEventArgs e)
		{
			pnlLegend.Width = this.Width - pnlLegend.Left;
			// Example: a 608-pixel panel with 200-pixel legends fits 608 / 202 = 3 columns.
			int newColCount = pnlLegend.Width / (mLegendCtlSize.Width + 2);
			if(newColCount != mLegendColCount)
			{
				mLegendColCount = newColCount;
				mLegendColsChanged = true;
			}
			ResizeLegend();

			// Runs after ResizeLegend has moved pnlLP.Top, so the plot panel fills the remaining
			// height.
			pnlLP.Height = Height - pnlLP.Top;
			pnlLP.Width = Width;

		}

		/// <summary>
		/// The timer is disabled for the duration of the repaint and re-enabled afterwards.
		/// </summary>
		private void Timer1_Tick(object sender, System.EventArgs e)
		{
			this.Timer1.Enabled = false;
			// A full bitmap rebuild happens when the last one is more than a minute old; otherwise
			// only the invalid time range is redrawn.
			if(DateTime.UtcNow.Subtract(LPA.LastFullRedrawTime) > new TimeSpan(0, 1, 0))
			{
				LPA.RepaintBmp();
			}
			else
			{
				LPA.RepaintInvalidTimeRange();
			}
			this.Timer1.Enabled = true;
		}

		/// <summary>
		/// The popup delay fires once: the timer is torn down first, and the popup opens only if a
		/// legend is still hovered and has a parameter.
		/// </summary>
		private void mPopupTimer_Tick(object sender, EventArgs e)
		{
			mPopupTimer.Enabled = false;
			mPopupTimer.Dispose();
			mPopupTimer = null;

			// hovering mouse not over a legend anymore (user moved on)
			if(mEnteredLegend == null)
				return;

			Control p;
			Form f;

			// Any exception while the popup is being built or shown discards a partly created
			// popup instead of propagating out of the timer event.
			try
			{
				// rectangle of legend we are hovering over (in screen coords)
				Rectangle r = mEnteredLegend.RectangleToScreen(mEnteredLegend.ClientRectangle);

				// get the parameter this is for.  (uses aliasing too)
				IParameter param = mEnteredLegend.Param;

				if(param == null)
				{
					return;
				}

				mPopUpFrm = new ParamPopupPanel();
				mPopUpFrm.ValueFormat = ORSFProject.GetDisplayFormat(mEnteredLegend.PlotlineDef.DisplayFormat, (EpochParam)param);
				mPopUpFrm.ValuePrecision = mEnteredLegend.PlotlineDef.PointValuePrecision;

				mPopUpFrm.Param = param;
				// The popup is placed next to the legend's screen rectangle, within the working
				// area of the screen that shows this control.
				mPopUpFrm.Location = GDIUtils.GetPopupRectangle(Screen.FromControl(this).WorkingArea, r, mPopUpFrm.Size);
				mPopUpFrm.ShowFloating();
			}
			catch(Exception)
			{
				if(mPopUpFrm != null)
				{
					// remove handler, this alo sets its display off
					mPopUpFrm.RemoveParamEventHandler();
					mPopUpFrm.Hide();
				}
				mPopUpFrm = null;
			}

			p = this.Parent;
			f = null;
			do
			{
				if(p is System.Windows.Forms.Form)
				{
					f = (Form)p;
					break;
				}
				p = p.Parent;
			} while(p != null);

		}

		/// <summary>
		/// Getter and setter read and write LPA's flag. While autoscaling is on, the manual y-axis
		/// buttons are disabled, since LPA then sets the range itself.
		/// </summary>
		public bool AutoYScale
		{
			get
			{
				return LPA.AutoYScale;
			}
			set
			{
				//No change
				if(value == LPA.AutoYScale)
					return;

				// The plot area takes the value first, so the checkbox's handler, which sets this
				// property again, finds no change.
				LPA.AutoYScale = value;
				this.chkAutoYScale.Checked = value;

				LPA.RepaintBmp();

				this.btnDown.Enabled = (!value);
				this.btnDownFast.Enabled = (!value);
				this.btnUp.Enabled = (!value);
				this.btnUpFast.Enabled = (!value);
				this.btnZoomOutY.Enabled = (!value);
				this.btnResetY.Enabled = (!value);

				if(AutoYScaleChanged != null)
					AutoYScaleChanged(this, value);
			}
		}


		//Freeze all the plotline legends if we are in mouse over mode (showing the extra info)
		private void LPA_InfoVisibilityChanged(object sender, bool isVisible)
		{
			if(isVisible)
			{
				//Leave the labels showing whatever they had on mouse-over.
				foreach(LinePlotLegend legend in this.pnlLegend.Controls)
				{
					legend.IgnoreCurrentValues = true;
				}
			}
			else
			{
				//Resets all of the legends to be continuously updating with live data
				foreach(LinePlotLegend legend in this.pnlLegend.Controls)
				{
					legend.IgnoreCurrentValues = false;
				}
			}
		}

		private void chkShowSymbol_CheckedChanged(object sender, System.EventArgs e)
		{
			if(this.AllowSymbolsChanged != null)
				AllowSymbolsChanged(this, this.chkShowSymbol.Checked);
		}

		/// <summary>
		/// Copies the limits from LPA's properties rather than from the event arguments, so YS
		/// always matches what LPA holds.
		/// </summary>
		private void LPA_YAutoScaled(object sender, double newYMin, double newYMax)
		{
			//LPA performed an autoscale, reflect this change in the y-scale widget
			YS.YMin = LPA.YMin;
			YS.YMax = LPA.YMax;
			YS.Invalidate();

			//YScale's maxvalue/minvalue changed events will happen, but do not trigger repaints, etc during a printout.
			//To be consistent, we need to make sure we only repaint the lineplotarea.
			LPA.RepaintBmp();
		}

		/// <summary>
		/// Routes through AutoYScale so that a checkbox click gets the same button states and
		/// notification as a programmatic change.
		/// </summary>
		private void chkAutoYScale_CheckedChanged(object sender, System.EventArgs e)
		{
			this.AutoYScale = this.chkAutoYScale.Checked;
		}
	}
}
