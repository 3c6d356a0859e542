using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml.Linq;
using GALNONIX.Satmon.CoreLib;

namespace GALNONIX.TMPropagator
{
    /// <summary>
    /// Base of the pages that list packets in a scrolling table (on-board events, telecommand
    /// history). It reads the page document, owns the table control and hands the subclass's hooks
    /// to it: the columns, the cell values and formatting, the parameter rows, the filters and the
    /// clipboard text.
    /// </summary>
    public abstract class ScrollingTablePage : DisplayPageBase
    {
        protected ScrollingTableControl _scrollingTableControl;
        protected Size _PreferredSize = new Size(800, 400);

        public override Size PreferredSize => _PreferredSize;

        /// <summary>The number of sub-columns of a parameter row (one width each).</summary>
        public abstract int ParamColumnCount { get; }

        protected abstract void OnSetSourceDoc(XElement elem);
        protected abstract void AddColumns();
        protected abstract Form GetFilterDialog();
        protected abstract List<PacketFilter> GetPredefinedFilters(XElement filterElem);
        protected abstract void ApplyCellFormatting(DataGridView dgv, object rowObject, DataGridViewCellFormattingEventArgs e);
        protected abstract object OnCellValueNeeded(object rowObject, DataGridViewCellValueEventArgs e);
        protected abstract List<Tuple<string, int, int, StringAlignment, Color>> GetParameterStrings(object rowObject);
        protected abstract string CreateClipboardText(DataGridView dgv);

        /// <summary>
        /// Reads the page document: the data source (dataSourceRef), InitialWidth and
        /// InitialHeight, the subclass's own settings, the columns, and the filters of
        /// PredefinedFilters. Then the table starts showing rows for the first filter.
        /// </summary>
        public override void SetSourceDoc(byte[] bytes, Uri sourceURL)
        {
            XElement root = XDocument.Load(new MemoryStream(bytes)).Root;
            DataSource = mKernel.GetDataSource(new Uri(sourceURL, root.Attribute("dataSourceRef").Value).ToString());

            XElement sizeElem = root.Element("InitialWidth");
            if (sizeElem != null) _PreferredSize.Width = int.Parse(sizeElem.Value);
            sizeElem = root.Element("InitialHeight");
            if (sizeElem != null) _PreferredSize.Height = int.Parse(sizeElem.Value);

            _scrollingTableControl = new ScrollingTableControl(this);
            _scrollingTableControl.Dock = DockStyle.Fill;
            mPanel.Controls.Add(_scrollingTableControl);

            OnSetSourceDoc(root);
            AddColumns();
            _scrollingTableControl.Start(GetPredefinedFilters(root.Element("PredefinedFilters")));
        }

        /// <summary>On close the table stops following its rows (the server drops its packet cache).</summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _scrollingTableControl.Close();
            base.Dispose(disposing);
        }

        /// <summary>The colour as an HTML colour, e.g. "#ff0000" for red.</summary>
        protected static string ColorToHexString(Color c)
        {
            return string.Format("#{0:x2}{1:x2}{2:x2}", c.R, c.G, c.B);
        }

        /// <summary>
        /// The HTML cells of a row the user may not see: a packet hidden by the user's roles, or
        /// the parameters of a packet whose parameters are hidden. kind names the packet
        /// ("event", "command").
        /// </summary>
        protected string GetHtmlForNonauthorizedObject(object rowObject, string kind)
        {
            if (rowObject is UnauthorizedPacket)
                return string.Format("<td colspan='{0}'>Not authorised to view this {1}</td>",
                    _scrollingTableControl.dgvPackets.Columns.Count, kind);
            return string.Format("<td></td><td colspan='{0}' style='background-color:{1}'>Not authorised to view the parameters of this {2}</td>",
                ParamColumnCount, ColorToHexString(_scrollingTableControl.ParameterBackgroundColour), kind);
        }

        // The table control calls the hooks through these.
        internal Form CreateFilterDialog() => GetFilterDialog();
        internal List<PacketFilter> ReadFilters(XElement filterElem) => GetPredefinedFilters(filterElem);
        internal void FormatCell(DataGridView dgv, object rowObject, DataGridViewCellFormattingEventArgs e) => ApplyCellFormatting(dgv, rowObject, e);
        internal object CellValue(object rowObject, DataGridViewCellValueEventArgs e) => OnCellValueNeeded(rowObject, e);
        internal List<Tuple<string, int, int, StringAlignment, Color>> ParameterStrings(object rowObject) => GetParameterStrings(rowObject);
        internal string ClipboardText(DataGridView dgv) => CreateClipboardText(dgv);
    }
}
