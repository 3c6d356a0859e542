using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GALNONIX.TMPropagator.Monitoring;
using GALNONIX.Satmon.CoreLib;

namespace GALNONIX.TMPropagator
{
    public class ClientsPage : DisplayPageBase
    {
        private Timer _timer;
        private string serverName;
        private DataGridView dgvClients;

        // The default size for hosting.
        //
        Size _PreferredSize = new Size(800, 400);

        // The default preferred size for hosting.
        //
        public override Size PreferredSize { get { return _PreferredSize; } }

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
            string query = sourceURL.Query;
            this.serverName = Uri.UnescapeDataString(new System.Text.RegularExpressions.Regex("serverName=([^&]*)").Match(query)?.Groups[1]?.ToString());
            mPanel.Parent.Text = this.serverName + " clients";

            this.dgvClients = new DataGridView() { Left = 0, Top = 0, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };

            mPanel.Controls.Add(this.dgvClients);

            mPanel.AutoScroll = false;

            // Ensures the size of the grid is maintained in-step with the mPanel.
            //
            mPanel.Resize += new EventHandler(OnResize);

            // Timer to check for activity every second
            //
            _timer = new Timer();
            _timer.Interval = 1000;
            _timer.Tick += _timer_Tick;
            
            // Call once at start to populate the data.
            _timer_Tick(null, null);
            mPanel.ResumeLayout();
        }
        void _timer_Tick(object sender, EventArgs e)
        {
            _timer.Stop();

            MonitoringData md = (DataSource as ORSFDataSource).MonitoringData;
            ClientData[] clients;

            lock (md)
            {
                var server = md.GetServerData(serverName);
                // An unknown server shows nothing yet; the refresh goes on until it is known.
                if (server == null) { _timer.Start(); return; }
                // The clients are copied to an array under the lock so binding does not see
                // concurrent changes.
                clients = server.Clients.ToArray();
            }

            int h_pos = this.dgvClients.HorizontalScrollingOffset;
            // The scroll position is kept across rebinding so the view does not jump back to the
            // top every second.
            int v_pos = this.dgvClients.FirstDisplayedScrollingRowIndex;

            this.dgvClients.DataSource = clients;
            // A shorter list keeps its last row in view.
            if (v_pos >= 0 && this.dgvClients.RowCount > 0) this.dgvClients.FirstDisplayedScrollingRowIndex = Math.Min(v_pos, this.dgvClients.RowCount - 1);
            this.dgvClients.HorizontalScrollingOffset = h_pos;
            this.dgvClients.ClearSelection(); // was the same row as the last time

            _timer.Start();
        }

        // Handle the panel resizing to embed the custom control.
        //
        void OnResize(object sender, EventArgs e)
        {
            mPanel.SuspendLayout();
            this.dgvClients.Width = mPanel.Width;
            this.dgvClients.Height = mPanel.Height;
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
