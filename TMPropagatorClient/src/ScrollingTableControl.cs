using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using GALNONIX.Satmon.CoreLib;
using GALNONIX.TMPropagator.Authorisation;
using GALNONIX.TMPropagator.Controls.Filters;
using GALNONIX.TMPropagator.TcHistory;

namespace GALNONIX.TMPropagator
{
    /// <summary>
    /// The table of a ScrollingTablePage: a filter selector with its buttons above a virtual-mode
    /// grid of packets, newest first. A page with a ParameterId shows the packets of a packet cache
    /// that the server keeps for the selected filter; a page without one (0) shows the data
    /// source's telecommand history up to the current time, passed through the selected filter.
    /// Double-clicking a packet row shows or hides its parameter rows, which are drawn across the
    /// row from the page's GetParameterStrings.
    /// </summary>
    public class ScrollingTableControl : UserControl
    {
        // The packets kept: at most this many, no older than the lookback before the current time.
        private const int MaxPacketCount = 1000;
        private static readonly TimeSpan LookbackPeriod = TimeSpan.FromDays(1);

        private readonly ScrollingTablePage _page;

        public DataGridView dgvPackets;
        private FlowLayoutPanel pnlTop;
        private Label lblFilter;
        private ComboBox cmbFilter;
        private Button btnNewFilter;
        private Button btnEditFilter;
        private Button btnCopyFilter;
        private Button btnPrevious;
        private Button btnCopyToClipboard;

        // Predefined filters first, then the local ones.
        private List<PacketFilter> _filters = new List<PacketFilter>();
        // Newest first; a packet the user may not see is an UnauthorizedPacket.
        private List<Packet> _packets = new List<Packet>();
        // What each grid row shows: a packet, one of its parameters or the placeholder of a hidden one.
        private List<object> _rows = new List<object>();
        // The packets whose parameter rows are shown, by their keys (updates bring new objects).
        private HashSet<Tuple<DateTime, DateTime, uint>> _expanded = new HashSet<Tuple<DateTime, DateTime, uint>>();
        private string _cacheId;
        private IParameter _loggedInParam;
        private IParameter _timeParam;

        /// <summary>The packet kind of the server's packet cache (e.g. int.MaxValue = on-board events); 0 for telecommands.</summary>
        public int ParameterId { get; set; }

        /// <summary>The file of the user's local filters, e.g. @"\local_event_filters.xml".</summary>
        public string LocalFilterFilename { get; set; }

        /// <summary>Where the parameter name starts, from the left of the first column.</summary>
        public int ParameterNameOffset { get; set; } = 20;

        /// <summary>The width of each parameter sub-column (name, description, ...).</summary>
        public int[] ParameterColumnWidths { get; set; }

        public Color ParameterNameColour { get; set; } = Color.DarkBlue;
        public Color ParameterTextColour { get; set; } = Color.Black;
        public Color ParameterBackgroundColour { get; set; } = Color.LightYellow;

        public ScrollingTableControl(ScrollingTablePage page)
        {
            _page = page;
            ParameterColumnWidths = new int[page.ParamColumnCount];
            for (int i = 0; i < ParameterColumnWidths.Length; i++)
                ParameterColumnWidths[i] = i == 0 ? 150 : (i == 1 ? 250 : 100);
            InitializeComponent();
        }

        private ORSFDataSource DataSource => (ORSFDataSource)_page.DataSource;

        private PacketFilter SelectedFilter => cmbFilter.SelectedItem as PacketFilter;

        public DataGridViewColumn AddColumn(string headerText, string name, string toolTip)
        {
            var col = new DataGridViewTextBoxColumn();
            col.HeaderText = headerText;
            col.Name = name;
            col.ToolTipText = toolTip;
            col.SortMode = DataGridViewColumnSortMode.NotSortable;
            dgvPackets.Columns.Add(col);
            return col;
        }

        public IEnumerable<string> GetColumnHeaders()
        {
            return dgvPackets.Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText);
        }

        public object GetRowObject(int rowIndex)
        {
            return _rows[rowIndex];
        }

