using System.Linq;
using System.Windows.Forms;
using GALNONIX.TMPropagator;
using Xunit;

namespace Satmon.Tests
{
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
                if (login != null)
                {
                    loginSeen = true;
                    Assert.Contains("TestSat", login.comboEntities.Items.Cast<EntityDef>().Select(e => e.name));
                    ((Button)login.AcceptButton).PerformClick();
                    return false;
                }
                var box = forms.FirstOrDefault(f => f.Modal && !(f is frmLogin));
                if (box != null)
                {
                    box.Close();
                    return false;
                }
                var header = main.MdiChildren.Select(c => Ui.Find<ucSourceHeader>(c)).FirstOrDefault(h => h != null);
                if (header == null || !loginSeen) return false;
                Assert.NotNull(Ui.Find<ucORSFStatus>(header.Parent));
                message = header.lblMsg.Text;
                return message.Contains("no servers available");
            }, "StartPage.xml");

            Assert.Equal("Login failed: no servers available", message);
        }

        [Fact]
        public void AndTestPageOpensInItsWindow()
        {
            Ui.Run(main =>
            {
                var child = main.MdiChildren.FirstOrDefault();
                if (child == null) return false;
                Assert.Equal("AND test page", child.Text);
                Assert.Equal(400, child.ClientSize.Width);
                Assert.Equal(300, child.ClientSize.Height);
                return true;
            }, "ANDTestPage.xml");
        }
    }
}
