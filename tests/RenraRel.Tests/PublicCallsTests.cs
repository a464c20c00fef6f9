/*
 * These tests call the public calculation classes directly, with no window involved. They cover
 * the survey CSV reader and writer, the two-point site transform, triangulated surfaces and
 * earthworks, the DXF wall reader and its dialog, and the form s-expression reader. Failures are
 * compared by their message text through Fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using RenraRel.AsBuilt;
using RenraRel.Survey;
using RenraRel.Terrain;
using RenraRel.Workspace;
using Xunit;

namespace RenraRel.Tests
{
    public class PublicCallsTests
    {
        /// <summary>
        /// Assert.Throws needs exactly type T, so a subclass of T would fail the test. Fails
        /// returns that exception's message.
        /// </summary>
        static string Fails<T>(Action a) where T : Exception => Assert.Throws<T>(a).Message;

        [Fact]
        public void SurveyCsvReadsQuotedRowsMapsColumnsAndWritesThemBack()
        {
            // Doubled quotes inside a quoted field become one quote, and the space after the
            // closing quote is dropped. An unquoted field keeps its spaces, as " p2 " shows. The
            // all-empty row ",," is left out of the result.
            var rows = SurveyCsv.Parse("ID,E,N,H\r\n\"P \"\"1\"\"\" ,1.5,2,\r\n,,\r\n p2 ,3,4,5", ',');
            Assert.Equal(new[] { new[] { "ID", "E", "N", "H" }, new[] { "P \"1\"", "1.5", "2", "" }, new[] { " p2 ", "3", "4", "5" } }, rows);
            // The flag marks a header row, and the five indexes select the ID, E, N, H and code
            // columns, with -1 for none. An empty H gives null, a missing code gives "", and an ID
            // is trimmed.
            var pts = SurveyCsv.Map(rows, true, 0, 1, 2, 3, -1);
            Assert.Equal(new object[] { "P \"1\"", 1.5, 2.0, null, "", "p2", 3.0, 4.0, 5.0, "" }, pts.SelectMany(p => new object[] { p.Id, p.E, p.N, p.H, p.Code }));
            // When there is no ID column, the IDs are numbered from 1 in row order.
            Assert.Equal(new[] { "1", "2" }, SurveyCsv.Map(rows, true, -1, 1, 2, -1, -1).Select(p => p.Id));
            // The flags are traced from the outputs: header, north before east, height, code, then
            // the separator and the decimal count. The ID is always written, and it is quoted when
            // it contains a quote.
            Assert.Equal("PointID,Northing,Easting,Code\r\n\"P \"\"1\"\"\",2.000,1.500,\r\np2,4.000,3.000,\r\n", SurveyCsv.Write(pts, true, true, false, true, ',', 3));
            // With no header and east first, at 0 decimals 1.5 prints as 2.
            Assert.Equal("\"P \"\"1\"\"\";2;2\r\np2;3;4\r\n", SurveyCsv.Write(pts, false, false, false, false, ';', 0));
            // The height flag is on here and point "P \"1\"" has no H, so Write refuses it.
            Assert.Equal("Point P \"1\" has no height. Enter it or turn off the Height export column.", Fails<ArgumentException>(() => SurveyCsv.Write(pts, true, true, true, false, ',', 2)));
        }

        [Fact]
        public void SurveyCsvRefusesBadQuotesColumnsRowsAndDuplicateIds()
        {
            Assert.Equal("CSV quote appears inside an unquoted field.", Fails<ArgumentException>(() => SurveyCsv.Parse("a\"b", ',')));
            Assert.Equal("Unexpected text after a closing CSV quote.", Fails<ArgumentException>(() => SurveyCsv.Parse("\"a\" b", ',')));
            Assert.Equal("CSV contains an unclosed quoted field.", Fails<ArgumentException>(() => SurveyCsv.Parse("1,\"a\"\"", ',')));
            // Row 3 has "x" in the N column, which Map must refuse with that row's number.
            var rows = SurveyCsv.Parse("E,N\n1,2\n1,x", ',');
            // Column 0 is given as both E and H, so Map refuses the mapping.
            Assert.Equal("Each selected CSV column must have a different purpose.", Fails<ArgumentException>(() => SurveyCsv.Map(rows, true, -1, 0, 1, 0, -1)));
            Assert.Equal("CSV row 3: Enter a finite number using a decimal point, within +/-1,000,000,000.", Fails<ArgumentException>(() => SurveyCsv.Map(rows, true, -1, 0, 1, -1, -1)));
            // IDs are compared trimmed and ignoring case, so "P1" and "p1 " collide. The message
            // quotes the second ID as it was entered.
            Assert.Equal("Duplicate point ID: p1 ", Fails<ArgumentException>(() => SurveyCsv.Validate(new List<SurveyPoint> { new SurveyPoint { Id = "P1" }, new SurveyPoint { Id = "p1 " } })));
        }

        [Fact]
        public void SiteTransformFitsRotationAndScaleAndRefusesBadControl()
        {
            // g1 to g2 runs 10 m east, while l1 to l2 runs 20 m north. That gives a scale of 2 and
            // a rotation of 90 degrees.
            XY g1 = new XY(0, 0), g2 = new XY(10, 0), l1 = new XY(100, 200), l2 = new XY(100, 220);
            var t = SiteTransform.Fit(g1, g2, l1, l2, false);
            Assert.Equal(new[] { 2.0, 90, 0 }, new[] { t.Scale, t.RotationDegrees, t.SecondControlError });
            Assert.Equal(l1, t.Forward(g1));
            // Worked through: (3, 4) turned 90 degrees is (-4, 3), doubled it is (-8, 6), and
            // adding l1 gives (92, 206).
            Assert.Equal(new XY(92, 206), t.Forward(new XY(3, 4)));
            Assert.Equal(new XY(3, 4), t.Reverse(new XY(92, 206)));
            // Passing true fixes the scale at 1. g2 then lands at (100, 210), which is 10 short of
            // l2, and that distance is reported as SecondControlError.
            var f = SiteTransform.Fit(g1, g2, l1, l2, true);
            Assert.Equal(new[] { 1.0, 90, 10 }, new[] { f.Scale, f.RotationDegrees, f.SecondControlError });
            Assert.Equal(new XY(100, 210), f.Forward(g2));
            Assert.Equal("The two control points must be distinct in both coordinate systems.", Fails<ArgumentException>(() => SiteTransform.Fit(g1, g2, l1, l1, false)));
            // An unfitted transform refuses to convert.
            Assert.Equal("Fit a valid coordinate transformation first.", Fails<ArgumentException>(() => new SiteTransform().Reverse(l1)));
        }

        /// <summary>
        /// Builds nine vertices at 0, 4 and 8 in each direction, with Z taken from x, and
        /// triangulates them. The result is eight triangles of 8 m² each, covering 64 m².
        /// </summary>
        static Surface Grid(Func<double, double> z) =>
            new Surface(Triangulate.Build(from x in new[] { 0.0, 4, 8 } from y in new[] { 0.0, 4, 8 } select new Vertex(x, y, z(x))), "S");

        [Fact]
        public void EarthworkComparesTriangulatedSurfacesAndSplitsDepthBands()
        {
            // Survey rises x/8 (0 to 1 m) over an 8 x 8 m square; design is level at 0.25 m.
            Surface survey = Grid(x => x / 8), design = Grid(x => .25);
            Assert.Equal(new[] { 8.0, 64 }, new[] { survey.Faces.Count, survey.Area });
            Earthwork.ValidateMesh(survey);
            var q = Earthwork.Compare(survey, design);
            // Cut is where x/8 is above 0.25, which runs from x 2 to 8: 8 × ∫(x/8 − 0.25)dx = 18.
            // Fill runs from 0 to 2 and gives 2.
            Assert.Equal(new[] { 18.0, 2, 64 }, new[] { q.Cut, q.Fill, q.Area }.Select(v => Math.Round(v, 9)));
            var bands = Earthwork.DepthBands(q, out double equal);
            // There are three bands, 0–0.25, 0.25–0.5 and 0.5–1 m, each giving cut area, fill
            // area, cut volume and fill volume. In the first band the cut covers x 2 to 4 and the
            // fill covers x 0 to 2, each 16 m² holding 2 m³.
            Assert.Equal(new[] { 0, .25, 16, 16, 2, 2, .25, .5, 16, 0, 6, 0, .5, 1, 16, 0, 10, 0 },
                bands.SelectMany(b => new[] { b.Low, b.High, b.CutArea, b.FillArea, b.CutVolume, b.FillVolume }).Select(v => Math.Round(v, 9)));
            // equal is the area where the two surfaces coincide. It is 0 here and 64 when the
            // design is compared with itself, which also gives no bands.
            Assert.Equal(0, equal);
            Assert.Empty(Earthwork.DepthBands(Earthwork.Compare(design, design), out equal));
            Assert.Equal(64, equal);
        }

        [Fact]
        public void TerrainRefusesConflictingLevelsCollinearPointsAndOverlappingFaces()
        {
            // Two vertices share XY (0, 0) but have different levels.
            Assert.Equal("Conflicting levels at identical XY coordinates.", Fails<InvalidDataException>(() => Triangulate.Build(new[] { new Vertex(0, 0, 0), new Vertex(0, 0, 1), new Vertex(1, 0, 0), new Vertex(0, 1, 0) })));
            Assert.Equal("Some points could not be triangulated. Check for collinear points or extremely narrow triangles.", Fails<InvalidDataException>(() => Triangulate.Build(new[] { new Vertex(0, 0, 0), new Vertex(1, 1, 0), new Vertex(2, 2, 0) })));
            // The second triangle's corner (1, 1) lies inside the first triangle in plan.
            var overlap = new Surface(new List<Facet> { new Facet(new Vertex(0, 0, 0), new Vertex(4, 0, 0), new Vertex(0, 4, 0)), new Facet(new Vertex(1, 1, 0), new Vertex(5, 1, 0), new Vertex(1, 5, 0)) }, "S");
            Assert.Equal("Overlapping DXF faces. Supply one terrain surface per file.", Fails<InvalidDataException>(() => Earthwork.ValidateMesh(overlap)));
        }

        // Millimetre header; a LINE, a closed 3-vertex LWPOLYLINE, a bulged LWPOLYLINE and a paper-space LINE.
        internal const string Dxf = "0|SECTION|2|HEADER|9|$INSUNITS|70|4|0|ENDSEC|0|SECTION|2|ENTITIES|0|LINE|5|1A|8|WALLS|10|1000|20|2000|11|4000.4|21|2000"
            + "|0|LWPOLYLINE|5|2B|8|CORE|70|1|10|0|20|0|10|3000|20|0|10|0|20|1234.5678|0|LWPOLYLINE|5|3C|8|WALLS|10|0|20|0|42|0.5|10|1000|20|0"
            + "|0|LINE|5|4D|67|1|10|0|20|0|11|1|21|1|0|ENDSEC|0|EOF";

        [Fact]
        public void WallDxfReadsModelSpaceStraightSegmentsScaledAndRounded()
        {
            // A factor of 0.001 turns millimetres into metres, and results are rounded to three
            // decimals, so 4000.4 gives 4 and 1234.5678 gives 1.235. Only four walls are produced,
            // and Skipped counts 1.
            var r = WallDxf.Read(Dxf.Replace('|', '\n'), 0.001);
            Assert.Equal(new[] { 4, 1 }, new[] { r.Units, r.Skipped });
            // Walls are numbered W001 onward, followed by the source handle, then a segment number
            // for polyline segments, then the layer.
            Assert.Equal(new[] { "W001-1A / WALLS", "W002-2B-1 / CORE", "W003-2B-2 / CORE", "W004-2B-3 / CORE" }, r.Walls.Select(w => w.ToString()));
            Assert.Equal(new[] { 1, 2, 4, 2, 0, 0, 3, 0, 3, 0, 0, 1.235, 0, 1.235, 0, 0 }, r.Walls.SelectMany(w => new[] { w.AE, w.AN, w.BE, w.BN }));
            Assert.Equal("DXF is incomplete: missing EOF record.", Fails<ArgumentException>(() => WallDxf.Read("0\nSECTION\n2\nENTITIES\n0\nENDSEC\n", 1)));
        }

        [Fact]
        public void WallDxfDialogPresetsUnitsAndImportsOnlyTickedLines()
        {
            using (var w = new WallDxfDialog(Dxf.Replace('|', '\n')))
            {
                w.Show();
                var combos = Ui.All(w).OfType<ComboBox>().ToList();
                // The units box starts from the header's units, so it reads Millimetres.
                Assert.Equal("Millimetres", combos[0].SelectedItem);
                var said = Ui.Answering(() => Ui.Click(w, "Import ticked wall lines"));
                Assert.Equal(new[] { "Tick at least one line on the chosen wall layer." }, said);
                // The refused import leaves DialogResult at None, which keeps the dialog open.
                Assert.Equal(DialogResult.None, w.DialogResult);
                combos[1].SelectedItem = "WALLS";
                Ui.Click(w, "Tick this layer");
                Ui.Click(w, "Import ticked wall lines");
                Assert.Equal(DialogResult.OK, w.DialogResult);
                Assert.Equal(new object[] { "W001-1A", 1.0, 2.0, 4.0, 2.0 }, w.Walls.SelectMany(s => new object[] { s.Id, s.AE, s.AN, s.BE, s.BN }));
            }
        }

        [Fact]
        public void SExpressionReadsNestedFormsAndRefusesBrokenOnes()
        {
            // Symbols come back as strings, NIL as null and t as true. Numbers come back as
            // doubles, including the exponent form -2e1. Escapes inside strings are decoded.
            Assert.Equal(new object[] { "a", new List<object> { 1.5, "x\"y\n" }, null, true, -20.0 }, SExpression.List(SExpression.Parse(" (a (1.5 \"x\\\"y\\n\") NIL t -2e1) ")));
            const string s = "a\\b\"c\n\t\r";
            // Quote escapes backslash, quote, newline, tab and carriage return, and Parse reverses
            // it exactly.
            Assert.Equal("\"a\\\\b\\\"c\\n\\t\\r\"", SExpression.Quote(s));
            Assert.Equal(s, SExpression.Parse(SExpression.Quote(s)));
            // List of anything that is not a list gives an empty result.
            Assert.Empty(SExpression.List("x"));
            Assert.Equal("1.5", SExpression.Text(1.5));
            Assert.Equal("Unclosed form list.", Fails<ArgumentException>(() => SExpression.Parse("(a (b)")));
            Assert.Equal("Unclosed form text.", Fails<ArgumentException>(() => SExpression.Parse("\"ab")));
            Assert.Equal("Unexpected form data.", Fails<ArgumentException>(() => SExpression.Parse("(a) b")));
        }
    }
}
