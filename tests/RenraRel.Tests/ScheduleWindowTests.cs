/*
 * Both tests drive ScheduleWindow: the drainage mode for pipes and the asset mode for points. They
 * read its grid after selection or calculation, then insert the table on IC-SCHEDULES at the
 * answered point "50,60". Typed cells are checked against calculated columns, and a bad number is
 * refused with a message.
 */
using System;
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
            // The pipe runs 40 m and falls from 10.2 to 10, a fall of 0.2, which is a gradient of
            // 1 in 200.
            var pipe = Drawing.Add(doc, new Line(new Point3d(0, 0, 10.2), new Point3d(40, 0, 10)))[0];
            using (var w = new ScheduleWindow(doc, true))
            {
                w.Show(); Drawing.Answer(doc, pipe);
                Ui.Click(w, "Select pipes");
                var grid = Ui.Find<System.Windows.Forms.DataGridView>(w);
                // Cells 4 and 5 take the levels typed for the two ends, and they are shown just as
                // typed.
                grid.Rows[0].Cells[4].Value = "11.5"; grid.Rows[0].Cells[5].Value = "11.3";
                Ui.Click(w, "Calculate");
                Assert.Equal(new object[] { pipe, "40.000", "10.200", "10.000", "11.5", "11.3", "0.200", "200.000", "1.135", "FALL" }, Ui.Rows(w)[0]);
                // The table is built from the edited cell, so the 0.05 drop in that level brings
                // the 1.135 value down to 1.085.
                grid.Rows[0].Cells[5].Value = "11.25"; Drawing.Answer(doc, "50,60");
                Ui.Click(w, "Insert table");
                var table = Drawing.Entities(doc, "IC-SCHEDULES").OfType<Table>().Single();
                Assert.Equal(new[] { "11.250", "1.085" }, new[] { table.Cells[2, 5].TextString, table.Cells[2, 8].TextString });
                // A comma as the decimal separator is refused.
                grid.Rows[0].Cells[5].Value = "11,3";
                var said = Ui.Answering(() => Ui.Click(w, "Calculate"));
                Assert.Equal(new[] { "Enter a finite decimal number using a decimal point." }, said);
            }
        }
    

        [Fact]
        public void AssetRegisterFlagsRepeatedIdsAndPlacesItsTable()
        {
            var doc = Drawing.Open();
            // Builds a block reference at (e, 5, 1.5) that carries one attribute holding the asset
            // ID.
            Func<string, double, BlockReference> asset = (id, e) => { var b = new BlockReference(new Point3d(e, 5, 1.5), ObjectId.Null); b.AttributeCollection.AppendAttribute(new AttributeReference { TextString = id }); return b; };
            var point = new DBPoint(new Point3d(7, 8, 9));
            var ids = Drawing.Add(doc, asset("A1", 1), asset(" a1", 2), point);
            using (var w = new ScheduleWindow(doc, false))
            {
                w.Show(); Drawing.Answer(doc, "ALL", "50,60");
                Ui.Click(w, "Select points");
                // "A1" and " a1" collide once trimmed and compared ignoring case, so both rows are
                // flagged DUPLICATE. The point has no attribute and takes its handle as its ID.
                Assert.Equal(new[] { "A1 0 " + ids[0] + " 1.000 5.000 1.500 DUPLICATE", "a1 0 " + ids[1] + " 2.000 5.000 1.500 DUPLICATE", ids[2] + " 0 " + ids[2] + " 7.000 8.000 9.000 Yes" },
                    Ui.Rows(w).Select(r => string.Join(" ", r)));
                Ui.Click(w, "Insert table");
                var table = Drawing.Entities(doc, "IC-SCHEDULES").OfType<Table>().Single();
                // Row 0 holds the title and row 1 the headings, and the data starts at row 2, so
                // the second asset is in row 3.
                Assert.Equal(new[] { "ASSET REGISTER | metres", "ID", "a1" }, new[] { table.Cells[0, 0].TextString, table.Cells[1, 0].TextString, table.Cells[3, 0].TextString });
                Assert.Equal(new Point3d(50, 60, 0), table.Position);
            }
        }
    }
}