        /// <summary>
        /// Fills the filter selector with the predefined filters and the user's local ones, starts
        /// following the rows' source and selects the first filter.
        /// </summary>
        internal void Start(List<PacketFilter> predefinedFilters)
        {
            _filters.AddRange(predefinedFilters);
            _filters.AddRange(LoadLocalFilters());
            cmbFilter.Items.AddRange(_filters.ToArray());

            if (ParameterId != 0)
            {
                DataSource.PacketCacheUpdateArrived += OnPacketCacheUpdate;
                // A page opened before the login gets its packet cache at the login.
                _loggedInParam = DataSource.GetParameter("src/LoggedIn");
                _loggedInParam.Update += OnLoggedInUpdate;
            }
            else
            {
                DataSource.CommandHistoryCache.Updated += OnCommandsUpdated;
                // The commands shown end at the current time, so they follow the clock too.
                _timeParam = DataSource.GetParameter("src/CurrentTime");
                _timeParam.Update += OnTimeUpdate;
            }

            if (cmbFilter.Items.Count > 0)
                cmbFilter.SelectedIndex = 0;
            else
                ApplySelectedFilter();
        }

        /// <summary>Stops following the rows' source; the server drops the packet cache.</summary>
        internal void Close()
        {
            if (ParameterId != 0)
            {
                DataSource.PacketCacheUpdateArrived -= OnPacketCacheUpdate;
                _loggedInParam.Update -= OnLoggedInUpdate;
                // After a logout the server has dropped the session's caches itself.
                if (_cacheId != null && DataSource.IsLoggedIn)
                    DataSource.DisposePacketHistoryCache(_cacheId);
                _cacheId = null;
            }
            else
            {
                DataSource.CommandHistoryCache.Updated -= OnCommandsUpdated;
                _timeParam.Update -= OnTimeUpdate;
            }
        }

        #region rows

        /// <summary>
        /// Shows the rows of the selected filter: a new packet cache on the server (the old one is
        /// dropped; none before the login), or the telecommand history passed through the filter.
        /// </summary>
        private void ApplySelectedFilter()
        {
            PacketFilter filter = SelectedFilter;
            btnEditFilter.Enabled = filter != null && filter.IsLocal;
            btnCopyFilter.Enabled = filter != null;

            if (ParameterId != 0)
            {
                if (_cacheId != null && DataSource.IsLoggedIn)
                    DataSource.DisposePacketHistoryCache(_cacheId);
                _cacheId = null;
                _packets.Clear();
                RebuildRows();
                if (DataSource.IsLoggedIn)
                    _cacheId = DataSource.CreatePacketCacheOnServer(ParameterId, MaxPacketCount, LookbackPeriod, filter);
            }
            else
            {
                RefreshCommands();
            }
        }

        /// <summary>The cache's packets replace the rows; each update carries the whole cache.</summary>
        private void OnPacketCacheUpdate(string cacheId, byte[][] packets)
        {
            if (cacheId != _cacheId)
                return;

            _packets = packets.Select(blob => Authorised(Packet.FromBlob(blob, ParameterId))).ToList();
            _packets.Sort((a, b) => b.CompareTo(a));
            RebuildRows();
        }

        private void OnLoggedInUpdate(object sender, ParamUpdateEventArgs ea)
        {
            if (DataSource.IsLoggedIn && _cacheId == null)
                ApplySelectedFilter();
        }

        private void OnCommandsUpdated(object sender, EventArgs ea)
        {
            RefreshCommands();
        }

        private void OnTimeUpdate(object sender, ParamUpdateEventArgs ea)
        {
            RefreshCommands();
        }

        /// <summary>
        /// The commands of the lookback period up to the current time that pass the filter,
        /// newest first. Nothing is shown before the first clock message sets the time.
        /// </summary>
        private void RefreshCommands()
        {
            DateTime now = DataSource.CurrentSampleTime;
            if (now == DateTime.MinValue)
                return;

            PacketFilter filter = SelectedFilter;
            Telecommand[] commands = DataSource.CommandHistoryCache.GetHistory(new TimePeriod(now - LookbackPeriod, now), false);
            _packets = commands.Where(tc => filter == null || filter.Apply(tc)).Select(tc => Authorised(tc)).ToList();
            RebuildRows();
        }

        /// <summary>A packet that none of the user's roles gives access to is shown as UnauthorizedPacket.</summary>
        private Packet Authorised(Packet packet)
        {
            if (DataSource.GetUserAccessToPacket(packet) == AccessType.None)
                return new UnauthorizedPacket(packet);
            return packet;
        }

