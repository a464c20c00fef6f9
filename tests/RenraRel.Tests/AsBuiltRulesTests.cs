/*
 * Pins down the as-built check rules by building small CheckJob cases, running
 * CheckEngine.Calculate and comparing each result row, flattened to "id|survey id|status|note",
 * with hand-worked millimetre values. Status 0 is within tolerance, 1 outside and 2 not checked,
 * as the CSV and panel text columns show. The first six tests call CheckEngine and SiteChecks
 * directly and catch refusals as ArgumentException. The last three host an AsBuiltPanel in a shown
 * form and drive its buttons and dialogs, so refusals arrive as messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using RenraRel.AsBuilt;
using RenraRel.Survey;
using Xunit;

namespace RenraRel.Tests
{
    public class AsBuiltRulesTests
    {
        /// <summary>
        /// A null height means the point has no level, which level and datum checks report as not
        /// checked.
        /// </summary>
        static SurveyPoint P(string id, double e, double n, double? h = null) => new SurveyPoint { Id = id, E = e, N = n, H = h };
        /// <summary>
        /// Every job starts confirmed so that calculation reaches the geometry; tests that need the
        /// confirmation refusal clear the flag themselves.
        /// </summary>
        static CheckJob Job(int mode, double tol, SurveyPoint[] design, params SurveyPoint[] survey) => new CheckJob { Mode = mode, ToleranceMm = tol, Confirmed = true, Design = design.ToList(), Survey = survey.ToList() };
        /// <summary>
        /// Status is concatenated as a number, so 0, 1 and 2 in the expected strings mean within,
        /// outside and not checked.
        /// </summary>
        static string[] Rows(CheckResult r) => r.Rows.Select(x => x.Id + "|" + x.SurveyId + "|" + x.Status + "|" + x.Note).ToArray();
        static int[] Counts(CheckResult r) => new[] { r.Within, r.Outside, r.Unchecked };
        static string Map(Dictionary<string, string> d) => string.Join(";", d.Select(m => m.Key + "=" + m.Value));
        /// <summary>
        /// Fails the test unless the action throws ArgumentException, and returns that exception's
        /// message for comparison.
        /// </summary>
        static string Refused(Action a) => Assert.Throws<ArgumentException>(a).Message;
        const string Calc = "Calculate checks →";

        [Fact]
        public void PointChecksJudgePilesLevelsAndTwoPointWalls()
        {
            // Survey "p1 " pairs with P1 without any mapping, so automatic matching ignores case
            // and surrounding spaces. P1 is off by 6 and 8 mm, a 10 mm plan error, which equals
            // the tolerance and still passes.
            var piles = Job(0, 10, new[] { P("P1", 0, 0), P("P2", 10, 0), P("P3", 20, 0) }, P("p1 ", 0.006, 0.008), P("X", 10.012, 0.009), P("Z", 30, 0));
            // X is 12 mm east and 9 mm north of P2, 15 mm in plan, so it fails; Z matches nothing
            // and gets its own unmatched row.
            piles.Matches["P2"] = "X";
            var r = CheckEngine.Calculate(piles);
            const string centre = "Horizontal centre position only; level not assessed";
            Assert.Equal(new[] { "P1|P1|0|" + centre, "P2|X|1|" + centre, "P3||2|No measured point assigned", "Unmatched survey|Z|2|Survey point has no design assignment" }, Rows(r));
            Assert.Equal(new[] { 1, 1, 2 }, Counts(r));
            Assert.Equal(10, r.Rows[0].PlanMm.Value, 9);

            // Spot levels: a 20 mm plan separation is still compared, 21 mm is beyond the level-position limit.
            var levels = Job(1, 5, new[] { P("L1", 0, 0, 10), P("L2", 5, 0, 10), P("L3", 10, 0, 10), P("L4", 15, 0) },
                P("L1", 0.012, 0.016, 10.004), P("L2", 5.021, 0, 9.994), P("L3", 10, 0, 9.993), P("L4", 15, 0, 10));
            // L1 is 12 and 16 mm away in plan, 20 mm, and 4 mm high, so it passes the 5 mm
            // tolerance. L3 is 7 mm low and fails. L4's design point has no height.
            r = CheckEngine.Calculate(levels);
            Assert.Equal(new[] { "L1|L1|0|High", "L2|L2|2|Positions differ by 21 mm; exceeds level-position limit", "L3|L3|1|Low", "L4|L4|2|Design or measured height is missing" }, Rows(r));
            Assert.Equal(4, r.Rows[0].LevelMm.Value, 9); Assert.Equal(-7, r.Rows[2].LevelMm.Value, 9);

            // A wall running north from A to B: west of it is left (+), east is right (−), past B is not checked.
            var wall = Job(2, 10, new[] { P("A", 0, 0), P("B", 0, 10) }, P("S1", -0.005, 4), P("S2", 0.02, 5), P("S3", 0, 10.5));
            // The wall ends are named by design ID and are still found despite the different case
            // and the leading space.
            wall.WallA = "a"; wall.WallB = " B";
            r = CheckEngine.Calculate(wall);
            Assert.Equal(new[] { "S1|S1|0|Left of A → B", "S2|S2|1|Right of A → B", "S3|S3|2|Outside segment A–B; no extrapolated acceptance" }, Rows(r));
            Assert.Equal(4, r.Rows[0].Chainage.Value, 9); Assert.Equal(5, r.Rows[0].OffsetMm.Value, 9); Assert.Equal(-20, r.Rows[1].OffsetMm.Value, 9);
        }

        [Fact]
        public void CalculationAndValidationRefuseBadJobs()
        {
            // Each refusal is cleared before the next is provoked, so these assertions follow the
            // order in which Calculate checks the job, starting with a zero tolerance.
            var j = Job(0, 0, new[] { P("P1", 0, 0), P("P2", 1, 0) }, P("P1", 0, 0));
            Assert.Equal("Enter the project tolerance in millimetres (greater than zero).", Refused(() => CheckEngine.Calculate(j)));
            j.ToleranceMm = 10; j.Confirmed = false;
            Assert.Equal("Confirm the coordinate system, matching and project limits first.", Refused(() => CheckEngine.Calculate(j)));
            // P1 is already paired with survey P1 by matching ID, so mapping P2 to "p1" reuses
            // that point; the comparison ignores case, and the message quotes the mapped spelling.
            j.Confirmed = true; j.Matches["P2"] = "p1";
            Assert.Equal("Survey point p1 is assigned to more than one design point.", Refused(() => CheckEngine.Calculate(j)));
            // A mapping keyed by a design ID that the job lacks is refused even though its survey
            // target exists.
            j.Matches = new Dictionary<string, string> { { "Q9", "P1" } };
            Assert.Equal("Mapping refers to a missing design ID: Q9", Refused(() => CheckEngine.Calculate(j)));
            // A level job in surface mode 0 needs a positive plan-separation limit, so zero is
            // refused.
            j.Matches.Clear(); j.Mode = 1; j.SurfaceMode = 0; j.LevelPositionMm = 0;
            Assert.Equal("Enter the maximum plan separation for a level comparison, in millimetres.", Refused(() => CheckEngine.Calculate(j)));

            const string limits = "Limits must be between 0 and 100,000 mm; calculation requires positive limits.";
            Assert.Equal("Unsupported as-built project.", Refused(() => CheckEngine.ValidateJob(new CheckJob { Version = 2 })));
            Assert.Equal("Choose a valid check type.", Refused(() => CheckEngine.ValidateJob(new CheckJob { Mode = 3 })));
            // The same range message covers both ends: 100,000.5 mm is too large and −1 mm too
            // small.
            Assert.Equal(limits, Refused(() => CheckEngine.ValidateJob(new CheckJob { ToleranceMm = 100000.5 })));
            Assert.Equal(limits, Refused(() => CheckEngine.ValidateJob(new CheckJob { LevelPositionMm = -1 })));
        }

        [Fact]
        public void SurfaceChecksMeasureVerticallyOrAlongTheNormalAndSkipExcludedTriangles()
        {
            // The plane z = 10 + 0.75·E: a 10 mm vertical gap is 10 / 1.25 = 8 mm along the normal.
            var j = Job(1, 9, new[] { P("D1", 0, 0, 10), P("D2", 10, 0, 17.5), P("D3", 0, 10, 10), P("D4", 14, 14, 20.5) },
                P("S1", 2, 2, 11.51), P("S2", 10, 10, 17.495), P("S3", 20, 5, 15));
            j.SurfaceMode = 1;
            // Surface mode 1 measures vertically, and calculating before the surface is marked
            // reviewed is refused.
            Assert.Equal("Review the design surface first: check triangles and exclude openings or unsupported areas.", Refused(() => CheckEngine.Calculate(j)));
            j.SurfaceReviewed = true;
            // Each triangle key lists its three vertices as E,N,Z to three decimals, in ascending
            // text order, joined with "|"; ExcludedFaces stores these keys.
            var keys = SiteChecks.Surface(j).Select(t => t.Key).ToArray();
            Assert.Equal(new[] { "0.000,0.000,10.000|0.000,10.000,10.000|10.000,0.000,17.500", "0.000,10.000,10.000|10.000,0.000,17.500|14.000,14.000,20.500" }, keys);
            const string outside = "Surface|S3|2|Outside the reviewed surface or inside an excluded area";
            var r = CheckEngine.Calculate(j);
            // At S1 the plane gives 11.5, so 11.51 is 10 mm high and fails the 9 mm tolerance; at
            // S2 it gives 17.5, so 17.495 is 5 mm low and passes.
            Assert.Equal(new[] { "Triangle 1|S1|1|Vertical level: high / Triangle 1", "Triangle 2|S2|0|Vertical level: low / Triangle 2", outside }, Rows(r));
            Assert.Equal(10, r.Rows[0].LevelMm.Value, 9); Assert.Equal(-5, r.Rows[1].LevelMm.Value, 9);
            // Along the normal the vertical gap is divided by √(1 + 0.75²) = 1.25, so S1's 10 mm
            // becomes 8 mm and now passes, and S2's −5 mm becomes −4 mm.
            j.SurfaceMode = 2;
            r = CheckEngine.Calculate(j);
            Assert.Equal(new[] { "Triangle 1|S1|0|Surface normal: high / Triangle 1", "Triangle 2|S2|0|Surface normal: low / Triangle 2", outside }, Rows(r));
            Assert.Equal(8, r.Rows[0].NormalMm.Value, 9); Assert.Equal(-4, r.Rows[1].NormalMm.Value, 9);
            // Excluding triangle 2 leaves S2 on no included triangle, so it is reported like S3.
            j.ExcludedFaces.Add(keys[1]);
            r = CheckEngine.Calculate(j);
            Assert.Equal(new[] { "Triangle 1|S1|0|Surface normal: high / Triangle 1", outside.Replace("S3", "S2"), outside }, Rows(r));
            // With both triangles excluded there is nothing to measure against.
            j.ExcludedFaces.Add(keys[0]);
            Assert.Equal("The design surface has no included triangles.", Refused(() => CheckEngine.Calculate(j)));
        }

        [Fact]
        public void WallSegmentsAndSuggestionsLeaveTiesAndOverhangsUnassigned()
        {
            // This wall job has no design points; its walls come from the WallSegment list
            // instead.
            var j = Job(2, 5, new SurveyPoint[0], P("a", 3, 0.004), P("b", 10.006, 5), P("c", 12, -0.002), P("d", 9, 1), P("e", 5, 2));
            // W1 runs east along N 0 from E 0 to 10, and W2 runs north along E 10 from N 0 to 10,
            // so the two walls meet at (10, 0).
            j.Walls.Add(new WallSegment { Id = "W1", AE = 0, AN = 0, BE = 10, BN = 0 });
            j.Walls.Add(new WallSegment { Id = "W2", AE = 10, AN = 0, BE = 10, BN = 10 });
            // c lies past both walls' ends; d is 1 m from both walls; e is 2 m from W1, beyond the 500 mm
            // search radius.
            SiteChecks.SuggestWalls(j);
            // a lies 4 mm from W1 and b 6 mm from W2. Suggestion also writes empty matches for the
            // points it leaves unassigned, and it clears Confirmed so the user must review the
            // result.
            Assert.Equal("a=W1;b=W2;c=;d=;e=", Map(j.WallMatches));
            Assert.False(j.Confirmed);
            // Forcing c onto W1 is accepted, but c's chainage of 12 m lies past W1's 10 m length,
            // so c is reported rather than judged.
            j.WallMatches["c"] = "W1"; j.Confirmed = true;
            var r = CheckEngine.Calculate(j);
            Assert.Equal(new[] { "W1|a|0|W1: left looking A to B", "W2|b|1|W2: right looking A to B", "W1|c|2|Beyond endpoints of W1; no extrapolated acceptance", "Wall|d|2|No wall assigned; review the plan and assign a wall", "Wall|e|2|No wall assigned; review the plan and assign a wall" }, Rows(r));
            // Looking east along W1, a lies to the north, on the left, so its 4 mm offset is
            // positive. b lies east of the north-running W2, on the right, so it is −6 mm and
            // exceeds 5 mm.
            Assert.Equal(3, r.Rows[0].Chainage.Value, 9); Assert.Equal(4, r.Rows[0].OffsetMm.Value, 9); Assert.Equal(-6, r.Rows[1].OffsetMm.Value, 9);
            Assert.Equal(new[] { 1, 1, 3 }, Counts(r));
            // An assignment to a wall that is not in the job is refused rather than skipped.
            j.WallMatches["d"] = "W9";
            Assert.Equal("Assigned wall is missing: W9", Refused(() => CheckEngine.Calculate(j)));

            // X is equidistant from both centres; Z and W both claim P2; V is 3 m from P1, beyond the search
            // radius, so only Y→P1 is suggested.
            var bolts = Job(0, 10, new[] { P("P1", 0, 0), P("P2", 10, 0) }, P("X", 5, 1), P("Y", 0.01, 0), P("Z", 9.99, 0), P("W", 10.01, 0), P("V", -3, 0));
            SiteChecks.SuggestBolts(bolts);
            // Y is 10 mm from P1. P2 is left with an empty match because two points claim it.
            Assert.Equal("P1=Y;P2=", Map(bolts.Matches));
            Assert.False(bolts.Confirmed);
        }

        [Fact]
        public void DatumCheckReportsHighLowAndMissingHeights()
        {
            // Surface mode 3 compares each survey height with DesignDatum alone, so the job needs
            // no design points.
            var j = Job(1, 5, new SurveyPoint[0], P("A", 0, 0, 10.004), P("B", 1, 0, 9.992), P("C", 2, 0), P("D", 3, 0, 10));
            j.SurfaceMode = 3; j.DesignDatum = 10;
            // Against the 10 m datum and a 5 mm tolerance, A is 4 mm high and passes, B is 8 mm
            // low and fails, and D, exactly on the datum, passes. C has no height.
            var r = CheckEngine.Calculate(j);
            Assert.Equal(new[] { "Datum|A|0|High relative to datum", "Datum|B|1|Low relative to datum", "Datum|C|2|Survey point has no height", "Datum|D|0|On datum" }, Rows(r));
            Assert.Equal(new[] { 2, 1, 1 }, Counts(r));
            Assert.Equal(4, r.Rows[0].LevelMm.Value, 9); Assert.Equal("10.000 m", r.Rows[0].ReferenceGeometry);
            // The CSV's last two fields carry the datum as reference geometry and the name of the
            // check method.
            Assert.EndsWith("\"10.000 m\",\"Fixed design datum\"", CheckEngine.Csv(j, r).TrimEnd());
            j.Survey.Clear();
            Assert.Equal("Select survey points first.", Refused(() => CheckEngine.Calculate(j)));
        }

        [Fact]
        public void CsvQuotesTextNeutralisesFormulasAndLeavesMissingValuesEmpty()
        {
            // "-X" begins with a minus sign and the project name with "=", so both are written
            // with a leading apostrophe.
            var j = Job(0, 10, new[] { P("P1", 0, 0) }, P("P1", 0.003, 0.004), P("-X", 1, 2));
            j.Project = "=1+2"; j.Drawing = "say \"hi\"";
            var r = CheckEngine.Calculate(j);
            // Splitting on both CR and LF and dropping empty entries makes the comparison
            // independent of the line ending used.
            var lines = CheckEngine.Csv(j, r).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Every data row repeats the job's header fields. Empty revision, grid and engineer
            // are still quoted, and the UTC time uses the round-trip "o" format.
            string head = "\"'=1+2\",\"say \"\"hi\"\"\",\"\",\"\",\"\",\"Pile centres / HD bolts\",\"" + r.Utc.ToString("o") + "\",";
            // Text is quoted with inner quotes doubled, while numbers are bare. P1's signed +3 and
            // +4 mm deltas give a plan error of 5.000, and missing values are left empty between
            // commas.
            Assert.Equal(new[] {
                "Project,Drawing,Revision,Grid,Engineer,Check,CheckedUTC,DesignID,SurveyID,DesignE_m,DesignN_m,DesignZ_m,SurveyE_m,SurveyN_m,SurveyZ_m,DeltaE_mm,DeltaN_mm,PlanError_mm,LevelError_mm,WallOffset_mm,Chainage_m,Tolerance_mm,LevelPositionLimit_mm,Status,Note,SurfaceNormal_mm,Reference,ReferenceGeometry,CheckMethod",
                head + "\"P1\",\"P1\",0.000,0.000,,0.003,0.004,,+3,+4,5.000,,,,10.000,,\"Within tolerance\",\"Horizontal centre position only; level not assessed\",,\"\",\"\",\"Horizontal radial\"",
                head + "\"Unmatched survey\",\"'-X\",,,,1.000,2.000,,,,,,,,10.000,,\"Not checked\",\"Survey point has no design assignment\",,\"\",\"\",\"Horizontal radial\"" }, lines);
        }

        static void InPanel(Action<AsBuiltPanel> test)
        {
            // The panel is hosted in a form that is shown before the test body runs and disposed
            // after it, so the panel's controls exist when they are clicked.
            using (var f = new Form { Width = 1200, Height = 900 }) { var p = new AsBuiltPanel(); f.Controls.Add(p); f.Show(); test(p); }
        }

        [Fact]
        public void PanelExamplesCalculateToTheCountsTheyAreBuiltFor()
        {
            InPanel(p =>
            {
                // The site example pairs renamed shots by proximity but leaves confirmation to the user.
                Assert.Equal(new[] { "Confirm the coordinate system, matching and project limits first." }, Ui.Answering(() => { Ui.Click(p, "Try an example"); Ui.Click(p, Calc); }));
                // The example's survey shots carry their own IDs; three are paired by proximity,
                // and P04 is left empty.
                Assert.Equal("P01=S101;P02=S102;P03=S103;P04=", Map(p.Job.Matches));
                p.Confirm.Checked = true; Ui.Click(p, Calc);
                Assert.Equal(new[] { 2, 1, 1 }, Counts(p.Result));
                for (int mode = 0; mode < 3; mode++)
                {
                    // LoadExample asks before replacing the current job; answering "Yes" loads the
                    // example for each of the three check modes.
                    Assert.Equal(new[] { "Replace the current as-built job? Save it first if needed." }, Ui.Answering(() => p.LoadExample(mode), "Yes"));
                    Ui.Click(p, Calc);
                    Assert.Equal(new[] { 2, 1, 1 }, Counts(p.Result));
                    // Column 8 of the result grid holds the status text, and the second row of
                    // every example is its failing case.
                    Assert.Equal("Outside tolerance", p.ResultGrid.Rows[1].Cells[8].Value);
                }
            });
        }

        [Fact]
        public void WallEditorKeepsABadCoordinateOpenAndSetsTheEnteredWalls()
        {
            InPanel(p =>
            {
                p.LoadExample(2);
                List<string> said = null; bool open = false;
                Ui.When<WallEditor>(e =>
                {
                    var g = Ui.Find<DataGridView>(e);
                    // "1010,5" uses a comma as the decimal separator, which the editor refuses
                    // with the number message and stays open.
                    g.Rows.Add("W1", "1000", "1000", "1010", "1000"); g.Rows.Add("W2", "1010", "1000", "1010,5", "1010");
                    said = Ui.Answering(() => Ui.Click(e, "Use these walls")); open = e.Visible;
                    // The corrected 1010.0004 is accepted and, as the wall assertion shows, stored
                    // as exactly 1010.
                    g.Rows[1].Cells[3].Value = "1010.0004"; Ui.Click(e, "Use these walls");
                });
                Ui.Click(p, "Draw / enter walls…");
                Assert.Equal(new[] { "Enter a finite number using a decimal point, within +/-1,000,000,000." }, said);
                Assert.True(open);
                Assert.Equal(new[] { "W1 1000,1000 1010,1000", "W2 1010,1000 1010,1010" }, p.Job.Walls.Select(w => w.Id + " " + w.AE + "," + w.AN + " " + w.BE + "," + w.BN));
                // The entered walls also become the design points, one for each end, named by wall
                // ID with :A and :B.
                Assert.Equal(new[] { "W1:A", "W1:B", "W2:A", "W2:B" }, p.Job.Design.Select(d => d.Id));
                // Walls can come from a DXF file too: the wall lines ticked in its review replace them.
                var file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "walls.dxf"); System.IO.File.WriteAllText(file, PublicCallsTests.Dxf.Replace('|', '\n'));
                Ui.When<Form>(d => { Ui.All(d).OfType<ComboBox>().First(c => c.Text == "").Text = file; Ui.Click(d, "Open"); });
                Ui.When<WallDxfDialog>(d => { Ui.All(d).OfType<ComboBox>().Last().SelectedItem = "WALLS"; Ui.Click(d, "Tick this layer"); Ui.Click(d, "Import ticked wall lines"); });
                Ui.Click(p, "Import wall DXF…");
                // Only lines on the ticked WALLS layer come in, and they replace the two walls
                // entered earlier.
                Assert.Equal(new[] { "W001-1A 1,2 4,2" }, p.Job.Walls.Select(w => w.Id + " " + w.AE + "," + w.AN + " " + w.BE + "," + w.BN));
            });
        }

        [Fact]
        public void SurfaceReviewTogglesTrianglesAndRefusesAllExcluded()
        {
            InPanel(p =>
            {
                // Site example 1 is a surface check that starts unreviewed, so calculating is
                // refused.
                p.LoadSiteExample(1); p.Confirm.Checked = true;
                Assert.Equal(new[] { "Review the design surface first: check triangles and exclude openings or unsupported areas." }, Ui.Answering(() => Ui.Click(p, Calc)));
                p.Job.SurfaceReviewed = true;
                List<string> said = null; bool reviewed = true;
                Ui.When<ReferenceReview>(r =>
                {
                    // Picking triangle 0 toggles its exclusion and clears SurfaceReviewed, which
                    // is captured before triangle 1 is excluded too.
                    r.Plan.TrianglePicked(0); reviewed = p.Job.SurfaceReviewed; r.Plan.TrianglePicked(1);
                    // With both triangles excluded, confirming is refused. Picking triangle 1
                    // again includes it, so the next confirmation succeeds.
                    said = Ui.Answering(() => Ui.Click(r, "Confirm reviewed surface"));
                    r.Plan.TrianglePicked(1); Ui.Click(r, "Confirm reviewed surface");
                });
                Ui.Click(p, "Review surface / plan…");
                Assert.False(reviewed);
                Assert.Equal(new[] { "Include at least one design triangle." }, said);
                Assert.True(p.Job.SurfaceReviewed);
                Assert.Equal(new[] { "1000.000,2000.000,100.000|1000.000,2010.000,100.000|1010.000,2010.000,100.100" }, p.Job.ExcludedFaces);
                // S101 sits in the excluded triangle, S104 beyond the surface.
                Assert.False(p.Confirm.Checked);
                // Changing the review unticks Confirm, so it is ticked again before calculating.
                p.Confirm.Checked = true; Ui.Click(p, Calc);
                Assert.Equal(new[] { "Surface|S101|2|Outside the reviewed surface or inside an excluded area", "Triangle 2|S102|1|Vertical level: low / Triangle 2", "Triangle 2|S103|0|Vertical level: on design / Triangle 2", "Surface|S104|2|Outside the reviewed surface or inside an excluded area" }, Rows(p.Result));
            });
        }
    }
}
