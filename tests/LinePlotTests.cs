using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GALNONIX.Satmon;
using GALNONIX.Satmon.Controls;
using GALNONIX.Satmon.CoreLib;
using GALNONIX.TMPropagator;
using Xunit;

namespace Satmon.Tests
{
    /// <summary>
    /// The instant line plot page, opened through the kernel after a login on the start page, with
    /// the real data source and the stand-in server.
    /// </summary>
    [Collection("UI")]
    public class LinePlotTests
    {
        // When the login was sent.
        private static DateTime sLoginTime;

        /// <summary>
        /// With the stand-in server running, logs in on the start page, lets open open the instant
        /// plot (until it says it has), then calls step with the plot and the plotted parameter until
        /// it says it is done.
        /// </summary>
        private static void RunPlot(Func<MainForm, bool> open, Func<MainForm, LinePlot, EpochParam, bool> step)
        {
            bool opened = false;
            using (new StandInServer())
            {
                // The server records its monitoring values every 2 s from its start, so there are
                // some before the login.
                System.Threading.Thread.Sleep(2500);
                Ui.Run(main =>
                {
                    var login = Ui.OpenForms().OfType<frmLogin>().FirstOrDefault();
                    if (login != null)
                    {
                        login.txtUsername.Text = "operator";
                        login.txtPassword.Text = "satmon-operator";
                        login.comboEntities.SelectedItem = login.comboEntities.Items.Cast<EntityDef>().First(e => e.name == "TestSat");
                        sLoginTime = DateTime.UtcNow;
                        ((Button)login.AcceptButton).PerformClick();
                        return false;
                    }
                    // The server's system alert opens a message box.
                    foreach (var box in Ui.OpenForms().Where(f => f.Modal))
                        box.Close();
                    if (!opened)
                    {
                        if (main.DefaultDataSource == null || !true.Equals(main.DefaultDataSource.GetParameter("src/LoggedIn").Value))
                            return false;
                        opened = open(main);
                        return false;
                    }
                    var child = main.MdiChildren.FirstOrDefault(c => Ui.Find<LinePlot>(c) != null);
                    if (child == null) return false;
                    var plot = Ui.Find<LinePlot>(child);
                    return step(main, plot, (EpochParam)plot.LineplotArea.PlotLines[0].Param);
                }, "StartPage.xml");
            }
        }

        /// <summary>Opens the instant plot document for the mnemonic, as MonitoringHomePage does.</summary>
        private static bool OpenPlotDocument(MainForm main, string mnemonic)
        {
            main.LoadDoc(new Uri(new Uri(Ui.ConfigFile("InstantLinePlot.xml")) + "?mnemonic=" + Uri.EscapeDataString(mnemonic)));
            return true;
        }

