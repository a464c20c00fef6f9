/*
 * Runs the AutoCAD side of the checks against an in-memory drawing. It covers the refusal when the
 * licence can't be confirmed and a full pile check, from picking objects through placing, saving
 * and reopening it. It also covers how CadGeometry turns entities into survey points and wall
 * segments at a drawing-unit scale. Results are read back through the drawing's layers, the saved
 * store and a fresh CheckWindow.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenraRel.AsBuilt;
using RenraRel.CadChecks;
using Xunit;

namespace RenraRel.Tests
{
    public class CadChecksTests
    {
        /// <summary>
        /// Builds a PILE block at (e, n, 0) with one ID attribute per given string, in the order
        /// given, so tests control which attribute comes first.
        /// </summary>
        static BlockReference Pile(double e, double n, params string[] ids)
        {
            var b = new BlockReference(new Point3d(e, n, 0), ObjectId.Null) { Name = "PILE" };
            foreach (var id in ids) b.AttributeCollection.AppendAttribute(new AttributeReference { Tag = "ID", TextString = id });
            return b;
        }

        [Fact]
        public void LicensedCommandsRefuseOnTheCommandLineAndShowNoWindow()
        {
            var doc = Drawing.Open(); var output = Drawing.Answer(doc); int windows = 0;
            // Any form that opens is counted and closed when the application goes idle; the test
            // expects none.
            EventHandler idle = (s, e) => { foreach (var f in Application.OpenForms.Cast<Form>().ToList()) { windows++; f.Close(); } };
            Application.Idle += idle;
            // The handler is removed in finally so it never outlives this test.
            try { AcadHost.Host.Execute("ICGEOMETRYQA"); AcadHost.Host.Execute("DRALARIXHUB"); } finally { Application.Idle -= idle; }
            Assert.Equal(0, windows);
            // Each of the two commands writes the licence refusal to the command line once.
            Assert.Equal(2, output.ToString().Split('\n').Count(l => l == "The IC Tools licence could not be confirmed on this computer."));
        }

        [Fact]
        public void PileCheckIsPickedCalculatedPlacedSavedAndOpenedAgain()
        {
            var doc = Drawing.Open();
            var design = Drawing.Add(doc, Pile(0, 0, "D1"), Pile(10, 0, "D2"), Pile(20, 0, "D3"));
            var survey = Drawing.Add(doc, new DBPoint(new Point3d(0.003, 0.004, 0)), new DBPoint(new Point3d(10.012, 0.009, 0)));
            using (var w = new CheckWindow(doc))
            {
                // The replies are the design handles, the survey handles, an empty reply and the
                // point 100,50, in that order.
                w.Show(); Drawing.Answer(doc, string.Join(" ", design), string.Join(" ", survey), "", "100,50");
                Ui.Click(w, "Pile centres / HD bolts");
                Ui.Click(w, "Select design objects…"); Ui.Click(w, "Select survey objects…");
                var panel = Ui.Find<AsBuiltPanel>(w);
                // Proximity pairs D1 and D2 with the two points, 5 mm and 15 mm away; D3 at (20,
                // 0) has no point near it and stays empty.
                Assert.Equal(new[] { survey[0], survey[1], "" }, new[] { "D1", "D2", "D3" }.Select(d => panel.Job.Matches[d]));
                panel.Tolerance.Value = 10; panel.Confirm.Checked = true;
                Ui.Click(w, "Calculate checks →");
                // With a 10 mm tolerance D1 passes, D2 fails and D3 is not checked.
                Assert.Equal(new[] { 1, 1, 1 }, new[] { panel.Result.Within, panel.Result.Outside, panel.Result.Unchecked });
                Ui.Click(w, "Place results in drawing…");
                Func<string, string[]> on = layer => Drawing.Entities(doc, layer).Select(e => e is MText m ? m.Text : e.GetType().Name).ToArray();
                // Passing and failing piles each get a line, a solid and their plan error as text
                // on their own layer. The results table goes on the pass layer, and the unchecked
                // pile gets only a label.
                Assert.Equal(new[] { "Line", "Solid", "5 mm", "Table" }, on("IC-ASBUILT-PILES-PASS"));
                Assert.Equal(new[] { "Line", "Solid", "15 mm" }, on("IC-ASBUILT-PILES-FAIL"));
                Assert.Equal(new[] { "NOT CHECKED" }, on("IC-ASBUILT-PILES-NOT-CHECKED"));
                Ui.Click(w, "Save check");
                // A saved check is named after its check type plus a number.
                Assert.Equal("Pile centres / HD bolts 1", Store.Read(doc.Database).Checks.Single().Job.CheckName);
            }
            using (var w = new CheckWindow(doc))
            {
                w.Show();
                // The second window lists the saved check; opening it restores three design
                // points, two survey points and the 10 mm tolerance.
                var saved = Ui.Find<DataGridView>(w, g => g.Columns[0].HeaderText == "Saved check");
                saved.CurrentCell = saved.Rows[0].Cells[0]; Ui.Click(w, "Open selected check");
                var job = Ui.Find<AsBuiltPanel>(w).Job;
                Assert.Equal(new[] { 3, 2 }, new[] { job.Design.Count, job.Survey.Count });
                Assert.Equal(10, job.ToleranceMm);
            }
        }

        [Fact]
        public void PointsReadTheirPositionScaledAndTheFirstAttributeAsId()
        {
            var doc = Drawing.Open();
            var block = Pile(1000, 2000, " ", " P7 ", "P8"); var bare = Pile(5, 6); var circle = new Circle(new Point3d(12345, 6789, 100), Vector3d.ZAxis, 50);
            Drawing.Add(doc, block, bare, circle, new Line(Point3d.Origin, new Point3d(1, 0, 0)));
            using (var tr = doc.TransactionManager.StartTransaction())
            {
                // Coordinates are multiplied by the scale, 0.001 here, so 1000 and 2000 become 1
                // and 2.
                Func<Entity, string> read = e => { var p = CadGeometry.ReadPoint(e, tr, 0.001); return p.Id + " " + p.E + " " + p.N + " " + p.H; };
                // The blank first attribute is skipped and the next one is trimmed, so " P7 "
                // gives P7 and P8 is ignored.
                Assert.Equal("P7 1 2 0", read(block));
                // A block without attributes falls back on its handle as the ID.
                Assert.Equal(bare.Handle + " 0.005 0.006 0", read(bare));
                // A circle reads as its centre, so its Z of 100 becomes a height of 0.1.
                Assert.Equal(circle.Handle + " 12.345 6.789 0.1", read(circle));
                // A line gives no single position and is refused.
                Assert.Throws<ArgumentException>(() => read(Drawing.Entities(doc).OfType<Line>().Single()));
            }
        }

        [Fact]
        public void WallsAreOnePerStraightSegmentAndRefuseArcs()
        {
            var doc = Drawing.Open();
            var pl = new Polyline { Closed = true, Layer = "0" };
            foreach (var (x, y) in new[] { (0.0, 0.0), (12345.6789, 0.0), (12345.6789, 5000.0) }) pl.AddVertexAt(pl.NumberOfVertices, new Point2d(x, y), 0, 0, 0);
            var arc = new Polyline(); arc.AddVertexAt(0, new Point2d(0, 0), 0.5, 0, 0); arc.AddVertexAt(1, new Point2d(1, 0), 0, 0, 0);
            var line = new Line(new Point3d(1, 2, 0), new Point3d(3, 4, 0));
            Drawing.Add(doc, pl, arc, line);
            // Three vertices of a closed polyline give three walls, the last closing back to the
            // start, each named by handle and index. 12345.6789 × 0.001 appears as 12.346, so
            // values are rounded to three decimals.
            Assert.Equal(new[] { pl.Handle + "-1 0,0-12.346,0", pl.Handle + "-2 12.346,0-12.346,5", pl.Handle + "-3 12.346,5-0,0" },
                CadGeometry.ReadWalls(pl, 0.001).Select(w => w.Id + " " + w.AE + "," + w.AN + "-" + w.BE + "," + w.BN));
            var single = CadGeometry.ReadWalls(line, 1).Single();
            // A line gives one wall named by its bare handle and carries its layer, 0 here.
            Assert.Equal(line.Handle + " 0 1 2 3 4", single.Id + " " + single.Layer + " " + single.AE + " " + single.AN + " " + single.BE + " " + single.BN);
            // A polyline vertex with a bulge makes an arc and is refused, as is a circle.
            Assert.Throws<ArgumentException>(() => CadGeometry.ReadWalls(arc, 1));
            Assert.Throws<ArgumentException>(() => CadGeometry.ReadWalls(new Circle(), 1));
        }
    }
}
