/*
 * Runs the drain tools launcher command and checks which buttons it shows. It also checks that the
 * picked button's command is queued and runs afterwards.
 */
using System.Linq;
using System.Windows.Forms;
using RenraRel.Workspace;
using Xunit;

namespace RenraRel.Tests
{
    public class LauncherTests
    {
        [Fact]
        public void LauncherCommandShowsItsGroupAndQueuesThePickedTool()
        {
            var doc = Drawing.Open(); var output = Drawing.Answer(doc);
            string[] shown = null;
            // The handler runs once the Launcher appears. It records the button texts before
            // clicking one.
            Ui.When<Launcher>(l => { shown = Ui.All(l).OfType<DesktopButton>().Select(b => b.Text).ToArray(); Ui.Click(l, "Drainage Schedule"); });
            AcadHost.Host.Execute("ICDRAINTOOLS");
            Assert.Equal(new[] { "Pipe Grade", "Gullies", "Drainage Schedule" }, shown);
            // The queued "ICDRAINSCHEDULE " ran next, and its licence check refused it.
            Assert.Contains("licence could not be confirmed", output.ToString());
        }
    }
}
