/*
 * Tool window that drives an ORSFDataSource's update mode, playback speed, sample time and live
 * stream. Assigning DataSource subscribes to StreamInfoReceived, loads the current speed and time
 * into the inputs and fills the stream list. Each button writes to the data source and then calls
 * RefreshState, so the labels show the result at once. A 500 ms timer keeps mode and time current
 * between clicks, and disposing detaches the event through the same property.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace GALNONIX.TMPropagator
{
    /// <summary>
    /// Playback control of the data source: update mode (real-time, pause, playback), playback
    /// speed and start time, and the live stream. Mode and current sample time are refreshed by a
    /// timer.
    /// </summary>
    public class frmPlayback : Form
    {
        /// <summary>
        /// The time label and the date picker share this format, so both show the same text.
        /// </summary>
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

        private IContainer components;
        private Label lblMode;
        private Label lblTime;
        private Button btnRealTime;
        private Button btnPause;
        private Button btnPlayback;
        private Label lblSpeed;
        private NumericUpDown numSpeed;
        private Label lblStart;
        private DateTimePicker dtpStart;
        private Button btnSetTime;
        private Label lblStream;
        private ComboBox cmbStream;
        private Timer tmrRefresh;

        private ORSFDataSource mDataSource;

        public frmPlayback()
        {
            InitializeComponent();
        }

        public ORSFDataSource DataSource
        {
            get { return mDataSource; }
            set
            {
                // The handler is removed from the previous source first, so a replaced source no
                // longer calls FillStreams on this form.
                if (mDataSource != null)
                    mDataSource.StreamInfoReceived -= mDataSource_StreamInfoReceived;
                mDataSource = value;
                if (mDataSource != null)
                {
                    mDataSource.StreamInfoReceived += mDataSource_StreamInfoReceived;
                    // The speed is clamped to the spinner's 0.1 to 16 range because NumericUpDown
                    // rejects values outside it; for example, 20 becomes 16 and 0 becomes 0.1.
                    numSpeed.Value = (decimal)Math.Max((double)numSpeed.Minimum, Math.Min((double)numSpeed.Maximum, mDataSource.PlaybackSpeed));
                    dtpStart.Value = mDataSource.CurrentSampleTime;
                    FillStreams();
                    RefreshState();
                }
            }
        }

        private void RefreshState()
        {
            lblMode.Text = mDataSource.GetUpdateModeString();
            lblMode.ForeColor = mDataSource.GetUpdateModeForeColor();
            lblMode.BackColor = mDataSource.GetUpdateModeBackColor();
            lblTime.Text = mDataSource.CurrentSampleTime.ToString(TimeFormat);
        }

        /// <summary>
        /// Adds the streams the server has announced; the selection is the current live stream,
        /// or the server's default one.
        /// </summary>
        private void FillStreams()
        {
            // Streams are only ever added, so names the server stops announcing stay in the list.
            foreach (string name in mDataSource.StreamInfos.Keys)
            {
                if (!cmbStream.Items.Contains(name))
                    cmbStream.Items.Add(name);
            }
            // An existing selection is kept. Only when nothing is selected does the method choose
            // the live stream, or else the default name, and only if that name is among the items.
            if (cmbStream.SelectedItem == null)
            {
                string current = mDataSource.CurrentLiveStream ?? mDataSource.DefaultStreamName;
                if (current != null && cmbStream.Items.Contains(current))
                    cmbStream.SelectedItem = current;
            }
        }

        private void mDataSource_StreamInfoReceived(object sender, EventArgs e)
        {
            FillStreams();
        }

        private void cmbStream_SelectionChangeCommitted(object sender, EventArgs e)
        {
            // Only a user's commit raises this event, not the programmatic selection in
            // FillStreams, so filling the list does not change the live stream.
            mDataSource.CurrentLiveStream = (string)cmbStream.SelectedItem;
        }

        private void btnRealTime_Click(object sender, EventArgs e)
        {
            mDataSource.Mode = UpdateMode.RealTime;
            RefreshState();
        }

        private void btnPause_Click(object sender, EventArgs e)
        {
            mDataSource.Mode = UpdateMode.Pause;
            RefreshState();
        }

        private void btnPlayback_Click(object sender, EventArgs e)
        {
            mDataSource.Mode = UpdateMode.PlayBack;
            // The spinner is read only here, so a changed speed takes effect on the next Playback
            // click.
            mDataSource.PlaybackSpeed = (double)numSpeed.Value;
            RefreshState();
        }

        // Setting the time pauses the data source; Play continues from there.
        private void btnSetTime_Click(object sender, EventArgs e)
        {
            mDataSource.CurrentSampleTime = dtpStart.Value;
            RefreshState();
        }

        private void tmrRefresh_Tick(object sender, EventArgs e)
        {
            // The timer runs from construction, before any DataSource is assigned, hence the null
            // check.
            if (mDataSource != null)
                RefreshState();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Going through the property unsubscribes from StreamInfoReceived before the timer
                // in components is disposed.
                DataSource = null;
                if (components != null)
                    components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new Container();
            this.lblMode = new Label();
            this.lblTime = new Label();
            this.btnRealTime = new Button();
            this.btnPause = new Button();
            this.btnPlayback = new Button();
            this.lblSpeed = new Label();
            this.numSpeed = new NumericUpDown();
            this.lblStart = new Label();
            this.dtpStart = new DateTimePicker();
            this.btnSetTime = new Button();
            this.lblStream = new Label();
            this.cmbStream = new ComboBox();
            this.tmrRefresh = new Timer(this.components);
            ((ISupportInitialize)this.numSpeed).BeginInit();
            this.SuspendLayout();

            this.lblMode.Location = new Point(12, 9);
            this.lblMode.Size = new Size(150, 23);
            this.lblMode.BorderStyle = BorderStyle.Fixed3D;
            this.lblMode.TextAlign = ContentAlignment.MiddleCenter;
            this.lblMode.Name = "lblMode";

            this.lblTime.Location = new Point(168, 9);
            this.lblTime.Size = new Size(180, 23);
            this.lblTime.BorderStyle = BorderStyle.Fixed3D;
            this.lblTime.TextAlign = ContentAlignment.MiddleCenter;
            this.lblTime.Name = "lblTime";

            this.btnRealTime.Location = new Point(12, 42);
            this.btnRealTime.Size = new Size(75, 23);
            this.btnRealTime.Name = "btnRealTime";
            this.btnRealTime.Text = "Real-time";
            this.btnRealTime.Click += new EventHandler(this.btnRealTime_Click);

            this.btnPause.Location = new Point(93, 42);
            this.btnPause.Size = new Size(75, 23);
            this.btnPause.Name = "btnPause";
            this.btnPause.Text = "Pause";
            this.btnPause.Click += new EventHandler(this.btnPause_Click);

            this.btnPlayback.Location = new Point(174, 42);
            this.btnPlayback.Size = new Size(75, 23);
            this.btnPlayback.Name = "btnPlayback";
            this.btnPlayback.Text = "Playback";
            this.btnPlayback.Click += new EventHandler(this.btnPlayback_Click);

            this.lblSpeed.Location = new Point(258, 46);
            this.lblSpeed.Size = new Size(20, 20);
            this.lblSpeed.Text = "x";

            this.numSpeed.Location = new Point(278, 43);
            this.numSpeed.Size = new Size(70, 20);
            this.numSpeed.Name = "numSpeed";
            this.numSpeed.DecimalPlaces = 1;
            this.numSpeed.Increment = 0.5M;
            this.numSpeed.Minimum = 0.1M;
            this.numSpeed.Maximum = 16M;
            this.numSpeed.Value = 1M;

            this.lblStart.Location = new Point(12, 78);
            this.lblStart.Size = new Size(120, 20);
            this.lblStart.Text = "Playback time (UTC)";

            this.dtpStart.Location = new Point(135, 75);
            this.dtpStart.Size = new Size(150, 20);
            this.dtpStart.Name = "dtpStart";
            this.dtpStart.Format = DateTimePickerFormat.Custom;
            this.dtpStart.CustomFormat = TimeFormat;

            this.btnSetTime.Location = new Point(291, 74);
            this.btnSetTime.Size = new Size(57, 23);
            this.btnSetTime.Name = "btnSetTime";
            this.btnSetTime.Text = "Set";
            this.btnSetTime.Click += new EventHandler(this.btnSetTime_Click);

            this.lblStream.Location = new Point(12, 143);
            this.lblStream.Size = new Size(120, 20);
            this.lblStream.Text = "Live stream";

            this.cmbStream.Location = new Point(135, 140);
            this.cmbStream.Size = new Size(213, 21);
            this.cmbStream.Name = "cmbStream";
            this.cmbStream.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbStream.SelectionChangeCommitted += new EventHandler(this.cmbStream_SelectionChangeCommitted);

            this.tmrRefresh.Interval = 500;
            this.tmrRefresh.Enabled = true;
            this.tmrRefresh.Tick += new EventHandler(this.tmrRefresh_Tick);

            this.ClientSize = new Size(360, 175);
            this.Controls.Add(this.lblMode);
            this.Controls.Add(this.lblTime);
            this.Controls.Add(this.btnRealTime);
            this.Controls.Add(this.btnPause);
            this.Controls.Add(this.btnPlayback);
            this.Controls.Add(this.lblSpeed);
            this.Controls.Add(this.numSpeed);
            this.Controls.Add(this.lblStart);
            this.Controls.Add(this.dtpStart);
            this.Controls.Add(this.btnSetTime);
            this.Controls.Add(this.lblStream);
            this.Controls.Add(this.cmbStream);
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.Name = "frmPlayback";
            this.Text = "Playback Control";
            ((ISupportInitialize)this.numSpeed).EndInit();
            this.ResumeLayout(false);
        }
    }
}
