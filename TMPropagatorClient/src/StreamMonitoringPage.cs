using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GALNONIX.TMPropagator.Monitoring;
using GALNONIX.Satmon.CoreLib;

namespace GALNONIX.TMPropagator
{
    public class StreamMonitoringPage : DisplayPageBase
    {
        private String streamName;
        private String gatewayName;
        private Timer _timer;
        private PropertyGrid _uc;


        // The default size for hosting.
        //
        Size _PreferredSize = new Size(440, 400);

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

            // Determine the stream name and gateway name from the document URL.
            //
            String query = sourceURL.Query;
            // A missing parameter gives an unsuccessful match whose group 1 is an empty string, so
            // the name becomes empty, not null.
            gatewayName = Uri.UnescapeDataString(new System.Text.RegularExpressions.Regex("gatewayName=([^&]*)").Match(query)?.Groups[1]?.ToString());
            streamName = Uri.UnescapeDataString(new System.Text.RegularExpressions.Regex("streamName=([^&]*)").Match(query)?.Groups[1]?.ToString());

            // Set the stream and gateway name on the tab page.
            //
            mPanel.Parent.Text = "Stream: " + streamName + ", Gateway: " + gatewayName;

            _uc = new PropertyGrid() { Dock = DockStyle.Fill, ToolbarVisible=false };
            mPanel.Controls.Add(_uc);

            mPanel.Resize += mPanel_Resize;

            _timer = new Timer();
            _timer.Interval = 1000;
            _timer.Tick += _timer_Tick;

            // Call once at start to populate the data.
            _timer_Tick(null, null);
            mPanel.ResumeLayout();
        }

        void mPanel_Resize(object sender, EventArgs e)
        {
            _uc.Left = 0;
            _uc.Top = 0;
            _uc.Width = mPanel.Width;
            _uc.Height = mPanel.Height;
        }

        // Retrieve the relevant stream data object and show it in the property grid.
        //
        void _timer_Tick(object sender, EventArgs e)
        {
            // Stopping during the tick keeps ticks from overlapping; the timer is restarted only
            // at the end.
            _timer.Stop();

            MonitoringData md = (DataSource as ORSFDataSource).MonitoringData;

            StreamHandlerData sh_data = null;
            // The monitoring data is locked while reading so another thread cannot change it
            // during the lookup.
            lock (md)
            {
                var g_data = md.GetGatewayData(gatewayName);
                // An unknown gateway shows nothing yet; the refresh goes on until it is known.
                if (g_data == null) { _timer.Start(); return; }
                sh_data = g_data.GetStreamData(streamName);
            }
            // A missing stream leaves the previously shown object in the grid.
            if (sh_data != null) _uc.SelectedObject = sh_data;

            _timer.Start();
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

        public override void OnClosing()
        {
            base.OnClosing();
            // Without stopping, ticks would keep querying monitoring data after the page closes.
            _timer.Stop();
        }
    }
}
