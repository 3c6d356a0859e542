using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GALNONIX.Satmon;
using GALNONIX.Satmon.Controls;
using GALNONIX.TMPropagator;
using Xunit;

namespace Satmon.Tests
{
    /// <summary>
    /// The alphanumeric page (config/Alphanumeric.xml, a StandardAND) opened through the kernel after
    /// logging in to the stand-in server as the operator of TestSat.
    /// </summary>
    [Collection("UI")]
    public class AlphanumericPageTests
    {
        private const string PageTitle = "Power and data handling";

        /// <summary>
        /// With the stand-in server running, logs in from the start page, opens the alphanumeric
        /// page and then calls step with the page's window every 200 ms until it says it is done.
        /// </summary>
        private static void RunOnPage(Func<MainForm, Form, bool> step)
        {
            // The using block disposes the server after RunLoggedIn has finished, including when
            // an assertion inside a step throws.
            using (new StandInServer())
            {
                // The page window is looked up by its title on every poll, not once. The step's
                // boolean becomes RunLoggedIn's signal to stop polling.
                Ui.RunLoggedIn(main => step(main, Ui.Window(main, PageTitle)), "operator", "satmon-operator", "Alphanumeric.xml");
            }
        }

        /// <summary>The page's rows from top to bottom: name, value, status, units and description labels.</summary>
        private static List<MonoSpaceLabel[]> Rows(Form page)
        {
            // Labels on one row share the same Top, so grouping by Top gives one group per row.
            // Ordering the groups by Top and each group's labels by Left gives rows from top to
            // bottom and columns from left to right. Only labels directly inside the page's first
            // child control are found.
            return page.Controls[0].Controls.OfType<MonoSpaceLabel>()
                .GroupBy(l => l.Top).OrderBy(g => g.Key)
                .Select(g => g.OrderBy(l => l.Left).ToArray()).ToList();
        }

        private static MonoSpaceLabel[] Row(Form page, string name, int nth = 0)
        {
            // Only the name column is matched. nth picks among rows that share a name, as the two
            // BATT_VOLT rows do. ElementAt throws, failing the test, when fewer than nth + 1 rows
            // carry the name.
            return Rows(page).Where(r => r[0].Text == name).ElementAt(nth);
        }

        private static double Number(string text)
        {
            // The invariant culture makes the page's '.' decimals parse the same under any machine
            // locale, so "27.500000" gives 27.5.
            return double.Parse(text, CultureInfo.InvariantCulture);
        }

        /// <summary>Opens the value label's context menu as a right click over it does.</summary>
        internal static ContextMenuStrip OpenMenu(MonoSpaceLabel valueLabel)
        {
            // OnMouseEnter is raised before Show, as a pointer reaches the label before it is
            // right-clicked. The menu opens at (1, 1) inside the label.
            Ui.Invoke(valueLabel, "OnMouseEnter", EventArgs.Empty);
            valueLabel.ContextMenuStrip.Show(valueLabel, new Point(1, 1));
            return valueLabel.ContextMenuStrip;
        }

        private static ToolStripMenuItem Item(ToolStrip menu, string text)
        {
            // First throws when no top-level item has this text. Submenu entries are reached
            // through the returned item's DropDownItems.
            return menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text == text);
        }

        /// <summary>
        /// Clicks an item of the context menu itself: the page acts on the menu's ItemClicked,
        /// which Mono's PerformClick does not raise.
        /// </summary>
        internal static void ClickMenuItem(ContextMenuStrip menu, string text)
        {
            // The item is searched among all ToolStripItems of the menu, and the event args carry
            // it, so the handler sees which entry was chosen.
            Ui.Invoke(menu, "OnItemClicked", new ToolStripItemClickedEventArgs(menu.Items.Cast<ToolStripItem>().First(i => i.Text == text)));
        }

