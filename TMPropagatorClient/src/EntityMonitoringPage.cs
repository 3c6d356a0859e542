using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GALNONIX.TMPropagator.Monitoring;
using GALNONIX.Satmon.CoreLib;

namespace GALNONIX.TMPropagator
{
    //
    // Displays the monitoring of an entity on a server.
    //
    public class EntityMonitoringPage : DisplayPageBase
    {
        // The server and entity for this monitoring page.
        //
        String serverName;
        String entityName;

        private ucEntityMonitoring _uc;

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

            // Determine the server name and entity name from the document URL.
            //
            String query = sourceURL.Query;
            // This page uses "server" and "entity" as query keys, unlike the serverName keys of
            // the other pages.
            serverName = Uri.UnescapeDataString(new System.Text.RegularExpressions.Regex("server=([^&]*)").Match(query)?.Groups[1]?.ToString());
            entityName = Uri.UnescapeDataString(new System.Text.RegularExpressions.Regex("entity=([^&]*)").Match(query)?.Groups[1]?.ToString());

            // Set the entity and server name on the tab page.
            mPanel.Parent.Text = "Entity: " + entityName + ", server " + serverName;

            _uc = new ucEntityMonitoring() { Entityname = entityName, Servername = serverName, Kernel = this.mKernel };
            mPanel.Controls.Add(_uc);

            mPanel.AutoScroll = false;

            // Filling the parent makes the panel follow the host size, which drives mPanel_Resize.
            mPanel.Dock = DockStyle.Fill;
            mPanel.Resize += mPanel_Resize;

            _uc.Initialize();
            mPanel.ResumeLayout();
        }

        void mPanel_Resize(object sender, EventArgs e)
        {
            _uc.Left = 0;
            _uc.Top = 0;
            _uc.Width = mPanel.Width;
            _uc.Height = mPanel.Height;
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
            // Cleanup is called on close so the control's own refresh stops.
            _uc.Cleanup();
        }

    }
}
