/*
 * Provides a toolbar with login, playback, statistics and print buttons, and a label that shows
 * the data source's update mode. Each button only raises its matching event, and the hosting page
 * handles it. OnLoginChange, called by that page, switches the login caption and enables the
 * playback and statistics buttons only while logged in. Setting DataSource moves the Update
 * subscription from the old src/UpdateMode parameter to the new one and shows the mode at once.
 * The label's colours are read again from the data source whenever its text changes. Disposing
 * clears DataSource, so the parameter no longer holds this control's handler.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using GALNONIX.Satmon.CoreLib;

namespace GALNONIX.TMPropagator
{
    public delegate void OnLoginClickedEventHandler();
    public delegate void OnModeControlButtonClickedEventHandler();
    public delegate void OnStatsButtonClickedEventHandler();
    public delegate void OnPrintButtonClickedEventHandler();

    /// <summary>
    /// Toolbar of the source header page: login/logout, playback control, statistics and print
    /// buttons, and the update-mode label coloured by the data source's mode.
    /// </summary>
    public class ucORSFStatus : UserControl
    {
        public event OnLoginClickedEventHandler OnLoginClicked;
        public event OnModeControlButtonClickedEventHandler OnModeControlButtonClicked;
        public event OnStatsButtonClickedEventHandler OnStatsButtonClicked;
        public event OnPrintButtonClickedEventHandler OnPrintButtonClicked;

        private Button btnLogin;
        private Button btnModeControl;
        private Button btnStats;
        private Button btnPrint;
        public Label lblUpdateMode;

        private ORSFDataSource mDataSource;
        private IParameter mModeParam;

        public ucORSFStatus()
        {
            InitializeComponent();
            // Starts logged out, so playback and statistics stay disabled until the page reports a
            // login.
            OnLoginChange(false);
        }

        public ORSFDataSource DataSource
        {
            get { return mDataSource; }
            set
            {
                // The handler is removed from the previous parameter first. Otherwise the old
                // parameter would keep calling OnModeChange, and its delegate would keep this
                // control reachable.
                if (mModeParam != null)
                    mModeParam.Update -= OnModeChange;
                mDataSource = value;
                // A null data source, or one without that parameter, leaves the label as it is,
                // with no subscription.
                mModeParam = value == null ? null : value.GetParameter(@"src/UpdateMode");
                if (mModeParam != null)
                {
                    mModeParam.Update += OnModeChange;
                    // Called once by hand so the current mode shows without waiting for the next
                    // update. Passing null arguments is harmless because the handler uses neither.
                    OnModeChange(null, null);
                }
            }
        }

        public void OnLoginChange(bool loggedIn)
        {
            btnLogin.Text = loggedIn ? "Logout" : "Login";
            btnModeControl.Enabled = loggedIn;
            btnStats.Enabled = loggedIn;
        }

        private void OnModeChange(object sender, ParamUpdateEventArgs ea)
        {
            lblUpdateMode.Text = mDataSource.GetUpdateModeString();
            // Called directly as well as through TextChanged, because a mode change that produces
            // the same string raises no TextChanged.
            SetUpdateModeColors();
        }

        // The page also sets the label text (on a playback speed change); the colours follow it.
        private void lblUpdateMode_TextChanged(object sender, EventArgs e)
        {
            SetUpdateModeColors();
        }

        private void SetUpdateModeColors()
        {
            // Returns while no data source is set, for example when the page sets the label text
            // early; the label then keeps its current colours.
            if (mDataSource == null)
                return;
            lblUpdateMode.ForeColor = mDataSource.GetUpdateModeForeColor();
            lblUpdateMode.BackColor = mDataSource.GetUpdateModeBackColor();
        }

        private void btnLogin_Click(object sender, EventArgs e)
        {
            // ?.Invoke does nothing when no handler is attached.
            OnLoginClicked?.Invoke();
        }

        private void btnModeControl_Click(object sender, EventArgs e)
        {
            OnModeControlButtonClicked?.Invoke();
        }

        private void btnStats_Click(object sender, EventArgs e)
        {
            OnStatsButtonClicked?.Invoke();
        }

        private void btnPrint_Click(object sender, EventArgs e)
        {
            OnPrintButtonClicked?.Invoke();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                DataSource = null;
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.btnLogin = new Button();
            this.btnModeControl = new Button();
            this.btnStats = new Button();
            this.btnPrint = new Button();
            this.lblUpdateMode = new Label();
            this.SuspendLayout();

            this.btnLogin.Location = new Point(3, 3);
            this.btnLogin.Size = new Size(75, 23);
            this.btnLogin.Name = "btnLogin";
            this.btnLogin.Text = "Login";
            this.btnLogin.Click += new EventHandler(this.btnLogin_Click);

            this.btnModeControl.Location = new Point(84, 3);
            this.btnModeControl.Size = new Size(75, 23);
            this.btnModeControl.Name = "btnModeControl";
            this.btnModeControl.Text = "Playback";
            this.btnModeControl.Click += new EventHandler(this.btnModeControl_Click);

            this.btnStats.Location = new Point(165, 3);
            this.btnStats.Size = new Size(75, 23);
            this.btnStats.Name = "btnStats";
            this.btnStats.Text = "Statistics";
            this.btnStats.Click += new EventHandler(this.btnStats_Click);

            this.btnPrint.Location = new Point(246, 3);
            this.btnPrint.Size = new Size(75, 23);
            this.btnPrint.Name = "btnPrint";
            this.btnPrint.Text = "Print";
            this.btnPrint.Click += new EventHandler(this.btnPrint_Click);

            this.lblUpdateMode.Location = new Point(330, 3);
            this.lblUpdateMode.Size = new Size(150, 23);
            this.lblUpdateMode.Name = "lblUpdateMode";
            this.lblUpdateMode.TextAlign = ContentAlignment.MiddleCenter;
            this.lblUpdateMode.BorderStyle = BorderStyle.Fixed3D;
            this.lblUpdateMode.TextChanged += new EventHandler(this.lblUpdateMode_TextChanged);

            this.Controls.Add(this.btnLogin);
            this.Controls.Add(this.btnModeControl);
            this.Controls.Add(this.btnStats);
            this.Controls.Add(this.btnPrint);
            this.Controls.Add(this.lblUpdateMode);
            this.Name = "ucORSFStatus";
            this.Size = new Size(600, 29);
            this.ResumeLayout(false);
        }
    }
}
