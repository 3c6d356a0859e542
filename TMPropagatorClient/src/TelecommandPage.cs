/*
 * Shows the telecommand history log as a scrolling grid: each Telecommand row becomes twenty
 * cells, and each TcHistory.Parameter row becomes a line of laid-out strings. OnSetSourceDoc reads
 * layout settings from XML before AddColumns builds the columns, and the settings it loads (OPS
 * mode, hex frame counter, verification header, status colours) drive the cell values, formatting
 * and colours produced later. The COL_ constants must stay in the same order as the AddColumn
 * calls, because cell lookup and colouring work by column index. Loading the document increments
 * the data source's TC history reference count, and Dispose(true) decrements it, so the two must
 * stay paired.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Xml.Linq;
using GALNONIX.TMPropagator.TcHistory;
using GALNONIX.Satmon.CoreLib;
using GALNONIX.Satmon.Controls;
using Parameter = GALNONIX.TMPropagator.TcHistory.Parameter;

namespace GALNONIX.TMPropagator
{
    /// <summary>
    /// Derived class used to provide the telecommand log display.
    /// </summary>
    class TelecommandPage : ScrollingTablePage 
    {
        /// <summary>
        /// Zero-based grid column indexes; each must equal the position of the matching AddColumn
        /// call, or OnCellValueNeeded returns values for the wrong column.
        /// </summary>
        const int COL_NAME = 0;
        const int COL_DESCRIPTION = 1;
        const int COL_RELEASE_TIME = 2;
        const int COL_EXECUTION_TIME = 3;
        const int COL_OPS_VALUE = 4;
        const int COL_LAST_UPDATE_TIME = 5;
        const int COL_APID = 6;
        const int COL_SSC = 7;
        const int COL_SEQUENCE_NAME = 8;
        const int COL_PTV_D = 9;
        const int COL_PTV_S = 10;
        const int COL_CEV = 11;
        const int COL_GROUP = 12;
        const int COL_BLOCK = 13;
        const int COL_INTERLOCK = 14;
        const int COL_SOURCE_TYPE = 15;
        const int COL_SOURCE = 16;
        const int COL_FRAME_COUNT = 17;
        const int COL_VERIFICATION_STATE = 18;
        const int COL_TMT = 19;
       
        /// <summary>
        /// Set from the optional ShowFrameCounterInHex element; when true, UInt32 frame counts in
        /// colFC are shown in hexadecimal.
        /// </summary>
        bool _showFrameCounterInHex = true;
        /// <summary>
        /// When both OPS values exist, true shows the relative one and false the absolute one; it
        /// also picks the OPS column's tooltip text.
        /// </summary>
        bool _showRelativeOpsValue = true;
        /// <summary>
        /// Column title, and also a template: the index of each space in it is where a space is
        /// inserted into verifyDetails so values line up under the header letters.
        /// </summary>
        string _verificationColumnHeader = "R GTO A SS 1122";
        /// <summary>
        /// Maps an on-board queue status to (foreground, background): Item1 is read by
        /// GetStatusForegroundColor and Item2 by GetStatusBackgroundColor.
        /// </summary>
        Dictionary<TimeTaggedRqstObqStatus, Tuple<Color, Color>> _ttObqStatusColors = new Dictionary<TimeTaggedRqstObqStatus, Tuple<Color, Color>>();
        /// <summary>
        /// Zero-based indexes of the spaces in _verificationColumnHeader, in ascending order; for
        /// the default header they are 1, 5, 7 and 10.
        /// </summary>
        List<int> _verificationStateSpacePositions = new List<int>();
        /// <summary>
        /// Zero-based character index where a queue status message starts in the verification cell;
        /// the XML value is one-based, so 9 in XML gives the default 8.
        /// </summary>
        int _ttObqStatusPosition = 8;

        class VerificationStateColumnDef
        {
            public string Title;
            public string Description;
        }

        #region base class implementation

        /// <summary>
        /// Gets the default icon to associate with this page.
        /// </summary>
        public override Icon DefaultIcon
        {
            get
            {
                // The icon comes from the project's embedded resources.
                return Properties.Resources.tchist;
            }
        }

        /// <summary>
        /// Provides the expected number of columns in this page
        /// </summary>
        public override int ParamColumnCount
        {
            get
            {
                // GetParameterStrings reads ParameterColumnWidths[0] through [5], that is six
                // widths for name, description, value, presentation, radix and unit.
                return 6;
            }
        }
        
        /// <summary>
        /// Handles setting up the initial document, size and reading custom attributes.
        /// </summary>
        /// <param name="elem">The XML element to use as a source document for layout</param>
        protected override void OnSetSourceDoc(XElement elem)
        {
            // Clearing first is required because Dictionary.Add throws on an existing key, so a
            // second load would fail without it.
            _ttObqStatusColors.Clear();
            _ttObqStatusColors.Add(TimeTaggedRqstObqStatus.FAILED_OR_REJECTED_FROM_STACK, new Tuple<Color, Color>(Color.Black, Color.Red));
            _ttObqStatusColors.Add(TimeTaggedRqstObqStatus.NOT_LOADED, new Tuple<Color, Color>(Color.Black, Color.Red));
            _ttObqStatusColors.Add(TimeTaggedRqstObqStatus.NOT_LOAD_REQ, new Tuple<Color, Color>(Color.Black, Color.Red));
            _ttObqStatusColors.Add(TimeTaggedRqstObqStatus.DELETED_IN_STACK, new Tuple<Color, Color>(Color.Black, Color.Lime));
            _ttObqStatusColors.Add(TimeTaggedRqstObqStatus.DELETED_LOAD_REQ, new Tuple<Color, Color>(Color.Black, Color.Yellow));
            _ttObqStatusColors.Add(TimeTaggedRqstObqStatus.SHIFTED_IN_STACK, new Tuple<Color, Color>(Color.Black, Color.Lime));
            _ttObqStatusColors.Add(TimeTaggedRqstObqStatus.SHIFTED_LOAD_REQ, new Tuple<Color, Color>(Color.Black, Color.Yellow));

            // InitialWidth and InitialHeight are required: a missing element throws
            // NullReferenceException and non-numeric text throws FormatException.
            int cx = int.Parse(elem.Element("InitialWidth").Value);
            int cy = int.Parse(elem.Element("InitialHeight").Value);
            _PreferredSize = new Size(cx, cy);

            _scrollingTableControl.LocalFilterFilename = "\\local_tc_filters.xml";

            var elem2 = elem.Element("ShowFrameCounterInHex");
            // Optional settings keep their field defaults when the element is absent; bool.Parse
            // only accepts "True" or "False" in any case.
            if (elem2 != null) _showFrameCounterInHex = bool.Parse(elem2.Value);

            elem2 = elem.Element("ShowRelativeOpsValue");
            if (elem2 != null) _showRelativeOpsValue = bool.Parse(elem.Element("ShowRelativeOpsValue").Value);

            // Entries here override or add to the defaults above through the indexer, so the same
            // status may appear in both without error.
            elem2 = elem.Element("TtObqStatusColours");
            if (elem2 != null)
            {
                var ttObqStatutColourElems = elem2.Elements("TtObqStatus");
                foreach (var e in ttObqStatutColourElems)
                {
                    var statusString = e.Attribute("status").Value;
                    // Enum.Parse is case-sensitive here, so the status attribute must match a
                    // TimeTaggedRqstObqStatus member name exactly, or it throws.
                    var statusValue = (TimeTaggedRqstObqStatus)Enum.Parse(typeof(TimeTaggedRqstObqStatus), statusString);
                    var foreColour = ORSFProject.ParseColor(e.Attribute("foreColour").Value);
                    var backColour = ORSFProject.ParseColor(e.Attribute("backColour").Value);
                    _ttObqStatusColors[statusValue] = new Tuple<Color, Color>(foreColour, backColour);
                }
            }

            elem2 = elem.Element("VerificationStateColumn");
            if (elem2 != null)
            {
                var vscElem = elem2.Element("Header");
                if (vscElem != null) _verificationColumnHeader = vscElem.Value;
                vscElem = elem2.Element("TtObqStatusPosition");
                // Converts the one-based XML position to the zero-based index used by Substring
                // and padding in OnCellValueNeeded.
                if (vscElem != null) _ttObqStatusPosition = int.Parse(vscElem.Value) - 1;
            }

            // Get the position of the spaces in the verification column header. We use these to position the VERIFIED message
            int col = 0;
            // The list is rebuilt on every load, like the colour defaults above.
            _verificationStateSpacePositions.Clear();
            // Runs after the header may have been replaced from XML, so the positions always match
            // the header actually shown.
            foreach (char c in _verificationColumnHeader.ToCharArray())
            {
                if (c == ' ') _verificationStateSpacePositions.Add(col);
                col++;
            }

            (DataSource as ORSFDataSource).IncrementTcHistoryReferenceCount();
        }

        /// <summary>
        /// Calback for handling the setup of columns.
        /// </summary>
        protected override void AddColumns()
        {
            // Columns are added in the order of the COL_ constants, giving indexes 0 to 19.
            _scrollingTableControl.AddColumn("Name", "colName", "Name of the command");
            _scrollingTableControl.AddColumn("Description", "colDescription", "Description of the command");
            _scrollingTableControl.AddColumn("Release Time", "colReleaseTime", "Time of command release");
            _scrollingTableControl.AddColumn("Execution Time", "colExecutionTime", "Time of command execution");
            // The tooltip follows _showRelativeOpsValue, so it must be set by OnSetSourceDoc
            // before this runs.
            _scrollingTableControl.AddColumn("OPS Value", "colOpsValue", _showRelativeOpsValue ? "Relative OPS value" : "Absolute OPS value");
            _scrollingTableControl.AddColumn("Last Update Time", "colLastUpdateTime", "Time of last received update of command status");
            _scrollingTableControl.AddColumn("APID", "colAPID", "PUS Application process ID (APID)");
            _scrollingTableControl.AddColumn("SSC", "colSSC", "Source Sequence Counter of the command");
            _scrollingTableControl.AddColumn("Sequence", "colSeq", "The name of the sequence which was used to load the command on the stack");
            _scrollingTableControl.AddColumn("D", "colD", "Dynamic Pre-Transmission Validation (PTV) check");
            _scrollingTableControl.AddColumn("S", "colS", "Static Pre-Transmission Validation (PTV) check");
            _scrollingTableControl.AddColumn("C", "colC", "Command Execution Verification (CEV) check state");
            _scrollingTableControl.AddColumn("G", "colG", "Group flag");
            _scrollingTableControl.AddColumn("B", "colB", "Block flag");
            _scrollingTableControl.AddColumn("IL", "colIL", "Interlock status, two characters, the first reports the interlock type, the second the interlock stage type");
            _scrollingTableControl.AddColumn("ST", "colST", "Source type");
            _scrollingTableControl.AddColumn("Source", "colSource", "Source Workstation ID");
            _scrollingTableControl.AddColumn("FC", "colFC", "Frame Counter: indicating current frame count. Only applicable for CLTU AD mode");
            // The header text is _verificationColumnHeader so its letters sit above the characters
            // that OnCellValueNeeded spaces out.
            DataGridViewColumn verCol = _scrollingTableControl.AddColumn(_verificationColumnHeader, "colVerificationState", "Verification state");
            // Header and cells share one monospaced font, so each character has the same width and
            // the spaced-out value lines up column for column with the header letters.
            Font verFont = new Font("Consolas", 9);
            verCol.DefaultCellStyle.Font = verFont;
            // Left padding equal to the header content's X offset makes the cell text start at the
            // same pixel as the header text.
            verCol.DefaultCellStyle.Padding = new Padding(verCol.HeaderCell.ContentBounds.X, 0, 0, 0);
            verCol.HeaderCell.Style.Font = verFont;
            _scrollingTableControl.AddColumn("TM", "colTMT", "Transmission Mode of the command");
            // Every column is made user-resizable.
            foreach (var ch in _scrollingTableControl.dgvPackets.Columns)
                (ch as DataGridViewColumn).Resizable = DataGridViewTriState.True;
        }
        /// <summary>
        /// Provides the telecommand packet filter dialog.
        /// </summary>
        /// <returns>An instance of a derived Form class used for displaying the packet filter.</returns>
        protected override Form GetFilterDialog()
        {
            return new TelecommandDisplay.frmTcFilter();
        }

        /// <summary>
        /// Gets the pre-defined telecommand filters.
        /// </summary>
        /// <param name="filterElem">The XML element defined in the layout.xml file describing the set of predefined filters.</param>
        /// <returns>A list of filters to add to the default page.</returns>
        protected override List<PacketFilter> GetPredefinedFilters(XElement filterElem)
        {
            List<PacketFilter> rv = new List<PacketFilter>();
            if (filterElem != null)
            {
                // Descendants finds Filter elements at any depth below filterElem, and each one
                // becomes a TcFilter in document order; a null element gives an empty list.
                var elems = filterElem.Descendants("Filter");
                if (elems.Count() > 0)
                {
                    foreach (XElement elem in elems)
                        rv.Add(new TelecommandDisplay.TcFilter(elem));
                }
            }
            return rv;
        }

        #endregion base class implementation

        #region callbacks

        /// <summary>
        /// Applies the custom formatting for this page.
        /// </summary>
        /// <param name="dgv">The DataGridView grid used to display events.</param>
        /// <param name="rowObject">The current object being displayed.</param>
        /// <param name="e">The event arguments, used for customisation.</param>
        protected override void ApplyCellFormatting(DataGridView dgv, object rowObject, DataGridViewCellFormattingEventArgs e)
        {
            // The cast assumes only Telecommand rows reach this method; a parameter row would
            // throw InvalidCastException.
            var tc = (Telecommand)rowObject;
            string colName = dgv.Columns[e.ColumnIndex].Name;

            // Colour status background
            if (e.ColumnIndex == COL_VERIFICATION_STATE)
            {
                // Colouring happens before the null check below, so a verification cell is
                // coloured even when it has no value.
                e.CellStyle.BackColor = GetStatusBackgroundColor(tc);
                e.CellStyle.ForeColor = GetStatusForegroundColor(tc);
            }

            if (e.Value == null) return;
            // The order matters: DateTime and Boolean values are handled first, so the frame-count
            // branch only sees other types.
            if (e.Value is DateTime)
            {
                DateTime value = (DateTime)e.Value;
                e.Value = (DataSource.Project as ORSFProject).FormatTime(value);
            }
            else if (e.Value is Boolean)
            {
                Boolean value = (Boolean)e.Value;
                // Boolean cells such as group and block are shown as "E" for true and "D" for
                // false.
                e.Value = value ? "E" : "D";
            }
            else if (colName == "colFC" && _showFrameCounterInHex)
            {
                // With hex display on, a frame count of 255 appears as "FF"; other types in this
                // column are left as they are.
                if (e.Value is UInt32)
                    e.Value = ((UInt32)e.Value).ToString("X");
            }
        }
        /// <summary>
        /// Callback for handling the cell value request event.
        /// For the command history log, we have the additional requirement to distinguish whether we're handling a command object or an 
        /// associated parameter. For commands, we allow the children to be displayed.
        /// </summary>
        /// <param name="rowObject"></param>
        /// <param name="e"></param>
        /// <returns></returns>
        protected override object OnCellValueNeeded(object rowObject, DataGridViewCellValueEventArgs e)
        {
            // Parameter rows and the unauthorised placeholder have no cell values; this page gives
            // their text through GetParameterStrings instead.
            if (rowObject is TcHistory.Parameter || rowObject == ORSFDataSource.UnauthorizedParameterPlaceholder)
            {
                return null;
            }
            else if (rowObject is Telecommand)
            {
                Telecommand cmd = (Telecommand)rowObject;
                if (cmd == null) return null;
                switch (e.ColumnIndex)
                {
                    case COL_NAME: return cmd.name;
                    case COL_DESCRIPTION: return cmd.description;
                    case COL_RELEASE_TIME: return cmd.releaseTime;
                    case COL_EXECUTION_TIME: return cmd.executionTime;
                    // If one OPS value is null the other is shown whatever the setting, and it may
                    // be null as well; only when both exist does _showRelativeOpsValue choose.
                    case COL_OPS_VALUE:
                        if (cmd.relativeOpsValue == null) return cmd.absoluteOpsValue;
                        if (cmd.absoluteOpsValue == null) return cmd.relativeOpsValue;
                        return _showRelativeOpsValue ? cmd.relativeOpsValue : cmd.absoluteOpsValue;
                    case COL_LAST_UPDATE_TIME: return cmd.lastUpdateTime;
                    case COL_APID: return cmd.PUSapid;
                    case COL_SSC: return cmd.PUSsrcSeqCount;
                    case COL_SEQUENCE_NAME: return cmd.sequenceName;
                    case COL_PTV_D: return cmd.dynamicPTVstatus;
                    case COL_PTV_S: return cmd.staticPTVstatus;
                    case COL_CEV: return cmd.cevStatus;
                    case COL_GROUP: return cmd.group;
                    case COL_BLOCK: return cmd.block;
                    // Builds the two-character interlock text from the type then the stage; a
                    // stage whose name prints as "Null" is shown as "-".
                    case COL_INTERLOCK:
                        string stageType = cmd.interlockStageType.ToString();
                        if (stageType == "Null") stageType = "-";
                        return cmd.interlockType.ToString() + stageType;
                    case COL_SOURCE_TYPE: return cmd.sourceType;
                    case COL_SOURCE: return cmd.sourceName;
                    case COL_FRAME_COUNT: return cmd.frameCount;
                    case COL_VERIFICATION_STATE:
                        // Spaces are inserted in ascending position order, each one shifting later
                        // characters; for "RGTOASS1122" with positions 1, 5, 7, 10 the result is
                        // "R GTO A SS 1122", matching the default header, and positions past the
                        // value's length are skipped.
                        var vs = cmd.verifyDetails;
                        foreach(var sp in _verificationStateSpacePositions) if (sp < vs.Length) vs = vs.Insert(sp, " ");
                        
                        var ttObqStatusVal = cmd.ttObqStatus;
                        string ttObqStatusMessage = string.Empty;
                        // Only SHIFTED_IN_STACK, NOT_LOAD_REQ, FAILED_OR_REJECTED_FROM_STACK and
                        // NOT_LOADED get a message; the other statuses only change colours.
                        if (ttObqStatusVal == TimeTaggedRqstObqStatus.SHIFTED_IN_STACK) ttObqStatusMessage = "SHIFTED";
                        else if (ttObqStatusVal == TimeTaggedRqstObqStatus.NOT_LOAD_REQ) ttObqStatusMessage = "FAILED LOAD";
                        else if (ttObqStatusVal == TimeTaggedRqstObqStatus.FAILED_OR_REJECTED_FROM_STACK || ttObqStatusVal == TimeTaggedRqstObqStatus.NOT_LOADED) ttObqStatusMessage = "DELETED";

                        if(!string.IsNullOrEmpty(ttObqStatusMessage))
                        {
                            // The value is cut or padded with spaces to exactly
                            // _ttObqStatusPosition characters so the message starts there; with 8,
                            // "R GTO A SS 1122" becomes "R GTO A SHIFTED".
                            if (vs.Length > _ttObqStatusPosition) vs = vs.Substring(0, _ttObqStatusPosition);
                            if (vs.Length < _ttObqStatusPosition) vs += new string(' ', _ttObqStatusPosition - vs.Length);
                            vs = vs + ttObqStatusMessage;
                        }
                        return vs;
                    // TM_DC is shown as an empty cell; every other transmission mode is shown by
                    // its enum name.
                    case COL_TMT: return (cmd.transmissionMode == TransmissionMode.TM_DC) ? string.Empty : cmd.transmissionMode.ToString();
                }
            }
            // Rows of any other type, and columns outside 0 to 19, get no value.
            return null;
        }

        /// <summary>
        /// Handles preparing the parameter strings for display.
        /// </summary>
        /// <param name="rowObject"></param>
        /// <returns></returns>
        protected override List<Tuple<string, int, int, StringAlignment, Color>> GetParameterStrings(Object rowObject)
        {
            // Each tuple holds the text, its x offset, its width, its alignment and its colour, in
            // that order.
            List<Tuple<string, int, int, StringAlignment, Color>> rv = new List<Tuple<string, int, int, StringAlignment, Color>>();
            TcHistory.Parameter p = rowObject as TcHistory.Parameter;

            // Handle Name
            rv.Add(
                new Tuple<string, int, int, StringAlignment, Color>(
                    p.name,
                    _scrollingTableControl.ParameterNameOffset,
                    _scrollingTableControl.ParameterColumnWidths[0],
                    StringAlignment.Near,
                    _scrollingTableControl.ParameterNameColour));

            // The name starts at ParameterNameOffset, but later fields start from the sum of the
            // widths before them; with widths 100, 200 and 80 the description starts at 103, the
            // value at 303 and the presentation at 383.
            int totalWidth = _scrollingTableControl.ParameterColumnWidths[0] + 3; //leave a little bit of room

            // Handle Description
            rv.Add(
                new Tuple<string, int, int, StringAlignment, Color>(
                    p.description,
                    totalWidth,
                    _scrollingTableControl.ParameterColumnWidths[1],
                    StringAlignment.Near,
                    _scrollingTableControl.ParameterTextColour));
            // Each field's width is added after it is placed, so the next field starts where this
            // one ends.
            totalWidth += _scrollingTableControl.ParameterColumnWidths[1];

            // Handle Value
            rv.Add(
                new Tuple<string, int, int, StringAlignment, Color>(
                    p.value,
                    totalWidth,
                    _scrollingTableControl.ParameterColumnWidths[2],
                    StringAlignment.Near,
                    _scrollingTableControl.ParameterTextColour));
            totalWidth += _scrollingTableControl.ParameterColumnWidths[2];

            // Handle Presentation
            rv.Add(
                new Tuple<string, int, int, StringAlignment, Color>(
                    p.presentation,
                    totalWidth,
                    _scrollingTableControl.ParameterColumnWidths[3],
                    StringAlignment.Near,
                    _scrollingTableControl.ParameterTextColour));
            totalWidth += _scrollingTableControl.ParameterColumnWidths[3];

            // Handle Radix
            if (!string.IsNullOrEmpty(p.radix))
            {
                rv.Add(
                    new Tuple<string, int, int, StringAlignment, Color>(
                        p.radix,
                        totalWidth,
                        _scrollingTableControl.ParameterColumnWidths[4],
                        StringAlignment.Near,
                        _scrollingTableControl.ParameterTextColour));
            }
            // The offset moves on even when the radix is empty, so the unit always starts in its
            // own column.
            totalWidth += _scrollingTableControl.ParameterColumnWidths[4];
            
            // Handle Unit
            if (!string.IsNullOrEmpty(p.unit))
            {
                rv.Add(
                    new Tuple<string, int, int, StringAlignment, Color>(
                        p.unit,
                        totalWidth,
                        _scrollingTableControl.ParameterColumnWidths[5],
                        StringAlignment.Near,
                        _scrollingTableControl.ParameterTextColour));
            }

            // Only the radix and unit can be left out, so the list holds four to six entries.
            return rv;
        }

        /// <summary>
        /// Helper function used to determine the status color to use, based on the verification status of the command.
        /// </summary>
        /// <param name="tc"></param>
        /// <returns></returns>
        private Color GetStatusBackgroundColor(Telecommand tc)
        {
            // A queue status with a colour entry overrides the verification letter; a status
            // without an entry falls through to the letter below.
            if (tc.ttObqStatus.HasValue)
            {
                Tuple<Color, Color> colors;
                if (_ttObqStatusColors.TryGetValue(tc.ttObqStatus.Value, out colors)) return colors.Item2;
            }
            // Letters not listed here, including an empty or null status, give a white background.
            switch (tc.CommandVerificationStatus)
            {
                case "F": //Failed
                case "W": //WPF_FAILED
                    return Color.Red;
                case "N": //No Data
                    return Color.Pink;
                case "E": //Error Details
                case "U": //Unknown Cause
                    return Color.Orange;
                case "T": //Telecommand Not Released
                case "C": //Command Not Released
                    return Color.FromArgb(255, 192, 0);
                case "X": //Cancel/Disable
                    return Color.Yellow;
                case "P": //Pending Transmission
                    return Color.LightBlue;
                case "I": //In Progress
                    return Color.Cyan;
                case "V": //Verifying
                    return Color.LightGreen;
                case "D":
                    return Color.FromArgb(64, 64, 255);
                case "S": //Sent
                case "M": //Onboard Monitor Passed
                case "A": //Accepted
                    return Color.Lime;
                default:
                    return Color.White;
            }
        }

        /// <summary>
        /// The foreground only changes for queue statuses with a colour entry; every verification
        /// letter is drawn in black.
        /// </summary>
        private Color GetStatusForegroundColor(Telecommand tc)
        {
            if (tc.ttObqStatus.HasValue)
            {
                Tuple<Color, Color> colors;
                if (_ttObqStatusColors.TryGetValue(tc.ttObqStatus.Value, out colors)) return colors.Item1;
            }
            return Color.Black;
        }

        /// <summary>
        /// Delegate called to handle the creation of the clipboard data.
        /// </summary>
        /// <param name="dgv">The DataGridView instance containing the rows to copy to the clipboard</param>
        /// <returns></returns>
        protected override string CreateClipboardText(DataGridView dgv)
        {
            // Builds an HTML table of the rows passed in, one table row per grid row, in grid
            // order.
            StringBuilder sbHtml = new StringBuilder();
            // Cell and parameter texts are HTML-encoded; the headers are the page's own column names.
            sbHtml.AppendLine("<html><body><table border='1'>");

            // Generate the header
            sbHtml.Append("<tr>");
            // The header row holds one cell per column header, in column order.
            foreach (string hdr in _scrollingTableControl.GetColumnHeaders())
            {
                sbHtml.Append("<td><b>" + hdr + "</b></td>");
            }
            sbHtml.AppendLine("</tr>");

            // Generate each row in turn

            foreach (DataGridViewRow row in dgv.Rows)
            {
                sbHtml.Append("<tr>");
                // The grid row index is mapped back to its data object to pick the output layout.
                object rowObj = _scrollingTableControl.GetRowObject(row.Index);
                string bgcol;
                if (rowObj is Telecommand)
                {
                    // Telecommand rows copy each cell's formatted text, so dates, E/D flags and
                    // hex counts match the screen.
                    foreach (DataGridViewCell cell in row.Cells)
                    {
                        bgcol = "white";
                        // Only the verification cell carries its status colour; every other cell
                        // is white.
                        if (cell.ColumnIndex == COL_VERIFICATION_STATE)
                        {
                            bgcol = ColorToHexString(GetStatusBackgroundColor((Telecommand)rowObj));
                        }
                        sbHtml.Append(string.Format("<td style='background-color:{0}'>{1}</td>", bgcol, WebUtility.HtmlEncode(Convert.ToString(cell.FormattedValue))));
                    }
                }
                else if (rowObj is Parameter)
                {
                    Parameter parm = rowObj as Parameter;
                    // Parameter rows start with an empty cell, so their six fields sit one column
                    // right of the name column, all on the parameter background colour.
                    bgcol = ColorToHexString(_scrollingTableControl.ParameterBackgroundColour);
                    sbHtml.Append("<td></td><td style='background-color:" + bgcol + "'>" + WebUtility.HtmlEncode(parm.name) + "</td>");
                    sbHtml.Append("<td style='background-color:" + bgcol + "'>" + WebUtility.HtmlEncode(parm.description) + "</td>");
                    sbHtml.Append("<td style='background-color:" + bgcol + "'>" + WebUtility.HtmlEncode(parm.value) + "</td>");
                    sbHtml.Append("<td style='background-color:" + bgcol + "'>" + WebUtility.HtmlEncode(parm.presentation) + "</td>");
                    sbHtml.Append("<td style='background-color:" + bgcol + "'>" + WebUtility.HtmlEncode(parm.radix) + "</td>");
                    sbHtml.Append("<td style='background-color:" + bgcol + "'>" + WebUtility.HtmlEncode(parm.unit) + "</td>");
                }
                else
                    sbHtml.Append(GetHtmlForNonauthorizedObject(rowObj, "command"));

                sbHtml.AppendLine("</tr>");
            }
            // The result is one HTML string, with nothing escaped in the column headers.
            sbHtml.AppendLine("</table></body></html>");
            return sbHtml.ToString();
        }

        #endregion callbacks
                /// <summary>
        /// Releases the resources used by the object
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // The reference count is only decremented when disposing, pairing with the increment
            // in OnSetSourceDoc.
            if (disposing)
                (DataSource as ORSFDataSource).DecrementTcHistoryReferenceCount();
            // The base class is disposed after the decrement, whatever the value of disposing.
            base.Dispose(disposing);
        }
    }
}
