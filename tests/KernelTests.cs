/*
 * Drives the Satmon main window through UI steps. It checks that the start page logs in, shows its
 * header and status control, and reports that no server answers. It also checks that a page opened
 * in its own MDI window can be garbage-collected once that window closes. Each step returns false
 * to be called again and true once its checks are done.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using GALNONIX.Satmon;
using GALNONIX.TMPropagator;
using Xunit;

namespace Satmon.Tests
{
    /// <summary>
    /// Tests in the "UI" collection share one xUnit collection, so they never run in parallel with
    /// one another.
    /// </summary>
    [Collection("UI")]
    public class KernelTests
    {
        [Fact]
        public void StartPageShowsToolbarAndHeaderAndReportsNoServer()
        {
            bool loginSeen = false;
            string message = null;
            Ui.Run(main =>
            {
                var forms = Ui.OpenForms();
                var login = forms.OfType<frmLogin>().FirstOrDefault();
                // While the login dialog is up, the step checks that TestSat is offered and
                // accepts it. It then returns so a later call can handle the dialogs that follow.
                if (login != null)
                {
                    loginSeen = true;
                    Assert.Contains("TestSat", login.comboEntities.Items.Cast<EntityDef>().Select(e => e.name));
                    ((Button)login.AcceptButton).PerformClick();
                    return false;
                }
                // Any other modal form, such as the login failure message, is closed so that the
                // main window can go on.
                var box = forms.FirstOrDefault(f => f.Modal && !(f is frmLogin));
                if (box != null)
                {
                    box.Close();
                    return false;
                }
                var header = main.MdiChildren.Select(c => Ui.Find<ucSourceHeader>(c)).FirstOrDefault(h => h != null);
                // A header found before the login was seen is ignored, so an early header cannot
                // end the step.
                if (header == null || !loginSeen) return false;
                Assert.NotNull(Ui.Find<ucORSFStatus>(header.Parent));
                message = header.lblMsg.Text;
                // The step ends only once the header holds the failure text, which lets the header
                // update after the login. The full wording is checked after Ui.Run returns.
                return message.Contains("no servers available");
            }, "StartPage.xml");

            Assert.Equal("Login failed: no servers available", message);
        }

        [Fact]
        public void AndTestPageOpensInItsWindowAndIsReleasedWhenClosed()
        {
            WeakReference page = null;
            Ui.Run(main =>
            {
                // On the call after the window was closed, two collections with pending finalizers
                // run in between must have freed the page.
                if (page != null)
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                    Assert.False(page.IsAlive);
                    return true;
                }
                // The window closed is not the active one: Mono's MDI client holds its active child.
                if (main.MdiChildren.Length < 2) return false;
                // Both windows load the same file, so the title and the 400 by 300 client size
                // come from it.
                var child = main.MdiChildren.First(c => c != main.ActiveMdiChild);
                Assert.Equal("AND test page", child.Text);
                Assert.Equal(400, child.ClientSize.Width);
                Assert.Equal(300, child.ClientSize.Height);
                // Only a weak reference leaves this step, so nothing here keeps the page alive.
                page = PageOf(main, child);
                child.Close();
                return false;
            }, "ANDTestPage.xml", "ANDTestPage.xml");
        }

        // Out of line, so that no strong reference to the page stays on the step's stack.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static WeakReference PageOf(MainForm main, Form child)
        {
            // Reads MainForm's private mPages dictionary through reflection, keyed by the child
            // window, to reach the page object behind that window.
            var pages = (IDictionary)typeof(MainForm).GetField("mPages", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(main);
            return new WeakReference(pages[child]);
        }
    }
}
