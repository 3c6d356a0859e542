using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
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
        private static readonly string LocalEventFilters =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Satmon", "local_event_filters.xml");

        /// <summary>
        /// Logs in as user on the start page (closing the server's system alert), opens the page
        /// documents, then calls step until it says it is done.
        /// </summary>
        private static void RunPages(string user, string password, string[] pages, Func<MainForm, bool> step)
        {
            bool opened = false;
            using (new StandInServer())
            {
                Ui.Run(main =>
                {
                    var forms = Ui.OpenForms();
                    var login = forms.OfType<frmLogin>().FirstOrDefault();
                    if (login != null)
                    {
                        login.txtUsername.Text = user;
                        login.txtPassword.Text = password;
                        login.comboEntities.SelectedItem = login.comboEntities.Items.Cast<EntityDef>().First(e => e.name == "TestSat");
                        ((Button)login.AcceptButton).PerformClick();
                        return false;
                    }
                    var box = forms.FirstOrDefault(f => f.Modal && !(f is frmTcFilter) && !(f is frmEventFilter));
                    if (box != null)
                    {
                        box.Close();
                        return false;
                    }
                    if (!opened)
                    {
                        IDataSource ds = main.GetDataSource(new Uri(Ui.ConfigFile("DataSource.xml")).ToString());
                        if (!true.Equals(ds.GetParameter("src/LoggedIn").Value)) return false;
                        opened = true;
                        foreach (string page in pages)
                            main.LoadDoc(new Uri(Ui.ConfigFile(page)));
                        return false;
                    }
                    return step(main);
                }, "StartPage.xml");
            }
        }

        private static ScrollingTableControl Table(MainForm main, string title)
        {
            return main.MdiChildren.Where(c => c.Text == title).Select(c => Ui.Find<ScrollingTableControl>(c)).FirstOrDefault();
        }

        private static T Named<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true).Single();
        }

        /// <summary>The text of a column in every row, as the grid shows it.</summary>
        private static List<string> Column(ScrollingTableControl table, string column)
        {
            var dgv = table.dgvPackets;
            return Enumerable.Range(0, dgv.RowCount).Select(i => Convert.ToString(dgv[column, i].FormattedValue)).ToList();
        }

        /// <summary>The background colour the page gives a cell when the grid formats it.</summary>
        private static Color CellBackColour(ScrollingTableControl table, string column, int row)
        {
            var dgv = table.dgvPackets;
            Color colour = Color.Empty;
            DataGridViewCellFormattingEventHandler handler = (s, e) => colour = e.CellStyle.BackColor;
            dgv.CellFormatting += handler;
            var unused = dgv[column, row].FormattedValue;
            dgv.CellFormatting -= handler;
            return colour;
        }

        private static void Click(MainForm main, Control parent, string button)
        {
            // Later, from the message loop: a filter dialog runs modally from the click.
            main.BeginInvoke((Action)(() => Named<Button>(parent, button).PerformClick()));
        }

        private static void DoubleClickRow(ScrollingTableControl table, int row)
        {
            typeof(DataGridView).GetMethod("OnCellDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(table.dgvPackets, new object[] { new DataGridViewCellEventArgs(0, row) });
        }

        /// <summary>Xvfb has no window manager to activate a dialog; this does what activation does.</summary>
        private static void ActivateForm(Form form)
        {
            typeof(Form).GetMethod("OnActivated", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(form, new object[] { EventArgs.Empty });
        }

        [Fact]
        public void EventsPageShowsTheEventsLiveInSeverityColoursAndFiltersNarrowThem()
        {
            File.Delete(LocalEventFilters);
            int stage = 0;
            List<string> all = null, alerts = null, trackers = null, reopenedFilters = null;
            var colours = new Dictionary<string, Color>();
            try
            {
                RunPages("operator", "satmon-operator", new[] { "EventsPage.xml" }, main =>
                {
                    var table = Table(main, "On-board Events");
                    if (table == null) return false;
                    var combo = Named<ComboBox>(table, "cmbFilter");
                    switch (stage)
                    {
                        case 0:
                            // All events, until the one generated 20 s after the server's start has come.
                            all = Column(table, "colMessageText");
                            if (!all.Contains("Star tracker 2 lost lock")) return false;
                            foreach (string message in new[] { "Reaction wheel 2 over-speed", "Star tracker 1 lost lock", "Battery charge rate low", "Payload switched on" })
                                colours[message] = CellBackColour(table, "colSeverity", all.IndexOf(message));
                            combo.SelectedIndex = 1;
                            stage = 1;
                            return false;
                        case 1:
                            if (table.dgvPackets.RowCount == 0) return false;
                            alerts = Column(table, "colMessageText");
                            Click(main, table, "btnNewFilter");
                            stage = 2;
                            return false;
                        case 2:
                        {
                            var dlg = Ui.OpenForms().OfType<frmEventFilter>().FirstOrDefault();
                            if (dlg == null) return false;
                            ActivateForm(dlg);
                            Named<TextBox>(dlg, "txtName").Text = "Star trackers";
                            // Leaving the name box checks the name, which enables OK.
                            Named<TextBox>(dlg, "txtMessage").Focus();
                            Named<TextBox>(dlg, "txtMessage").Text = "star tracker";
                            Named<Button>(dlg, "btnOK").PerformClick();
                            stage = 3;
                            return false;
                        }
                        case 3:
                            if (Ui.OpenForms().OfType<frmEventFilter>().Any() || table.dgvPackets.RowCount == 0) return false;
                            trackers = Column(table, "colMessageText");
                            table.FindForm().Close();
                            main.LoadDoc(new Uri(Ui.ConfigFile("EventsPage.xml")));
                            stage = 4;
                            return false;
                        default:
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
            Assert.Equal(history, all.Where(m => history.Contains(m)));
            Assert.True(all.IndexOf("Star tracker 2 lost lock") < all.IndexOf(history[0]));
            Assert.Equal(Color.Red, colours["Reaction wheel 2 over-speed"]);
            Assert.Equal(Color.FromArgb(255, 165, 0), colours["Star tracker 1 lost lock"]);
            Assert.Equal(Color.Yellow, colours["Battery charge rate low"]);
            Assert.NotEqual(Color.Yellow, colours["Payload switched on"]);
            Assert.NotEqual(Color.Red, colours["Payload switched on"]);

            Assert.Equal(new[] { "Star tracker 2 lost lock", "Reaction wheel 2 over-speed", "Star tracker 1 lost lock" }, alerts);
            Assert.Equal(new[] { "Star tracker 2 lost lock", "Star tracker 1 lost lock" }, trackers);
            Assert.Equal(new[] { "All events", "Alerts and errors", "Star trackers" }, reopenedFilters);
        }

        [Fact]
        public void TelecommandPageShowsVerificationColoursAndCopiesTheFilteredTableAsHtml()
        {
            List<string> all = null, failed = null;
            string orbitVerification = null, html = null;
            var colours = new Dictionary<string, Color>();
            RunPages("operator", "satmon-operator", new[] { "TelecommandPage.xml" }, main =>
            {
                var table = Table(main, "Telecommand History");
                if (table == null) return false;
                // All commands, until the one released 25 s after the server's start has come.
                all = Column(table, "colName");
                if (!all.Contains("STR2_RESET")) return false;
                foreach (string name in new[] { "STR1_RESET", "RW2_SET_LIMIT", "HTR3_ON", "AOCS_SET_MODE", "ORBIT_MANOEUVRE", "STR2_RESET" })
                    colours[name] = CellBackColour(table, "colVerificationState", all.IndexOf(name));
                orbitVerification = Column(table, "colVerificationState")[all.IndexOf("ORBIT_MANOEUVRE")];

                // The predefined filter "Failed" (F and N), RW2_SET_LIMIT expanded, copied.
                Named<ComboBox>(table, "cmbFilter").SelectedIndex = 1;
                failed = Column(table, "colName");
                DoubleClickRow(table, failed.IndexOf("RW2_SET_LIMIT"));
                Named<Button>(table, "btnCopyToClipboard").PerformClick();
                html = Clipboard.GetText();
                return true;
            });

            Assert.Equal(new[] { "STR2_RESET", "ORBIT_MANOEUVRE", "DUMP_START", "RW2_SET_LIMIT", "HTR3_ON", "STR1_RESET", "PAY_ON", "AOCS_SET_MODE" }, all);
            Assert.Equal(Color.Red, colours["STR1_RESET"]);
            Assert.Equal(Color.Pink, colours["RW2_SET_LIMIT"]);
            Assert.Equal(Color.LightBlue, colours["HTR3_ON"]);
            Assert.Equal(Color.Lime, colours["AOCS_SET_MODE"]);
            Assert.Equal(Color.Cyan, colours["STR2_RESET"]);
            // Shifted in the on-board stack: the page document's colour, and the status after the letters.
            Assert.Equal(Color.Lime, colours["ORBIT_MANOEUVRE"]);
            Assert.Equal("S SS    SHIFTED", orbitVerification);

            Assert.Equal(new[] { "RW2_SET_LIMIT", "STR1_RESET" }, failed);
            Assert.StartsWith("<html><body><table border='1'>", html);
            Assert.Contains("<td><b>Name</b></td><td><b>Description</b></td>", html);
            Assert.Contains("<td style='background-color:white'>STR1_RESET</td>", html);
            Assert.Contains("<td style='background-color:#ff0000'>S SSS S SF</td>", html);
            Assert.Contains("<td style='background-color:#ffc0cb'>S SSS S</td>", html);
            Assert.Contains("<td></td><td style='background-color:#ffffe0'>WHEEL</td><td style='background-color:#ffffe0'>Wheel number</td>", html);
            Assert.Contains("<td style='background-color:#ffffe0'>LIMIT</td>", html);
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
            int logins = 0;
            List<string> names = null;
            using (new StandInServer())
            {
                Ui.Run(main =>
                {
                    var login = Ui.OpenForms().OfType<frmLogin>().FirstOrDefault();
                    if (login != null)
                    {
                        login.txtUsername.Text = "operator";
                        login.txtPassword.Text = "satmon-operator";
                        ((Button)(logins++ == 0 ? login.CancelButton : login.AcceptButton)).PerformClick();
                        return false;
                    }
                    foreach (var box in Ui.OpenForms().Where(f => f.Modal)) box.Close();
                    var table = Table(main, "Telecommand History");
                    if (table == null) return false;
                    if (logins == 1)
                    {
                        logins++;
                        Click(main, main.MdiChildren.First(c => c.Text == "TMPropagator"), "btnLogin");
                        return false;
                    }
                    names = Column(table, "colName");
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
                if (eventsTable.dgvPackets.RowCount < 7 || commandsTable.dgvPackets.RowCount < 7) return false;

                events = Enumerable.Range(0, eventsTable.dgvPackets.RowCount).Select(eventsTable.GetRowObject).ToList();
                Named<Button>(eventsTable, "btnCopyToClipboard").PerformClick();
                eventsHtml = Clipboard.GetText();

                DoubleClickRow(commandsTable, Column(commandsTable, "colName").IndexOf("RW2_SET_LIMIT"));
                commandRows = Enumerable.Range(0, commandsTable.dgvPackets.RowCount).Select(commandsTable.GetRowObject).ToList();
                Named<Button>(commandsTable, "btnCopyToClipboard").PerformClick();
                commandsHtml = Clipboard.GetText();
                return true;
            });

            // No access to events: each row is an UnauthorizedPacket, in the clipboard too.
            Assert.All(events, e => Assert.IsType<UnauthorizedPacket>(e));
            Assert.Contains("<td colspan='14'>Not authorised to view this event</td>", eventsHtml);
            Assert.DoesNotContain("Star tracker", eventsHtml);

            // Commands without their parameters: the expanded command's parameters are placeholders.
            int rw2 = commandRows.FindIndex(r => (r as GALNONIX.TMPropagator.TcHistory.Telecommand)?.name == "RW2_SET_LIMIT");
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
                        Named<Button>(commandsTable, "btnPrevious").PerformClick();
                        stage = 1;
                        return false;
                    case 1:
                    {
                        // The events follow the paused clock too: none after the current time.
                        commandsAfter = Column(commandsTable, "colName");
                        if (commandsAfter[0] != commandsBefore[1]) return false;
                        var ds = (ORSFDataSource)main.GetDataSource(new Uri(Ui.ConfigFile("DataSource.xml")).ToString());
                        if (((Packet)eventsTable.GetRowObject(0)).filingTime > ds.CurrentSampleTime) return false;
                        eventsBefore = Column(eventsTable, "colMessageText");
                        Named<Button>(eventsTable, "btnPrevious").PerformClick();
                        stage = 2;
                        return false;
                    }
                    default:
                        eventsAfter = Column(eventsTable, "colMessageText");
                        return eventsAfter[0] == eventsBefore[1];
                }
            });

            Assert.Equal(commandsBefore.Skip(1), commandsAfter);
            Assert.Equal(eventsBefore.Skip(1), eventsAfter);
        }

        /// <summary>
        /// A filter goes to the server as CreatePacketHistoryCache's PacketFilter argument, through
        /// WCF's DataContractSerializer: every kind of packet filter arrives with its settings.
        /// </summary>
        [Fact]
        public void PacketFiltersKeepTheirSettingsThroughTheServiceSerializer()
        {
            var fixedFilter = new GALNONIX.TMPropagator.FixedTmPackets.FixedPacketFilter
            {
                Name = "HK of APID 100-120",
                MnemonicFilter = new StringFilter { Text = "HK_", StringFilterType = StringFilterType.StartsWith, PassOnMatch = true },
                ApidFilter = new IntegerFilter { PassOnMatch = true }
            };
            fixedFilter.ApidFilter.ParseRanges("100-120, 130");
            var variableFilter = new GALNONIX.TMPropagator.VariablePackets.VariablePacketFilter
            {
                Name = "No dumps",
                MnemonicFilter = new StringFilter { Text = "DUMP", StringFilterType = StringFilterType.Contains, PassOnMatch = false }
            };
            var eventFilter = new GALNONIX.TMPropagator.OnBoardEvents.EventFilter
            {
                Name = "Errors 3000-3999",
                SeverityFlags = GALNONIX.TMPropagator.OnBoardEvents.Severity.ERROR,
                EvIdFilter = new IntegerFilter { PassOnMatch = true }
            };
            eventFilter.EvIdFilter.ParseRanges("3000-3999");

            var serializer = new System.Runtime.Serialization.DataContractSerializer(typeof(PacketFilter));
            foreach (PacketFilter filter in new PacketFilter[] { fixedFilter, variableFilter, eventFilter })
            {
                var stream = new MemoryStream();
                serializer.WriteObject(stream, filter);
                stream.Position = 0;
                var received = (PacketFilter)serializer.ReadObject(stream);

                Assert.IsType(filter.GetType(), received);
                Assert.Equal(filter.ToXml().ToString(), received.ToXml().ToString());
            }
        }

        /// <summary>
        /// The telecommand filter dialog, opened with the page's New button, checks the name when
        /// the user leaves the name box: empty and existing names (ignoring case) keep OK disabled.
        /// </summary>
        [Fact]
        public void FilterDialogRefusesAnEmptyAndADuplicateName()
        {
            int stage = 0;
            var seen = new List<Tuple<bool, string>>();
            Ui.Run(main =>
            {
                var table = main.MdiChildren.Select(c => Ui.Find<ScrollingTableControl>(c)).FirstOrDefault(t => t != null);
                if (table == null) return false;
                if (stage == 0)
                {
                    stage = 1;
                    Click(main, table, "btnNewFilter");
                    return false;
                }
                var dlg = Ui.OpenForms().OfType<frmTcFilter>().FirstOrDefault();
                if (dlg == null) return stage == 5;
                var name = Named<TextBox>(dlg, "txtName");
                var other = Named<TextBox>(dlg, "txtCommandName");
                var ok = Named<Button>(dlg, "btnOK");
                var error = Named<Label>(dlg, "lblValidationError");
                if (stage == 1)
                {
                    ActivateForm(dlg);
                }
                else
                {
                    // What the previous stage typed is checked when the focus leaves the name box.
                    other.Focus();
                    seen.Add(Tuple.Create(ok.Enabled, error.Text));
                    name.Focus();
                }
                if (stage == 4)
                {
                    dlg.Close();
                    stage = 5;
                    return false;
                }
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