        private static Tuple<DateTime, DateTime, uint> Key(Packet packet)
        {
            return Tuple.Create(packet.filingTime, packet.createTime, packet.createId);
        }

        /// <summary>
        /// One row per packet, followed by its parameters when it is expanded. Without full access
        /// (spectrum only) each parameter is the placeholder.
        /// </summary>
        private void RebuildRows()
        {
            _rows.Clear();
            foreach (Packet packet in _packets)
            {
                _rows.Add(packet);
                if (packet.ParamCount > 0 && _expanded.Contains(Key(packet)))
                {
                    bool hidden = DataSource.GetUserAccessToPacket(packet) != AccessType.Full;
                    foreach (object parameter in packet.Parameters)
                        _rows.Add(hidden ? ORSFDataSource.UnauthorizedParameterPlaceholder : parameter);
                }
            }
            dgvPackets.RowCount = _rows.Count;
            dgvPackets.Invalidate();
        }

        private void dgvPackets_CellValueNeeded(object sender, DataGridViewCellValueEventArgs e)
        {
            if (e.RowIndex >= _rows.Count)
                return;
            object row = _rows[e.RowIndex];
            if (row is UnauthorizedPacket)
                e.Value = e.ColumnIndex == 0 ? "Not authorised" : null;
            else
                e.Value = _page.CellValue(row, e);
        }

