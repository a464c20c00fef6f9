/*
 * Pairs flat curves with nearby numeric level labels, lets the user review and tick the pairs,
 * then replaces each ticked source curve with a copy raised to its label's level. Bulk and Pair
 * read the drawing inside a transaction and fill the shared rows list. Fill rebuilds the grid and
 * the plan preview from rows in order, so a grid row index always equals its rows index, and
 * Remove and Create rely on that. Any grid edit or gap change clears the review checkbox, and
 * Create will not run until it is ticked again. Create checks each source curve and label against
 * the values captured at selection before it erases the source.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;

namespace RenraRel.Workspace
{
    public class TextLevelWindow : ToolWindow
    {
        /// <summary>
        /// Single source of truth for the review; the grid is only ever rebuilt from this list,
        /// never read back into it.
        /// </summary>
        private readonly List<LevelMatch> rows = new List<LevelMatch>();
        private readonly TextBox gap; private readonly CheckBox reviewed;
        private readonly LevelPlan preview = new LevelPlan();
        /// <summary>
        /// Set while Fill repopulates the grid, so the CellValueChanged handler ignores those
        /// programmatic changes; Fill clears the checkbox itself once at the end.
        /// </summary>
        private bool filling;

        public TextLevelWindow(Document doc)
            : base(doc, "Text levels → elevated lines", "Select lines and their level labels together, or pick a line and its text. Each line receives one constant level.")
        {
            gap = Input("Maximum text gap (m)", "1.000", 170);
            ((FlowLayoutPanel)gap.Parent).WrapContents = false; gap.Parent.Height = 84;
            reviewed = Check("I reviewed the assignments", false);
            Button("Select all / area", Bulk, false);
            Button("Pick line + text", Pair, false);
            Button("Remove selected", Remove, false);
            Button("Replace with elevated lines", Create, true).Width = 220;
            Button("Graded road edge…", delegate { using (var dlg = new RoadWindow(Doc, 0)) Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dlg); }, false);
            Columns("Create", "Line", "Level text", "Elevation (m)", "Review");
            // The generic first column is swapped for a checkbox column so the Create flag can be
            // ticked in place.
            Grid.Columns.RemoveAt(0);
            Grid.Columns.Insert(0, new DataGridViewCheckBoxColumn {
                HeaderText = "Create", Name = "Create", FillWeight = 40, SortMode = DataGridViewColumnSortMode.NotSortable });
            // Columns 1 to 4 are read-only, so the Create tick is the only value the user can
            // edit.
            for (int i = 1; i < 5; i++) Grid.Columns[i].ReadOnly = true;
            Grid.Columns[1].FillWeight = 65; Grid.Columns[4].FillWeight = 180;
            // Commits a checkbox click at once, so CellValueChanged fires immediately and the
            // review tick clears without the user having to leave the cell.
            Grid.CurrentCellDirtyStateChanged += delegate { if (Grid.IsCurrentCellDirty) Grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            Grid.CellValueChanged += delegate { if (!filling) reviewed.Checked = false; };
            // Existing suggestions are not recalculated here. The review tick is cleared on every
            // edit, while the status note appears only when rows exist.
            gap.TextChanged += delegate { if (rows.Count > 0) Status.Text = "Gap changed. Reselect the area to calculate new suggestions."; reviewed.Checked = false; };
            // The second tab's contents are replaced by the plan preview.
            Tabs.TabPages[1].Controls.Clear(); preview.Dock = DockStyle.Fill; Tabs.TabPages[1].Controls.Add(preview);
            Status.Text = "Matched original lines are replaced; level labels are kept. Bulk matching uses label position and direction; review before creating.";
        }

        private void Fill()
        {
            filling = true; Grid.Rows.Clear();
            // Create is pre-ticked only for rows that have a level and have not yet been created.
            foreach (var r in rows) Grid.Rows.Add(r.Level != null && !r.Created,
                "H" + r.Handle, r.Text ?? "—", r.Level != null ? Geometry.M(r.Level.Value) : "—", r.Status);
            // The preview holds the same list object, so it draws whatever rows contains when it
            // next repaints.
            filling = false; reviewed.Checked = false; preview.Rows = rows; preview.Invalidate();
        }

        private void Bulk()
        {
            // Only zero and negative values are rejected here; Match repeats the check and also
            // rejects NaN and infinity.
            double maxGap = Geometry.Number(gap.Text); if (maxGap <= 0) throw new ArgumentException("Maximum text gap must be positive.");
            var ids = Cad.Select(Doc, Handle,
                "Select lines and level TEXT / MTEXT together (window, crossing, or All): ",
                "LINE,LWPOLYLINE,POLYLINE,ARC,TEXT,MTEXT", false);
            if (ids == null) return;
            var found = new List<LevelMatch>(); int skipped = 0;
            using (Transaction tr = Doc.TransactionManager.StartTransaction())
            {
                // Distinct drops duplicate ids, so no entity is read or matched twice.
                var entities = ids.Distinct().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
                var labels = new List<LevelLabel>();
                // Any text that ReadLabel rejects with ArgumentException is counted in skipped and
                // does not abort the batch.
                foreach (var e in entities.Where(e => e is DBText || e is MText))
                    try { labels.Add(TextLevels.ReadLabel(e)); }
                    catch (ArgumentException) { skipped++; }
                var lines = entities.Where(TextLevels.Supported).ToList();
                if (lines.Count == 0 || labels.Count == 0)
                    throw new ArgumentException("Select at least one supported line and one unambiguous numeric level label.");
                // Match tests every label against every line, so the number of pairs is capped.
                // The long cast keeps the product from overflowing; for example, 2000 lines × 1001
                // labels = 2,002,000 pairs is refused.
                if ((long)lines.Count * labels.Count > 2000000)
                    throw new ArgumentException("Select a smaller area: this batch has too many line/text combinations.");
                // A line that Match rejects, such as a non-flat one, still gets a row: the error
                // text becomes its status, it has no level, and its shape is empty, so it is never
                // pre-ticked.
                foreach (var e in lines)
                    try { found.Add(TextLevels.Match(e, tr, labels, maxGap)); }
                    catch (ArgumentException x) { found.Add(new LevelMatch { Id = e.ObjectId, Handle = e.Handle.ToString(), Status = x.Message, Shape = new List<WPoint>() }); }
            }
            // The confirmation comes only after matching has finished; answering No discards the
            // new results and keeps the current review.
            if (rows.Count > 0 && MessageBox.Show(this, "Replace the current review with this selection?", "New selection", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            rows.Clear(); rows.AddRange(found); Fill();
            Status.Text = rows.Count(r => r.Level != null) + " of " + rows.Count + " lines suggested. " + skipped +
                " non-level labels ignored. Unassigned lines will not be created.";
        }

        private void Pair()
        {
            // The final true argument makes each pick a single-entity selection; only the first id
            // is used.
            var a = Cad.Select(Doc, Handle, "Pick one line to give a level: ", "LINE,LWPOLYLINE,POLYLINE,ARC", true);
            if (a == null) return;
            var b = Cad.Select(Doc, Handle, "Pick its written level: ", "TEXT,MTEXT", true);
            if (b == null) return;
            LevelMatch row;
            using (Transaction tr = Doc.TransactionManager.StartTransaction())
            {
                var crv = (Entity)tr.GetObject(a[0], OpenMode.ForRead);
                var label = TextLevels.ReadLabel((Entity)tr.GetObject(b[0], OpenMode.ForRead));
                row = new LevelMatch { Id = crv.ObjectId, Handle = crv.Handle.ToString(),
                    TextId = label.Id, TextPoint = label.Centre, TextRotation = label.Rotation,
                    Text = label.Text, Level = label.Level, Shape = TextLevels.Shape(crv, tr), Status = "Paired manually" };
            }
            // A curve that is already listed has its row replaced, so one source curve never
            // appears twice.
            int i = rows.FindIndex(r => r.Id == row.Id);
            // Rows already created are protected, so the same source cannot produce a second
            // raised copy within one review.
            if (i >= 0 && rows[i].Created) throw new ArgumentException("This source already has an output in this review. Start a new selection to create another copy.");
            if (i >= 0) rows[i] = row; else rows.Add(row);
            Fill(); Status.Text = "Pair added. Repeat for more lines, then review and create.";
        }

        private void Remove()
        {
            // Indexes are removed highest first, so earlier removals do not shift the positions
            // still to be removed.
            var selected = Grid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Index).OrderByDescending(i => i).ToList();
            foreach (int i in selected) rows.RemoveAt(i);
            Fill();
        }

        private void Create()
        {
            if (!reviewed.Checked) throw new ArgumentException("Review the levels and tick the review checkbox first.");
            // A Create cell that has never been set holds null, which counts as unticked.
            var chosen = Grid.Rows.Cast<DataGridViewRow>().Where(r => Convert.ToBoolean(r.Cells[0].Value ?? false))
                .Select(r => rows[r.Index]).ToList();
            if (chosen.Count == 0) throw new ArgumentException("Tick at least one matched line in the Create column.");
            // The Create column is editable, so a user can tick a row with no level or an already
            // created row; such a selection stops the whole run.
            if (chosen.Any(r => r.Level == null || r.Created)) throw new ArgumentException("Only matched lines not yet created can be selected.");
            Cad.Write(Doc, "IC-TEXT-LEVELS-3D", delegate(Transaction tr, Action<Entity> add)
            {
                foreach (var r in chosen)
                {
                    var source = (Entity)tr.GetObject(r.Id, OpenMode.ForRead);
                    // The shape is read again and must match the stored points within 1e-9. A
                    // curve edited since selection stops the run before its replacement is added.
                    if (!TextLevels.SameShape(r.Shape, TextLevels.Shape(source, tr))) throw new ArgumentException("Source line H" + r.Handle + " changed. Reselect it before creating.");
                    var label = TextLevels.ReadLabel((Entity)tr.GetObject(r.TextId, OpenMode.ForRead));
                    // The label's level, text, centre and rotation must all still equal the values
                    // captured at matching.
                    if (Math.Abs(label.Level - r.Level.Value) > 1e-9 || label.Text != r.Text || label.Centre.DistanceTo(r.TextPoint) > 1e-9 ||
                        Math.Abs(label.Rotation - r.TextRotation) > 1e-9) throw new ArgumentException("Source level text changed. Reselect before creating.");
                    Entity clone = TextLevels.Raised(source, r.Level.Value);
                    // Colour index 256 means ByLayer, so the source layer's colour is copied onto
                    // the clone to keep the drawn colour whatever layer the clone is placed on.
                    if (clone.ColorIndex == 256) clone.Color = ((LayerTableRecord)tr.GetObject(source.LayerId, OpenMode.ForRead)).Color;
                    add(clone);
                    // The source is opened for read above, so it is upgraded to write access only
                    // here, after its clone has been added, and then erased.
                    source.UpgradeOpen();
                    source.Erase();
                }
            });
            // Rows are marked Created only after Cad.Write returns. This unticks them in the grid
            // and blocks repeat creation in both Pair and Create.
            foreach (var r in chosen) { r.Created = true; r.Status = "Created at " + Geometry.M(r.Level.Value) + " m"; }
            Fill();
            Status.Text = chosen.Count + " lines replaced with elevated lines on IC-TEXT-LEVELS-3D. Original level labels retained; curves and XY shape preserved. Save as DXF if needed.";
        }
    }

    /// <summary>
    /// Draws every row's shape scaled to fit the control, in teal with its level when matched and
    /// in orange with "?" when not.
    /// </summary>
    public class LevelPlan : Control
    {
        public List<LevelMatch> Rows = new List<LevelMatch>();
        public LevelPlan() { DoubleBuffered = true; BackColor = Skin.Bg; }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var pts = Rows.Where(r => r.Shape != null).SelectMany(r => r.Shape).ToList();
            // With fewer than two points there is no extent to scale, so nothing is drawn.
            if (pts.Count < 2) return;
            double minx = pts.Min(p => p.X), miny = pts.Min(p => p.Y);
            // The 0.1 floor stops a division by zero when every point shares an X or a Y value, as
            // with a vertical or horizontal line.
            double w = Math.Max(.1, pts.Max(p => p.X) - minx), h = Math.Max(.1, pts.Max(p => p.Y) - miny);
            // Leaves a 35-pixel margin on each side and uses one scale for both axes. For example,
            // a 570×400 control with w = 100 and h = 20 gives min(500/100, 330/20) = 5 pixels per
            // unit.
            double scale = Math.Min(Math.Max(1, Width - 70) / w, Math.Max(1, Height - 70) / h);
            // Y is flipped because screen coordinates grow downward while drawing Y grows upward.
            Func<WPoint, PointF> map = p => new PointF((float)(35 + (p.X - minx) * scale), (float)(Height - 35 - (p.Y - miny) * scale));
            foreach (var r in Rows.Where(r => r.Shape != null && r.Shape.Count > 1))
            {
                using (var pen = new Pen(r.Level != null ? Skin.Teal : Color.Orange, 2f)) e.Graphics.DrawLines(pen, r.Shape.Select(map).ToArray());
                // The level text sits beside the middle vertex; a shape with 5 points uses index
                // 2.
                var p = map(r.Shape[r.Shape.Count / 2]);
                TextRenderer.DrawText(e.Graphics, r.Level != null ? Geometry.M(r.Level.Value) : "?", Font, new Point((int)p.X + 3, (int)p.Y - 18), Skin.Ink);
            }
        }
    }
}
