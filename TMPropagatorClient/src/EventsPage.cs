using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using GALNONIX.TMPropagator.OnBoardEvents;

using GALNONIX.TMPropagator.Properties;
using GALNONIX.Satmon.CoreLib;

namespace GALNONIX.TMPropagator
{
    // Displays on-board events.
    //
    // - View is set of fields: Gen Time, Rec Time, ApId, PId, etc. and message text.
    // - Events of different severity are displayed in different colours.
    // 
    internal class EventsPage : ScrollingTablePage
    {
        public override Icon DefaultIcon
        {
            get { return Resources.obeh; }
        }

        // Returns the number of columns to include for parameter values.
        //
        public override int ParamColumnCount
        {
            // Five matches the five entries of ParameterColumnWidths used in GetParameterStrings:
            // name, description, radix, value, unit.
            get { return 5; }
        }

        // Sets up the control ready to support event display.
        //
        protected override void OnSetSourceDoc(XElement elem)
        {
            // We want to display all events.
            //
            _scrollingTableControl.ParameterId = OnBoardEvent.PARAMETER_ID;

            _scrollingTableControl.LocalFilterFilename = @"\local_event_filters.xml";
        }

        // Adds columns.
        //
        protected override void AddColumns()
        {
            _scrollingTableControl.AddColumn("Generation Time", "colGenerationTime", "Packet time as set by the packetiser (OBT)");
            _scrollingTableControl.AddColumn("Reception Time", "colReceptionTime", "Reception time of the event");
            _scrollingTableControl.AddColumn("APID", "colAPID", "PUS application process ID (APID). The ID of the on-board application process that has generated the packet");
            _scrollingTableControl.AddColumn("PID", "colPID", "Process ID (PID). The ID of the on-board process that generated the packet");
            _scrollingTableControl.AddColumn("EvID", "colEcID", "Event ID");
            _scrollingTableControl.AddColumn("Severity", "colSeverity", "Severity of the on-board event (value of the PUS sub-type)");
            _scrollingTableControl.AddColumn("Message Text", "colMessageText", null);
            _scrollingTableControl.AddColumn("SSC", "colSSC", "Value of the PUS Source Sequence Counter maintained for each originating APID");
            _scrollingTableControl.AddColumn("VC", "colVC", "Virtual Channel ID that has been used for the downlink");
            _scrollingTableControl.AddColumn("Data Partition", "colHFADS", "The data partition used to store the packet");
            _scrollingTableControl.AddColumn("TmT", "colTmT", "Time type\n PR = Packet Reception\n FT = Frame Transmission\n PG = Packet Generation");
            _scrollingTableControl.AddColumn("TmQ", "colTmQ", "Time quality\n N = null (not meaningful)\n G = Good\n I = Inaccurate\n B = Bad");
            _scrollingTableControl.AddColumn("F", "colF", "Filing flag\n E = Enabled\n D = Disabled");
            _scrollingTableControl.AddColumn("D", "colD", "Distribution flag\n E = Enabled\n D = Disabled");
        }

        // Returns a filter dialog object.
        //
        protected override Form GetFilterDialog()
        {
            return new EventsDisplay.frmEventFilter();
        }

        // Create a list of filters from the given filter definitions, so the user can pick one quickly.
        //
        protected override List<PacketFilter> GetPredefinedFilters(XElement filterElem)
        {
            List<PacketFilter> predefinedFilters = new List<PacketFilter>();
            if (filterElem != null)
            {
                // Descendants finds Filter elements at any depth, not just direct children; a null
                // element gives an empty list.
                var xmlFilters = filterElem.Descendants("Filter");
                if (xmlFilters.Count() > 0)
                {
                    foreach (XElement elem in xmlFilters)
                    {
                        predefinedFilters.Add(new EventFilter(elem));
                    }
                }
            }
            return predefinedFilters;
        }