        [Fact]
        public void ShowsLiveValuesWithStatusUnitsAndDescription()
        {
            var seenValues = new HashSet<string>();
            RunOnPage((main, page) =>
            {
                var volt = Row(page, "BATT_VOLT");
                // Units reading "V" shows that the page has its database info for BATT_VOLT. Until
                // then the poll returns without asserting anything.
                if (volt[3].Text != "V")
                    return false;
                seenValues.Add(volt[1].Text);
                // The value is two integer digits and six decimals, such as 27.500000.
                Assert.Matches(@"^\d\d\.\d{6}$", volt[1].Text);
                Assert.Equal("Battery voltage", volt[4].Text);

                var voltRaw = Row(page, "BATT_VOLT", 1);
                Assert.Matches(@"^\d{4}$", voltRaw[1].Text);
                // The second BATT_VOLT row holds 100 times the first to three decimal places. For
                // example, 27.500000 pairs with 2750.
                Assert.Equal(Number(volt[1].Text) * 100, Number(voltRaw[1].Text), 3);

                var temp = Row(page, "BATT_TEMP");
                Assert.Matches(@"^\d\d\.\d$", temp[1].Text);
                Assert.Equal("degC", temp[3].Text);
                Assert.Equal("Battery temperature", temp[4].Text);
                // An empty status with a lime value is the in-limit display, matching the colour
                // that the limit test expects for an empty status.
                Assert.Equal("", temp[2].Text);
                Assert.Equal(Color.Lime, temp[1].ForeColor);

                var count = Row(page, "PAYLOAD_COUNT");
                // The counter is shown as upper-case hexadecimal with a 0x prefix.
                Assert.Matches(@"^0x[0-9A-F]+$", count[1].Text);
                Assert.Equal("Payload frame counter", count[4].Text);

                Assert.Equal("Satellite mode", Row(page, "SAT_MODE")[4].Text);
                Assert.Equal("frames", Row(page, "DUMP_FRAMES")[3].Text);

                // The server refuses to register the unknown point.
                var unknown = Row(page, "UNKNOWN_PARAM");
                Assert.Equal("", unknown[1].Text);
                Assert.Equal("", unknown[3].Text);
                // With no value and no units, the description column carries the page's error text
                // and the empty value label turns orange.
                Assert.Equal("Parameter not in database!", unknown[4].Text);
                Assert.Equal(Color.Orange, unknown[1].ForeColor);

                // The value moves every 5 s: two different values are shown in turn.
                return seenValues.Count >= 2;
            });
        }

        [Fact]
        public void ValueCrossingALimitChangesItsStatusString()
        {
            var seen = new Dictionary<string, Color>();
            RunOnPage((main, page) =>
            {
                var volt = Row(page, "BATT_VOLT");
                if (volt[1].Text == "")
                    return false;
                double v = Number(volt[1].Text);
                // These are the BATT_VOLT limits the test expects. The ternary order matters: 29.5
                // must give RH before the YH test, which it also passes, is reached. For example,
                // 28.7 gives YH, 26.2 gives YL and 27.0 gives an empty status.
                string expected = v > 29.0 ? "RH" : v > 28.5 ? "YH" : v < 26.0 ? "RL" : v < 26.5 ? "YL" : "";
                Assert.Equal(expected, volt[2].Text);
                // The colour follows the status's first letter and is checked on both the status
                // label and the name label.
                Color colour = expected.StartsWith("R") ? Color.Red : expected.StartsWith("Y") ? Color.Yellow : Color.Lime;
                Assert.Equal(colour, volt[2].ForeColor);
                Assert.Equal(colour, volt[0].ForeColor);
                seen[expected] = colour;
                // The test ends once an in-limit reading and at least one out-of-limit status have
                // been seen. seen keeps one colour per status, so its Count counts distinct
                // statuses.
                return seen.ContainsKey("") && seen.Count >= 2;
            });
        }

