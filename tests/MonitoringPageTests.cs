/*
 * Checks the monitoring pages of a logged-in Satmon against one StandInServer shared by the whole
 * class. It covers the home tree of gateways and servers, the pages its nodes open and the figures
 * they show, and the parameters fed from monitoring updates. It also covers the memory plot with
 * its history, a page that fails to open, and pages opened before their data exists. Each test
 * hands RunOnTree a step that is called again until it returns true. Some tests push their own
 * gateway and server records straight into the data source's MonitoringData to see how open pages
 * follow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GALNONIX.Satmon;
using GALNONIX.Satmon.CoreLib;
using GALNONIX.TMPropagator;
using GALNONIX.TMPropagator.Monitoring;
using Xunit;

namespace Satmon.Tests
{
    /// <summary>
    /// The monitoring pages, from the monitoring home page that the login opens (the entity's
    /// directoryPage, config/MonitoringHome.xml), on the stand-in server's monitoring updates
    /// (its own server TMPROP1 and the gateway GW1 of its data file).
    /// </summary>
    [Collection("UI")]
    public class MonitoringPageTests : IClassFixture<MonitoringPageTests.ServerFixture>
    {
        /// <summary>
        /// Starts the server once for every test in the class and disposes it after the last one,
        /// so each login finds it running.
        /// </summary>
        public class ServerFixture : IDisposable
        {
            private readonly StandInServer mServer = new StandInServer();

            /// <summary>
            /// The 2.5 s wait is longer than one 2 s cycle, so a monitoring update already exists
            /// before any test logs in.
            /// </summary>
            public ServerFixture()
            {
                // The server monitors itself every 2 s from its start, also before the first login.
                System.Threading.Thread.Sleep(2500);
            }

            public void Dispose()
            {
                mServer.Dispose();
            }
        }

        /// <summary>
        /// The server's own name, used in node texts, window titles and parameter paths below.
        /// </summary>
        private const string ServerName = "TMPROP1";

        /// <summary>
        /// Logs in from the start page as the operator of TestSat and calls step with the monitoring
        /// home page's tree every 200 ms, once the tree shows the server and the gateway.
        /// </summary>
        private static void RunOnTree(Func<MainForm, TreeView, bool> step)
        {
            Ui.RunLoggedIn(main =>
            {
                var home = Ui.Window(main, "Monitoring");
                var tree = home == null ? null : Ui.Find<TreeView>(home);
                // The step waits until both the first root node (gateways) and the second
                // (servers) have children. Until then, returning false makes RunLoggedIn call
                // again later.
                if (tree == null || tree.Nodes[0].Nodes.Count == 0 || tree.Nodes[1].Nodes.Count == 0)
                    return false;
                return step(main, tree);
            });
        }

        /// <summary>
        /// Walks down from the roots by exact node text, one level per argument. First throws if a
        /// level lacks the text, and with no arguments the result is null.
        /// </summary>
        private static TreeNode Node(TreeView tree, params string[] texts)
        {
            TreeNodeCollection nodes = tree.Nodes;
            TreeNode node = null;
            foreach (string text in texts)
            {
                node = nodes.Cast<TreeNode>().First(n => n.Text == text);
                nodes = node.Nodes;
            }
            return node;
        }

        /// <summary>Double-clicks the node as the user does: select it, then double-click the tree.</summary>
        private static void Open(TreeView tree, params string[] texts)
        {
            tree.SelectedNode = Node(tree, texts);
            // OnDoubleClick is a protected method of the control, so it is raised through
            // Ui.Invoke after the selection is set.
            Ui.Invoke(tree, "OnDoubleClick", EventArgs.Empty);
        }

        /// <summary>
        /// Turns every row into its cell texts; a null cell value becomes an empty string through
        /// Convert.ToString.
        /// </summary>
        private static List<string[]> Rows(DataGridView grid)
        {
            return grid.Rows.Cast<DataGridViewRow>()
                .Select(r => r.Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value)).ToArray()).ToList();
        }

        private static string Cell(DataGridView grid, int row, string column)
        {
            return Convert.ToString(grid.Rows[row].Cells[column].Value);
        }

        [Fact]
        public void HomeTreeListsTheGatewayAndTheServerWithTheirChildren()
        {
            RunOnTree((main, tree) =>
            {
                Assert.Equal(new[] { "GW1" }, tree.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
                Assert.Equal(new[] { "Overview", "CPU Usage", "Memory Usage", "Server Endpoints", "Streams", "Log" },
                    Node(tree, "Gateways", "GW1").Nodes.Cast<TreeNode>().Select(n => n.Text));
                Assert.Equal(new[] { "localhost_8740" }, Node(tree, "Gateways", "GW1", "Server Endpoints").Nodes.Cast<TreeNode>().Select(n => n.Text));
                Assert.Equal(new[] { "EVENTS", "GS1_TM", "GS2_TM" }, Node(tree, "Gateways", "GW1", "Streams").Nodes.Cast<TreeNode>().Select(n => n.Text));
                // A stream's Overview node carries, in its Tag, the stream page with the gateway
                // and stream named in the query.
                Assert.Equal("StreamMonitoring.xml?gatewayName=GW1&streamName=GS1_TM", Node(tree, "Gateways", "GW1", "Streams", "GS1_TM", "Overview").Tag);

                Assert.Equal(new[] { ServerName }, tree.Nodes[1].Nodes.Cast<TreeNode>().Select(n => n.Text));
                Assert.Equal(new[] { "Overview", "CPU Usage", "Memory Usage", "Entities", "Clients", "Log" },
                    Node(tree, "Servers", ServerName).Nodes.Cast<TreeNode>().Select(n => n.Text));
                Assert.Equal(new[] { "TestSat", "OtherSat" }, Node(tree, "Servers", ServerName, "Entities").Nodes.Cast<TreeNode>().Select(n => n.Text));
                // Plot nodes carry the plot type and the parameter path in their Tag.
                Assert.Equal("InstantLinePlot_tmprop/servers/" + ServerName + "/entities/TestSat/clientcount",
                    Node(tree, "Servers", ServerName, "Entities", "TestSat", "Client Count").Tag);
                return true;
            });
        }

        [Fact]
        public void EachLinkedPageOpensWithTheFiguresTheServerSent()
        {
            bool opened = false;
            RunOnTree((main, tree) =>
            {
                // The first call only opens every page and returns, so the checks run on the next
                // call, after the pages have had their data.
                if (!opened)
                {
                    Open(tree, "Gateways", "GW1", "Overview");
                    Open(tree, "Gateways", "GW1", "Streams", "GS1_TM", "Overview");
                    Open(tree, "Gateways", "GW1", "Log");
                    Open(tree, "Servers", ServerName, "Overview");
                    Open(tree, "Servers", ServerName, "Entities", "TestSat");
                    Open(tree, "Servers", ServerName, "Clients");
                    Open(tree, "Servers", ServerName, "Log");
                    opened = true;
                    return false;
                }

                var gateway = Ui.Window(main, "Gateway overview: GW1");
                Assert.Equal("3.5", Ui.Named<Label>(gateway, "lblCpu").Text);
                Assert.Equal("120", Ui.Named<Label>(gateway, "lblMem").Text);
                var endpoints = Ui.Named<DataGridView>(gateway, "dgvServerEndpoints");
                Assert.Equal("localhost", Cell(endpoints, 0, "Host"));
                Assert.Equal("8740", Cell(endpoints, 0, "Port"));
                var handlers = Rows(Ui.Named<DataGridView>(gateway, "dgvStreamHandlers"));
                Assert.Equal(new[] { "EVENTS", "GS1_TM", "GS2_TM" }, handlers.Select(r => r[0]));
                // The rows are in name order, so row 2 is GS2_TM: a telemetry handler that is
                // stopped with nothing counted.
                Assert.Equal(new[] { "GS2_TM", "Telemetry", "Stopped", "0" }, handlers[2].Take(4));

                var stream = (TelemetryStreamHandlerData)Ui.Find<PropertyGrid>(Ui.Window(main, "Stream: GS1_TM, Gateway: GW1")).SelectedObject;
                Assert.Equal("Running", stream.Status);
                Assert.Equal("5001", stream.ListeningPort);
                Assert.Equal("TestSat_v12.db", stream.Database);

                var gatewayLog = Rows(Ui.Find<DataGridView>(Ui.Window(main, "GW1 log entries")));
                Assert.Equal(new[] { "Gateway started", "GS2_TM: no connection from the MCS" }, gatewayLog.Select(r => r[1]));

                var server = (ServerData)Ui.Find<PropertyGrid>(Ui.Window(main, "Server: " + ServerName)).SelectedObject;
                Assert.Equal("1", server.ClientCount);
                Assert.Equal("500", server.MaxParamsPerClient);
                Assert.Equal("2", server.EntityCount);

                var entityWindow = Ui.Window(main, "Entity: TestSat, server " + ServerName);
                var entity = (EntityData)Ui.Find<PropertyGrid>(entityWindow).SelectedObject;
                Assert.Equal("TestSat_v12.db", entity.Database);
                Assert.Equal(1, entity.ClientCount);
                // The entity window's split container fills the window's whole client area.
                Assert.Equal(entityWindow.ClientSize, Ui.Find<SplitContainer>(entityWindow).Size);
                var streams = Rows(Ui.Find<DataGridView>(entityWindow));
                Assert.Equal(new[] { "EVENTS", "GS1_TM", "GS2_TM" }, streams.Select(r => r[0]));

                var clients = Ui.Find<DataGridView>(Ui.Window(main, ServerName + " clients"));
                Assert.Equal(1, clients.Rows.Count);
                Assert.Equal("operator", Cell(clients, 0, "User"));
                Assert.Equal("TestSat", Cell(clients, 0, "Entity"));
                Assert.Equal("127.0.0.1", Cell(clients, 0, "IpAddress"));

                var serverLog = Rows(Ui.Find<DataGridView>(Ui.Window(main, ServerName + " log entries")));
                // The server log keeps growing with logins, so only the presence of this login's
                // Info line is checked.
                Assert.Contains(serverLog, r => r[1].StartsWith("login of operator to TestSat") && r[2] == "Info");
                return true;
            });
        }

        /// <summary>
        /// The home page closed and opened again as File > Open does, from a Uri made from the file's
        /// path: its gateway node, a link with a query, opens the gateway's page.
        /// </summary>
        [Fact]
        public void GatewayOverviewRefreshesAndOpensItsStreamAndLogPages()
        {
            string firstCount = null;
            bool reopened = false;
            RunOnTree((main, tree) =>
            {
                // The first call closes the home page and loads it again. Because RunOnTree finds
                // the Monitoring window anew on each call, later calls get the reopened page's
                // tree.
                if (!reopened)
                {
                    Ui.Window(main, "Monitoring").Close();
                    main.LoadDoc(new Uri(Path.Combine(main.DefaultPageBaseURL.LocalPath, "MonitoringHome.xml")));
                    reopened = true;
                    return false;
                }
                var gateway = Ui.Window(main, "Gateway overview: GW1");
                if (gateway == null)
                {
                    Open(tree, "Gateways", "GW1", "Overview");
                    return false;
                }
                var handlers = Ui.Named<DataGridView>(gateway, "dgvStreamHandlers");
                // Row 1 is GS1_TM, since the handlers are listed by name as EVENTS, GS1_TM,
                // GS2_TM.
                string count = Cell(handlers, 1, "SentMessages");
                if (firstCount == null)
                {
                    firstCount = count;
                    // The first count is kept. A double-click on row 2, GS2_TM, then opens its
                    // stream page, and the Log button opens the gateway log; both are checked once
                    // the count has moved.
                    Ui.Invoke(handlers, "OnCellDoubleClick", new DataGridViewCellEventArgs(0, 2));
                    Ui.Named<Button>(gateway, "btnLog").PerformClick();
                    return false;
                }
                // GS1_TM runs at 10 messages a second; the next monitoring update shows more sent.
                if (count == firstCount)
                    return false;
                // Counts come with thousands separators, so the commas are dropped before parsing;
                // for example, 1,250 becomes 1250.
                Assert.True(long.Parse(count.Replace(",", "")) > long.Parse(firstCount.Replace(",", "")));

                var stream = (TelemetryStreamHandlerData)Ui.Find<PropertyGrid>(Ui.Window(main, "Stream: GS2_TM, Gateway: GW1")).SelectedObject;
                Assert.Equal("Stopped", stream.Status);
                // Two rows, the gateway's two log lines.
                Assert.Equal(2, Ui.Find<DataGridView>(Ui.Window(main, "GW1 log entries")).Rows.Count);
                return true;
            });
        }

        [Fact]
        public void TmPropParametersTakeTheirValuesFromMonitoringUpdates()
        {
            RunOnTree((main, tree) =>
            {
                var ds = main.DefaultDataSource;
                Assert.Equal(3.5f, ds.GetParameter("tmprop/gateways/GW1/CpuUsage").Value);
                // Monitoring figures appear as data source parameters under tmprop/ paths built
                // from the gateway, endpoint and handler names.
                Assert.Equal(12, ds.GetParameter("tmprop/gateways/GW1/serverendpoints/localhost_8740/MessageRate").Value);
                // Only running stream handlers give a message rate.
                Assert.Equal(10, ds.GetParameter("tmprop/gateways/GW1/streamhandlers/GS1_TM/messagerate").Value);
                Assert.Null(ds.GetParameter("tmprop/gateways/GW1/streamhandlers/GS2_TM/messagerate").Value);
                // This client is the one logged in to TestSat.
                return 1.Equals(ds.GetParameter("tmprop/servers/" + ServerName + "/entities/TestSat/clientcount").Value);
            });
        }

        /// <summary>
        /// The server's memory usage (int samples, in MB) from its history and updates; the y-axis
        /// scales itself around the value.
        /// </summary>
        [Fact]
        public void PlotNodeOpensTheInstantPlotWithTheServersHistoryAndCurrentValue()
        {
            RunOnTree((main, tree) =>
            {
                var window = Ui.Window(main, "TMPROP/SERVERS/" + ServerName + "/MEMUSAGE");
                if (window == null)
                {
                    Open(tree, "Servers", ServerName, "Memory Usage");
                    return false;
                }
                var plot = Ui.Find<LinePlot>(window);
                var param = plot.LineplotArea.PlotLines[0].Param;
                Assert.Same(main.DefaultDataSource.GetParameter("tmprop/servers/" + ServerName + "/MemUsage"), param);
                // The samples from before this login come from the server's RequestTmPropParamHistorys answer.
                var shown = Ui.Samples(param.GetHistory(new TimePeriod(plot.StartTime, plot.EndTime)));
                // Ui.LoginTime marks this login. The step keeps returning false until samples from
                // before it and a current value are both present.
                if (!shown.Any(s => s.Time < Ui.LoginTime) || param.Value == null)
                    return false;
                double value = Convert.ToDouble(param.Value);
                // Passes once the legend's last label shows the current value as
                // CoreLib.FormatValue formats it, and the y-range lies strictly around that value.
                return plot.LPLegends[0].Controls.OfType<Label>().Last().Text == CoreLib.FormatValue(param.Value, DisplayFormat.Default, 4)
                    && plot.LineplotArea.YMin < value && value < plot.LineplotArea.YMax;
            });
        }

        /// <summary>
        /// The gateway page without the query that names its gateway cannot open: the kernel says
        /// so in a message box, closes the page's window, and Satmon goes on.
        /// </summary>
        [Fact]
        public void PageDocumentThatCannotOpenIsReportedAndSatmonGoesOn()
        {
            RunOnTree((main, tree) =>
            {
                // The checks follow LoadDoc at once, so by the time it returns the message box
                // must already be recorded among the closed boxes and the page's window must be
                // gone.
                main.LoadDoc(new Uri(main.DefaultPageBaseURL, "GatewayMonitoring.xml"));
                Assert.Contains("Satmon", Ui.ClosedMessageBoxes);
                Assert.DoesNotContain(main.MdiChildren, c => c.Text.StartsWith("Gateway overview"));
                return true;
            });
        }

        /// <summary>A monitoring update as the data source applies it from the server's frame.</summary>
        private static void Update(MainForm main, DataMessageType type, string id, Action<BinaryWriter> write)
        {
            // The record's bytes are applied on the calling thread, straight to the MonitoringData
            // of the main window's default ORSFDataSource.
            using (var reader = new BinaryReader(new MemoryStream(LibraryHelpers.Write(write))))
                ((ORSFDataSource)main.DefaultDataSource).MonitoringData.OnDataUpdate(type, id, reader);
        }

        /// <summary>The gateway GW_T with three log lines and those streams, and the server SV_T with three clients.</summary>
        private static void UpdateGatewayAndServer(MainForm main, params string[] streams)
        {
            // Every call sends a fresh record under the same names, GW_T and SV_T. A second call
            // is therefore an update to a known gateway and server. The three log lines and three
            // clients are what the pages count.
            var gateway = new GatewayData { LogEntries = Enumerable.Range(0, 3).Select(i => new LogEntry { Message = "line " + i }).ToList() };
            foreach (string stream in streams)
                gateway.AddStreamHandler(stream, new TelemetryStreamHandlerData { Type = StreamType.Telemetry });
            Update(main, DataMessageType.GatewayMonitoringData, "GW_T", gateway.Serialize);
            var server = LibraryHelpers.Fill(new ServerData());
            server.Clients = Enumerable.Range(0, 3).Select(i => LibraryHelpers.Fill(new ClientData())).ToList();
            server.LogEntries = new List<LogEntry>();
            Update(main, DataMessageType.ServerMonitoringData, "SV_T", server.Serialize);
        }

        /// <summary>
        /// Pages opened before their gateway or server is known fill in once it is; a stream that joins
        /// its gateway later joins the home tree.
        /// </summary>
        [Fact]
        public void PagesOpenedBeforeTheirDataFillInAndLaterStreamsJoinTheTree()
        {
            // The phases run as follows. In phase 0, pages open for names no update has mentioned,
            // then the data is sent. In phase 1, the step waits for those pages and the tree to
            // fill, then sends again with stream LATE. In phase 2, it waits for the stream page
            // and its tree node.
            int phase = 0;
            RunOnTree((main, tree) =>
            {
                switch (phase)
                {
                    case 0:
                        main.LoadDoc(new Uri(main.DefaultPageBaseURL, "StreamMonitoring.xml?gatewayName=GW_T&streamName=LATE"));
                        main.LoadDoc(new Uri(main.DefaultPageBaseURL, "Log.xml?gatewayName=GW_T"));
                        main.LoadDoc(new Uri(main.DefaultPageBaseURL, "Clients.xml?serverName=SV_T"));
                        UpdateGatewayAndServer(main);
                        phase = 1;
                        return false;
                    case 1:
                        if (Ui.Find<DataGridView>(Ui.Window(main, "GW_T log entries")).Rows.Count != 3
                            || Ui.Find<DataGridView>(Ui.Window(main, "SV_T clients")).Rows.Count != 3 || !tree.Nodes[0].Nodes.ContainsKey("GW_T"))
                            return false;
                        UpdateGatewayAndServer(main, "LATE");
                        phase = 2;
                        return false;
                    default:
                        var stream = Ui.Find<PropertyGrid>(Ui.Window(main, "Stream: LATE, Gateway: GW_T")).SelectedObject;
                        // The stream page stays empty until LATE arrives, so both its selected
                        // object and the tree node are polled.
                        return stream != null && Node(tree, "Gateways", "GW_T", "Streams").Nodes.ContainsKey("LATE");
                }
            });
        }

        [Fact]
        public void GatewayOverviewOfAnUnknownGatewayStaysEmpty()
        {
            // MinValue until the page is opened, after which it marks the start of the 2.5 s wait.
            DateTime openedAt = DateTime.MinValue;
            RunOnTree((main, tree) =>
            {
                var gateway = Ui.Window(main, "Gateway overview: GW9");
                if (gateway == null)
                {
                    main.LoadDoc(new Uri(main.DefaultPageBaseURL, "GatewayMonitoring.xml?name=GW9"));
                    openedAt = DateTime.UtcNow;
                    return false;
                }
                // Refreshes come and go without a gateway to show.
                if (DateTime.UtcNow < openedAt.AddSeconds(2.5))
                    return false;
                // An empty name label and two grids without rows show that no refresh filled
                // anything in for the gateway named in no update.
                Assert.Equal("", Ui.Named<Label>(gateway, "lblName").Text);
                Assert.Equal(0, Ui.Named<DataGridView>(gateway, "dgvServerEndpoints").Rows.Count);
                Assert.Equal(0, Ui.Named<DataGridView>(gateway, "dgvStreamHandlers").Rows.Count);
                return true;
            });
        }
    }
}