        // Performs any display formatting specific to this page.
        //
        protected override void ApplyCellFormatting(DataGridView dgv, Object rowObject, DataGridViewCellFormattingEventArgs e)
        {
            OnBoardEvent evt = (OnBoardEvent)rowObject;

            // Achieve our goal by setting Value and then we return with FormattingApplied=false so base gives us the chance to
            // implement any common formatting in the base class. In this class, we have DateTimes that need FormatTime applied.
            //
            string sCol = dgv.Columns[e.ColumnIndex].Name;
            if (sCol == "colSeverity")
            {
                // The cast assumes column 5 returns a Severity value, which OnCellValueNeeded does
                // for case 5; reordering columns breaks this unboxing.
                OnBoardEvents.Severity sev = (OnBoardEvents.Severity)e.Value;

                // Colour code the event severity.
                //
                if (sev == OnBoardEvents.Severity.svError)
                {
                    e.CellStyle.BackColor = Color.Red;
                    e.CellStyle.ForeColor = Color.White;
                }
                else if (sev == OnBoardEvents.Severity.svAlert)
                {
                    e.CellStyle.BackColor = Color.FromArgb(255, 165, 0); // dark orange
                    e.CellStyle.ForeColor = Color.FromArgb(98, 101, 98);
                }
                else if (sev == OnBoardEvents.Severity.svInfo)
                {
                    e.CellStyle.BackColor = Color.Yellow;
                    e.CellStyle.ForeColor = Color.FromArgb(98, 101, 98);
                }
            }

            // Format date values.
            //
            if (e.Value is DateTime)
            {
                DateTime dt = (DateTime)e.Value;
                e.Value = (DataSource.Project as ORSFProject).FormatTime(dt);
            }

            // Flags are enabled/disabled not true/false.
            // Display text contents of the same value, leaving the bool value as is.
            // This is so the right thing for the tool tip text is set.
            //
            else if (e.Value is Boolean)
            {
                bool enabled = (Boolean)e.Value;
                // The tooltip is set on the cell from the original bool before Value is replaced
                // by the single letter.
                var cell = dgv[e.ColumnIndex, e.RowIndex];
                cell.ToolTipText = enabled ? "Enabled" : "Disabled";

                e.Value = enabled ? "E" : "D";
            }

            // Use `ToString` value for these fields.
            //
            else if (
                e.Value is TimeStampConfiguration
                )
            {
                e.Value = e.Value.ToString();
            }


            // Special case for parameter display when we have set cell value appropriately.
            // Nevertheless, base class keep track of full parameter information for display.
            //
            if (e.Value is OnBoardEvents.Parameter)
            {
                e.FormattingApplied = true;
            }
        }

        // Retrieves the parameter strings to be drawn in the nested table display appropriate for the page.
        //
        protected override List<Tuple<string, int, int, StringAlignment, Color>> GetParameterStrings(object rowObject)
        {
            // Draw the parameter item in a fixed tabular fashion with columns: Item name, description, value, unit.
            //
            List<Tuple<string, int, int, StringAlignment, Color>> displays = new List<Tuple<string, int, int, StringAlignment, Color>>();

            // The cast uses as, so a row that is not a Parameter gives null and the first property
            // read throws.
            OnBoardEvents.Parameter param = rowObject as OnBoardEvents.Parameter;

            // Name.
            //
            displays.Add(new Tuple<string, int, int, StringAlignment, Color>(param.name, _scrollingTableControl.ParameterNameOffset, _scrollingTableControl.ParameterColumnWidths[0], StringAlignment.Near, _scrollingTableControl.ParameterNameColour));
            // Description starts 3 pixels past the name column width, for example a 120 wide name
            // column puts it at 123.
            int curx = _scrollingTableControl.ParameterColumnWidths[0] + 3;

            // Description.
            //
            displays.Add(new Tuple<string, int, int, StringAlignment, Color>(param.description, curx, _scrollingTableControl.ParameterColumnWidths[1], StringAlignment.Near, _scrollingTableControl.ParameterTextColour));
            curx += _scrollingTableControl.ParameterColumnWidths[1];

            // Radix, if present.
            //
            if (!String.IsNullOrEmpty(param.radix))
            {
                displays.Add(new Tuple<string, int, int, StringAlignment, Color>(param.radix, curx, _scrollingTableControl.ParameterColumnWidths[2], StringAlignment.Near, _scrollingTableControl.ParameterTextColour));
            }
            // The offset advances even when radix is empty, so value and unit stay aligned across
            // rows with and without a radix.
            curx += _scrollingTableControl.ParameterColumnWidths[2];

            // Value
            //
            displays.Add(new Tuple<string, int, int, StringAlignment, Color>(param.value, curx, _scrollingTableControl.ParameterColumnWidths[3], StringAlignment.Far, _scrollingTableControl.ParameterTextColour));
            curx += _scrollingTableControl.ParameterColumnWidths[3];

            // Engineering unit, if present.
            //
            if (!String.IsNullOrEmpty(param.unit))
            {
                displays.Add(new Tuple<string, int, int, StringAlignment, Color>(param.unit, curx, _scrollingTableControl.ParameterColumnWidths[4], StringAlignment.Near, _scrollingTableControl.ParameterTextColour));
            }

            return displays;
        }