        private void dgvPackets_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= _rows.Count)
                return;
            object row = _rows[e.RowIndex];
            if (row is UnauthorizedPacket)
                e.CellStyle.ForeColor = Color.Gray;
            else if (row is Packet)
                _page.FormatCell(dgvPackets, row, e);
            else
                e.CellStyle.BackColor = ParameterBackgroundColour;
        }

        /// <summary>Parameter rows get only their background here; RowPostPaint draws their text.</summary>
        private void dgvPackets_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.RowIndex >= _rows.Count || _rows[e.RowIndex] is Packet)
                return;
            e.PaintBackground(e.ClipBounds, false);
            e.Handled = true;
        }

        /// <summary>
        /// Draws "+" or "-" in the header of a packet row that has parameters, and the text of a
        /// parameter row across the row.
        /// </summary>
        private void dgvPackets_RowPostPaint(object sender, DataGridViewRowPostPaintEventArgs e)
        {
            if (e.RowIndex >= _rows.Count)
                return;
            object row = _rows[e.RowIndex];
            Rectangle bounds = e.RowBounds;
            var packet = row as Packet;
            if (packet != null)
            {
                if (packet.ParamCount > 0)
                {
                    string glyph = _expanded.Contains(Key(packet)) ? "-" : "+";
                    TextRenderer.DrawText(e.Graphics, glyph, dgvPackets.Font,
                        new Rectangle(bounds.Left, bounds.Top, dgvPackets.RowHeadersWidth, bounds.Height), Color.Black);
                }
                return;
            }

            List<Tuple<string, int, int, StringAlignment, Color>> strings;
            if (row == ORSFDataSource.UnauthorizedParameterPlaceholder)
                strings = new List<Tuple<string, int, int, StringAlignment, Color>>
                {
                    Tuple.Create("Not authorised", ParameterNameOffset, ParameterColumnWidths.Sum(), StringAlignment.Near, ParameterTextColour)
                };
            else
                strings = _page.ParameterStrings(row);

            int left = bounds.Left + dgvPackets.RowHeadersWidth;
            int x0 = left - dgvPackets.HorizontalScrollingOffset;
            e.Graphics.SetClip(new Rectangle(left, bounds.Top, bounds.Width - dgvPackets.RowHeadersWidth, bounds.Height));
            using (var format = new StringFormat(StringFormatFlags.NoWrap))
            {
                format.LineAlignment = StringAlignment.Center;
                format.Trimming = StringTrimming.EllipsisCharacter;
                foreach (var s in strings)
                {
                    format.Alignment = s.Item4;
                    using (var brush = new SolidBrush(s.Item5))
                        e.Graphics.DrawString(s.Item1 ?? string.Empty, dgvPackets.Font, brush,
                            new RectangleF(x0 + s.Item2, bounds.Top, s.Item3, bounds.Height), format);
                }
            }
            e.Graphics.ResetClip();
        }

        /// <summary>Double-clicking a packet row with parameters shows or hides them.</summary>
        private void dgvPackets_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= _rows.Count)
                return;
            var packet = _rows[e.RowIndex] as Packet;
            if (packet == null || packet.ParamCount == 0)
                return;
            var key = Key(packet);
            if (!_expanded.Remove(key))
                _expanded.Add(key);
            RebuildRows();
        }

        #endregion rows

        #region filters

        // The name carries a leading backslash for joining to a folder; the kernel joins the
        // plain name to the folder of the user's local files.
        private string LocalFileName => LocalFilterFilename.TrimStart('\\');

        private List<PacketFilter> LoadLocalFilters()
        {
            XDocument doc = _page.mKernel.LoadLocalFile(LocalFileName);
            if (doc == null)
                return new List<PacketFilter>();
            List<PacketFilter> filters = _page.ReadFilters(doc.Root);
            foreach (PacketFilter filter in filters)
                filter.IsLocal = true;
            return filters;
        }

        /// <summary>The local filters are kept as the Filter elements that predefined filters use.</summary>
        private void SaveLocalFilters()
        {
            var root = new XElement("LocalFilters");
            foreach (PacketFilter filter in _filters.Where(f => f.IsLocal))
            {
                XElement elem = filter.ToXml();
                elem.Name = "Filter";
                root.Add(elem);
            }
            _page.mKernel.SaveLocalFile(new XDocument(root), LocalFileName);
        }

        /// <summary>
        /// Shows the page's filter dialog for the filter (null: a new one); the filter it returns
        /// on OK, else null.
        /// </summary>
        private PacketFilter ShowFilterDialog(PacketFilter filter, bool isEditing)
        {
            using (Form dlg = _page.CreateFilterDialog())
            {
                var filterDialog = (IPacketFilterDialog)dlg;
                filterDialog.ExistingFilterNames = _filters.Select(f => f.Name).ToArray();
                filterDialog.IsEditing = isEditing;
                filterDialog.Filter = filter;
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return null;
                return filterDialog.Filter;
            }
        }

        private void AddLocalFilter(PacketFilter filter)
        {
            filter.IsLocal = true;
            _filters.Add(filter);
            cmbFilter.Items.Add(filter);
            SaveLocalFilters();
            cmbFilter.SelectedItem = filter;
        }

        private void btnNewFilter_Click(object sender, EventArgs e)
        {
            PacketFilter filter = ShowFilterDialog(null, false);
            if (filter != null)
                AddLocalFilter(filter);
        }

        /// <summary>A copy of the selected filter (predefined or local) becomes a new local filter.</summary>
        private void btnCopyFilter_Click(object sender, EventArgs e)
        {
            PacketFilter filter = ShowFilterDialog(SelectedFilter.Clone(), false);
            if (filter != null)
                AddLocalFilter(filter);
        }

        /// <summary>Only local filters can be edited; the name stays.</summary>
        private void btnEditFilter_Click(object sender, EventArgs e)
        {
            if (ShowFilterDialog(SelectedFilter, true) != null)
            {
                SaveLocalFilters();
                ApplySelectedFilter();
            }
        }

        private void cmbFilter_SelectedIndexChanged(object sender, EventArgs e)
        {
            ApplySelectedFilter();
        }

        #endregion filters

        /// <summary>
        /// Steps the data source's time back to the packet before the newest one shown (the server
        /// moves its clock), or to the previous command's release time.
        /// </summary>
        private void btnPrevious_Click(object sender, EventArgs e)
        {
            if (ParameterId != 0)
            {
                if (_cacheId != null && _packets.Count > 0)
                    DataSource.SetPreviousPacketTime(_cacheId, _packets[0].filingTime);
            }
            else
            {
                DataSource.CommandHistoryCache.SetTimeToPreviousCommand();
            }
        }

        private void btnCopyToClipboard_Click(object sender, EventArgs e)
        {
            Clipboard.SetText(_page.ClipboardText(dgvPackets));
        }

        private void InitializeComponent()
        {
            this.pnlTop = new FlowLayoutPanel();
            this.lblFilter = new Label();
            this.cmbFilter = new ComboBox();
            this.btnNewFilter = new Button();
            this.btnEditFilter = new Button();
            this.btnCopyFilter = new Button();
            this.btnPrevious = new Button();
            this.btnCopyToClipboard = new Button();
            this.dgvPackets = new DataGridView();
            ((System.ComponentModel.ISupportInitialize)(this.dgvPackets)).BeginInit();
            this.pnlTop.SuspendLayout();
            this.SuspendLayout();
            //
            // pnlTop
            //
            this.pnlTop.Dock = DockStyle.Top;
            this.pnlTop.Height = 30;
            this.pnlTop.Name = "pnlTop";
            this.pnlTop.Controls.Add(this.lblFilter);
            this.pnlTop.Controls.Add(this.cmbFilter);
            this.pnlTop.Controls.Add(this.btnNewFilter);
            this.pnlTop.Controls.Add(this.btnEditFilter);
            this.pnlTop.Controls.Add(this.btnCopyFilter);
            this.pnlTop.Controls.Add(this.btnPrevious);
            this.pnlTop.Controls.Add(this.btnCopyToClipboard);
            //
            // lblFilter
            //
            this.lblFilter.AutoSize = true;
            this.lblFilter.Margin = new Padding(3, 7, 3, 0);
            this.lblFilter.Name = "lblFilter";
            this.lblFilter.Text = "Filter:";
            //
            // cmbFilter
            //
            this.cmbFilter.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbFilter.Name = "cmbFilter";
            this.cmbFilter.Width = 200;
            this.cmbFilter.SelectedIndexChanged += new EventHandler(this.cmbFilter_SelectedIndexChanged);
            //
            // buttons
            //
            this.btnNewFilter.Name = "btnNewFilter";
            this.btnNewFilter.Text = "New...";
            this.btnNewFilter.Click += new EventHandler(this.btnNewFilter_Click);
            this.btnEditFilter.Name = "btnEditFilter";
            this.btnEditFilter.Text = "Edit...";
            this.btnEditFilter.Enabled = false;
            this.btnEditFilter.Click += new EventHandler(this.btnEditFilter_Click);
            this.btnCopyFilter.Name = "btnCopyFilter";
            this.btnCopyFilter.Text = "Copy...";
            this.btnCopyFilter.Enabled = false;
            this.btnCopyFilter.Click += new EventHandler(this.btnCopyFilter_Click);
            this.btnPrevious.Name = "btnPrevious";
            this.btnPrevious.Text = "Previous";
            this.btnPrevious.Click += new EventHandler(this.btnPrevious_Click);
            this.btnCopyToClipboard.Name = "btnCopyToClipboard";
            this.btnCopyToClipboard.Text = "Copy table";
            this.btnCopyToClipboard.AutoSize = true;
            this.btnCopyToClipboard.Click += new EventHandler(this.btnCopyToClipboard_Click);
            //
            // dgvPackets
            //
            this.dgvPackets.Dock = DockStyle.Fill;
            this.dgvPackets.Name = "dgvPackets";
            this.dgvPackets.VirtualMode = true;
            this.dgvPackets.ReadOnly = true;
            this.dgvPackets.AllowUserToAddRows = false;
            this.dgvPackets.AllowUserToDeleteRows = false;
            this.dgvPackets.AllowUserToResizeRows = false;
            this.dgvPackets.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.dgvPackets.RowHeadersWidth = 22;
            this.dgvPackets.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            this.dgvPackets.CellValueNeeded += new DataGridViewCellValueEventHandler(this.dgvPackets_CellValueNeeded);
            this.dgvPackets.CellFormatting += new DataGridViewCellFormattingEventHandler(this.dgvPackets_CellFormatting);
            this.dgvPackets.CellPainting += new DataGridViewCellPaintingEventHandler(this.dgvPackets_CellPainting);
            this.dgvPackets.RowPostPaint += new DataGridViewRowPostPaintEventHandler(this.dgvPackets_RowPostPaint);
            this.dgvPackets.CellDoubleClick += new DataGridViewCellEventHandler(this.dgvPackets_CellDoubleClick);
            //
            // ScrollingTableControl
            //
            this.Controls.Add(this.dgvPackets);
            this.Controls.Add(this.pnlTop);
            this.Name = "ScrollingTableControl";
            this.pnlTop.ResumeLayout(false);
            this.pnlTop.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgvPackets)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
