/*
 * The tests drive RoadWindow in two modes. Mode 1 sets out points along an alignment at a chosen
 * chainage and offset. Mode 0 grades a road edge from level labels into a 3D polyline. Text boxes
 * are found by the caption of the first control in their parent.
 */
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenraRel.Workspace;
using Xunit;

namespace RenraRel.Tests
{
    public class RoadWindowTests
    {
        /// <summary>
        /// Joins each row's cells with spaces, giving one string per row.
        /// </summary>
        static string[] Rows(Control w) => Ui.Rows(w).Select(r => string.Join(" ", r)).ToArray();

        [Fact]
        public void SettingOutPointsFollowTheAlignmentAtAnOffset()
        {
            var doc = Drawing.Open();
            var line = Drawing.Add(doc, new Line(new Point3d(0, 0, 5), new Point3d(25, 0, 5)))[0];
            using (var w = new RoadWindow(doc, 1))
            {
                w.Show(); Drawing.Answer(doc, line);
                Ui.Find<TextBox>(w, t => t.Text == "0.000" && t.Parent.Controls[0].Text == "Start chainage (m)").Text = "100";
                Ui.Find<TextBox>(w, t => t.Parent.Controls[0].Text == "Offset (m)").Text = "2";
                Ui.Click(w, "Select alignment"); Ui.Click(w, "Calculate");
                // Each row holds ID, chainage, offset, X, Y and Z. Chainage adds the start value
                // 100 to the distance along the line. The 2 m offset appears as Y 2, and Z is
                // taken from the line.
                Assert.Equal(new[] { "P001 100.000 2.000 0.000 2.000 5.000", "P002 110.000 2.000 10.000 2.000 5.000", "P003 120.000 2.000 20.000 2.000 5.000", "P004 125.000 2.000 25.000 2.000 5.000" }, Rows(w));
                Ui.Click(w, "Create points");
                var made = Drawing.Entities(doc, "IC-SETOUT-POINTS");
                // The created points lie on the alignment itself, at X 0, 10, 20 and 25.
                Assert.Equal(new[] { 0.0, 10, 20, 25 }, made.OfType<DBPoint>().Select(p => p.Position.X));
                Assert.Equal(new[] { "P001", "P002", "P003", "P004" }, made.OfType<MText>().Select(t => t.Text));
            }
        }

        [Fact]
        public void GradedEdgeNeedsALabelAtEachEndThenMakesA3dPolyline()
        {
            var doc = Drawing.Open();
            var edge = new Polyline(); edge.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0); edge.AddVertexAt(1, new Point2d(20, 0), 0, 0, 0);
            var start = new DBText { Position = new Point3d(-1, 1, 0), TextString = "RL 10.000" };
            var middle = new DBText { Position = new Point3d(9, 1, 0), TextString = "10.400" };
            var end = new DBText { Position = new Point3d(20.5, -1, 0), TextString = "11.000m" };
            var h = Drawing.Add(doc, edge, start, middle, end);
            using (var w = new RoadWindow(doc, 0))
            {
                // There are three answers: the edge, then the start and middle labels, then all
                // three labels for the second label selection.
                w.Show(); Drawing.Answer(doc, h[0], h[1] + " " + h[2], h[1] + " " + h[2] + " " + h[3]);
                Ui.Find<TextBox>(w, t => t.Parent.Controls[0].Text == "Crossfall (%)").Text = "2";
                Ui.Click(w, "Select road edge"); Ui.Click(w, "Select level labels");
                // With no label at the far end, Calculate refuses rather than extrapolate.
                Assert.Equal(new[] { "Assign a level to both route endpoints. No levels will be extrapolated." }, Ui.Answering(() => Ui.Click(w, "Calculate")));
                Ui.Click(w, "Select level labels");
                // The prefix "RL " and the suffix "m" are ignored, so the labels read as 10, 10.4
                // and 11.
                Assert.Equal(new[] { "H" + h[1] + " 0.000 1.100 10.000", "H" + h[2] + " 9.360 1.100 10.400", "H" + h[3] + " 20.000 -0.900 11.000" }, Rows(w));
                Ui.Click(w, "Calculate");
                // The level is the label level minus offset × crossfall: 10 − 1.1 × 0.02 = 9.978
                // and 11 + 0.9 × 0.02 = 11.018. The extra vertex at chainage 10 is interpolated
                // between 10.378 and 11.018.
                Assert.Equal(new[] { "1 0.000 0.000 9.978", "2 9.360 0.000 10.378", "3 10.000 0.000 10.416", "4 20.000 0.000 11.018" }, Rows(w));
                Ui.Click(w, "Create 3D polyline");
                var made = Drawing.Entities(doc, "IC-ROAD-EDGE-3D").Cast<Polyline3d>().Single();
                Assert.Equal(new[] { 20.0, 11.018 }, new[] { made.EndPoint.X, System.Math.Round(made.EndPoint.Z, 3) });
            }
        }
    }
}
