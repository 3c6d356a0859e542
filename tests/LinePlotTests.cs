using System;
using System.Drawing;
using System.Linq;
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
                Ui.RunLoggedIn(main =>
                {
                    if (!opened)
                    {
                        opened = Ui.LoggedIn(main) && open(main);
                        return false;
                    }
                    var child = main.MdiChildren.FirstOrDefault(c => Ui.Find<LinePlot>(c) != null);
                    if (child == null) return false;
                    var plot = Ui.Find<LinePlot>(child);
                    return step(main, plot, (EpochParam)plot.LineplotArea.PlotLines[0].Param);
                });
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
            var page = Ui.Window(main, "Power and data handling");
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
            var menu = AlphanumericPageTests.OpenMenu(value);
            AlphanumericPageTests.ClickMenuItem(menu, "Instant plot of this parameter");
            menu.Close();
            return true;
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
                var shown = Ui.Samples(param.GetHistory(new TimePeriod(plot.StartTime, plot.EndTime)));
                bool historic = shown.Any(s => s.Time < openedAt.AddSeconds(-60));
                bool live = shown.Any(s => s.Time > openedAt.AddSeconds(1));
                if (!historic || !live || param.Value == null) return false;

                return plot.LPLegends[0].Controls.OfType<Label>().Last().Text == CoreLib.FormatValue(param.Value, DisplayFormat.Default, 4)
                    && CountPixels(plot.LineplotArea, Color.Lime) > 0;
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
                        Ui.Named<Button>(plot, "btnZoomOutX").PerformClick();
                        Assert.Equal(TimeSpan.FromTicks(duration.Ticks * 2), plot.Duration);
                        Assert.Equal(start.AddTicks(-duration.Ticks / 2), plot.StartTime);
                        Assert.True(Ui.Named<CheckBox>(plot, "chkAutoscroll").Checked);

                        // Scroll left by 90 % of the range: autoscroll goes off, and the history of
                        // the new range, which nothing asked for before, is requested.
                        start = plot.StartTime;
                        duration = plot.Duration;
                        farPast = start.AddTicks(-duration.Ticks * 9 / 10).AddMinutes(10);
                        Assert.Null(param.GetCachedValueAtTime(farPast));
                        Ui.Named<Button>(plot, "btnLeftFast").PerformClick();
                        Assert.True(Math.Abs((start.AddTicks(-duration.Ticks * 9 / 10) - plot.StartTime).TotalMilliseconds) < 10);
                        Assert.False(Ui.Named<CheckBox>(plot, "chkAutoscroll").Checked);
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
                        Ui.Named<CheckBox>(plot, "chkShowSymbol").Checked = false;
                        Assert.False(plot.LineplotArea.SymbolsAllowed);

                        Ui.Named<CheckBox>(plot, "chkAutoscroll").Checked = true;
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
                TimeScale ts = Ui.Named<TimeScale>(plot, "TS");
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
                Assert.False(Ui.Named<CheckBox>(plot, "chkAutoscroll").Checked);
                Assert.Equal(new[] { false }, requests);

                // A drag shorter than 10 pixels is a click and leaves the range as it is; the plot
                // area repaints again.
                Mouse(ts, "OnMouseDown", 50);
                Mouse(ts, "OnMouseMove", 55);
                Mouse(ts, "OnMouseUp", 55);
                Assert.Equal(from, plot.StartTime);
                Assert.False(plot.LineplotArea.SupressRepaints);

                // Closing the page's window releases the plot area too.
                plot.FindForm().Close();
                Assert.True(plot.LineplotArea.IsDisposed);
                return true;
            });
        }

        /// <summary>A time scale without width, as in a minimized window, draws nothing and returns.</summary>
        [Fact]
        public void TimeScaleWithoutWidthDrawsNothing()
        {
            var scale = new TimeScale { Width = 0 };
            using (var sheet = new Bitmap(10, 10))
            using (var g = Graphics.FromImage(sheet))
                Assert.True(System.Threading.Tasks.Task.Run(() => scale.DrawScale(g)).Wait(10000), "DrawScale did not return");
        }

        private static void Mouse(Control c, string method, int x)
        {
            Ui.Invoke(c, method, new MouseEventArgs(MouseButtons.Left, 1, x, 5, 0));
        }
    }
}
