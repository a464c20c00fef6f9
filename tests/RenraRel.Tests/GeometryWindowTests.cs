/*
 * Each test opens a fresh drawing, adds lines, shows the geometry check window on it and answers
 * its selection with "ALL". It then compares the finding rows the window lists and the numbered
 * marks it draws on the IC-GEOMETRY-QA layer. Limits are typed into the window's text boxes, and
 * refusals are compared as message text.
 */
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenraRel.Workspace;
using Xunit;

namespace RenraRel.Tests
{
    public class GeometryWindowTests
    {
        /// <summary>
        /// Builds a Line from six coordinates: the start X, Y, Z followed by the end X, Y, Z.
        /// </summary>
        static Line L(double x0, double y0, double z0, double x1, double y1, double z1) => new Line(new Point3d(x0, y0, z0), new Point3d(x1, y1, z1));
        /// <summary>
        /// Turns each listed row into a string array, so that a whole table of findings can be
        /// compared with a single Assert.Equal.
        /// </summary>
        static string[][] Rows(Form w) => Ui.Rows(w).Select(r => r.Cast<string>().ToArray()).ToArray();

        [Fact]
        public void CheckFindsGapZJumpDuplicateAndCrossingAndMarksThem()
        {
            var doc = Drawing.Open();
            // The expected numbers trace as follows. h[0] ends at X 0 and h[1] starts at X 0.005,
            // so the gap reads "5 mm". h[2] climbs from Z 0 to Z 2, giving "2000 mm". h[3] and
            // h[4] cover the same plan segment in opposite directions. h[5] and h[6] cross at (5,
            // 35).
            var h = Drawing.Add(doc, L(-10, 0, 0, 0, 0, 0), L(0.005, 0, 0, 10, 0, 0), L(0, 10, 0, 10, 10, 2), L(0, 20, 0, 10, 20, 0), L(10, 20, 0, 0, 20, 0), L(0, 30, 0, 10, 40, 0), L(0, 40, 0, 10, 30, 0));
            using (var w = new GeometryWindow(doc))
            {
                w.Show(); Drawing.Answer(doc, "ALL");
                Ui.Click(w, "Select & check");
                // The rows come in this order (Z change, gap, duplicate, crossing), not in the
                // order the entities were added.
                Assert.Equal(new[] {
                    new[] { "Z change", h[2], "", "2000 mm between sampled vertices; review intended grade" },
                    new[] { "Endpoint gap", h[0], h[1], "5 mm in plan" },
                    new[] { "Duplicate XY segment", h[3], h[4], "Coincident in plan; review Z / ownership before deleting" },
                    new[] { "Plan crossing", h[5], h[6], "May be intentional; check before export" } }, Rows(w));
                Ui.Click(w, "Mark issues");
                var marks = Drawing.Entities(doc, "IC-GEOMETRY-QA");
                // Each circle centre traces from its finding. The Z change is marked at the raised
                // end, (10, 10, 2). The gap is marked halfway between X 0 and X 0.005, at 0.0025.
                // The duplicate is marked at h[3]'s start. The crossing is marked at the
                // intersection, (5, 35).
                Assert.Equal(new[] { new Point3d(10, 10, 2), new Point3d(0.0025, 0, 0), new Point3d(0, 20, 0), new Point3d(5, 35, 0) }, marks.OfType<Circle>().Select(c => c.Center));
                Assert.Equal(new[] { "1 Z change", "2 Endpoint gap", "3 Duplicate XY segment", "4 Plan crossing" }, marks.OfType<MText>().Select(t => t.Contents));
            }
        }

        [Fact]
        public void UnreadableEntityIsAFindingAndEndsThatMeetOnlyGetTheZTest()
        {
            var doc = Drawing.Open();
            // A closed square whose start lies 5 mm from the first line's start: it has no open ends.
            var square = new Polyline { Closed = true };
            foreach (var (x, y) in new[] { (-0.005, 0.0), (-10, 0), (-10, -10), (-0.005, -10) }) square.AddVertexAt(square.NumberOfVertices, new Point2d(x, y), 0, 0, 0);
            // h[0] changes only in Z, so it has no plan length. h[1] ends at (10, 0, 0) and h[2]
            // starts at (10, 0, 3). These ends meet in plan, so they are reported only as a 3000
            // mm Z gap and not as an endpoint gap.
            var h = Drawing.Add(doc, L(50, 50, 0, 50, 50, 5), L(0, 0, 0, 10, 0, 0), L(10, 0, 3, 10, 10, 3), square);
            using (var w = new GeometryWindow(doc))
            {
                w.Show(); Drawing.Answer(doc, "ALL");
                Ui.Click(w, "Select & check");
                Assert.Equal(new[] {
                    new[] { "Invalid geometry", h[0], "", "The route has coincident XY vertices or a vertical segment. Clean it first." },
                    new[] { "Endpoint Z gap", h[1], h[2], "3000 mm vertical" } }, Rows(w));
            }
        }

        [Fact]
        public void NonPositiveLimitAndMarkingNothingAreRefused()
        {
            var doc = Drawing.Open(); Drawing.Answer(doc, "ALL");
            using (var w = new GeometryWindow(doc))
            {
                w.Show();
                // The first text box gets a limit of 0, which Calculate must refuse.
                Ui.All(w).OfType<TextBox>().First().Text = "0";
                // Both clicks run inside one Answering call. Because the refused check leaves no
                // findings, the Mark click has nothing to draw.
                var said = Ui.Answering(() => { Ui.Click(w, "Select & check"); Ui.Click(w, "Mark issues"); });
                Assert.Equal(new[] { "Limits must be positive.", "There are no issues to mark." }, said);
            }
        }
    }
}
