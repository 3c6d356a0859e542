using System;
using System.Drawing;
using System.Windows.Forms;
using GALNONIX.TMPropagator.Monitoring;
using GALNONIX.Satmon.CoreLib;

namespace GALNONIX.TMPropagator
{
    //
    // Displays the configuration of gateway output stream monitoring.
    //
    internal class GatewayMonitoringPage : DisplayPageBase
    {
        ucGatewayMonitoring _uc;

        // The default size for hosting.
        //
        Size _PreferredSize = new Size(703, 628);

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

            // Determine the gateway name using the document URL.
            //
            string gatewayName = null;
            string query = sourceURL.Query;
            if (!string.IsNullOrEmpty(query))
            {
                // The gateway name is everything after the first '='; a query with no '=' gives
                // IndexOf -1, so the whole query including '?' is taken.
                gatewayName = Uri.UnescapeDataString(query.Substring(query.IndexOf('=') + 1));
            }

            _uc = new ucGatewayMonitoring() { Top = 0, Left = 0, Kernel = this.mKernel };
            mPanel.Controls.Add(_uc);

            // Autoscroll is switched off once the control is added; OnResize then sizes the
            // control to the panel.
            mPanel.AutoScroll = false;
            mPanel.Resize += new EventHandler(OnResize);

            // Set the page title to the name of the gateway.
            mPanel.Parent.Text = "Gateway overview: " + gatewayName;

            // Set the datasource which is held in the gateway monitoring control.
            GatewayData gatewayData = (DataSource as ORSFDataSource).MonitoringData.GetGatewayData(gatewayName);
            // With no gateway data the binding source is left unset, but the control is still
            // initialised.
            if (gatewayData != null)
            {
                _uc.gatewayDataBindingSource.DataSource = gatewayData;
            }

            _uc.Initialize();
            mPanel.ResumeLayout();
        }

        // Handle the panel resizing to embed the custom control.
        //
        void OnResize(object sender, EventArgs e)
        {
            mPanel.SuspendLayout();
            _uc.Width = mPanel.Width;
            _uc.Height = mPanel.Height;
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
                // Call the cleanup of our timer event.
                //
                _uc.Cleanup();
            }
            base.Dispose(disposing);
        }
    }
}
