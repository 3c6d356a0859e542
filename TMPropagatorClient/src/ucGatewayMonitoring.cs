/*
 * Shows one gateway's usage figures, server endpoints and stream handlers, read from the
 * GatewayData set as gatewayDataBindingSource's DataSource. Initialize draws them once and starts
 * a one-second timer whose ticks call RefreshData again. Cleanup stops the timer, and Dispose
 * releases it. The name, CPU and memory labels follow the binding source through data bindings,
 * the endpoints grid is bound to the gateway's list, and the stream-handler grid is filled cell by
 * cell. Double-clicking a stream row or pressing Log builds a page address and has Kernel load it,
 * so Kernel must be set before either is used.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GALNONIX.TMPropagator.Monitoring;

namespace GALNONIX.TMPropagator
{
    /// <summary>
    /// Overview of one gateway: its usage figures, its server endpoints and its stream handlers,
    /// refreshed once a second from the GatewayData in gatewayDataBindingSource. Double-clicking a
    /// stream handler opens its stream page, the Log button the gateway's log page.
    /// </summary>
    public class ucGatewayMonitoring : UserControl
    {
        public BindingSource gatewayDataBindingSource;

        private Label lblNameCaption;
        private Label lblName;
        private Label lblCpuCaption;
        private Label lblCpu;
        private Label lblMemCaption;
        private Label lblMem;
        private Button btnLog;
        private GroupBox grpServerEndpoints;
        private DataGridView dgvServerEndpoints;
        private GroupBox grpStreamHandlers;
        private DataGridView dgvStreamHandlers;
        private Timer _timer;

        public ucGatewayMonitoring()
        {
            InitializeComponent();
        }

        /// <summary>The kernel that opens the stream and log pages.</summary>
        public GALNONIX.Satmon.MainForm Kernel { get; set; }

        /// <summary>
        /// Null until the binding source holds a GatewayData. The designer gives it
        /// typeof(GatewayData), a Type object, which the as cast turns into null.
        /// </summary>
        private GatewayData Gateway => gatewayDataBindingSource.DataSource as GatewayData;

        /// <summary>Shows the figures and starts the refresh.</summary>
        public void Initialize()
        {
            RefreshData();
            _timer.Start();
        }

        /// <summary>Stops the refresh.</summary>
        public void Cleanup()
        {
            _timer.Stop();
        }

        private void _timer_Tick(object sender, EventArgs e)
        {
            RefreshData();
        }

        // The GatewayData object is updated in place by each monitoring update, so the bound
        // labels are re-read and the lists taken again.
        private void RefreshData()
        {
            // ResetCurrentItem makes the bound labels read the current item's properties again. A
            // null gateway then leaves both grids untouched.
            gatewayDataBindingSource.ResetCurrentItem();
            GatewayData gateway = Gateway;
            if (gateway == null) return;

            // The first visible row is saved and set again after the grid is rebound, so the
            // user's scroll position survives each tick. -1, meaning no rows are shown, is not
            // restored.
            int v_pos = dgvServerEndpoints.FirstDisplayedScrollingRowIndex;
            dgvServerEndpoints.DataSource = gateway.ServerEndpoints;
            if (v_pos >= 0) dgvServerEndpoints.FirstDisplayedScrollingRowIndex = v_pos;

            List<string> names = gateway.GetStreamHandlerNames().ToList();
            // Rows are rebuilt only when the count changes, and otherwise overwritten in place.
            // Names are written on every pass, so a list of the same length with other names still
            // shows correctly.
            if (dgvStreamHandlers.Rows.Count != names.Count)
            {
                dgvStreamHandlers.Rows.Clear();
                foreach (string name in names)
                    dgvStreamHandlers.Rows.Add(name);
            }
            for (int i = 0; i < names.Count; i++)
            {
                StreamHandlerData sh = gateway.GetStreamData(names[i]);
                DataGridViewRow row = dgvStreamHandlers.Rows[i];
                row.Cells[0].Value = names[i];
                row.Cells[1].Value = sh.Type;
                row.Cells[2].Value = sh.Status;
                row.Cells[3].Value = sh.MessageRate;
                row.Cells[4].Value = sh.SentMessages;
            }
        }

        private void dgvStreamHandlers_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || Gateway == null) return;
            string streamName = (string)dgvStreamHandlers.Rows[e.RowIndex].Cells[0].Value;
            // For example, gateway GW1 and stream S2 give
            // StreamMonitoring.xml?gatewayName=GW1&streamName=S2.
            OpenPage("StreamMonitoring.xml?gatewayName=" + Gateway.name + "&streamName=" + streamName);
        }

        private void btnLog_Click(object sender, EventArgs e)
        {
            if (Gateway == null) return;
            OpenPage("Log.xml?gatewayName=" + Gateway.name);
        }

        // The monitoring page documents sit in the kernel's default page folder.
        private void OpenPage(string page)
        {
            Kernel.LoadDoc(new Uri(Kernel.DefaultPageBaseURL, page));
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is disposed here because it is a component, not a child control, so
            // base.Dispose does not reach it.
            if (disposing)
                _timer.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.gatewayDataBindingSource = new BindingSource();
            this.lblNameCaption = new Label();
            this.lblName = new Label();
            this.lblCpuCaption = new Label();
            this.lblCpu = new Label();
            this.lblMemCaption = new Label();
            this.lblMem = new Label();
            this.btnLog = new Button();
            this.grpServerEndpoints = new GroupBox();
            this.dgvServerEndpoints = new DataGridView();
            this.grpStreamHandlers = new GroupBox();
            this.dgvStreamHandlers = new DataGridView();
            this._timer = new Timer();
            this.SuspendLayout();

            this.gatewayDataBindingSource.DataSource = typeof(GatewayData);

            this.lblNameCaption.Location = new Point(3, 6);
            this.lblNameCaption.Size = new Size(110, 20);
            this.lblNameCaption.Text = "Gateway:";
            this.lblName.Location = new Point(120, 6);
            this.lblName.Size = new Size(200, 20);
            this.lblName.Name = "lblName";
            this.lblName.DataBindings.Add(new Binding("Text", this.gatewayDataBindingSource, "name", true));

            this.lblCpuCaption.Location = new Point(3, 28);
            this.lblCpuCaption.Size = new Size(110, 20);
            this.lblCpuCaption.Text = "CPU usage (%):";
            this.lblCpu.Location = new Point(120, 28);
            this.lblCpu.Size = new Size(100, 20);
            this.lblCpu.Name = "lblCpu";
            this.lblCpu.DataBindings.Add(new Binding("Text", this.gatewayDataBindingSource, "CpuUsage", true, DataSourceUpdateMode.Never, null, "0.0"));

            this.lblMemCaption.Location = new Point(3, 50);
            this.lblMemCaption.Size = new Size(110, 20);
            this.lblMemCaption.Text = "Memory (MB):";
            this.lblMem.Location = new Point(120, 50);
            this.lblMem.Size = new Size(100, 20);
            this.lblMem.Name = "lblMem";
            this.lblMem.DataBindings.Add(new Binding("Text", this.gatewayDataBindingSource, "MemUsage", true));

            this.btnLog.Location = new Point(340, 6);
            this.btnLog.Size = new Size(75, 23);
            this.btnLog.Name = "btnLog";
            this.btnLog.Text = "Log";
            this.btnLog.Click += new EventHandler(this.btnLog_Click);

            this.grpServerEndpoints.Location = new Point(3, 76);
            this.grpServerEndpoints.Size = new Size(694, 250);
            this.grpServerEndpoints.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.grpServerEndpoints.Text = "Server endpoints";
            this.grpServerEndpoints.Controls.Add(this.dgvServerEndpoints);

            this.dgvServerEndpoints.Dock = DockStyle.Fill;
            this.dgvServerEndpoints.Name = "dgvServerEndpoints";
            this.dgvServerEndpoints.ReadOnly = true;
            this.dgvServerEndpoints.AllowUserToAddRows = false;
            this.dgvServerEndpoints.RowHeadersVisible = false;

            this.grpStreamHandlers.Location = new Point(3, 332);
            this.grpStreamHandlers.Size = new Size(694, 290);
            this.grpStreamHandlers.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.grpStreamHandlers.Text = "Stream handlers (double-click for details)";
            this.grpStreamHandlers.Controls.Add(this.dgvStreamHandlers);

            this.dgvStreamHandlers.Dock = DockStyle.Fill;
            this.dgvStreamHandlers.Name = "dgvStreamHandlers";
            this.dgvStreamHandlers.ReadOnly = true;
            this.dgvStreamHandlers.AllowUserToAddRows = false;
            this.dgvStreamHandlers.RowHeadersVisible = false;
            this.dgvStreamHandlers.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            this.dgvStreamHandlers.Columns.Add("Name", "Name");
            this.dgvStreamHandlers.Columns.Add("Type", "Type");
            this.dgvStreamHandlers.Columns.Add("Status", "Status");
            this.dgvStreamHandlers.Columns.Add("MessageRate", "Message rate");
            this.dgvStreamHandlers.Columns.Add("SentMessages", "Messages sent");
            this.dgvStreamHandlers.CellDoubleClick += new DataGridViewCellEventHandler(this.dgvStreamHandlers_CellDoubleClick);

            this._timer.Interval = 1000;
            this._timer.Tick += new EventHandler(this._timer_Tick);

            this.Controls.Add(this.lblNameCaption);
            this.Controls.Add(this.lblName);
            this.Controls.Add(this.lblCpuCaption);
            this.Controls.Add(this.lblCpu);
            this.Controls.Add(this.lblMemCaption);
            this.Controls.Add(this.lblMem);
            this.Controls.Add(this.btnLog);
            this.Controls.Add(this.grpServerEndpoints);
            this.Controls.Add(this.grpStreamHandlers);
            this.Name = "ucGatewayMonitoring";
            this.Size = new Size(700, 625);
            this.ResumeLayout(false);
        }
    }
}
