/*
 * Opens FrmRunTime twice through Main.Open on an MDI container form, with an OLE DB style login
 * string. Checks that only one maximized child results and that its connection string points at
 * master without the Provider part.
 */
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace U8DBTool.Tests
{
    /// <summary>The portal opens a screen through Main.</summary>
    public class MainTests
    {
        [Fact]
        public void ScreenOpensOnceAsMdiChildOnMaster()
        {
            using (Form portal = new Form { IsMdiContainer = true })
            {
                Main main = new Main();
                string login = "Provider=SQLOLEDB;Data Source=127.0.0.1,14330;Initial Catalog=" + StandIn.SampleDatabase + ";User ID=sa";

                main.Open(login, portal, "FrmRunTime");
                // A second call with the same screen name must not add another child.
                main.Open(login, portal, "FrmRunTime");

                Form screen = Assert.Single(portal.MdiChildren);
                Assert.IsType<FrmRunTime>(screen);
                Assert.Equal(FormWindowState.Maximized, screen.WindowState);
                // _cnString is private, so reflection reads it.
                string cnString = (string)typeof(FrmRunTime).GetField("_cnString", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(screen);
                Assert.Contains("Initial Catalog=master", cnString);
                Assert.DoesNotContain("Provider", cnString);
            }
        }
    }
}
