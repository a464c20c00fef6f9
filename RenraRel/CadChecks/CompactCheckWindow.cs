/*
 * Runs an AutoCAD-hosted dialog that edits one as-built check. The user picks design and survey
 * points or wall lines from the drawing, reviews the suggested pairs in a grid, sets tolerance and
 * level options, then calculates through CheckEngine and writes arrows, labels or a table into the
 * drawing through DrawingOutput. All working state sits in the job, result, scale and annotations
 * fields. Any edit after a calculation goes through InvalidateResult, which drops the result so it
 * must be recalculated before drawing or inserting a table. Checks are stored in the drawing
 * database through Store, keyed by CheckId, and Open reloads one along with the annotation handles
 * it still owns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using RenraRel.AsBuilt;
using RenraRel.Survey;
using RenraRel.Workspace;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace RenraRel.CadChecks {
  /// <summary>
  /// Modal editor for a single check job; the fields below are its whole state, and the controls
  /// are rebuilt from the job by Open, RefreshMode and ShowPairs.
  /// </summary>
  public class CompactCheckWindow : Form {
    readonly Document doc;
    static readonly Color Teal = Color.FromArgb(0, 128, 128), Navy = Color.FromArgb(0, 31, 40);
    /// <summary>
    /// Metres per drawing unit: 1 for the Metres choice, 0.001 for Millimetres. It is passed to
    /// every geometry read and drawing write.
    /// </summary>
    double scale = 1;
    /// <summary>
    /// loading is true while the code fills controls itself, so change handlers ignore those
    /// events. dirty is set by InvalidateResult and cleared by Save, Open and MarkSaved, and it
    /// decides whether CanLeave prompts.
    /// </summary>
    bool loading, dirty;
    CheckJob job = new CheckJob();
    CheckResult result;
    /// <summary>
    /// Ids of the entities drawn for this check. DrawingOutput.Write receives the old list and
    /// returns the new one, and Save stores the live ones as handles.
    /// </summary>
    List<ObjectId> annotations = new List<ObjectId>();
    public CheckJob Job { get { return job; } }
    public CheckResult Result { get { return result; } }
    public bool Dirty { get { return dirty; } }
    readonly ComboBox kind = new DesktopChoice(), units = new DesktopChoice(), method = new DesktopChoice();
    /// <summary>
    /// Number gives every box a minimum of 0; datum and height get their own minimums after
    /// construction.
    /// </summary>
    readonly NumericUpDown tolerance = Number(0, 100000, 0), height = Number(0.200M, 100, 3), datum = Number(0, 100000, 3), separation = Number(20, 100000, 0);
    readonly TextBox name = new TextBox();
    readonly TextBox status = new TextBox();
    readonly Label selected = new Label(), guide = new Label(), registerTitle = new Label();
    readonly Panel datumRow = new Panel(), methodRow = new Panel(), separationRow = new Panel();
    readonly DataGridView pairs = Grid(), results = Grid();
    readonly Panel register = new Panel();
    readonly Button designPick, designArea, draw, table, review;
    /// <summary>
    /// Set when the fourth check type is chosen; the window then closes without a save prompt, and
    /// the caller can read this flag.
    /// </summary>
    public bool OpenVector;

    public CompactCheckWindow(Document document) {
      doc = document;
      Text = "IC As-built Checks - JaldaLin Tools"; Size = new Size(1140, 760); MinimumSize = new Size(760, 480);
      StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 10);
      BackColor = Color.FromArgb(242, 242, 242); Padding = new Padding(10); AutoScaleMode = AutoScaleMode.Dpi;
      var top = new Panel { Dock = DockStyle.Top, Height = 74, BackColor = Navy };
      top.Controls.Add(new Label { Text = "IC  As-built Checks", ForeColor = Color.White, Font = new Font("Segoe UI", 20, FontStyle.Bold), Location = new Point(16, 6), Size = new Size(650, 35) });
      top.Controls.Add(new Label { Text = "Select in the drawing. Place deviation arrows. Insert a table when needed.", ForeColor = Color.LightGray, Location = new Point(20, 43), Size = new Size(790, 24) });
      top.Controls.Add(new Label { Text = "IC TOOLS\r\nVersion 5.0.3", ForeColor = Color.LightGray, TextAlign = ContentAlignment.TopRight, Dock = DockStyle.Right, Width = 140, Padding = new Padding(0, 12, 12, 0) });
      var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 96, AutoScroll = true, Padding = new Padding(0, 4, 0, 0) };
      // Each button runs its action through Safe, so an exception thrown by a handler becomes a
      // status message instead of escaping.
      draw = Button("Calculate + draw", () => CalculateAndDraw(), true, 165); table = Button("Insert table", () => InsertTable(), true, 125); review = Button("Review pairs", () => Review(), false, 120);
      bottom.Controls.AddRange(new Control[] { draw, table, review,
        Button("Save check", () => Save(), false, 105), Button("Open saved", () => OpenSaved(), false, 110), Button("New check", () => Reset(), false, 105), Button("Close", () => Close(), false, 85) });
      var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(0, 12, 0, 8) };
      layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54));
      var input = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(6, 0, 18, 0) };
      var right = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 0, 0, 0) };
      layout.Controls.Add(input, 0, 0); layout.Controls.Add(right, 1, 0);

      foreach (var c in new[] { kind, units, method }) c.DropDownStyle = ComboBoxStyle.DropDownList;
      // The list order must match the job.Mode numbers, because the index is used directly as the
      // mode and index 3 closes the window.
      kind.Items.AddRange(new object[] { "Pile centres / HD bolts", "Slab / formation levels", "Wall alignment", "Column deviation - two faces" });
      units.Items.AddRange(new object[] { "Metres", "Millimetres" });
      method.Items.AddRange(new object[] { "Compare design and survey points", "Fixed design datum", "Design surface (advanced)" });
      // Overrides the zero minimum from Number: the datum may be negative, and text height must
      // stay above zero.
      datum.Minimum = -100000; height.Minimum = 0.001M;
      AddTop(input, Heading("CHECKING")); AddTop(input, Row("Check type", kind)); AddTop(input, Row("Check name", name)); AddTop(input, Row("Drawing geometry", units));
      // The rows are wrapped in panels so RefreshMode can hide them per mode.
      methodRow.Height = 37; methodRow.Dock = DockStyle.Top; methodRow.Controls.Add(Row("Level reference", method)); AddTop(input, methodRow);
      datumRow.Height = 37; datumRow.Dock = DockStyle.Top; datumRow.Controls.Add(Row("Design datum (m)", datum)); AddTop(input, datumRow);

      AddTop(input, Heading("SELECT FROM DRAWING"));
      var a = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40 };
      designPick = Button("Pick design", () => Pick(true, true), false, 175); designArea = Button("Design area", () => Pick(true, false), false, 175);
      a.Controls.AddRange(new Control[] { designPick, designArea }); AddTop(input, a);
      var s = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40 };
      s.Controls.AddRange(new Control[] { Button("Pick survey point", () => Pick(false, true), false, 175), Button("Survey area", () => Pick(false, false), false, 175) });
      AddTop(input, s); selected.Dock = DockStyle.Top; selected.Height = 44; selected.ForeColor = Color.DimGray; AddTop(input, selected);
      AddTop(input, Heading("TOLERANCE + ANNOTATIONS")); AddTop(input, Row("Tolerance (mm)", tolerance)); AddTop(input, Row("Text height (m)", height));
      separationRow.Height = 37; separationRow.Dock = DockStyle.Top; separationRow.Controls.Add(Row("Max XY gap (mm)", separation)); AddTop(input, separationRow);
      guide.Dock = DockStyle.Top; guide.Height = 96; guide.ForeColor = Color.FromArgb(65, 75, 80); guide.Padding = new Padding(0, 8, 5, 0); AddTop(input, guide);

      status.Multiline = true; status.ReadOnly = true; status.BackColor = Color.White; status.Dock = DockStyle.Top; status.Height = 114; status.ScrollBars = ScrollBars.Vertical;
      register.Dock = DockStyle.Fill; register.Controls.Add(pairs); register.Controls.Add(results); results.ReadOnly = true;
      registerTitle.Text = "POINT PAIRS / RESULTS"; registerTitle.Dock = DockStyle.Top; registerTitle.Height = 34; registerTitle.Padding = new Padding(0, 8, 0, 0); registerTitle.ForeColor = Teal;
      right.Controls.Add(register); right.Controls.Add(registerTitle); right.Controls.Add(status); right.Controls.Add(Heading("STATUS / RESULTS"));
      // Docked controls lay out in reverse z-order, so bringing the fill layout to the front lets
      // it take only the space left by the top and bottom bars.
      register.BringToFront(); Controls.Add(layout); Controls.Add(bottom); Controls.Add(top); layout.BringToFront();

      // Commits a combo choice at once, so CellValueChanged fires on selection rather than when
      // the cell loses focus.
      pairs.CurrentCellDirtyStateChanged += delegate { if (pairs.IsCurrentCellDirty) pairs.CommitEdit(DataGridViewDataErrorContexts.Commit); };
      pairs.CellValueChanged += delegate(object sender, DataGridViewCellEventArgs e) {
        // Only column 1, the match combo, writes back to the job. The loading guard skips the
        // events raised while ShowPairs refills the grid.
        if (loading || e.RowIndex < 0 || e.ColumnIndex != 1) return;
        var row = pairs.Rows[e.RowIndex];
        var left = Convert.ToString(row.Cells[0].Value);
        var value = Convert.ToString(row.Cells[1].Value);
        // "(not assigned)" is stored as an empty string, and ShowPairs maps empty back to it. In
        // wall mode the keys are survey ids and the values wall ids; in other modes the keys are
        // design ids and the values survey ids.
        if (job.Mode == CheckMode.Walls) job.WallMatches[left] = value == "(not assigned)" ? "" : value; else job.Matches[left] = value == "(not assigned)" ? "" : value;
        InvalidateResult();
      };
      // A value missing from the combo items would otherwise raise an exception; here it only sets
      // a status message.
      pairs.DataError += delegate(object sender, DataGridViewDataErrorEventArgs e) { e.ThrowException = false; status.Text = "Select a valid reference from the pair list."; };
      kind.SelectedIndexChanged += delegate {
        if (loading) return;
        int next = kind.SelectedIndex;
        // The combo is put back to the current mode first. A new mode only takes effect through
        // StartFresh, so cancelling in CanLeave leaves the old mode shown.
        loading = true; kind.SelectedIndex = job.Mode; loading = false;
        Safe(delegate {
          if (!CanLeave(true)) return;
          // dirty is cleared before Close, so the FormClosing call to CanLeave(false) returns true
          // without asking a second time.
          if (next == 3) { OpenVector = true; dirty = false; Close(); } else StartFresh(next);
        });
      };
      units.SelectedIndexChanged += delegate {
        if (loading) return;
        // Millimetre drawings give 0.001 metres per unit; for example, a coordinate of 12500 units
        // becomes 12.5 m.
        double newScale = units.SelectedIndex == 1 ? 0.001 : 1;
        if (newScale == scale) return;
        // The user is asked only when points or walls are selected. Declining restores the
        // previous unit under loading so this handler does not run again.
        if ((job.Design.Count > 0 || job.Survey.Count > 0 || job.Walls.Count > 0) && MessageBox.Show(this, "Changing units clears the selected points. Continue?", "Reset selections", MessageBoxButtons.YesNo) != DialogResult.Yes) { loading = true; units.SelectedIndex = scale == 1 ? 0 : 1; loading = false; return; }
        // scale must be updated before StartFresh, because the fresh StoredCheck copies
        // MetresPerUnit from it.
        scale = newScale; StartFresh(job.Mode);
      };
      method.SelectedIndexChanged += delegate {
        if (loading) return;
        // Maps the list index to SurfaceMode as 0→0, 1→3 (fixed datum), 2→1. Open uses the inverse
        // of this mapping, so both must change together.
        job.SurfaceMode = method.SelectedIndex == 0 ? 0 : method.SelectedIndex == 1 ? 3 : method.SelectedIndex == 2 ? 1 : 2; job.SurfaceReviewed = false; InvalidateResult(); RefreshMode();
      };
      // Text height also invalidates the result, even though it only affects drawing output.
      foreach (var n in new[] { tolerance, datum, separation, height }) n.ValueChanged += delegate { if (!loading) InvalidateResult(); };
      name.TextChanged += delegate { if (!loading) InvalidateResult(); };
      // Closing with unsaved work prompts to save; choosing Cancel, or a failed save, keeps the
      // form open.
      FormClosing += delegate(object sender, FormClosingEventArgs e) { if (!CanLeave(false)) e.Cancel = true; };
      StartFresh(0); Theme.Apply(this);
      // Shrinks the window, never enlarges it, to fit the working area of the screen under the
      // cursor with a 40 by 50 pixel margin.
      var area = Screen.FromPoint(Cursor.Position).WorkingArea; Size = new Size(Math.Min(Width, area.Width - 40), Math.Min(Height, area.Height - 50));
    }
    /// <summary>
    /// Three decimal places get a 0.001 step; whole-number boxes step by 1.
    /// </summary>
    static NumericUpDown Number(decimal value, decimal max, int dp) { return new NumericUpDown { Value = value, Maximum = max, Minimum = 0, DecimalPlaces = dp, Increment = dp == 3 ? 0.001M : 1, Width = 240 }; }
    static DataGridView Grid() { return new DataGridView { Dock = DockStyle.Fill, BackgroundColor = Color.White, BorderStyle = BorderStyle.FixedSingle, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, RowHeadersVisible = false, AllowUserToAddRows = false, AllowUserToDeleteRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoGenerateColumns = false, EnableHeadersVisualStyles = false, ColumnHeadersHeight = 32 }; }
    Button Button(string title, Action action, bool primary = false, int width = 130) {
      var b = new DesktopButton { Text = title, Width = width, Height = 32, Margin = new Padding(4), FlatStyle = FlatStyle.Flat, BackColor = primary ? Teal : Color.White, ForeColor = primary ? Color.White : Color.FromArgb(15, 35, 45) };
      b.FlatAppearance.BorderColor = Color.Silver; b.Click += delegate { Safe(action); }; return b;
    }
    /// <summary>
    /// Every exception, including validation ArgumentExceptions, is shown in the status box and in
    /// a message box and is not rethrown.
    /// </summary>
    void Safe(Action action) { try { action(); } catch (Exception ex) { status.Text = "CHECK INPUTS\r\n" + ex.Message; MessageBox.Show(this, ex.Message, "IC As-built checks", MessageBoxButtons.OK, MessageBoxIcon.Information); } }
    static Label Heading(string text) { return new Label { Text = text, ForeColor = Teal, Font = new Font("Segoe UI", 10, FontStyle.Bold), Height = 26, Dock = DockStyle.Top }; }
    /// <summary>
    /// Places the caption at the left and the input at x = 160 with width 260, overriding the 240
    /// width set by Number.
    /// </summary>
    static Control Row(string caption, Control input) { var p = new Panel { Height = 37, Dock = DockStyle.Top }; p.Controls.Add(new Label { Text = caption, Location = new Point(0, 7), Size = new Size(155, 24) }); input.Location = new Point(160, 3); input.Width = 260; p.Controls.Add(input); return p; }
    /// <summary>
    /// Bringing each control to the front after adding it makes top-docked controls stack in the
    /// order AddTop is called.
    /// </summary>
    static void AddTop(Panel parent, Control control) { parent.Controls.Add(control); control.BringToFront(); }
    /// <summary>
    /// Copies the control values into the job; the separation box feeds LevelPositionMm. Confirmed
    /// is set here and cleared again by Open.
    /// </summary>
    void Pull() { job.CheckName = name.Text.Trim(); job.ToleranceMm = (double)tolerance.Value; job.DesignDatum = (double)datum.Value; job.LevelPositionMm = (double)separation.Value; job.Confirmed = true; }
    /// <summary>
    /// Drops the result and disables Insert table, so drawing or tabling needs a fresh calculation,
    /// and switches the grid back to the pair view.
    /// </summary>
    void InvalidateResult() { result = null; dirty = true; table.Enabled = false; results.Visible = false; pairs.Visible = true; registerTitle.Text = "REVIEW POINT PAIRS"; status.Text = "Selections or settings changed. Review pairs, then Calculate + draw.\r\nExisting annotations will be replaced for this open check when recalculated."; }
    /// <summary>
    /// Public entry point that honours the save prompt before switching to a new job of the given
    /// mode.
    /// </summary>
    public void Start(int mode) { if (CanLeave(true)) StartFresh(mode); }
    /// <summary>
    /// A new job gets the mode name as its check name and the DWG file name, and goes through Open
    /// so all setup follows one path.
    /// </summary>
    void StartFresh(int mode) { Open(new StoredCheck { Job = new CheckJob { Mode = mode, SurfaceMode = 0, CheckName = CheckEngine.Modes[mode], Drawing = System.IO.Path.GetFileName(doc.Name) }, MetresPerUnit = scale }); }
    public void Open(StoredCheck saved) {
      loading = true;
      try {
        // The serialize and deserialize round trip gives a deep copy, so edits never change the
        // caller's StoredCheck.
        job = new JavaScriptSerializer().Deserialize<CheckJob>(new JavaScriptSerializer().Serialize(saved.Job));
        // The method list has entries only for surface modes 0, 3 and 1, so a level check stored
        // with mode 2 is shown and run as mode 1.
        if (job.Mode == CheckMode.Levels && job.SurfaceMode == 2) job.SurfaceMode = 1;
        // A scale of exactly 1 selects Metres; any other value selects Millimetres.
        scale = saved.MetresPerUnit; kind.SelectedIndex = job.Mode; units.SelectedIndex = scale == 1 ? 0 : 1; name.Text = job.CheckName;
        // Tolerance and separation boxes have no decimals, so stored values are rounded half away
        // from zero; for example, 12.5 mm shows as 13.
        tolerance.Value = Math.Round((decimal)job.ToleranceMm, 0, MidpointRounding.AwayFromZero); datum.Value = (decimal)job.DesignDatum; separation.Value = Math.Round((decimal)job.LevelPositionMm, 0, MidpointRounding.AwayFromZero);
        // Inverse of the method handler's mapping: SurfaceMode 0 maps to index 0, 3 to 1, and 1 to
        // 2.
        method.SelectedIndex = job.SurfaceMode == 0 ? 0 : job.SurfaceMode == 3 ? 1 : job.SurfaceMode == 1 ? 2 : 3; result = null;
        annotations.Clear();
        // Handles are parsed as base 16. Malformed or unknown handles are skipped by the catches,
        // and an entity is kept only if it is not erased and DrawingOutput.Owns ties it to this
        // CheckId.
        using (Transaction t = doc.TransactionManager.StartTransaction()) foreach (string h in saved.AnnotationHandles ?? new List<string>()) {
          try { ObjectId id = doc.Database.GetObjectId(false, new Handle(Convert.ToInt64(h, 16)), 0); if (!id.IsErased && DrawingOutput.Owns((Entity)t.GetObject(id, OpenMode.ForRead), job.CheckId)) annotations.Add(id); } catch (Autodesk.AutoCAD.Runtime.Exception) { } catch (FormatException) { }
        }
        // Cleared so a reopened surface check must be reviewed again before CalculateOnly accepts
        // it.
        job.Confirmed = false; job.SurfaceReviewed = false;
      } finally { loading = false; }
      // dirty is cleared after loading, so a just-opened check closes without a prompt.
      dirty = false; RefreshMode(); ShowPairs(); table.Enabled = false;
      status.Text = "HOW TO USE\r\n1 Select design and survey objects with the buttons.\r\n2 Review pairs and enter the project tolerance in mm.\r\n3 Calculate + draw adds arrows and labels to this DWG. Insert table is optional.";
    }
    void RefreshMode() {
      // SurfaceMode 3 is the fixed datum, 1 and 2 are surface methods, and 0 compares design and
      // survey points.
      bool levels = job.Mode == CheckMode.Levels, fixedDatum = levels && job.SurfaceMode == 3;
      // The XY gap applies only to level checks that compare points.
      methodRow.Visible = levels; datumRow.Visible = fixedDatum; separationRow.Visible = levels && job.SurfaceMode == 0;
      // With a fixed datum the datum value replaces design points, so design picking is turned
      // off.
      designPick.Enabled = designArea.Enabled = !fixedDatum;
      designPick.Text = job.Mode == CheckMode.Walls ? "Pick wall line" : "Pick design"; designArea.Text = job.Mode == CheckMode.Walls ? "Wall area" : "Design area";
      review.Text = levels && job.SurfaceMode > 0 && job.SurfaceMode < 3 ? "Review surface" : "Review pairs";
      // In wall mode the design count shows the selected walls rather than design points.
      selected.Text = "Design: " + (job.Mode == CheckMode.Walls ? job.Walls.Count : job.Design.Count) + "    Survey: " + job.Survey.Count + "\r\nPick adds to the set. Area replaces that set.";
      guide.Text = "Green = within tolerance   |   Red = outside\r\nCoordinates: metres. Results: millimetres.\r\n" + (job.Mode == CheckMode.Walls ? "Select the design wall face. Straight LINE / polyline only." : fixedDatum ? "Survey Z minus the design datum: positive HIGH, negative LOW." : job.Mode == CheckMode.Piles ? "Nearest centres are suggested. Ties and competing points need review." : "Use the same level datum for design and survey.");
      ShowPairs();
    }
    /// <summary>
    /// Coordinates and heights are rounded to 3 decimals, half away from zero. In append mode,
    /// existing points whose Id matches a new one, ignoring case, are dropped and the new points go
    /// last; for example, P1, P2 plus p2, P3 gives P1, p2, P3. Both the input and the merged list
    /// are validated.
    /// </summary>
    public void SetSelection(bool design, List<SurveyPoint> points, bool append) {
      CheckEngine.ValidatePoints(points);
      var clean = points.Select(p => new SurveyPoint { Id = p.Id, E = Math.Round(p.E, 3, MidpointRounding.AwayFromZero), N = Math.Round(p.N, 3, MidpointRounding.AwayFromZero), H = p.H == null ? null : Math.Round(p.H.Value, 3, MidpointRounding.AwayFromZero), Code = p.Code }).ToList();
      var existing = design ? job.Design : job.Survey;
      var next = append ? existing.Where(p => !clean.Any(c => string.Equals(c.Id, p.Id, StringComparison.OrdinalIgnoreCase))).Concat(clean).ToList() : clean;
      CheckEngine.ValidatePoints(next);
      // A new design set clears the surface review flag and the excluded faces, since both depend
      // on the design points.
      if (design) { job.Design = next; job.SurfaceReviewed = false; job.ExcludedFaces.Clear(); } else job.Survey = next;
      Suggest();
    }
    /// <summary>
    /// Wall suggestions always run in wall mode; bolt suggestions run only when there are design
    /// points. The result is then invalidated and the controls refreshed.
    /// </summary>
    void Suggest() { if (job.Mode == CheckMode.Walls) SiteChecks.SuggestWalls(job); else if (job.Design.Count > 0) SiteChecks.SuggestBolts(job); InvalidateResult(); RefreshMode(); }
    /// <summary>
    /// one = true is a single pick that is added to the set; one = false is an area pick that
    /// replaces the set.
    /// </summary>
    void Pick(bool design, bool one) {
      // StartUserInteraction lets the user work in the drawing while this form is open, and the
      // using block hands control back afterwards.
      using (doc.Editor.StartUserInteraction(Handle)) {
        if (design && job.Mode == CheckMode.Walls) {
          var selection = doc.Editor.GetSelection(new PromptSelectionOptions { SingleOnly = one, SinglePickInSpace = one, MessageForAdding = "\nSelect design wall LINE / straight POLYLINE; Enter finishes area selection: " }, new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "LINE,LWPOLYLINE") }));
          if (selection.Status != PromptStatus.OK) return;
          var walls = new List<WallSegment>();
          using (Transaction t = doc.TransactionManager.StartTransaction()) foreach (var id in selection.Value.GetObjectIds()) walls.AddRange(CadGeometry.ReadWalls((Entity)t.GetObject(id, OpenMode.ForRead), scale));
          // Single picks replace walls with the same Id and keep the rest. Wall mode also clears
          // design points, because walls take their place.
          job.Walls = one ? job.Walls.Where(w => !walls.Any(n => n.Id == w.Id)).Concat(walls).ToList() : walls;
          job.Design.Clear(); Suggest();
        } else {
          // A null result means the selection was cancelled, and nothing changes.
          var ids = CadSelection.SelectPoints(doc.Editor, design, one); if (ids == null) return;
          var points = new List<SurveyPoint>();
          using (Transaction t = doc.TransactionManager.StartTransaction()) foreach (var id in ids) points.Add(CadGeometry.ReadPoint((Entity)t.GetObject(id, OpenMode.ForRead), t, scale));
          SetSelection(design, points, one);
        }
      }
    }
    void Review() {
      if (job.Mode == CheckMode.Levels && job.SurfaceMode > 0 && job.SurfaceMode < 3) {
        Pull();
        // The modal review works on the live job after Pull. The result is invalidated afterwards
        // whatever the dialog did.
        using (var review = new ReferenceReview(job)) { Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(review); }
        InvalidateResult();
      } else ShowPairs();
    }
    /// <summary>
    /// Rebuilds the grid from the job; for any level method other than 0 the three pair columns are
    /// swapped for two read-only survey columns.
    /// </summary>
    void ShowPairs() {
      loading = true;
      try {
        pairs.Columns.Clear(); pairs.Rows.Clear();
        pairs.Columns.Add("id", job.Mode == CheckMode.Walls ? "Survey point" : "Design point"); pairs.Columns[0].ReadOnly = true;
        var column = new DataGridViewComboBoxColumn { HeaderText = job.Mode == CheckMode.Walls ? "Design wall" : "Survey point", FlatStyle = FlatStyle.Flat };
        column.Items.Add("(not assigned)"); foreach (string id in job.Mode == CheckMode.Walls ? job.Walls.Select(w => w.Id) : job.Survey.Select(p => p.Id)) column.Items.Add(id);
        pairs.Columns.Add(column); pairs.Columns.Add("note", "Assignment"); pairs.Columns[2].ReadOnly = true;
        // This includes the fixed datum (3), where only the measured survey heights are listed.
        if (job.Mode == CheckMode.Levels && job.SurfaceMode > 0) {
          pairs.Columns.Clear();
          pairs.Columns.Add("id", "Survey point"); pairs.Columns.Add("z", "Measured Z (m)");
          pairs.ReadOnly = true;
          foreach (var p in job.Survey) pairs.Rows.Add(p.Id, p.H.HasValue ? CheckEngine.F(p.H.Value) : "Missing Z");
        } else {
          pairs.ReadOnly = false;
          // Wall mode lists survey points against walls; other modes list design points against
          // survey points. A missing or empty match shows "(not assigned)" and "Needs review".
          foreach (string id in job.Mode == CheckMode.Walls ? job.Survey.Select(p => p.Id) : job.Design.Select(p => p.Id)) { string m; (job.Mode == CheckMode.Walls ? job.WallMatches : job.Matches).TryGetValue(id, out m); pairs.Rows.Add(id, string.IsNullOrEmpty(m) ? "(not assigned)" : m, string.IsNullOrEmpty(m) ? "Needs review" : "Review pair"); }
        }
      } finally { loading = false; }
      pairs.Visible = true; results.Visible = false; registerTitle.Text = "REVIEW POINT PAIRS";
    }
    /// <summary>
    /// Validation failures are thrown as ArgumentException for the caller or Safe to report. On
    /// success the result is stored and shown.
    /// </summary>
    public CheckResult CalculateOnly() {
      Pull();
      if (string.IsNullOrWhiteSpace(job.CheckName)) throw new ArgumentException("Enter a check name.");
      // Surface methods 1 and 2 need SurfaceReviewed set; Open, design selection and a method
      // change all clear it.
      if (job.Mode == CheckMode.Levels && job.SurfaceMode > 0 && job.SurfaceMode < 3 && !job.SurfaceReviewed) throw new ArgumentException("Review the design surface before calculating.");
      result = CheckEngine.Calculate(job);
      ShowResults();
      return result;
    }
    void ShowResults() {
      results.Columns.Clear(); results.Rows.Clear();
      // The third column header follows the mode: plan offset for piles, level for slabs, offset
      // otherwise.
      foreach (string c in new[] { "Design / reference", "Survey", job.Mode == CheckMode.Piles ? "Plan mm" : job.Mode == CheckMode.Levels ? "Level mm" : "Offset mm", "Result" }) results.Columns.Add(c, c);
      foreach (CheckRow r in result.Rows) {
        int row = results.Rows.Add(r.Id, r.SurveyId, DrawingOutput.ValueText(job, r), r.State);
        // Pass is green, Fail is red, anything else amber for items not checked.
        results.Rows[row].DefaultCellStyle.ForeColor = r.Status == CheckStatus.Pass ? Color.FromArgb(103, 220, 155) : r.Status == CheckStatus.Fail ? Color.FromArgb(255, 120, 130) : Color.FromArgb(246, 195, 90);
      }
      // Insert table is enabled only here, after a result exists.
      results.Visible = true; pairs.Visible = false; registerTitle.Text = "RESULTS (mm)"; table.Enabled = true;
      status.Text = result.Within + " within tolerance    |    " + result.Outside + " outside    |    " + result.Unchecked + " not checked\r\n" +
        "Plan arrows stay between the design and survey positions. Labels show whole mm.\r\nInsert table places a native AutoCAD table separately.";
    }
    /// <summary>
    /// Calculates only if no current result exists. Write gets the previous annotations, so they
    /// are replaced, and its returned ids are saved in the drawing at once.
    /// </summary>
    public void DrawCurrent() { if (result == null) CalculateOnly(); annotations = DrawingOutput.Write(doc.Database, job, result, scale, (double)height.Value, Point3d.Origin, true, false, annotations); Save(); doc.Editor.Regen(); }
    /// <summary>
    /// Items that could not be checked must be accepted by the user before anything is drawn;
    /// declining leaves the result calculated but undrawn.
    /// </summary>
    void CalculateAndDraw() { CalculateOnly(); if (result.Unchecked > 0 && MessageBox.Show(this, result.Unchecked + " item(s) could not be checked. They will be marked yellow; no pass is assumed. Continue?", "Review unmatched points", MessageBoxButtons.YesNo) != DialogResult.Yes) return; DrawCurrent(); status.AppendText("\r\nArrows / labels placed. Save the DWG to keep this check."); }
    void InsertTable() {
      // result is null after any change, so a table always reflects the current inputs.
      if (result == null) throw new ArgumentException("Calculate the check first.");
      using (doc.Editor.StartUserInteraction(Handle)) {
        PromptPointResult p = doc.Editor.GetPoint("\nPick the top-left of the as-built results table (Esc cancels): ");
        if (p.Status != PromptStatus.OK) return;
        // The picked UCS point is turned into world coordinates. The table ids are not added to
        // annotations, so a later redraw does not replace the table.
        DrawingOutput.Write(doc.Database, job, result, scale, (double)height.Value, p.Value.TransformBy(doc.Editor.CurrentUserCoordinateSystem), false, true, null);
      }
      Save(); status.AppendText("\r\nNative table inserted in this DWG.");
    }
    /// <summary>
    /// Writes the job into the drawing store, replacing any entry with the same CheckId, so saving
    /// twice keeps one copy.
    /// </summary>
    public void Save() {
      Pull(); if (string.IsNullOrWhiteSpace(job.CheckName)) throw new ArgumentException("Enter a check name.");
      CheckEngine.ValidateJob(job);
      DrawingChecks db = Store.Read(doc.Database);
      db.Checks.RemoveAll(c => c.Job.CheckId == job.CheckId);
      // Only live handles are stored, as hex strings that Open parses back in base 16. The job is
      // copied so later edits do not change the stored one.
      db.Checks.Add(new StoredCheck { Job = new JavaScriptSerializer().Deserialize<CheckJob>(new JavaScriptSerializer().Serialize(job)), MetresPerUnit = scale, AnnotationHandles = annotations.Where(id => id.IsValid && !id.IsErased).Select(id => id.Handle.ToString()).ToList() });
      Store.Write(doc.Database, db); dirty = false;
    }
    /// <summary>
    /// changing is true when switching to another check. A clean window closes silently, and
    /// switching is silent only when nothing is selected. Yes saves first and stays if the save
    /// fails; No discards.
    /// </summary>
    bool CanLeave(bool changing) {
      if (!dirty && !changing) return true;
      if (!dirty && job.Design.Count == 0 && job.Survey.Count == 0 && job.Walls.Count == 0) return true;
      var answer = MessageBox.Show(this, changing ? "Start another check? Selected points and results will reset.\r\nYes: save first. No: discard unsaved inputs. Cancel: stay here." : "Save this check in the drawing before closing?", "IC As-built checks", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
      if (answer == DialogResult.Cancel) return false;
      if (answer == DialogResult.Yes) { try { Save(); } catch (Exception ex) { MessageBox.Show(this, ex.Message); return false; } }
      return true;
    }
    /// <summary>
    /// Starts a blank job of the same mode, after the same save prompt as switching.
    /// </summary>
    void Reset() { if (CanLeave(true)) StartFresh(job.Mode); }
    void OpenSaved() {
      // Uses the closing prompt, so a clean window with selections opens a saved check without
      // asking.
      if (!CanLeave(false)) return;
      DrawingChecks db = Store.Read(doc.Database);
      if (db.Checks.Count == 0) throw new ArgumentException("This drawing has no saved checks.");
      using (var dialog = new Form { Text = "Open saved drawing check", Width = 600, Height = 380, StartPosition = FormStartPosition.CenterParent, Font = Font })
      using (var list = new ListBox { Dock = DockStyle.Fill, DisplayMember = "CheckName" })
      using (var open = new Button { Text = "Open selected", Dock = DockStyle.Bottom, Height = 40, DialogResult = DialogResult.OK }) {
        // List positions match db.Checks order, so the selected index picks the stored check
        // directly.
        foreach (StoredCheck c in db.Checks) list.Items.Add(c.Job.CheckName + " | " + CheckEngine.Modes[c.Job.Mode]);
        list.SelectedIndex = 0; dialog.Controls.Add(list); dialog.Controls.Add(open);
        if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dialog) == DialogResult.OK) Open(db.Checks[list.SelectedIndex]);
      }
    }
    /// <summary>
    /// Lets a caller clear the unsaved flag after storing the check by other means.
    /// </summary>
    public void MarkSaved() { dirty = false; }
  }
}