        [Fact]
        public void FormatAndRawEuSwitchesChangeTheShownText()
        {
            int stage = 0;
            RunOnPage((main, page) =>
            {
                var value = Row(page, "BATT_VOLT")[1];
                if (value.Text == "")
                    return false;
                // Each stage first checks the text left by the previous stage's menu action, then
                // performs the next action and returns false, so the result is checked on a later
                // poll.
                switch (stage)
                {
                    case 0:
                        Assert.Matches(@"^\d\d\.\d{6}$", value.Text);
                        ClickMenuItem(OpenMenu(value), "Show Raw value");
                        stage++;
                        return false;
                    case 1:
                        Assert.Matches(@"^\d{4}$", value.Text);
                        ClickMenuItem(OpenMenu(value), "Show EU value");
                        stage++;
                        return false;
                    case 2:
                        Assert.Matches(@"^\d\d\.\d{6}$", value.Text);
                        var format = Item(OpenMenu(value), "Format");
                        // Format choices sit in a submenu, so they are clicked with PerformClick
                        // on the drop-down item rather than through the menu's ItemClicked.
                        format.DropDownItems.Cast<ToolStripItem>().First(i => i.Text == "Epoch").PerformClick();
                        stage++;
                        return false;
                    case 3:
                        // Epoch format allows up to five decimals or none, so both 27.5 and 27
                        // match.
                        Assert.Matches(@"^\d\d(\.\d{1,5})?$", value.Text);
                        var precision = Item(OpenMenu(value), "Precision");
                        // The menu opened for Precision is still open, so Format is taken from the
                        // same strip. Default format is restored before precision 2 is chosen, so
                        // the next stage expects text like 27.50.
                        var format2 = Item(value.ContextMenuStrip, "Format");
                        format2.DropDownItems.Cast<ToolStripItem>().First(i => i.Text == "Default").PerformClick();
                        precision.DropDownItems.Cast<ToolStripItem>().First(i => i.Text == "2").PerformClick();
                        stage++;
                        return false;
                    default:
                        Assert.Matches(@"^\d\d\.\d\d$", value.Text);
                        // The menu left open by the previous stage is closed before the test
                        // finishes.
                        value.ContextMenuStrip.Close();
                        return true;
                }
            });
        }

        [Fact]
        public void HoveringAValueShowsAPopupThatFollowsItsUpdates()
        {
            var seen = new HashSet<string>();
            bool entered = false;
            RunOnPage((main, page) =>
            {
                var value = Row(page, "BATT_VOLT")[1];
                if (value.Text == "")
                    return false;
                // Enter is raised only once, on the first poll that has a value. Later polls only
                // look for the popup.
                if (!entered)
                {
                    Ui.Invoke(value, "OnMouseEnter", EventArgs.Empty);
                    entered = true;
                    return false;
                }
                // After half a second of hovering the popup shows the value as the row does.
                var popup = Ui.OpenForms().OfType<ParamPopupPanel>().FirstOrDefault(f => f.Visible);
                // The popup is found among all open forms as a visible ParamPopupPanel, and
                // polling continues until one appears.
                if (popup == null)
                    return false;
                // One of the popup's labels must equal the row's text. Requiring two distinct
                // texts shows that the popup changed along with an update.
                Assert.Contains(popup.Controls.OfType<Label>(), l => l.Text == value.Text);
                seen.Add(value.Text);
                if (seen.Count < 2)
                    return false;

                // Leaving the value hides it.
                Ui.Invoke(value, "OnMouseLeave", EventArgs.Empty);
                Assert.False(popup.Visible);
                return true;
            });
        }

        [Fact]
        public void PagesContainingTheParameterListTheIndexedPages()
        {
            string[] titles = null;
            RunOnPage((main, page) =>
            {
                if (titles == null)
                {
                    // The drop-down is shown before its items are read. Polling keeps reopening
                    // the menu until the list has entries.
                    var pages = Item(OpenMenu(Row(page, "BATT_TEMP")[1]), "Pages containing this parameter");
                    pages.ShowDropDown();
                    var items = pages.DropDownItems.Cast<ToolStripItem>().ToList();
                    // The index is loaded after the login; until then the list is empty.
                    if (items.Count == 0)
                        return false;
                    titles = items.Select(i => i.Text).OrderBy(t => t).ToArray();
                    // The titles are sorted, so "Power and data handling" comes before "Thermal".
                    Assert.Equal(new[] { PageTitle, "Thermal" }, titles);
                    // After Thermal is clicked, the test passes on the first later poll that finds
                    // a Thermal window.
                    items.First(i => i.Text == "Thermal").PerformClick();
                    return false;
                }
                return Ui.Window(main, "Thermal") != null;
            });
        }

