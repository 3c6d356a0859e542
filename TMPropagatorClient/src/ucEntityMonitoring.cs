/*
 * Control that shows one server's entity from the monitoring data of the kernel's default data
 * source, which must be an ORSFDataSource. Kernel, Servername and Entityname are set first.
 * Initialize then shows the data and starts a one-second timer whose ticks repeat RefreshData
 * until Cleanup stops it. The stream table has a name column followed by one column per
 * ServerStreamData property, filled through property descriptors.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using GALNONIX.TMPropagator.Monitoring;

namespace GALNONIX.TMPropagator
{
    /// <summary>
    /// Monitoring of one entity on one server: its EntityData in a property grid and its streams
    /// in a table, refreshed once a second from the monitoring data of the kernel's data source.
    /// </summary>
    public class ucEntityMonitoring : UserControl
    {
        private SplitContainer splitContainer;
        private PropertyGrid pgEntity;
        private DataGridView dgvStreams;
        private Timer _timer;

        // The stream columns after the name: the ServerStreamData properties.
        private PropertyDescriptorCollection _streamProperties = TypeDescriptor.GetProperties(typeof(ServerStreamData));

        public ucEntityMonitoring()
        {
            InitializeComponent();
        }

        public string Entityname { get; set; }

        public string Servername { get; set; }

        /// <summary>The kernel whose default data source holds the monitoring data.</summary>
        public GALNONIX.Satmon.MainForm Kernel { get; set; }

        /// <summary>Shows the entity and starts the refresh.</summary>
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

        private void RefreshData()
        {
            MonitoringData md = (Kernel.DefaultDataSource as ORSFDataSource).MonitoringData;
            EntityData entity = null;
            // The server and entity lookup runs under the MonitoringData lock. If either is
            // missing, the method returns and the display keeps its last contents.
            lock (md)
            {
                ServerData server = md.GetServerData(Servername);
                if (server != null) entity = server.GetEntityData(Entityname);
            }
            if (entity == null) return;

            // The EntityData object is updated in place, so the grid is only re-read.
            if (pgEntity.SelectedObject == entity) pgEntity.Refresh();
            else pgEntity.SelectedObject = entity;

            string[] names = entity.StreamNames;
            Array.Sort(names);
            // Rows are rebuilt only when the count changes; otherwise they are reused and
            // overwritten in place. For example, 3 streams growing to 4 clears the table and adds
            // 4 rows, while a renamed stream with an unchanged count just gets its new name in
            // cell 0 below.
            if (dgvStreams.Rows.Count != names.Length)
            {
                dgvStreams.Rows.Clear();
                foreach (string name in names)
                    dgvStreams.Rows.Add(name);
            }
            for (int i = 0; i < names.Length; i++)
            {
                ServerStreamData stream = entity.GetStreamData(names[i]);
                DataGridViewRow row = dgvStreams.Rows[i];
                row.Cells[0].Value = names[i];
                // Cell p + 1 is the column added for property p, because column 0 holds the stream
                // name.
                for (int p = 0; p < _streamProperties.Count; p++)
                    row.Cells[p + 1].Value = _streamProperties[p].GetValue(stream);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _timer.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.splitContainer = new SplitContainer();
            this.pgEntity = new PropertyGrid();
            this.dgvStreams = new DataGridView();
            this._timer = new Timer();
            this.SuspendLayout();

            this.splitContainer.Dock = DockStyle.Fill;
            this.splitContainer.Name = "splitContainer";
            this.splitContainer.Panel1.Controls.Add(this.pgEntity);
            this.splitContainer.Panel2.Controls.Add(this.dgvStreams);
            this.splitContainer.SplitterDistance = 320;

            this.pgEntity.Dock = DockStyle.Fill;
            this.pgEntity.Name = "pgEntity";
            this.pgEntity.ToolbarVisible = false;

            this.dgvStreams.Dock = DockStyle.Fill;
            this.dgvStreams.Name = "dgvStreams";
            this.dgvStreams.ReadOnly = true;
            this.dgvStreams.AllowUserToAddRows = false;
            this.dgvStreams.RowHeadersVisible = false;
            this.dgvStreams.Columns.Add("Stream", "Stream");
            foreach (PropertyDescriptor pd in _streamProperties)
                this.dgvStreams.Columns.Add(pd.Name, pd.DisplayName);

            this._timer.Interval = 1000;
            this._timer.Tick += new EventHandler(this._timer_Tick);

            this.Controls.Add(this.splitContainer);
            this.Name = "ucEntityMonitoring";
            this.Size = new Size(800, 400);
            this.ResumeLayout();
        }
    }
}