        // Handle cell value needed event.
        //
        protected override Object OnCellValueNeeded(Object rowObject, DataGridViewCellValueEventArgs e)
        {
            // Parameter rows and the unauthorized placeholder fall through to return null; their
            // content is drawn from GetParameterStrings instead.
            if (rowObject is OnBoardEvents.Parameter || rowObject == ORSFDataSource.UnauthorizedParameterPlaceholder)
            {
            }
            else if (rowObject is OnBoardEvents.OnBoardEvent)
            {
                OnBoardEvent row = (OnBoardEvent)rowObject;
                if (row == null)
                {
                    return null;
                }

                // Return the raw value for the column; formatting is applied separately.
                //
                switch (e.ColumnIndex)
                {
                    case 0: // generation time
                        // Column 0 is labelled generation time but reads filingTime, and column 1
                        // reads createTime.
                        return row.filingTime;
                    case 1: // reception time
                        return row.createTime;
                    case 2: // APID
                        return row.apid;
                    case 3: // PID
                        return row.pid;
                    case 4: // evid
                        return row.evid;
                    case 5:// severity
                        return row.severity;
                    case 6:// message
                        return row.message;
                    case 7: // ssc
                        return row.ssc;
                    case 8: // VCID
                        return row.vcid;
                    case 9: // Data partition
                        return row.dataPartition;

                    case 10: // time stamp type
                        return row.timeStampType;

                    case 11: // time quality
                        return row.timeQuality;

                    case 12: // filing flag
                        return row.filingFlag;

                    case 13: // distribution flag
                        return row.distributionFlag;
                }
            }

            return null;
        }

        // Creates the text to copy to the clipboard
        //
        protected override string CreateClipboardText(DataGridView dgv)
        {
            // Create an html table.
            // Severity cells are coloured the same way as in the display.
            //
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<html><body><table border='1'>");
            sb.Append("<tr>");
            foreach (DataGridViewColumn col in dgv.Columns)
            {
                string header = col.HeaderText;
                sb.Append("<td><b>" + header + "</b></td>");
            }
            sb.AppendLine("</tr>");

            foreach (DataGridViewRow row in dgv.Rows)
            {
                // Output row.
                //
                sb.Append("<tr>");
                Object rowObject = _scrollingTableControl.GetRowObject(row.Index);
                if (rowObject is OnBoardEvents.OnBoardEvent)
                {
                    foreach (DataGridViewCell cell in row.Cells)
                    {
                        // Cells other than severity are exported with a white background.
                        string sBackgroundColour = "white";
                        string sCol = dgv.Columns[cell.ColumnIndex].Name;
                        if (sCol == "colSeverity")
                        {
                            OnBoardEvents.Severity sev = ((OnBoardEvent)rowObject).severity;
                            if (sev == OnBoardEvents.Severity.svError)
                                sBackgroundColour = ColorToHexString(Color.Red);
                            else if (sev == OnBoardEvents.Severity.svAlert)
                                sBackgroundColour = "#ffa500"; // orange
                            else if (sev == OnBoardEvents.Severity.svInfo)
                                sBackgroundColour = ColorToHexString(Color.Yellow);
                        }

                        // FormattedValue carries the display text, so times and E/D flags match
                        // the grid rather than the raw values.
                        sb.Append(string.Format("<td style='background-color:{0}'>{1}</td>", sBackgroundColour, WebUtility.HtmlEncode(Convert.ToString(cell.FormattedValue))));
                    }
                }
                else if (rowObject is OnBoardEvents.Parameter)
                {
                    OnBoardEvents.Parameter p = rowObject as OnBoardEvents.Parameter;
                    string sBackgroundColour = ColorToHexString(_scrollingTableControl.ParameterBackgroundColour);

                    // The leading empty cell puts parameter fields under the second column,
                    // echoing the indented on-screen layout.
                    sb.Append("<td></td><td style='background-color:" + sBackgroundColour + "'>" + WebUtility.HtmlEncode(p.name) + "</td>");
                    sb.Append("<td style='background-color:" + sBackgroundColour + "'>" + WebUtility.HtmlEncode(p.description) + "</td>");
                    sb.Append("<td style='background-color:" + sBackgroundColour + "'>" + WebUtility.HtmlEncode(p.value) + "</td>");
                    // The clipboard order is value then radix, while the display draws radix
                    // before value.
                    sb.Append("<td style='background-color:" + sBackgroundColour + "'>" + WebUtility.HtmlEncode(p.radix) + "</td>");
                    sb.Append("<td style='background-color:" + sBackgroundColour + "'>" + WebUtility.HtmlEncode(p.unit) + "</td>");
                }
                else
                    sb.Append(GetHtmlForNonauthorizedObject(rowObject, "event"));
                sb.AppendLine("</tr>");
            }
            sb.AppendLine("</table></body></html>");

            return sb.ToString();
        }
    }
}