        /// <summary>
        /// Opens the alphanumeric page, then, once the mnemonic's row shows a value, picks "Instant
        /// plot of this parameter" from its value's context menu.
        /// </summary>
        private static bool OpenPlotFromAlphanumericPage(MainForm main, string mnemonic)
        {
            var page = main.MdiChildren.FirstOrDefault(c => c.Text == "Power and data handling");
            if (page == null)
            {
                main.LoadDoc(new Uri(Ui.ConfigFile("Alphanumeric.xml")));
                return false;
            }
            var labels = page.Controls[0].Controls.OfType<MonoSpaceLabel>().ToList();
            var name = labels.First(l => l.Text == mnemonic);
            var value = labels.Where(l => l.Top == name.Top && l.Left > name.Left).OrderBy(l => l.Left).First();
            if (value.Text == "")
                return false;
            // A right click: the pointer enters the label, then its menu opens; the page acts on the
            // menu's ItemClicked.
            typeof(Control).GetMethod("OnMouseEnter", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(value, new object[] { EventArgs.Empty });
            var menu = value.ContextMenuStrip;
            menu.Show(value, new Point(1, 1));
            typeof(ToolStrip).GetMethod("OnItemClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(menu, new object[] { new ToolStripItemClickedEventArgs(menu.Items.Cast<ToolStripItem>().First(i => i.Text == "Instant plot of this parameter")) });
            menu.Close();
            return true;
        }

        /// <summary>
        /// Double-clicks the plot node of the path in the monitoring home page's tree, which the
        /// login opens.
        /// </summary>
        private static bool OpenPlotFromMonitoringHomePage(MainForm main, string path)
        {
            var home = main.MdiChildren.FirstOrDefault(c => c.Text == "Monitoring");
            var tree = home == null ? null : Ui.Find<TreeView>(home);
            var node = tree == null ? null : AllNodes(tree.Nodes).FirstOrDefault(n => "InstantLinePlot_" + path == n.Tag as string);
            if (node == null)
                return false;
            tree.SelectedNode = node;
            typeof(TreeView).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(tree, new object[] { EventArgs.Empty });
            return true;
        }

        private static System.Collections.Generic.IEnumerable<TreeNode> AllNodes(TreeNodeCollection nodes)
        {
            return nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(AllNodes(n.Nodes)));
        }

        private static T Find<T>(LinePlot plot, string name) where T : Control
        {
            return (T)plot.Controls.Find(name, true)[0];
        }

        private static Sample[] Samples(IParameter param, DateTime start, DateTime end)
        {
            return param.GetHistory(new TimePeriod(start, end)).Blocks.SelectMany(b => Enumerable.Range(0, b.Count).Select(i => b[i]))
                .Where(s => s.Time >= start && s.Time <= end).ToArray();
        }

        private static int CountPixels(Control c, Color color)
        {
            using (var bmp = new Bitmap(c.Width, c.Height))
            {
                c.DrawToBitmap(bmp, new Rectangle(0, 0, c.Width, c.Height));
                int n = 0;
                for (int x = 0; x < bmp.Width; x++)
                    for (int y = 0; y < bmp.Height; y++)
                        if (bmp.GetPixel(x, y).ToArgb() == color.ToArgb()) n++;
                return n;
            }
        }

        [Fact]
        public void PlotOpenedFromTheAlphanumericPageDrawsHistoricAndLiveSamplesAndLegendShowsCurrentValue()
        {
            DateTime openedAt = DateTime.MinValue;
            string legendValue = null, expectedValue = null;
            int linePixels = 0;
            RunPlot(main => OpenPlotFromAlphanumericPage(main, "BATT_VOLT"), (main, plot, param) =>
            {
                if (openedAt == DateTime.MinValue)
                {
                    Assert.Equal("Instant plot: BATT_VOLT", plot.FindForm().Text);
                    Assert.Equal("BATT_VOLT", plot.LineplotArea.PlotLines[0].PlotlineDef.Mnemonic);
                    openedAt = plot.CursorTime;
                }
                // Samples before the page opened come from the history blocks; later ones arrive
                // live, as the stand-in's clock passes them.
                Sample[] shown = Samples(param, plot.StartTime, plot.EndTime);
                bool historic = shown.Any(s => s.Time < openedAt.AddSeconds(-60));
                bool live = shown.Any(s => s.Time > openedAt.AddSeconds(1));
                if (!historic || !live || param.Value == null) return false;

                legendValue = plot.LPLegends[0].Controls.OfType<Label>().Last().Text;
                expectedValue = CoreLib.FormatValue(param.Value, DisplayFormat.Default, 4);
                linePixels = CountPixels(plot.LineplotArea, Color.Lime);
                return legendValue == expectedValue && linePixels > 0;
            });
            Assert.Equal(expectedValue, legendValue);
            Assert.True(linePixels > 0);
        }

        [Fact]
        public void ServerPlotOpenedFromTheMonitoringHomePageGetsTheServersHistoryAndLiveValues()
        {
            RunPlot(main => OpenPlotFromMonitoringHomePage(main, "tmprop/servers/TMPROP1/CpuUsage"), (main, plot, param) =>
            {
                // The monitoring home page names the path in capitals, also as the title.
                Assert.Equal("TMPROP/SERVERS/TMPROP1/CPUUSAGE", plot.FindForm().Text);
                Assert.IsType<TmPropParam>(param);

                // Values from before the login can only come from the server's history block;
                // the later ones from its monitoring updates.
                Sample[] shown = Samples(param, plot.StartTime, plot.EndTime);
                return shown.Any(s => s.Time < sLoginTime) && shown.Any(s => s.Time > DateTime.UtcNow.AddSeconds(-3))
                    && plot.LPLegends[0].Controls.OfType<Label>().Last().Text != "";
            });
        }

        [Fact]
        public void ZoomAndScrollChangeTheRangeAndFetchItsHistoryAndAutoscrollFollowsTheCursorAgain()
        {
            int stage = 0;
            DateTime start = DateTime.MinValue, farPast = DateTime.MinValue;
            TimeSpan duration = TimeSpan.Zero;
            var requests = new System.Collections.Generic.List<bool>();
            RunPlot(main => OpenPlotDocument(main, "BATT_VOLT"), (main, plot, param) =>
            {
                switch (stage)
                {
                    case 0:
                        // Wait for the first samples, so that the parameter is registered.
                        if (param.Value == null) return false;
                        plot.TimeRangeChanged += (sender, historyRequest) => requests.Add(historyRequest);
                        start = plot.StartTime;
                        duration = plot.Duration;

                        // Zoom out: twice the range, around the same centre.
                        Find<Button>(plot, "btnZoomOutX").PerformClick();
                        Assert.Equal(TimeSpan.FromTicks(duration.Ticks * 2), plot.Duration);
                        Assert.Equal(start.AddTicks(-duration.Ticks / 2), plot.StartTime);
                        Assert.True(Find<CheckBox>(plot, "chkAutoscroll").Checked);

                        // Scroll left by 90 % of the range: autoscroll goes off, and the history of
                        // the new range, which nothing asked for before, is requested.
                        start = plot.StartTime;
                        duration = plot.Duration;
                        farPast = start.AddTicks(-duration.Ticks * 9 / 10).AddMinutes(10);
                        Assert.Null(param.GetCachedValueAtTime(farPast));
                        Find<Button>(plot, "btnLeftFast").PerformClick();
                        Assert.True(Math.Abs((start.AddTicks(-duration.Ticks * 9 / 10) - plot.StartTime).TotalMilliseconds) < 10);
                        Assert.False(Find<CheckBox>(plot, "chkAutoscroll").Checked);
                        Assert.Equal(new[] { true, true }, requests);
                        start = plot.StartTime;
                        stage = 1;
                        return false;
                    case 1:
                        if (param.GetCachedValueAtTime(farPast) == null) return false;
                        // With autoscroll off the range stays where it was put, though the
                        // cursor runs on beyond its end.
                        Assert.True(plot.CursorTime > plot.EndTime);
                        Assert.Equal(start, plot.StartTime);

                        // Point symbols can be switched off for the plot area.
                        Find<CheckBox>(plot, "chkShowSymbol").Checked = false;
                        Assert.False(plot.LineplotArea.SymbolsAllowed);

                        Find<CheckBox>(plot, "chkAutoscroll").Checked = true;
                        stage = 2;
                        return false;
                    default:
                        // The next clock update puts the cursor back in the middle of the range.
                        if (plot.StartTime == start) return false;
                        Assert.True(Math.Abs((plot.StartTime.AddTicks(plot.Duration.Ticks / 2) - plot.CursorTime).TotalSeconds) < 5);
                        return true;
                }
            });
        }

        [Fact]
        public void DragOnTheTimeScaleZoomsToTheDraggedRange()
        {
            bool dragged = false;
            DateTime from = DateTime.MinValue, to = DateTime.MinValue;
            var requests = new System.Collections.Generic.List<bool>();
            RunPlot(main => OpenPlotDocument(main, "BATT_VOLT"), (main, plot, param) =>
            {
                if (param.Value == null) return false;
                TimeScale ts = Find<TimeScale>(plot, "TS");
                if (!dragged)
                {
                    plot.TimeRangeChanged += (sender, historyRequest) => requests.Add(historyRequest);
                    from = ts.TimefromPixel(100);
                    to = ts.TimefromPixel(300);
                    // Dragged right to left; the highlight is drawn and cleared on the way.
                    Mouse(ts, "OnMouseDown", 300);
                    Mouse(ts, "OnMouseMove", 200);
                    Mouse(ts, "OnMouseMove", 100);
                    Mouse(ts, "OnMouseUp", 100);
                    dragged = true;
                }
                Assert.Equal(from, plot.StartTime);
                Assert.Equal(to, plot.EndTime);
                Assert.Equal(to - from, plot.LineplotArea.Duration);
                Assert.False(Find<CheckBox>(plot, "chkAutoscroll").Checked);
                Assert.Equal(new[] { false }, requests);

                // A drag shorter than 10 pixels is a click and leaves the range as it is.
                Mouse(ts, "OnMouseDown", 50);
                Mouse(ts, "OnMouseMove", 55);
                Mouse(ts, "OnMouseUp", 55);
                Assert.Equal(from, plot.StartTime);
                return true;
            });
        }

        private static void Mouse(Control c, string method, int x)
        {
            c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, 5, 0) });
        }
    }
}
