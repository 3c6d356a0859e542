using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GALNONIX.Satmon;
using GALNONIX.Satmon.CoreLib;
using GALNONIX.TMPropagator;
using Xunit;

// The tests share one display, one message loop at a time and the data source's fixed ports.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Satmon.Tests
{
    /// <summary>
    /// Runs Satmon's main window with its message loop and calls a test's step every 200 ms,
    /// also while a modal dialog runs, until the step says it is done or the time runs out.
    /// </summary>
    internal static class Ui
    {
        public static string ConfigFile(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config", name);
        }

        /// <summary>The captions of the message boxes that opened while a step ran.</summary>
        public static readonly List<string> ClosedMessageBoxes = new List<string>();

        public static void Run(Func<MainForm, bool> step, params string[] configPages)
        {
            ClosedMessageBoxes.Clear();
            var main = new MainForm(configPages.Select(p => new Uri(ConfigFile(p))).ToArray());
            Exception failure = null;
            bool done = false;
            var deadline = DateTime.UtcNow.AddSeconds(60);
            var timer = new Timer { Interval = 200 };
            bool inStep = false;
            DateTime closing = DateTime.MaxValue;
            timer.Tick += delegate
            {
                if (done)
                {
                    // The pages get two seconds to settle before the window closes (Mono's tree
                    // view hangs when closed while it is still being filled); if closing does not
                    // end a dialog's message loop, all loops are ended.
                    foreach (var f in OpenForms().Where(f => f.Modal)) f.Close();
                    if (DateTime.UtcNow > closing.AddSeconds(5))
                        Application.Exit();
                    else if (DateTime.UtcNow > closing && !main.IsDisposed)
                        main.Close();
                    return;
                }
                // A step that pumps messages (a modal dialog, DoEvents) is not entered again, but
                // it may not block for ever.
                if (inStep) return;
                inStep = true;
                try
                {
                    done = step(main);
                    if (!done && DateTime.UtcNow > deadline)
                        throw new TimeoutException("the step did not finish in time");
                }
                catch (Exception ex)
                {
                    failure = ex;
                    done = true;
                }
                inStep = false;
                if (done)
                    closing = DateTime.UtcNow.AddSeconds(2);
            };
            // Mono does not fire a timer again while its Tick runs, so a second timer watches a step
            // that pumps messages: a message box that the program opens meanwhile (a system alert)
            // is closed, and a step blocked past the deadline ends the test.
            var watch = new Timer { Interval = 500 };
            watch.Tick += delegate
            {
                if (!inStep) return;
                foreach (var f in OpenForms().Where(f => f.Modal && f.GetType().Name == "MessageBoxForm"))
                {
                    ClosedMessageBoxes.Add(f.Text);
                    f.Close();
                }
                if (DateTime.UtcNow > deadline.AddSeconds(30))
                {
                    failure = failure ?? new TimeoutException("the step was blocked");
                    done = true;
                    foreach (var f in OpenForms().Where(f => f.Modal)) f.Close();
                    main.Close();
                }
                if (DateTime.UtcNow > deadline.AddSeconds(40))
                    Application.Exit();
            };
            timer.Start();
            watch.Start();
            Application.Run(main);
            watch.Dispose();
            timer.Dispose();
            if (!main.IsDisposed) main.Dispose();
            if (failure != null) throw new Exception(failure.Message, failure);
        }

        /// <summary>When the last login dialog was answered.</summary>
        public static DateTime LoginTime;

        public static void AnswerLogin(frmLogin login, string user, string password)
        {
            login.txtUsername.Text = user;
            login.txtPassword.Text = password;
            login.comboEntities.SelectedItem = login.comboEntities.Items.Cast<EntityDef>().First(e => e.name == "TestSat");
            LoginTime = DateTime.UtcNow;
            ((Button)login.AcceptButton).PerformClick();
        }

        public static bool LoggedIn(MainForm main)
        {
            return main.DefaultDataSource != null && true.Equals(main.DefaultDataSource.GetParameter("src/LoggedIn").Value);
        }

        /// <summary>
        /// Opens the start page, answers each login dialog as user of TestSat and closes the message
        /// boxes that open (the server's system alert); once logged in, opens the page documents.
        /// Then, from the first login answered on, calls step until it says it is done.
        /// </summary>
        public static void RunLoggedIn(Func<MainForm, bool> step, string user = "operator", string password = "satmon-operator", params string[] pages)
        {
            bool answered = false, opened = pages.Length == 0;
            Run(main =>
            {
                var login = OpenForms().OfType<frmLogin>().FirstOrDefault();
                if (login != null)
                {
                    AnswerLogin(login, user, password);
                    answered = true;
                    return false;
                }
                var box = OpenForms().FirstOrDefault(f => f.Modal && f.GetType().Name == "MessageBoxForm");
                if (box != null)
                {
                    box.Close();
                    return false;
                }
                if (!opened)
                {
                    if (!LoggedIn(main)) return false;
                    foreach (string page in pages)
                        main.LoadDoc(new Uri(ConfigFile(page)));
                    opened = true;
                }
                return answered && step(main);
            }, "StartPage.xml");
        }

        public static List<Form> OpenForms()
        {
            return Application.OpenForms.Cast<Form>().ToList();
        }

        public static T Find<T>(Control parent) where T : Control
        {
            foreach (Control c in parent.Controls)
            {
                if (c is T) return (T)c;
                var inner = Find<T>(c);
                if (inner != null) return inner;
            }
            return null;
        }

        public static T Named<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true).Single();
        }

        /// <summary>The page window with that title, or null.</summary>
        public static Form Window(MainForm main, string title)
        {
            return main.MdiChildren.FirstOrDefault(c => c.Text == title);
        }

        /// <summary>Calls the control's protected On... method, as the event it stands for does.</summary>
        public static void Invoke(object control, string method, EventArgs ea)
        {
            control.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { ea.GetType() }, null)
                .Invoke(control, new object[] { ea });
        }

        /// <summary>Clicks the button later, from the message loop: a dialog may run modally from the click.</summary>
        public static void Click(MainForm main, Control parent, string button)
        {
            main.BeginInvoke((Action)(() => Named<Button>(parent, button).PerformClick()));
        }

        /// <summary>The samples of the history's blocks.</summary>
        public static List<Sample> Samples(HistoryResponse history)
        {
            return history.Blocks.SelectMany(b => Enumerable.Range(0, b.Count).Select(i => b[i])).ToList();
        }
    }
}
