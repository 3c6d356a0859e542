/*
 * Exercises the main form's data source against a StandInServer opened for each test. Each test
 * passes a step to RunLoggedIn that returns false while what it waits for has not arrived and true
 * once its assertions have run. Counters and phase variables captured outside the lambda therefore
 * carry progress from one call to the next. State is read from the source's "src/" parameters and
 * from the labels beside the first ucSourceHeader found among the MDI children.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using GALNONIX.Satmon;
using GALNONIX.Satmon.CoreLib;
using GALNONIX.TMPropagator;
using Xunit;

namespace Satmon.Tests
{
    /// <summary>
    /// The start page logs in to the stand-in server through its login dialog; each test then
    /// works on the data source the page holds.
    /// </summary>
    public class DataSourceTests
    {
        /// <summary>Runs Ui.RunLoggedIn with the start page's data source.</summary>
        private static void RunLoggedIn(Func<MainForm, ORSFDataSource, bool> step, string password = "satmon-operator")
        {
            // The cast assumes the default source is an ORSFDataSource. The user name is fixed,
            // and only the password varies between tests.
            Ui.RunLoggedIn(main => step(main, (ORSFDataSource)main.DefaultDataSource), "operator", password);
        }

        private static object Src(ORSFDataSource ds, string name)
        {
            // Session state is exposed as parameters under "src/", so "LoggedIn" is read as
            // "src/LoggedIn". Value comes back untyped, and callers convert it.
            return ds.GetParameter("src/" + name).Value;
        }

        private static string HeaderText(MainForm main, string labelName)
        {
            // First throws if no MDI child holds a header yet. The labels are found on the
            // header's parent, not inside the header.
            var header = main.MdiChildren.Select(c => Ui.Find<ucSourceHeader>(c)).First(h => h != null);
            return Ui.Named<Control>(header.Parent, labelName).Text;
        }

        [Fact]
        public void LoginShowsUserServerEntityAndMode()
        {
            using (new StandInServer())
            {
                RunLoggedIn((main, ds) =>
                {
                    if (!Convert.ToBoolean(Src(ds, "LoggedIn"))) return false;
                    Assert.Equal(UpdateMode.RealTime, ds.Mode);
                    Assert.Equal("Login successful", HeaderText(main, "lblMsg"));
                    string state = HeaderText(main, "lblLoginState");
                    Assert.Contains("operator", state);
                    Assert.Contains("Local", state);
                    Assert.Contains("TestSat", state);
                    Assert.Equal("Real-time", HeaderText(main, "lblUpdateMode"));
                    return true;
                });
            }
        }

        [Fact]
        public void RefusedLoginSaysWhy()
        {
            using (new StandInServer())
            {
                RunLoggedIn((main, ds) =>
                {
                    // A refused login never sets LoggedIn, so this step waits on the header
                    // message instead, whose exact text carries the reason for the refusal.
                    if (HeaderText(main, "lblMsg") != "Login failed: invalid password") return false;
                    Assert.False(Convert.ToBoolean(Src(ds, "LoggedIn")));
                    return true;
                }, "wrong password");
            }
        }

        [Fact]
        public void RegisteredParameterGetsLiveValueAndHistory()
        {
            using (new StandInServer())
            {
                IParameter live = null;
                IParameter past = null;
                HistoryResponse history = null;
                int liveUpdates = 0;
                RunLoggedIn((main, ds) =>
                {
                    if (!Convert.ToBoolean(Src(ds, "LoggedIn"))) return false;
                    // Registration happens once, on the first logged-in call; later calls only
                    // query the history again and recheck the counts.
                    if (live == null)
                    {
                        // As a page does: the registrations go out on ResumeRegistrations.
                        ds.SuspendRegistrations();
                        live = ds.GetParameter("BATT_VOLT");
                        // Updates whose NewValue is null are not counted toward the two live
                        // values required below.
                        live.Update += (s, ea) => { if (ea.NewValue != null) liveUpdates++; };
                        past = ds.GetParameter("PAYLOAD_COUNT");
                        past.HistoryUpdate += (s, ea) => { };
                        past.Update += (s, ea) => { };
                        ds.ResumeRegistrations();
                    }
                    var now = ds.CurrentSampleTime;
                    // The window is asked for anew on each call because the sample time keeps
                    // moving: at 12:00 it spans 11:30 to 12:00, and every sample must lie at or
                    // before 12:00.
                    history = past.GetHistory(new TimePeriod(now.AddMinutes(-30), now));
                    var samples = Ui.Samples(history);
                    if (liveUpdates < 2 || samples.Count < 4) return false;
                    Assert.IsType<double>(live.Value);
                    Assert.Contains(samples, s => Convert.ToDouble(s.Value) == 100);
                    Assert.All(samples, s => Assert.True(s.Time <= now));
                    return true;
                });
            }
        }

        [Fact]
        public void PauseFreezesAndPlaybackMovesTheClock()
        {
            using (new StandInServer())
            {
                int phase = 0;
                DateTime mark = DateTime.MinValue, startedAt = DateTime.MinValue;
                RunLoggedIn((main, ds) =>
                {
                    if (!Convert.ToBoolean(Src(ds, "LoggedIn"))) return false;
                    var now = ds.CurrentSampleTime;
                    // Phase 0 pauses and notes the clock. After three real seconds, phase 1 checks
                    // that the clock stayed within 1.5 seconds, then starts playback 20 minutes
                    // back at speed 4. The last phase measures the advance after four real
                    // seconds.
                    switch (phase)
                    {
                        case 0:
                            ds.Mode = UpdateMode.Pause;
                            mark = now;
                            startedAt = DateTime.UtcNow;
                            phase = 1;
                            return false;
                        case 1:
                            if (DateTime.UtcNow < startedAt.AddSeconds(3)) return false;
                            Assert.True(Math.Abs((ds.CurrentSampleTime - mark).TotalSeconds) < 1.5, "the clock moved in pause");
                            mark = DateTime.UtcNow.AddMinutes(-20);
                            // The sample time is set before switching to PlayBack, so playback
                            // starts from mark, the point the last phase measures from.
                            ds.CurrentSampleTime = mark;
                            ds.Mode = UpdateMode.PlayBack;
                            ds.PlaybackSpeed = 4;
                            startedAt = DateTime.UtcNow;
                            phase = 2;
                            return false;
                        default:
                            if (DateTime.UtcNow < startedAt.AddSeconds(4)) return false;
                            double moved = (ds.CurrentSampleTime - mark).TotalSeconds;
                            double real = (DateTime.UtcNow - startedAt).TotalSeconds;
                            // At speed 4 the clock should move four seconds per real second. After
                            // 4.5 real seconds the expected 18 must fall between 12 and 20, with
                            // more slack below than above.
                            Assert.InRange(moved, real * 4 - 6, real * 4 + 2);
                            return true;
                    }
                });
            }
        }

        [Fact]
        public void LogoutAndDroppedConnectionResetTheSource()
        {
            // The server is created outside a using block so the step can dispose it mid-test to
            // drop the connection. The finally block disposes it again, so a second Dispose must
            // not fail.
            var server = new StandInServer();
            try
            {
                int phase = 0;
                RunLoggedIn((main, ds) =>
                {
                    bool loggedIn = Convert.ToBoolean(Src(ds, "LoggedIn"));
                    switch (phase)
                    {
                        case 0:
                            if (!loggedIn) return false;
                            // As the toolbar's buttons do, from the message loop.
                            main.BeginInvoke((Action)(() => ds.Logout(false)));
                            phase = 1;
                            return false;
                        case 1:
                            if (loggedIn || (string)Src(ds, "LastMessage") != "Logged out") return false;
                            Assert.Equal(string.Empty, Src(ds, "Username"));
                            Assert.Equal(UpdateMode.NoConnection, ds.Mode);
                            main.BeginInvoke((Action)(() => ds.AttemptLogin()));
                            phase = 2;
                            return false;
                        case 2:
                            if (!loggedIn) return false;
                            // Disposing the server while logged in drops the connection with no
                            // logout, and the last phase expects the same reset as after Logout.
                            server.Dispose();
                            phase = 3;
                            return false;
                        default:
                            if (loggedIn) return false;
                            Assert.Equal(string.Empty, Src(ds, "Username"));
                            Assert.Equal(UpdateMode.NoConnection, ds.Mode);
                            return true;
                    }
                });
            }
            finally
            {
                server.Dispose();
            }
        }
    }
}
