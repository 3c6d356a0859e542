using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GALNONIX.TMPropagator.Monitoring;
using GALNONIX.Satmon.CoreLib;

namespace GALNONIX.TMPropagator
{
    //
    // Displays log entries from a server or a gateway.
    //
    public class LogPage : DisplayPageBase
    {
        private Timer _timer;
        private String _serverName;
        private String _gatewayName;
        private DataGridView dgv;

        // The default size for hosting.
        //
        Size _PreferredSize = new Size(800, 400);

        // The default preferred size for hosting.
        //
        public override Size PreferredSize
        {
            get { return _PreferredSize; }
        }

        public override bool Resizable { get { return true; } }

        // A source document was specified.
        //
        public override void SetSourceDoc(byte[] bytes, Uri sourceURL)
        {
            // Disable datasource selectors because we're only interested in the local datasource.
            //
            DataSource = mKernel.DefaultDataSource as ORSFDataSource;

            mPanel.AutoScroll = true; // because user can resize window and drop controls off the edges

            mPanel.SuspendLayout();

            // Get the server name from the URL.
            //
            String query = sourceURL.Query;
            // Server and gateway names are both read; if both are present, the gateway title wins
            // but ticks use the server.
            _serverName = Uri.UnescapeDataString(new System.Text.RegularExpressions.Regex("serverName=([^&]*)").Match(query)?.Groups[1]?.ToString());
            if (!String.IsNullOrEmpty(_serverName)) mPanel.Parent.Text = _serverName + " log entries";

            // Alternatively, get the gateway name from the URL.
            //
            _gatewayName = Uri.UnescapeDataString(new System.Text.RegularExpressions.Regex("gatewayName=([^&]*)").Match(query)?.Groups[1]?.ToString());
            if (!String.IsNullOrEmpty(_gatewayName)) mPanel.Parent.Text = _gatewayName + " log entries";

            dgv = new DataGridView() { Left = 0, Top = 0, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
            mPanel.Controls.Add(dgv);

            mPanel.AutoScroll = false;

            mPanel.Resize += new EventHandler(OnResize);

            // Every second we check if datagrid needs reassigning to log entries list.
            //
            _timer = new Timer();
            _timer.Interval = 1000;
            _timer.Tick += _timer_Tick;

            // Call once at start to populate the data.
            _timer_Tick(null, null);
            mPanel.ResumeLayout();
        }

        // Check if new information in monitoring data.
        //
        void _timer_Tick(object sender, EventArgs e)
        {
            // The timer is stopped during the tick so a slow refresh cannot overlap the next one.
            _timer.Stop();

            MonitoringData md = (DataSource as ORSFDataSource).MonitoringData;

            List<LogEntry> logEntries = null;

            lock (md)
            {
                // By server
                //
                if (!String.IsNullOrEmpty(_serverName))
                {
                    ServerData server = md.GetServerData(_serverName);
                    // Entries are copied inside the lock so the grid binds to a snapshot, not to a
                    // list another thread may change.
                    if (server != null) logEntries = new List<LogEntry>(server.LogEntries);
                }

                // Or by gateway
                //
                else if (!String.IsNullOrEmpty(_gatewayName))
                {
                    GatewayData gateway = md.GetGatewayData(_gatewayName);
                    if (gateway != null) logEntries = new List<LogEntry>(gateway.LogEntries);
                }
            }

            // List was in newest-first order, presentation is opposite.
            //
            logEntries?.Reverse();

            // Scroll positions are saved because rebinding DataSource resets them every second.
            int h_pos = dgv.HorizontalScrollingOffset;
            int v_pos = dgv.FirstDisplayedScrollingRowIndex;
            dgv.DataSource = logEntries;
            // A value of -1 means no rows were shown, and assigning it would throw; a shorter list
            // keeps its last row in view.
            if (v_pos >= 0 && dgv.RowCount > 0) dgv.FirstDisplayedScrollingRowIndex = Math.Min(v_pos, dgv.RowCount - 1);
            dgv.HorizontalScrollingOffset = h_pos;
            dgv.ClearSelection(); // was the same row as the last time

            _timer.Start();
        }

        // Handle the panel resizing to embed the custom control.
        //
        void OnResize(object sender, EventArgs e)
        {
            mPanel.SuspendLayout();
            dgv.Width = mPanel.Width;
            dgv.Height = mPanel.Height;
            mPanel.ResumeLayout();
        }

        public override bool SupportsCopyToClipboard { get { return false; } }

        public override bool CanDoSnapshot()
        {
            return false;
        }

        public override string SnapshotSuffix()
        {
            return "png";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer may be null if no source document was ever set.
                _timer?.Stop();
            }
            base.Dispose(disposing);
        }
    }
}
