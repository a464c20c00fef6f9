using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenraRel.Workspace;
using Xunit;

namespace RenraRel.Tests
{
    public class ScheduleWindowTests
    {
        [Fact]
        public void DrainageScheduleCalculatesTypedCoversAndRefusesABadOne()
        {
            var doc = Drawing.Open();
            var pipe = Drawing.Add(doc, new Line(new Point3d(0, 0, 10.2), new Point3d(40, 0, 10)))[0];
            using (var w = new ScheduleWindow(doc, true))
            {
                w.Show(); Drawing.Answer(doc, pipe);
                Ui.Click(w, "Select pipes");
                var grid = Ui.Find<System.Windows.Forms.DataGridView>(w);
                grid.Rows[0].Cells[4].Value = "11.5"; grid.Rows[0].Cells[5].Value = "11.3";
                Ui.Click(w, "Calculate");
                Assert.Equal(new object[] { pipe, "40.000", "10.200", "10.000", "11.5", "11.3", "0.200", "200.000", "1.135", "FALL" }, grid.Rows[0].Cells.Cast<System.Windows.Forms.DataGridViewCell>().Select(c => c.Value));
                grid.Rows[0].Cells[5].Value = "11,3";
                var said = Ui.Answering(() => Ui.Click(w, "Calculate"));
                Assert.Equal(new[] { "Enter a finite decimal number using a decimal point." }, said);
            }
        }
    }
}
