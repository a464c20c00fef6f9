/*
 * Checks surveyed as-built points against design geometry, paints the result for one selected
 * point, and exports results as CSV. A CheckJob holds design and survey points, matches, limits
 * and metadata. CheckEngine.Calculate validates it, hands datum, surface and segment-based wall
 * checks to DatumChecks or SiteChecks, and otherwise builds one CheckRow per design point or
 * survey point. The resulting CheckResult feeds AsBuiltDiagram, which needs both Job and Row set,
 * and Csv. Calculate refuses to run until Confirmed is true and the tolerance is above zero.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using RenraRel.Survey;

namespace RenraRel.AsBuilt
{
    /// <summary>
    /// Banner control whose optional artwork comes from an embedded resource; with no resource, art
    /// stays null and only the two text lines are painted.
    /// </summary>
    public class AsBuiltHeader : Control
    {
        /// <summary>
        /// Owned by this control and released in Dispose.
        /// </summary>
        readonly Image art;

        public AsBuiltHeader()
        {
            DoubleBuffered = true;
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("RenraRel.AsBuilt.Header"))
                if (s != null) art = new Bitmap(s);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(AsBuiltPanel.Bg);
            if (art != null)
            {
                // Artwork width is the smaller of 520 px and 45% of the control width, so an 800
                // px control gets 360 px. It is right-aligned and stretched to the full height.
                float artWidth = Math.Min(520f, Width * 0.45f);
                g.DrawImage(art, Width - artWidth, 0, artWidth, Height);
            }
            using (Font tf = new Font("Segoe UI", 25, FontStyle.Bold))
            using (SolidBrush b = new SolidBrush(AsBuiltPanel.Ink))
                g.DrawString("As-built Check", tf, b, 12, 14);
            using (Font sf = new Font("Segoe UI", 11))
            using (SolidBrush b = new SolidBrush(AsBuiltPanel.Muted))
                g.DrawString("Design → Survey → Check → Report", sf, b, 14, 62);
        }
        protected override void Dispose(bool d)
        {
            if (d && art != null) art.Dispose();
            base.Dispose(d);
        }
    }
    /// <summary>
    /// Job and Row are plain fields with no repaint hook, so a caller that changes them must
    /// invalidate the control to see the new point.
    /// </summary>
    public class AsBuiltDiagram : Control
    {
        // Page-space schematic: plan-error magnitudes are enlarged for legibility
        // and the note states this explicitly. No survey-area scale bar is shown.
        public CheckJob Job;
        public CheckRow Row;
        public AsBuiltDiagram() { DoubleBuffered = true; BackColor = AsBuiltPanel.Card; }
        /// <summary>
        /// Creates and disposes a font and brush on every call.
        /// </summary>
        void TextAt(Graphics g, string t, float x, float y, Color c, float size = 12)
        { using (Font f = new Font("Segoe UI", size)) using (SolidBrush b = new SolidBrush(c)) g.DrawString(t, f, b, x, y); }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.Clear(BackColor);
            if (Row == null || Job == null)
            { TextAt(g, "Select a checked point to see its deviation.", 20, 25, AsBuiltPanel.Muted); return; }
            // Gold covers every status other than Pass and Fail, which means NotChecked rows.
            Color pass = Row.Status == CheckStatus.Pass ? AsBuiltPanel.Teal : (Row.Status == CheckStatus.Fail ? Color.Salmon : Color.Gold);
            TextAt(g, (Row.SurveyId ?? Row.Id) + "  ·  " + Row.State, 18, 12, pass, 13);
            // gy is the reference line at 54% of the height and cx the horizontal centre; all
            // three modes draw around this origin.
            float w = Width, h = Height, gy = h * 0.54f, cx = w * 0.5f;
            using (Pen grid = new Pen(Color.FromArgb(62, 90, 104)), refp = new Pen(AsBuiltPanel.Teal, 2), dev = new Pen(pass, 3))
            {
                // Returning inside the using block still disposes the three pens.
                if (Row.Measured == null || Row.Design == null)
                { TextAt(g, Row.Note, 20, 75, AsBuiltPanel.Muted); return; }
                if (Job.Mode == CheckMode.Piles)
                {
                    // The larger of the two components maps to the plot radius, with a 10 mm
                    // floor. In a 400×300 control the radius is max(15, min(96, 72)) = 72 px. With
                    // east 30 and north −40, max is 40, so s = 1.8 px/mm and the cross lands 54 px
                    // right of and 72 px below the centre.
                    double max = Math.Max(10, Math.Max(Math.Abs(Row.EastMm.GetValueOrDefault()), Math.Abs(Row.NorthMm.GetValueOrDefault())));
                    float s = (float)(Math.Max(15, Math.Min(w * 0.24, h * 0.24)) / max);
                    grid.DashStyle = DashStyle.Dash;
                    g.DrawLine(grid, 35, gy, w - 35, gy); g.DrawLine(grid, cx, 48, cx, h - 48);
                    g.DrawEllipse(refp, cx - 8, gy - 8, 16, 16);
                    float x = cx + (float)Row.EastMm.GetValueOrDefault() * s;
                    // North is subtracted because screen y grows downward.
                    float y = gy - (float)Row.NorthMm.GetValueOrDefault() * s;
                    g.DrawLine(dev, cx, gy, x, y); g.DrawLine(dev, x - 6, y - 6, x + 6, y + 6); g.DrawLine(dev, x - 6, y + 6, x + 6, y - 6);
                    TextAt(g, "N ↑", cx - 40, 48, AsBuiltPanel.Muted, 10); TextAt(g, "E →", w - 65, gy + 8, AsBuiltPanel.Muted, 10);
                    TextAt(g, "Plan error  " + CheckEngine.F(Row.PlanMm.GetValueOrDefault()) + " mm", 18, h - 42, pass, 13);
                    TextAt(g, "○ design   × survey · deviation enlarged", 18, h - 22, AsBuiltPanel.Muted, 9);
                }
                else if (Job.Mode == CheckMode.Levels)
                {
                    if (!Row.LevelMm.HasValue) { TextAt(g, Row.Note, 20, 75, AsBuiltPanel.Muted); return; }
                    // Same scaling idea as plan view, using 22% of the height. With h = 300 and
                    // LevelMm 5, maxDev is 10 and scale is 6.6 px/mm, so the dot sits 33 px above
                    // the design line.
                    double maxDev = Math.Max(10, Math.Abs(Row.LevelMm.Value));
                    float scale = (float)(Math.Max(15, h * 0.22) / maxDev); float devy = gy - (float)(Row.LevelMm.Value) * scale;
                    refp.DashStyle = DashStyle.Dash; g.DrawLine(refp, 35, gy, w - 35, gy);
                    g.DrawLine(dev, cx, gy, cx, devy);
                    using (SolidBrush sb = new SolidBrush(pass)) g.FillEllipse(sb, cx - 5, devy - 5, 10, 10);
                    TextAt(g, "Design level " + CheckEngine.F(Row.Design.H.Value) + " m", 35, gy + 12, AsBuiltPanel.Muted, 10);
                    // Only SurfaceMode 2 reports the normal error; every other surface mode shows
                    // the vertical level error.
                    TextAt(g, (Job.SurfaceMode == 2 ? "Normal error  " + CheckEngine.M(Row.NormalMm) : "Level error  " + CheckEngine.M(Row.LevelMm)) + " mm", 18, h - 40, pass, 13);
                    TextAt(g, (Job.SurfaceMode == 2 ? "Vertical profile enlarged; normal value assessed · " : "Vertical deviation enlarged · ") + Row.Note, 18, h - 20, AsBuiltPanel.Muted, 9);
                }
                else
                {
                    // A segment whose Id equals the row Id supplies the line. Otherwise the
                    // diagram falls back to the WallA/WallB design points, as in the single-line
                    // path of Calculate.
                    var s = Job.Walls.Find(delegate(WallSegment wallItem) { return wallItem.Id == Row.Id; });
                    var a = s != null ? new SurveyPoint { E = s.AE, N = s.AN } : Job.Design.Find(delegate(SurveyPoint p) { return p.Id == Job.WallA; });
                    var b = s != null ? new SurveyPoint { E = s.BE, N = s.BN } : Job.Design.Find(delegate(SurveyPoint p) { return p.Id == Job.WallB; });
                    if (a == null || b == null) return;
                    double len = Math.Sqrt(Math.Pow(b.E - a.E, 2) + Math.Pow(b.N - a.N, 2));
                    double ch = Row.Chainage.GetValueOrDefault();
                    // The horizontal range spans 0 to the wall length, stretched to include the
                    // chainage so points beyond A or B stay visible. For len 10 and ch 12, B sits
                    // at 10/12 of the drawable width. The 0.001 floor keeps the divisor from being
                    // zero.
                    double min = Math.Min(0, ch), max = Math.Max(len, ch), den = Math.Max(0.001, max - min);
                    float x0 = 50 + (float)((0 - min) / den) * (w - 120), xB = 50 + (float)((len - min) / den) * (w - 120), xc = 50 + (float)((ch - min) / den) * (w - 120);
                    double off = Row.OffsetMm.GetValueOrDefault();
                    // Offsets up to ±10 mm scale linearly, and anything larger draws at the full
                    // 20% of the height. For example, 5 mm rises 0.1h above the line. Positive
                    // (left) offsets are drawn upward.
                    float devy = gy - (float)(off / Math.Max(10, Math.Abs(off)) * h * 0.2);
                    g.DrawLine(refp, x0, gy, xB, gy);
                    TextAt(g, "A", x0, gy + 10, AsBuiltPanel.Teal, 10); TextAt(g, "B", xB, gy + 10, AsBuiltPanel.Teal, 10);
                    dev.DashStyle = DashStyle.Dash; g.DrawLine(dev, xc, gy, xc, devy);
                    using (SolidBrush sb = new SolidBrush(pass)) g.FillEllipse(sb, xc - 5, devy - 5, 10, 10);
                    TextAt(g, "Offset  " + CheckEngine.M(Row.OffsetMm) + " mm   ·   Chainage " + CheckEngine.F(ch) + " m", 18, h - 40, pass, 12);
                    TextAt(g, "Local view A → B · + left / − right · offset enlarged", 18, h - 20, AsBuiltPanel.Muted, 9);
                }
            }
        }
    }
    // A schema-1 as-built project; CheckEngine.ValidateJob rejects other versions.
    public class CheckJob
    {
        /// <summary>
        /// One of the CheckMode constants; ValidateJob rejects anything outside 0–2.
        /// </summary>
        public int Mode;
        /// <summary>
        /// Each new job gets a 32-hex-digit GUID.
        /// </summary>
        public string CheckId = Guid.NewGuid().ToString("N"), CheckName = "Untitled check";
        /// <summary>
        /// All limits are in millimetres. ToleranceMm starts at zero, so Calculate refuses a job
        /// until a tolerance is entered.
        /// </summary>
        public double ToleranceMm, SearchMm = 500, LevelPositionMm = 20;
        /// <summary>
        /// Must be true before Calculate produces anything.
        /// </summary>
        public bool Confirmed;
        public List<WallSegment> Walls = new System.Collections.Generic.List<WallSegment>();
        public Dictionary<string, string> WallMatches = new System.Collections.Generic.Dictionary<string, string>();
        public List<string> ExcludedFaces = new System.Collections.Generic.List<string>();
        public int SurfaceMode; // 0=matched spot levels, 1=TIN vertical, 2=TIN surface normal, 3=datum check
        public double DesignDatum;
        public bool SurfaceReviewed;
        /// <summary>
        /// ValidateJob accepts only 1.
        /// </summary>
        public int Version = 1;
        public string Project = "", Drawing = "", Revision = "", Grid = "", Engineer = "";
        public string DesignSource = "", SurveySource = "";
        /// <summary>
        /// Design point IDs for the start and end of the single-line wall check; compared trimmed
        /// and case-insensitively.
        /// </summary>
        public string WallA = "", WallB = "";
        public List<SurveyPoint> Design = new System.Collections.Generic.List<SurveyPoint>(), Survey = new System.Collections.Generic.List<SurveyPoint>();
        /// <summary>
        /// Design ID to survey ID. Keys must exist in Design and stay unique after trimming. A null
        /// or empty value marks the design point as deliberately unmatched rather than falling back
        /// to the same ID.
        /// </summary>
        public Dictionary<string, string> Matches = new System.Collections.Generic.Dictionary<string, string>();
    }
    public class CheckRow
    {
        public string Id, SurveyId, State, Note, Reference = "", ReferenceGeometry = "";
        public SurveyPoint Design, Measured;
        /// <summary>
        /// Deviations are in millimetres, chainage in metres; null means the value does not apply
        /// or could not be computed.
        /// </summary>
        public double? EastMm, NorthMm, PlanMm, LevelMm, OffsetMm, Chainage, NormalMm;
        public int Status; // 0 pass, 1 fail, 2 unavailable
        public static class Result { public const int Within = 0, Outside = 1; }
    }
    /// <summary>
    /// State turns these into the "Within tolerance", "Outside tolerance" and "Not checked" labels.
    /// </summary>
    public static class CheckStatus { public const int Pass = 0, Fail = 1, NotChecked = 2; }
    public static class CheckMode { public const int Piles = 0, Levels = 1, Walls = 2; }
    /// <summary>
    /// The three counts are tallied once at the end of Calculate. Utc is fixed when the result is
    /// constructed and exported as CheckedUTC.
    /// </summary>
    public class CheckResult
    {
        public List<CheckRow> Rows = new System.Collections.Generic.List<CheckRow>();
        public int Within, Outside, Unchecked;
        public DateTime Utc = DateTime.UtcNow;
    }

    public class WallSegment
    {
        public string Id = "", Layer = "Manual";
        public double AE, AN, BE, BN;
        public override string ToString() { return Id + " / " + Layer; }
        /// <summary>
        /// Plan length in metres, ignoring heights.
        /// </summary>
        public double Length { get { return Math.Sqrt((BE - AE) * (BE - AE) + (BN - AN) * (BN - AN)); } }
    }
    public class DesignTriangle
    {
        public string Key;
        public RenraRel.Terrain.Facet Face;
        public bool Excluded;
    }
    public static class CheckEngine
    {
        /// <summary>
        /// Three decimals with invariant culture, so exported decimals always use a point.
        /// </summary>
        public static string F(double v) { return v.ToString("0.000", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Rounds to whole millimetres, half away from zero, with an explicit sign: 2.5 gives "+3"
        /// and −12.5 gives "-13"; null gives an empty field.
        /// </summary>
        public static string M(double? v) { return v.HasValue ? Math.Round(v.Value, 0, MidpointRounding.AwayFromZero).ToString("+0;-0;0", CultureInfo.InvariantCulture) : ""; }
        public static void Finite(double v, string field)
        {
            // Rejects NaN, infinities and magnitudes above one billion with a message naming the
            // field.
            if (double.IsNaN(v) || double.IsInfinity(v) || Math.Abs(v) > 1000000000) throw new ArgumentException(field + ": enter a finite number within +/- 1,000,000,000.");
        }
        public static void ValidatePoints(List<SurveyPoint> points)
        {
            if (points == null) throw new ArgumentException("Point list is missing.");
            // Null entries are rejected before SurveyCsv.Validate and the Id reads below touch
            // them.
            if (points.Exists(delegate(SurveyPoint p) { return p == null; })) throw new ArgumentException("Point list contains an empty entry.");
            SurveyCsv.Validate(points);
            foreach (var p in points)
            {
                // This literal is reserved, so no imported point may use it as an ID.
                if (p.Id == "(not assigned)") throw new ArgumentException("Use a point ID other than (not assigned).");
                if (p.Id.Length > 80) throw new ArgumentException("Point IDs must not exceed 80 characters.");
                Finite(p.E, "Easting for " + p.Id); Finite(p.N, "Northing for " + p.Id);
                if (p.H.HasValue) Finite(p.H.Value, "Height for " + p.Id);
            }
        }
        public static void ValidateJob(CheckJob j)
        {
            // A null job and any version other than 1 share one message.
            if (j == null || j.Version != 1) throw new ArgumentException("Unsupported as-built project.");
            if (j.Mode < CheckMode.Piles || j.Mode > CheckMode.Walls) throw new ArgumentException("Choose a valid check type.");
            ValidatePoints(j.Design); ValidatePoints(j.Survey);
            SiteChecks.Validate(j);
            // Replaces a null map with an empty one so Calculate can iterate it.
            if (j.Matches == null) j.Matches = new Dictionary<string, string>();
            Finite(j.ToleranceMm, "Tolerance"); Finite(j.LevelPositionMm, "Level position limit");
            // Zero passes here, but Calculate rejects a zero tolerance; zero level-position is
            // rejected there only for matched spot levels.
            if (j.ToleranceMm < 0 || j.ToleranceMm > 100000 || j.LevelPositionMm < 0 || j.LevelPositionMm > 100000) throw new ArgumentException("Limits must be between 0 and 100,000 mm; calculation requires positive limits.");
        }
        static Dictionary<string, SurveyPoint> Index(List<SurveyPoint> list)
        { var d = new Dictionary<string, SurveyPoint>(StringComparer.OrdinalIgnoreCase); foreach (var p in list) d.Add(p.Id.Trim(), p); return d; }
        /// <summary>
        /// Keeps status, label and note consistent by always setting them together.
        /// </summary>
        static void State(CheckRow r, int s, string note) { r.Status = s; r.State = s == CheckStatus.Pass ? "Within tolerance" : (s == CheckStatus.Fail ? "Outside tolerance" : "Not checked"); r.Note = note; }
        /// <summary>
        /// Indexed by CheckMode and written as the Check column of the CSV.
        /// </summary>
        public static string[] Modes = { "Pile centres / HD bolts", "Slab / formation levels", "Wall alignment" };

        /// <summary>
        /// Validation, limit checks and confirmation come first. Datum mode returns before the
        /// point-count check, because it needs no imported design points.
        /// </summary>
        public static CheckResult Calculate(CheckJob j)
        {
            ValidateJob(j);
            if (j.ToleranceMm <= 0) throw new ArgumentException("Enter the project tolerance in millimetres (greater than zero).");
            if (j.Mode == CheckMode.Levels && j.SurfaceMode == 0 && j.LevelPositionMm <= 0) throw new ArgumentException("Enter the maximum plan separation for a level comparison, in millimetres.");
            if (!j.Confirmed) throw new ArgumentException("Confirm the coordinate system, matching and project limits first.");
            if (j.Mode == CheckMode.Levels && j.SurfaceMode == 3) return DatumChecks.Calculate(j);
            // Design points may be empty only for wall mode with segments, which goes to
            // SiteChecks.
            if ((j.Design.Count == 0 && !(j.Mode == CheckMode.Walls && j.Walls.Count > 0)) || j.Survey.Count == 0) throw new ArgumentException("Import both design and measured points.");
            // Surface level modes are handled by the site checks.
            if (j.Mode == CheckMode.Levels && j.SurfaceMode > 0) return SiteChecks.Calculate(j);
            // Wall mode with wall segments is handled by the site checks as well.
            if (j.Mode == CheckMode.Walls && j.Walls.Count > 0) return SiteChecks.Calculate(j);
            var result = new CheckResult();
            var design = Index(j.Design); var survey = Index(j.Survey); var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (j.Mode == CheckMode.Walls)
            {
                // Both IDs must resolve and differ after trimming; otherwise there is no line to
                // project onto.
                SurveyPoint a, b; if (!design.TryGetValue((j.WallA ?? "").Trim(), out a) || !design.TryGetValue((j.WallB ?? "").Trim(), out b) || string.Equals((j.WallA ?? "").Trim(), (j.WallB ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Select two different design points for wall start A and end B.");
                double dx = b.E - a.E, dy = b.N - a.N, ll = Math.Sqrt(dx * dx + dy * dy); if (ll < .001) throw new ArgumentException("Wall design line must be at least 1 mm long.");
                foreach (var s in j.Survey)
                {
                    // t is the chainage from A along A→B in metres; off is the signed
                    // perpendicular distance, positive to the left. With A(0,0), B(10,0) and
                    // survey (4, 0.003), t = 4 and off = 0.003 m, giving a +3 mm row "Left of A →
                    // B".
                    double ex = s.E - a.E, ny = s.N - a.N, t = (ex * dx + ny * dy) / ll, off = (dx * ny - dy * ex) / ll;
                    var row = new CheckRow { Id = s.Id, SurveyId = s.Id, Measured = s, Chainage = t, OffsetMm = off * 1000, Design = new SurveyPoint { Id = "Projection", E = a.E + t * dx / ll, N = a.N + t * dy / ll } };
                    // The tiny epsilons keep points exactly on an end, or exactly at the
                    // tolerance, from failing through floating-point noise. Points beyond A or B
                    // are never accepted by extrapolation.
                    if (t < -.00000001 || t > ll + .00000001) State(row, CheckStatus.NotChecked, "Outside segment A–B; no extrapolated acceptance"); else State(row, Math.Abs(off * 1000) <= j.ToleranceMm + .0000001 ? CheckStatus.Pass : CheckStatus.Fail, off > 0 ? "Left of A → B" : (off < 0 ? "Right of A → B" : "On design line"));
                    result.Rows.Add(row);
                }
            }
            else
            {
            var explicitMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Every explicit map entry is checked against the design index before any row is
            // built, so one bad entry aborts the whole calculation.
            foreach (var kv in j.Matches) { if (!design.ContainsKey(kv.Key.Trim())) throw new ArgumentException("Mapping refers to a missing design ID: " + kv.Key); if (explicitMap.ContainsKey(kv.Key.Trim())) throw new ArgumentException("Duplicate design mapping: " + kv.Key); explicitMap.Add(kv.Key.Trim(), kv.Value == null ? "" : kv.Value.Trim()); }
            foreach(var dp in j.Design){
                string key = dp.Id.Trim(), sid; bool mapped = explicitMap.TryGetValue(key, out sid);
                // Without an explicit entry, a survey point with the same trimmed ID is used when
                // one exists.
                if (!mapped) sid = survey.ContainsKey(key) ? key : "";
                var row = new CheckRow { Id = dp.Id, Design = dp, SurveyId = sid };
                if(string.IsNullOrEmpty(sid)) { State(row, CheckStatus.NotChecked, "No measured point assigned"); result.Rows.Add(row); continue; }
                SurveyPoint s; if (!survey.TryGetValue(sid, out s)) throw new ArgumentException("Survey point " + sid + " assigned to " + dp.Id + " is missing.");
                // A survey point can back only one design point, whether matched explicitly or by
                // ID.
                if (!used.Add(sid)) throw new ArgumentException("Survey point " + sid + " is assigned to more than one design point.");
                // Coordinates are in metres, so differences are multiplied by 1000; PlanMm is the
                // horizontal radial distance.
                row.Measured = s; row.EastMm=(s.E-dp.E)*1000; row.NorthMm=(s.N-dp.N)*1000; row.PlanMm=Math.Sqrt(row.EastMm.Value*row.EastMm.Value+row.NorthMm.Value*row.NorthMm.Value);
                // The level difference exists only when both points carry a height.
                if(dp.H.HasValue && s.H.HasValue) row.LevelMm=(s.H.Value-dp.H.Value)*1000;
                // Piles judge plan error only. Levels need a height difference and a plan
                // separation within LevelPositionMm, so 25 mm against a 20 mm limit is "Not
                // checked". Otherwise they pass when |LevelMm| is at most the tolerance.
                if (j.Mode == CheckMode.Piles) State(row, row.PlanMm.GetValueOrDefault() <= j.ToleranceMm + .0000001 && row.PlanMm.HasValue ? CheckStatus.Pass : CheckStatus.Fail, "Horizontal centre position only; level not assessed");
                else { if(!row.LevelMm.HasValue) State(row,CheckStatus.NotChecked,"Design or measured height is missing"); else if(row.PlanMm.GetValueOrDefault() > j.LevelPositionMm + .0000001 && row.PlanMm.HasValue) State(row,CheckStatus.NotChecked,"Positions differ by " + Math.Round(row.PlanMm.Value,0,MidpointRounding.AwayFromZero).ToString("0",CultureInfo.InvariantCulture)+" mm; exceeds level-position limit"); else State(row,Math.Abs(row.LevelMm.Value)<=j.ToleranceMm+.0000001?CheckStatus.Pass:CheckStatus.Fail,row.LevelMm.Value>0?"High":(row.LevelMm.Value<0?"Low":"On design level")); } result.Rows.Add(row);
            }
            // Survey points not consumed by a match get their own not-checked rows. This loop runs
            // only outside wall mode, where every survey point already has a row.
            foreach (var s in j.Survey) if (!used.Contains(s.Id.Trim())) { var row = new CheckRow { Id = "Unmatched survey", SurveyId = s.Id, Measured = s }; State(row, CheckStatus.NotChecked, "Survey point has no design assignment"); result.Rows.Add(row); }
            }
            // Each row lands in exactly one of the three counts.
            foreach (CheckRow r in result.Rows) { if (r.Status == CheckStatus.Pass) result.Within++; else if (r.Status == CheckStatus.Fail) result.Outside++; else result.Unchecked++; }
            return result;
        }
        /// <summary>
        /// Wraps the value in quotes and doubles embedded quotes. A leading =, +, @ or − gets an
        /// apostrophe so spreadsheets read it as text, for example "-5" becomes "'-5".
        /// </summary>
        static string Q(string s) { s = s ?? ""; if (s.Length > 0 && ("=+@-".IndexOf(s[0]) >= 0)) s = "'" + s; return "\"" + s.Replace("\"", "\"\"") + "\""; }
        /// <summary>
        /// One header line, then one line per row, with the job metadata repeated on each line.
        /// </summary>
        public static string Csv(CheckJob j, CheckResult r)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Project,Drawing,Revision,Grid,Engineer,Check,CheckedUTC,DesignID,SurveyID,DesignE_m,DesignN_m,DesignZ_m,SurveyE_m,SurveyN_m,SurveyZ_m,DeltaE_mm,DeltaN_mm,PlanError_mm,LevelError_mm,WallOffset_mm,Chainage_m,Tolerance_mm,LevelPositionLimit_mm,Status,Note,SurfaceNormal_mm,Reference,ReferenceGeometry,CheckMethod");
            foreach (CheckRow row in r.Rows)
            {
                // The level-position limit is written only for matched spot levels. CheckMethod is
                // derived from the mode and surface mode, with SurfaceMode 2 as the final fallback
                // label.
                var a = new List<string> { Q(j.Project), Q(j.Drawing), Q(j.Revision), Q(j.Grid), Q(j.Engineer), Q(Modes[j.Mode]), Q(r.Utc.ToString("o", CultureInfo.InvariantCulture)),
                    Q(row.Id), Q(row.SurveyId), row.Design == null ? "" : F(row.Design.E), row.Design == null ? "" : F(row.Design.N), row.Design != null && row.Design.H.HasValue ? F(row.Design.H.Value) : "",
                    row.Measured == null ? "" : F(row.Measured.E), row.Measured == null ? "" : F(row.Measured.N), row.Measured != null && row.Measured.H.HasValue ? F(row.Measured.H.Value) : "",
                    M(row.EastMm), M(row.NorthMm), row.PlanMm.HasValue ? F(row.PlanMm.Value) : "", M(row.LevelMm), M(row.OffsetMm), row.Chainage.HasValue ? F(row.Chainage.Value) : "", F(j.ToleranceMm), j.Mode == CheckMode.Levels && j.SurfaceMode == 0 ? F(j.LevelPositionMm) : "", Q(row.State), Q(row.Note), M(row.NormalMm), Q(row.Reference), Q(row.ReferenceGeometry), Q(j.Mode == CheckMode.Levels ? (j.SurfaceMode == 0 ? "Matched spot levels" : (j.SurfaceMode == 1 ? "TIN vertical level" : (j.SurfaceMode == 3 ? "Fixed design datum" : "TIN surface normal"))) : (j.Mode == CheckMode.Walls ? "Finite wall segment" : "Horizontal radial")) };
                sb.AppendLine(string.Join(",", a)); }
            return sb.ToString();
        }
    }
}