        [Fact]
        public void CopyToClipboardGivesTheRows()
        {
            string expected = null;
            string copied = null;
            RunOnPage((main, page) =>
            {
                // Copying waits for both a value and a description, so the clipboard holds filled
                // rows rather than a half-loaded page.
                if (Row(page, "BATT_VOLT")[1].Text == "" || Row(page, "SAT_MODE")[4].Text == "")
                    return false;
                // The page is activated first so that CopyCurrentPage acts on it.
                page.Activate();
                main.CopyCurrentPage();
                // The expected text is rebuilt from the labels: a header line, then each row's
                // label texts joined by tabs, one line per row.
                expected = "Parameter\tValue\tStatus\tUnits\tDescription" + Environment.NewLine +
                    string.Concat(Rows(page).Select(r => string.Join("\t", r.Select(l => l.Text)) + Environment.NewLine));
                copied = Clipboard.GetText();
                return true;
            });
            // These asserts run after RunOnPage returns, using the texts that the step captured.
            Assert.Equal(expected, copied);
            // Eight lines means the header plus seven rows. RemoveEmptyEntries only drops the
            // empty string after the final newline.
            Assert.Equal(8, copied.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Length);
            Assert.StartsWith("BATT_VOLT\t", copied.Split(new[] { Environment.NewLine }, StringSplitOptions.None)[1]);
        }

        [Fact]
        public void PrintingDrawsEachRowAtItsRow()
        {
            RunOnPage((main, page) =>
            {
                if (Row(page, "BATT_VOLT")[1].Text == "")
                    return false;
                // The DisplayPageBase behind the form is taken from MainForm's private mPages map
                // by reflection, so that its print handler can be called directly.
                var pages = (Dictionary<Form, GALNONIX.Satmon.CoreLib.DisplayPageBase>)typeof(MainForm)
                    .GetField("mPages", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(main);
                AssertPrintedRows(pages[page]);
                // Scrolled down in a smaller window, the page prints the same rows.
                page.ClientSize = new Size(page.ClientSize.Width, page.ClientSize.Height / 2);
                ((ScrollableControl)page.Controls[0]).AutoScrollPosition = new Point(0, page.ClientSize.Height);
                Assert.True(((ScrollableControl)page.Controls[0]).AutoScrollPosition.Y < 0);
                AssertPrintedRows(pages[page]);
                return true;
            });
        }

        private static void AssertPrintedRows(GALNONIX.Satmon.CoreLib.DisplayPageBase page)
        {
            // A 700x1000 margin box at (50, 50) is drawn on an 800x1100 white sheet, which stands
            // in for the printer page.
            var margins = new Rectangle(50, 50, 700, 1000);
            using (var sheet = new Bitmap(800, 1100))
            using (var g = Graphics.FromImage(sheet))
            {
                g.Clear(Color.White);
                page.OnPrintPage(page, new System.Drawing.Printing.PrintPageEventArgs(g, margins, new Rectangle(0, 0, 800, 1100), null));

                // The frame's left edge spans the page's 8 rows; row 7 of the document is empty.
                var area = GALNONIX.Satmon.CoreLib.DisplayPageBase.CalcPrintArea(new System.Drawing.Printing.PrintPageEventArgs(g, margins, margins, null));
                int left = (int)area.Left, top = (int)area.Top;
                int bottom = top;
                // The walk goes down the frame's left edge while the pixels stay black, then along
                // its top edge, to find the frame's bottom and right.
                while (sheet.GetPixel(left, bottom + 1).ToArgb() == Color.Black.ToArgb())
                    bottom++;
                int right = left;
                while (sheet.GetPixel(right + 1, top).ToArgb() == Color.Black.ToArgb())
                    right++;
                // The frame is split into eight equal bands. For example, a frame 200 px tall
                // gives 25 px per row. A height of 5 px or less would mean the frame was not
                // found.
                double rowHeight = (bottom - top) / 8.0;
                Assert.True(rowHeight > 5);
                for (int row = 0; row < 8; row++)
                {
                    bool ink = false;
                    // Each band is scanned inset by 2 px from the top and left and 1 px from the
                    // bottom and right, which keeps frame lines out. The scan stops at the first
                    // non-white pixel.
                    for (int y = (int)(top + row * rowHeight) + 2; y < (int)(top + (row + 1) * rowHeight) - 1 && !ink; y++)
                        for (int x = left + 2; x < right - 1 && !ink; x++)
                            ink = sheet.GetPixel(x, y).ToArgb() != Color.White.ToArgb();
                    // Every band but the seventh (index 6) must contain ink, since that document
                    // row is empty.
                    Assert.True(ink == (row != 6), "row " + (row + 1));
                }
            }
        }

        /// <summary>
        /// The header's Print button, clicked when the page was the last one clicked into, opens the
        /// print dialog for that page, not for a page opened later or the header the click activated.
        /// </summary>
        [Fact]
        public void HeaderPrintButtonPrintsThePageLastWorkedIn()
        {
            string printed = null;
            bool otherOpened = false;
            RunOnPage((main, page) =>
            {
                // The first poll only opens Thermal, so a page opened later exists before the
                // Print button is tried.
                if (!otherOpened)
                {
                    // Another printable page is opened after it.
                    main.LoadDoc(new Uri(Ui.ConfigFile("Thermal.xml")));
                    otherOpened = true;
                    return false;
                }
                // The print dialog is recognised as a modal form whose type is named DialogForm.
                var dialog = Ui.OpenForms().FirstOrDefault(f => f.Modal && f.GetType().Name == "DialogForm");
                if (dialog == null)
                {
                    // Clicked again until the dialog opens: a click while the system alert is open does nothing.
                    // A click on a row tells the page window as Mono's X11 driver does (WM_PARENTNOTIFY of
                    // WM_LBUTTONDOWN), which makes it the active window without MdiChildActivate.
                    var notify = Message.Create(page.Handle, 0x210, (IntPtr)0x201, IntPtr.Zero);
                    // WndProc is protected, so reflection feeds the message straight to the page
                    // window.
                    typeof(Form).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(page, new object[] { notify });
                    var header = Ui.Window(main, "TMPropagator");
                    // The header is activated as a click on it would do, then its btnPrint is
                    // clicked. This is repeated on each poll until the dialog appears.
                    header.Activate();
                    Ui.Click(main, header, "btnPrint");
                    return false;
                }
                // Mono's print dialog form belongs to the PrintDialog that PrintCurrentPage shows.
                var print = (PrintDialog)dialog.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog);
                // DocumentName is read from the dialog's document and compared with the page title
                // after polling ends.
                printed = print.Document.DocumentName;
                return true;
            });
            Assert.Equal(PageTitle, printed);
        }

