/*
 * Each test selects a 3D alignment, and terrain faces where needed, in ProfileWindow and then
 * calculates sample rows. In those rows the fifth column is the level and the last is its source.
 * The test then draws the profile or the sections on IC-PROFILES at the answered point "0,0".
 * Refusals of missing or bad terrain are compared as message text.
 */
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenraRel.Workspace;
using Xunit;

namespace RenraRel.Tests
{
    public class ProfileWindowTests
    {
        static Point3d P(double x, double y, double z) => new Point3d(x, y, z);
        /// <summary>
        /// Builds a four-corner Face with all four edge flags set to true.
        /// </summary>
        static Face F(Point3d a, Point3d b, Point3d c, Point3d d) => new Face(a, b, c, d, true, true, true, true);
        static string[][] Rows(Form w) => Ui.Rows(w).Select(r => r.Cast<string>().ToArray()).ToArray();

        [Fact]
        public void ProfileFollowsRouteZAndIsDrawnOnItsLayer()
        {
            var doc = Drawing.Open();
            // The route runs 25 m and climbs 2.5 m, so the level is 100 + 0.1 × chainage. Samples
            // fall every 10 m plus one at the end, giving 102.000 at chainage 20.
            var route = Drawing.Add(doc, new Line(P(0, 0, 100), P(25, 0, 102.5)))[0];
            using (var w = new ProfileWindow(doc))
            {
                w.Show(); Drawing.Answer(doc, route, "0,0");
                Ui.Click(w, "Select 3D alignment"); Ui.Click(w, "Calculate");
                Assert.Equal(new[] {
                    new[] { "0.000", "0.000", "0.000", "0.000", "100.000", "Route Z" },
                    new[] { "10.000", "0.000", "10.000", "0.000", "101.000", "Route Z" },
                    new[] { "20.000", "0.000", "20.000", "0.000", "102.000", "Route Z" },
                    new[] { "25.000", "0.000", "25.000", "0.000", "102.500", "Route Z" } }, Rows(w));
                Ui.Click(w, "Draw profile / sections");
                var drawn = Drawing.Entities(doc, "IC-PROFILES");
                // The datum is the lowest level, 100. The profile points are (chainage, level
                // minus datum), so chainage 10 plots at (10, 1). The last pair is the chainage
                // axis from 0 to 25.
                Assert.Equal(new[] { "IC LONGITUDINAL PROFILE | datum 100.000 m | V x1", "100.000", "101.000", "102.000", "102.500", "Chainage (m)" }, drawn.OfType<MText>().Select(t => t.Contents));
                Assert.Equal(new[] { P(0, 0, 0), P(10, 1, 0), P(10, 1, 0), P(20, 2, 0), P(20, 2, 0), P(25, 2.5, 0), P(0, 0, 0), P(25, 0, 0) }, drawn.OfType<Line>().SelectMany(l => new[] { l.StartPoint, l.EndPoint }));
            }
        }

        [Fact]
        public void CrossSectionsNeedTerrainAndLeaveSamplesOffItNotChecked()
        {
            var doc = Drawing.Open();
            // Terrain rises 0.1 a metre to the left and ends 1 m left of the centreline.
            var h = Drawing.Add(doc, new Line(P(0, 0, 0), P(10, 0, 0)), F(P(0, -2, 99.8), P(10, -2, 99.8), P(10, 1, 100.1), P(0, 1, 100.1)));
            using (var w = new ProfileWindow(doc))
            {
                w.Show(); Drawing.Answer(doc, h[0], h[1], "0,0");
                // A value of 2 here gives five samples per section, at offsets -2 to 2 m. That is
                // ten rows over the two sections at chainage 0 and 10.
                Ui.All(w).OfType<TextBox>().ElementAt(1).Text = "2";
                // Ticking this box asks for cross-sections, which is why Calculate now needs
                // terrain.
                Ui.Find<CheckBox>(w).Checked = true;
                Ui.Click(w, "Select 3D alignment");
                Assert.Equal(new[] { "Cross-sections need terrain 3DFACEs; a centreline alone cannot supply ground levels to either side." }, Ui.Answering(() => Ui.Click(w, "Calculate")));
                Ui.Click(w, "Select terrain faces"); Ui.Click(w, "Calculate");
                var rows = Rows(w);
                // The offset 2 m samples lie beyond the face's edge at Y 1, so they report NOT
                // CHECKED instead of a level.
                Assert.Equal(new[] { "99.800", "99.900", "100.000", "100.100", "NOT CHECKED", "99.800", "99.900", "100.000", "100.100", "NOT CHECKED" }, rows.Select(r => r[4]));
                Assert.Equal(new[] { "10.000", "2.000", "10.000", "2.000", "NOT CHECKED", "Terrain" }, rows[9]);
                Ui.Click(w, "Draw profile / sections");
                Assert.Equal(new[] { "IC SECTION CH 0.000 | datum 99.000 m | V x1", "IC SECTION CH 10.000 | datum 99.000 m | V x1" },
                    Drawing.Entities(doc, "IC-PROFILES").OfType<MText>().Select(t => t.Contents).Where(s => s.StartsWith("IC ")));
            }
        }

        [Fact]
        public void TerrainRefusesNonPlanarQuadsAndDegenerateFaces()
        {
            var doc = Drawing.Open();
            // The first face's fourth corner sits 2 mm off the plane of the other three. The
            // second face's corners all lie on one plan line, and two of them coincide.
            var h = Drawing.Add(doc, F(P(0, 0, 0), P(10, 0, 0), P(10, 10, 0), P(0, 10, 0.002)), F(P(0, 0, 0), P(5, 5, 1), P(10, 10, 2), P(10, 10, 2)));
            using (var w = new ProfileWindow(doc))
            {
                w.Show(); Drawing.Answer(doc, h[0], h[1]);
                // Each click takes one of the two answered handles, so each face is refused on its
                // own.
                var said = Ui.Answering(() => { Ui.Click(w, "Select terrain faces"); Ui.Click(w, "Select terrain faces"); });
                Assert.Equal(new[] { "Non-planar four-corner face H" + h[0] + ". Triangulate it explicitly before selecting.", "Vertical or degenerate terrain face H" + h[1] }, said);
            }
        }
    }
}
