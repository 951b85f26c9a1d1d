/*
 * Builds both maintenance screens from a connection string without showing them, checks that each
 * has a 16-pixel-wide icon, and disposes them.
 */
using System.Windows.Forms;
using Xunit;

namespace U8DBTool.Tests
{
    public class FormTests
    {
        [Fact]
        public void BothFormsLoadTheirIcon()
        {
            using (Form maintenance = new FrmMaintenance(StandIn.ConnectionString))
            using (Form runTime = new FrmRunTime(StandIn.ConnectionString))
            {
                Assert.Equal(16, maintenance.Icon.Width);
                Assert.Equal(16, runTime.Icon.Width);
            }
        }
    }
}