        [Fact]
        public void InstantScrollPageListsTheLatestSamples()
        {
            bool requested = false;
            DateTime firstTop = DateTime.MinValue;
            RunOnPage((main, page) =>
            {
                if (!requested)
                {
                    var value = Row(page, "BATT_VOLT")[1];
                    if (value.Text == "")
                        return false;
                    // The scroll page is requested once, from the context menu of a BATT_VOLT
                    // value that has already arrived.
                    ClickMenuItem(OpenMenu(value), "Instant scroll page of this parameter");
                    requested = true;
                    return false;
                }
                var scroll = Ui.Window(main, "Instant scroll page: BATT_VOLT");
                var grid = scroll == null ? null : Ui.Find<DataGridView>(scroll);
                // Polling waits until the scroll page and its grid exist and the grid has been
                // filled to 100 rows.
                if (grid == null || grid.Rows.Count < 100)
                    return false;

                // The last 100 samples (maxCount), newest first, 5 s apart; each with its status.
                Assert.Equal(100, grid.Rows.Count);
                var times = grid.Rows.Cast<DataGridViewRow>()
                    .Select(r => DateTime.ParseExact((string)r.Cells[0].Value, "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)).ToList();
                // Each row is exactly 5 s older than the one above it, so the newest sample is at
                // the top.
                for (int i = 1; i < times.Count; i++)
                    Assert.Equal(TimeSpan.FromSeconds(5), times[i - 1] - times[i]);
                foreach (DataGridViewRow r in grid.Rows)
                {
                    double v = Number((string)r.Cells[1].Value);
                    // Each listed sample's status must follow the same BATT_VOLT limits as the
                    // live value.
                    string expected = v > 29.0 ? "RH" : v > 28.5 ? "YH" : v < 26.0 ? "RL" : v < 26.5 ? "YL" : "";
                    Assert.Equal(expected, r.Cells[3].Value);
                }

                // Then the updates come in on top.
                if (firstTop == DateTime.MinValue)
                {
                    // The first complete poll records the newest time. A later poll passes only
                    // once a newer sample has reached the top.
                    firstTop = times[0];
                    return false;
                }
                return times[0] > firstTop;
            });
        }
    }
}
