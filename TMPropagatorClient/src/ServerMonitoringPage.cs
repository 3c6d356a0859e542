using System;
using System.Drawing;
using System.Windows.Forms;
using GALNONIX.TMPropagator.Monitoring;
using GALNONIX.Satmon.CoreLib;

namespace GALNONIX.TMPropagator
{
    //
    // Displays the monitoring data of a server (ServerMonitoring.xml?serverName=...).
    //
    public class ServerMonitoringPage : DisplayPageBase
    {
        private String serverName;
        private Timer _timer;
        private PropertyGrid _uc;

        // The default size for hosting.
        //
        Size _PreferredSize = new Size(440, 400);

        public override Size PreferredSize
        {
            get { return _PreferredSize; }
        }

        public override bool Resizable { get { return true; } }

        public override void SetSourceDoc(byte[] bytes, Uri sourceURL)
        {
            // Only the local datasource holds the monitoring data.
            //
            DataSource = mKernel.DefaultDataSource as ORSFDataSource;

            serverName = Uri.UnescapeDataString(new System.Text.RegularExpressions.Regex("serverName=([^&]*)").Match(sourceURL.Query).Groups[1].ToString());

            mPanel.Parent.Text = "Server: " + serverName;

            _uc = new PropertyGrid() { Dock = DockStyle.Fill, ToolbarVisible = false };
            mPanel.Controls.Add(_uc);

            _timer = new Timer();
            _timer.Interval = 1000;
            _timer.Tick += _timer_Tick;

            // Call once at start to populate the data.
            _timer_Tick(null, null);
        }

        // Shows the server's data object in the property grid; it is updated in place, so the
        // grid is re-read every second.
        //
        void _timer_Tick(object sender, EventArgs e)
        {
            _timer.Stop();

            MonitoringData md = (DataSource as ORSFDataSource).MonitoringData;

            ServerData serverData;
            lock (md)
            {
                serverData = md.GetServerData(serverName);
            }
            if (serverData != null)
            {
                if (_uc.SelectedObject == serverData) _uc.Refresh();
                else _uc.SelectedObject = serverData;
            }

            _timer.Start();
        }

        public override void OnClosing()
        {
            base.OnClosing();
            _timer.Stop();
        }
    }
}
