/*
 * Drives the on-board events page and the telecommand history page inside a running main form,
 * then checks what their grids, cell colours, filters, clipboard HTML and Previous buttons
 * produce. Each test hands the Ui helpers a step callback. The callback returns false while the
 * page or rows it needs are not there yet, and true once it has read everything. Multi-step tests
 * keep a stage counter that advances one action per call and store what they read in captured
 * locals. The assertions run only after the run has finished, on those captured values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GALNONIX.Satmon;
using GALNONIX.Satmon.CoreLib;
using GALNONIX.TMPropagator;
using GALNONIX.TMPropagator.EventsDisplay;
using GALNONIX.TMPropagator.TelecommandDisplay;
using Xunit;

namespace Satmon.Tests
{
    /// <summary>
    /// The on-board events page and the telecommand history page, opened through the kernel after a
    /// login on the start page, with the real data source and the stand-in server's events and
    /// commands (stubs/TMPropagatorServer/data.xml).
    /// </summary>
    [Collection("UI")]
    public class ScrollingTableTests
    {
        /// <summary>
        /// Deleted before and after the events test, so a filter saved by an earlier run cannot
        /// appear in the combo that the test reads after reopening the page.
        /// </summary>
        private static readonly string LocalEventFilters =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Satmon", "local_event_filters.xml");

        /// <summary>
        /// The StandInServer lives for the whole UI run and is disposed when the run returns or
        /// throws.
        /// </summary>
        private static void RunPages(string user, string password, string[] pages, Func<MainForm, bool> step)
        {
            using (new StandInServer())
            {
                Ui.RunLoggedIn(step, user, password, pages);
            }
        }

        /// <summary>
        /// Returns null rather than throwing while the window or its table is not there yet, so a
        /// step can return false and wait for the next call.
        /// </summary>
        private static ScrollingTableControl Table(MainForm main, string title)
        {
            var window = Ui.Window(main, title);
            return window == null ? null : Ui.Find<ScrollingTableControl>(window);
        }

        /// <summary>The text of a column in every row, as the grid shows it.</summary>
        private static List<string> Column(ScrollingTableControl table, string column)
        {
            var dgv = table.dgvPackets;
            // FormattedValue gives the text after the grid's formatting, so values such as the
            // verification letters are compared as displayed; Convert.ToString turns a null into
            // an empty string.
            return Enumerable.Range(0, dgv.RowCount).Select(i => Convert.ToString(dgv[column, i].FormattedValue)).ToList();
        }

        /// <summary>The background colour the page gives a cell when the grid formats it.</summary>
        private static Color CellBackColour(ScrollingTableControl table, string column, int row)
        {
            var dgv = table.dgvPackets;
            Color colour = Color.Empty;
            // The handler is subscribed after the page's own handlers, so it sees the back colour
            // they have already set for this cell.
            DataGridViewCellFormattingEventHandler handler = (s, e) => colour = e.CellStyle.BackColor;
            dgv.CellFormatting += handler;
            // Reading FormattedValue raises CellFormatting for this one cell, which is what fires
            // the handler; the value itself is thrown away.
            var unused = dgv[column, row].FormattedValue;
            // Unsubscribed at once, so later reads of other cells cannot overwrite the captured
            // colour.
            dgv.CellFormatting -= handler;
            return colour;
        }

        private static void DoubleClickRow(ScrollingTableControl table, int row)
        {
            // Raises the grid's double-click for column 0 of the given row through the protected
            // OnCellDoubleClick, as a real double-click would.
            Ui.Invoke(table.dgvPackets, "OnCellDoubleClick", new DataGridViewCellEventArgs(0, row));
        }

        /// <summary>Xvfb has no window manager to activate a dialog; this does what activation does.</summary>
        private static void ActivateForm(Form form)
        {
            Ui.Invoke(form, "OnActivated", EventArgs.Empty);
        }

        [Fact]
        public void EventsPageShowsTheEventsLiveInSeverityColoursAndFiltersNarrowThem()
        {
            File.Delete(LocalEventFilters);
            // Stages: 0 reads all events and their colours, 1 reads the predefined filter's rows
            // and opens New, 2 fills the dialog, 3 reads the new filter's rows and reloads the
            // page, and 4 reads the reloaded page's filter list.
            int stage = 0;
            List<string> all = null, alerts = null, trackers = null, reopenedFilters = null;
            var colours = new Dictionary<string, Color>();
            try
            {
                RunPages("operator", "satmon-operator", new[] { "EventsPage.xml" }, main =>
                {
                    var table = Table(main, "On-board Events");
                    if (table == null) return false;
                    // Looked up on every call because at stage 4 the table belongs to the reloaded
                    // page, not the one closed at stage 3.
                    var combo = Ui.Named<ComboBox>(table, "cmbFilter");
                    switch (stage)
                    {
                        case 0:
                            // All events, until the one generated 20 s after the server's start has come.
                            all = Column(table, "colMessageText");
                            if (!all.Contains("Star tracker 2 lost lock")) return false;
                            // IndexOf finds each message's row in the unfiltered grid, so the
                            // colour is the one shown while every event is listed.
                            foreach (string message in new[] { "Reaction wheel 2 over-speed", "Star tracker 1 lost lock", "Battery charge rate low", "Payload switched on" })
                                colours[message] = CellBackColour(table, "colSeverity", all.IndexOf(message));
                            // Index 1 is "Alerts and errors", going by the reopened combo's order
                            // asserted below; the filtered rows are read on a later call.
                            combo.SelectedIndex = 1;
                            stage = 1;
                            return false;
                        case 1:
                            // Waits for the filtered rows to appear before reading them.
                            if (table.dgvPackets.RowCount == 0) return false;
                            alerts = Column(table, "colMessageText");
                            // The dialog is not looked for here but on the next call, at stage 2.
                            Ui.Click(main, table, "btnNewFilter");
                            stage = 2;
                            return false;
                        case 2:
                        {
                            var dlg = Ui.OpenForms().OfType<frmEventFilter>().FirstOrDefault();
                            if (dlg == null) return false;
                            // Without activation the dialog would not behave as a focused window;
                            // see ActivateForm.
                            ActivateForm(dlg);
                            Ui.Named<TextBox>(dlg, "txtName").Text = "Star trackers";
                            // Leaving the name box checks the name, which enables OK.
                            Ui.Named<TextBox>(dlg, "txtMessage").Focus();
                            // The text is lower case, yet the filter is later asserted to keep
                            // both "Star tracker" events, so this match ignores case.
                            Ui.Named<TextBox>(dlg, "txtMessage").Text = "star tracker";
                            Ui.Named<Button>(dlg, "btnOK").PerformClick();
                            stage = 3;
                            return false;
                        }
                        case 3:
                            // Waits until the dialog has gone and the grid has rows again under
                            // the new filter.
                            if (Ui.OpenForms().OfType<frmEventFilter>().Any() || table.dgvPackets.RowCount == 0) return false;
                            trackers = Column(table, "colMessageText");
                            // Closing the page's form and loading the page document again creates
                            // a fresh page, so its combo shows whether the new filter was kept.
                            table.FindForm().Close();
                            main.LoadDoc(new Uri(Ui.ConfigFile("EventsPage.xml")));
                            stage = 4;
                            return false;
                        default:
                            // Assumes every combo item is a PacketFilter; the cast throws
                            // otherwise.
                            reopenedFilters = combo.Items.Cast<PacketFilter>().Select(f => f.Name).ToList();
                            return true;
                    }
                });
            }
            finally
            {
                File.Delete(LocalEventFilters);
            }

            // Newest first.
            string[] history = { "Thermal control heater 3 on", "Payload data dump started", "Reaction wheel 2 over-speed",
                "Star tracker 1 lost lock", "Payload switched on", "Battery charge rate low", "AOCS mode change to NOMINAL" };
            // Where keeps the grid's order, so this checks that the history events are newest
            // first, whatever other rows sit between them.
            Assert.Equal(history, all.Where(m => history.Contains(m)));
            // The live event, generated after the history, must be above the newest history event.
            Assert.True(all.IndexOf("Star tracker 2 lost lock") < all.IndexOf(history[0]));
            Assert.Equal(Color.Red, colours["Reaction wheel 2 over-speed"]);
            // Color equality also compares whether a colour is a named one, so this passes only
            // for a colour built from these ARGB values.
            Assert.Equal(Color.FromArgb(255, 165, 0), colours["Star tracker 1 lost lock"]);
            Assert.Equal(Color.Yellow, colours["Battery charge rate low"]);
            // Only the absence of the alert colours is required for this event.
            Assert.NotEqual(Color.Yellow, colours["Payload switched on"]);
            Assert.NotEqual(Color.Red, colours["Payload switched on"]);

            // With "Alerts and errors" selected, three events remain, newest first.
            Assert.Equal(new[] { "Star tracker 2 lost lock", "Reaction wheel 2 over-speed", "Star tracker 1 lost lock" }, alerts);
            Assert.Equal(new[] { "Star tracker 2 lost lock", "Star tracker 1 lost lock" }, trackers);
            // The two predefined filters come first, then the one saved at stage 2.
            Assert.Equal(new[] { "All events", "Alerts and errors", "Star trackers" }, reopenedFilters);
        }

        [Fact]
        public void TelecommandPageShowsVerificationColoursAndCopiesTheFilteredTableAsHtml()
        {
            // This test has no stages: once the live command has arrived, everything is done in
            // one call.
            List<string> all = null, failed = null;
            string orbitVerification = null, html = null;
            var colours = new Dictionary<string, Color>();
            RunPages("operator", "satmon-operator", new[] { "TelecommandPage.xml" }, main =>
            {
                var table = Table(main, "Telecommand History");
                if (table == null) return false;
                // All commands, until the one released 25 s after the server's start has come.
                all = Column(table, "colName");
                // STR2_RESET arrives live, so waiting for it means the history is complete too.
                if (!all.Contains("STR2_RESET")) return false;
                foreach (string name in new[] { "STR1_RESET", "RW2_SET_LIMIT", "HTR3_ON", "AOCS_SET_MODE", "ORBIT_MANOEUVRE", "STR2_RESET" })
                    colours[name] = CellBackColour(table, "colVerificationState", all.IndexOf(name));
                // Both columns are read from the same grid rows, so the row index found in colName
                // also applies to colVerificationState.
                orbitVerification = Column(table, "colVerificationState")[all.IndexOf("ORBIT_MANOEUVRE")];

                // The predefined filter "Failed" (F and N), RW2_SET_LIMIT expanded, copied.
                Ui.Named<ComboBox>(table, "cmbFilter").SelectedIndex = 1;
                // Read in the same call as the filter selection, with no wait between them.
                failed = Column(table, "colName");
                // Expanding RW2_SET_LIMIT adds its two parameter rows under it, which the HTML
                // assertions below count.
                DoubleClickRow(table, failed.IndexOf("RW2_SET_LIMIT"));
                Ui.Named<Button>(table, "btnCopyToClipboard").PerformClick();
                // The copied table is read as plain clipboard text, so the assertions see the HTML
                // markup itself.
                html = Clipboard.GetText();
                return true;
            });

            // Newest first, including the live STR2_RESET at the top.
            Assert.Equal(new[] { "STR2_RESET", "ORBIT_MANOEUVRE", "DUMP_START", "RW2_SET_LIMIT", "HTR3_ON", "STR1_RESET", "PAY_ON", "AOCS_SET_MODE" }, all);
            Assert.Equal(Color.Red, colours["STR1_RESET"]);
            Assert.Equal(Color.Pink, colours["RW2_SET_LIMIT"]);
            Assert.Equal(Color.LightBlue, colours["HTR3_ON"]);
            Assert.Equal(Color.Lime, colours["AOCS_SET_MODE"]);
            Assert.Equal(Color.Cyan, colours["STR2_RESET"]);
            // Shifted in the on-board stack: the page document's colour, and the status after the letters.
            Assert.Equal(Color.Lime, colours["ORBIT_MANOEUVRE"]);
            Assert.Equal("S SS    SHIFTED", orbitVerification);

            // Filtering "Failed" leaves RW2_SET_LIMIT and STR1_RESET, still newest first.
            Assert.Equal(new[] { "RW2_SET_LIMIT", "STR1_RESET" }, failed);
            Assert.StartsWith("<html><body><table border='1'>", html);
            Assert.Contains("<td><b>Name</b></td><td><b>Description</b></td>", html);
            Assert.Contains("<td style='background-color:white'>STR1_RESET</td>", html);
            // The HTML writes the grid's cell colours as lowercase hex.
            Assert.Contains("<td style='background-color:#ff0000'>S SSS S SF</td>", html);
            Assert.Contains("<td style='background-color:#ffc0cb'>S SSS S</td>", html);
            // A parameter row starts with an empty cell, then the parameter's name and description
            // cells share one background colour.
            Assert.Contains("<td></td><td style='background-color:#ffffe0'>WHEEL</td><td style='background-color:#ffffe0'>Wheel number</td>", html);
            Assert.Contains("<td style='background-color:#ffffe0'>LIMIT</td>", html);
            // Only the filtered rows are copied, so a command the filter hides is absent.
            Assert.DoesNotContain("PAY_ON", html);
            // The header, RW2_SET_LIMIT with its two parameters, STR1_RESET.
            Assert.Equal(5, html.Split(new[] { "<tr>" }, StringSplitOptions.None).Length - 1);
        }

        /// <summary>
        /// A telecommand page that is open when the login is made (the start's login cancelled, then
        /// Login on the header) shows the history and the command released after the login.
        /// </summary>
        [Fact]
        public void TelecommandPageOpenAtTheLoginGetsItsHistoryAndLiveCommands()
        {
            // Counts login dialogs. The first is cancelled. When logins is 1 the page is open with
            // no user, so the step presses Login and bumps the count to 2, and the next dialog is
            // answered.
            int logins = 0;
            List<string> names = null;
            using (new StandInServer())
            {
                Ui.Run(main =>
                {
                    var login = Ui.OpenForms().OfType<frmLogin>().FirstOrDefault();
                    if (login != null)
                    {
                        if (logins++ == 0)
                            ((Button)login.CancelButton).PerformClick();
                        else
                            Ui.AnswerLogin(login, "operator", "satmon-operator");
                        return false;
                    }
                    // Any other modal form still open is closed on every call before the page is
                    // examined.
                    foreach (var box in Ui.OpenForms().Where(f => f.Modal)) box.Close();
                    var table = Table(main, "Telecommand History");
                    if (table == null) return false;
                    // Reached once the page is open after the cancelled login, before the second
                    // login is made.
                    if (logins == 1)
                    {
                        logins++;
                        // The Login button sits on the window titled "TMPropagator", not on the
                        // telecommand page.
                        Ui.Click(main, Ui.Window(main, "TMPropagator"), "btnLogin");
                        return false;
                    }
                    names = Column(table, "colName");
                    // AOCS_SET_MODE is the oldest history command and STR2_RESET the live one, so
                    // both present means the whole list has arrived.
                    return names.Contains("AOCS_SET_MODE") && names.Contains("STR2_RESET");
                }, "StartPage.xml", "TelecommandPage.xml");
            }
            Assert.Equal(new[] { "STR2_RESET", "ORBIT_MANOEUVRE", "DUMP_START", "RW2_SET_LIMIT", "HTR3_ON", "STR1_RESET", "PAY_ON", "AOCS_SET_MODE" }, names);
        }

        [Fact]
        public void PacketsTheUsersRolesDoNotAllowShowAsUnauthorised()
        {
            string eventsHtml = null, commandsHtml = null;
            List<object> events = null, commandRows = null;
            RunPages("viewer", "satmon-viewer-01", new[] { "EventsPage.xml", "TelecommandPage.xml" }, main =>
            {
                var eventsTable = Table(main, "On-board Events");
                var commandsTable = Table(main, "Telecommand History");
                if (eventsTable == null || commandsTable == null) return false;
                // Seven rows in each grid means the history has arrived; without event access the
                // event rows arrive too, as unauthorised rows.
                if (eventsTable.dgvPackets.RowCount < 7 || commandsTable.dgvPackets.RowCount < 7) return false;

                // GetRowObject returns the object behind each grid row, so the type of each row
                // can be checked.
                events = Enumerable.Range(0, eventsTable.dgvPackets.RowCount).Select(eventsTable.GetRowObject).ToList();
                Ui.Named<Button>(eventsTable, "btnCopyToClipboard").PerformClick();
                eventsHtml = Clipboard.GetText();

                // The command is expanded before its rows are collected, so its parameter rows are
                // included in commandRows.
                DoubleClickRow(commandsTable, Column(commandsTable, "colName").IndexOf("RW2_SET_LIMIT"));
                commandRows = Enumerable.Range(0, commandsTable.dgvPackets.RowCount).Select(commandsTable.GetRowObject).ToList();
                Ui.Named<Button>(commandsTable, "btnCopyToClipboard").PerformClick();
                commandsHtml = Clipboard.GetText();
                return true;
            });

            // No access to events: each row is an UnauthorizedPacket, in the clipboard too.
            Assert.All(events, e => Assert.IsType<UnauthorizedPacket>(e));
            // An unauthorised event is copied as one cell spanning the table's fourteen columns.
            Assert.Contains("<td colspan='14'>Not authorised to view this event</td>", eventsHtml);
            Assert.DoesNotContain("Star tracker", eventsHtml);

            // Commands without their parameters: the expanded command's parameters are placeholders.
            int rw2 = commandRows.FindIndex(r => (r as GALNONIX.TMPropagator.TcHistory.Telecommand)?.name == "RW2_SET_LIMIT");
            // The two parameter rows follow their command directly, and each is the one shared
            // placeholder object, which Assert.Same checks by reference.
            Assert.Same(ORSFDataSource.UnauthorizedParameterPlaceholder, commandRows[rw2 + 1]);
            Assert.Same(ORSFDataSource.UnauthorizedParameterPlaceholder, commandRows[rw2 + 2]);
            Assert.Contains("<td style='background-color:white'>RW2_SET_LIMIT</td>", commandsHtml);
            Assert.Contains("Not authorised to view the parameters of this command", commandsHtml);
            Assert.DoesNotContain("WHEEL", commandsHtml);
        }

        /// <summary>
        /// Previous on the telecommand page moves the time back to the command before the latest one
        /// (the clock pauses there); then Previous on the events page moves it to the event before
        /// the newest one shown, through the server's packet cache.
        /// </summary>
        [Fact]
        public void PreviousStepsTheTimeBackToThePreviousRow()
        {
            // Stages: 0 presses Previous on the commands, 1 waits for the commands and events to
            // follow the paused clock and then presses Previous on the events, and 2 waits for the
            // events to move back.
            int stage = 0;
            List<string> commandsBefore = null, commandsAfter = null, eventsBefore = null, eventsAfter = null;
            RunPages("operator", "satmon-operator", new[] { "EventsPage.xml", "TelecommandPage.xml" }, main =>
            {
                var eventsTable = Table(main, "On-board Events");
                var commandsTable = Table(main, "Telecommand History");
                if (eventsTable == null || commandsTable == null) return false;
                var events = eventsTable.dgvPackets;
                var commands = commandsTable.dgvPackets;
                switch (stage)
                {
                    case 0:
                        if (events.RowCount < 7 || commands.RowCount < 7) return false;
                        commandsBefore = Column(commandsTable, "colName");
                        Ui.Named<Button>(commandsTable, "btnPrevious").PerformClick();
                        stage = 1;
                        return false;
                    case 1:
                    {
                        // The events follow the paused clock too: none after the current time.
                        commandsAfter = Column(commandsTable, "colName");
                        // Waits until the old second command has become the first row, meaning the
                        // newest command was dropped.
                        if (commandsAfter[0] != commandsBefore[1]) return false;
                        // The page's data source is looked up by its configuration file's URI
                        // string.
                        var ds = (ORSFDataSource)main.GetDataSource(new Uri(Ui.ConfigFile("DataSource.xml")).ToString());
                        // Waits until the newest event is no later than the paused sample time
                        // before the events are read.
                        if (((Packet)eventsTable.GetRowObject(0)).filingTime > ds.CurrentSampleTime) return false;
                        eventsBefore = Column(eventsTable, "colMessageText");
                        Ui.Named<Button>(eventsTable, "btnPrevious").PerformClick();
                        stage = 2;
                        return false;
                    }
                    default:
                        eventsAfter = Column(eventsTable, "colMessageText");
                        // Keeps returning false until the newest event has dropped off the top of
                        // the list.
                        return eventsAfter[0] == eventsBefore[1];
                }
            });

            // Skip(1) requires that only the newest row was removed and that the rest stayed in
            // the same order.
            Assert.Equal(commandsBefore.Skip(1), commandsAfter);
            Assert.Equal(eventsBefore.Skip(1), eventsAfter);
        }

        /// <summary>
        /// The telecommand filter dialog, opened with the page's New button, checks the name when
        /// the user leaves the name box: empty and existing names (ignoring case) keep OK disabled.
        /// </summary>
        [Fact]
        public void FilterDialogRefusesAnEmptyAndADuplicateName()
        {
            // Stages: 0 opens the dialog, 1 activates it and types an empty name, 2 and 3 each
            // check the previous name and type the next one, 4 checks the last name and closes the
            // dialog, and 5 means finished.
            int stage = 0;
            var seen = new List<Tuple<bool, string>>();
            Ui.Run(main =>
            {
                // Only one page is open, so the first MDI child holding a table is the telecommand
                // page; no title is needed.
                var table = main.MdiChildren.Select(c => Ui.Find<ScrollingTableControl>(c)).FirstOrDefault(t => t != null);
                if (table == null) return false;
                if (stage == 0)
                {
                    stage = 1;
                    Ui.Click(main, table, "btnNewFilter");
                    return false;
                }
                var dlg = Ui.OpenForms().OfType<frmTcFilter>().FirstOrDefault();
                // With no dialog open, the run ends only once stage 4 has closed it; before that,
                // the step keeps waiting for the dialog to appear.
                if (dlg == null) return stage == 5;
                var name = Ui.Named<TextBox>(dlg, "txtName");
                var other = Ui.Named<TextBox>(dlg, "txtCommandName");
                var ok = Ui.Named<Button>(dlg, "btnOK");
                var error = Ui.Named<Label>(dlg, "lblValidationError");
                if (stage == 1)
                {
                    ActivateForm(dlg);
                }
                else
                {
                    // What the previous stage typed is checked when the focus leaves the name box.
                    other.Focus();
                    // Records whether OK is enabled and what the error label says after the leave
                    // check.
                    seen.Add(Tuple.Create(ok.Enabled, error.Text));
                    // Focus goes back to the name box, so the next leave triggers the check again.
                    name.Focus();
                }
                if (stage == 4)
                {
                    dlg.Close();
                    stage = 5;
                    return false;
                }
                // Stage 1 types an empty name, 2 types "failed" (which clashes with the predefined
                // "Failed" once case is ignored) and 3 types "Mine", a new name.
                name.Text = new[] { "", "failed", "Mine" }[stage - 1];
                stage++;
                return false;
            }, "TelecommandPage.xml");

            Assert.Equal(Tuple.Create(false, "Name must be entered and must be unique!"), seen[0]);
            Assert.Equal(Tuple.Create(false, "A filter with this name already exists!"), seen[1]);
            Assert.Equal(Tuple.Create(true, ""), seen[2]);
        }
    }
}
