/*
 * Read-only list of connection statistics for an ORSFDataSource. RefreshStats fills it when
 * DataSource is assigned and again on each one-second timer tick. Each statistic is a fixed row
 * created in InitializeComponent, and RefreshStats writes its value by index into that row's
 * second column.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace GALNONIX.TMPropagator
{
    /// <summary>
    /// Statistics of the data source connection, refreshed once a second.
    /// </summary>
    public class frmSourceStats : Form
    {
        private IContainer components;
        private ListView lvStats;
        private Timer tmrRefresh;

        private ORSFDataSource mDataSource;

        public frmSourceStats()
        {
            InitializeComponent();
        }

        public ORSFDataSource DataSource
        {
            get { return mDataSource; }
            set
            {
                mDataSource = value;
                RefreshStats();
            }
        }

        private void RefreshStats()
        {
            // The timer starts with the form, so ticks that arrive before a source is assigned do
            // nothing.
            if (mDataSource == null)
                return;
            // Row indexes 0 to 6 follow the order of the names added in InitializeComponent, so
            // adding or moving a statistic means changing both places. DateTime.MinValue shows as
            // blank, and Convert.ToString turns a null parameter value into an empty string.
            SetValue(0, mDataSource.ConnectionTime == DateTime.MinValue ? string.Empty : mDataSource.ConnectionTime.ToString("yyyy-MM-dd HH:mm:ss"));
            SetValue(1, mDataSource.TotalByteCount.ToString());
            SetValue(2, Convert.ToString(mDataSource.GetParameter(@"src/ByteRate").Value));
            SetValue(3, mDataSource.InputMessageQueueCount.ToString());
            SetValue(4, Convert.ToString(mDataSource.GetParameter(@"src/MaxInputQueueCount").Value));
            SetValue(5, mDataSource.OutstandingHistoryRequestCount.ToString());
            SetValue(6, Convert.ToString(mDataSource.GetParameter(@"src/RegisteredParamCount").Value));
        }

        private void SetValue(int row, string text)
        {
            lvStats.Items[row].SubItems[1].Text = text;
        }

        private void tmrRefresh_Tick(object sender, EventArgs e)
        {
            RefreshStats();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new Container();
            this.lvStats = new ListView();
            this.tmrRefresh = new Timer(this.components);
            this.SuspendLayout();

            this.lvStats.Dock = DockStyle.Fill;
            this.lvStats.View = View.Details;
            this.lvStats.FullRowSelect = true;
            this.lvStats.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            this.lvStats.Name = "lvStats";
            this.lvStats.Columns.Add("Statistic", 200);
            this.lvStats.Columns.Add("Value", 150);
            foreach (string name in new string[] {
                "Connection time (UTC)",
                "Total bytes received",
                "Byte rate (bytes/s)",
                "Input message queue",
                "Max. input message queue",
                "Outstanding history requests",
                "Registered parameters" })
            {
                this.lvStats.Items.Add(new ListViewItem(new string[] { name, string.Empty }));
            }

            this.tmrRefresh.Interval = 1000;
            this.tmrRefresh.Enabled = true;
            this.tmrRefresh.Tick += new EventHandler(this.tmrRefresh_Tick);

            this.ClientSize = new Size(360, 170);
            this.Controls.Add(this.lvStats);
            this.Name = "frmSourceStats";
            this.Text = "Data Source Statistics";
            this.ResumeLayout(false);
        }
    }
}
