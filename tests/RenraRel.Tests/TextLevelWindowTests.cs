/*
 * Tests for the text-level window, run against a drawing from Drawing.Open. Each test adds lines
 * and level labels, shows the window and answers its selection prompt with "ALL". It then reads
 * grid rows and the messages collected while clicking the create button. The tests check three
 * cases: a reviewed match replaces its line with a raised copy; conflicting or rotated labels give
 * no suggestion; and a source changed after matching rolls the whole write back.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenraRel.Workspace;
using Xunit;

namespace RenraRel.Tests
{
    public class TextLevelWindowTests
    {
        static Line Line(double y) => new Line(new Point3d(0, y, 0), new Point3d(20, y, 0));
        /// <summary>
        /// Places the label at x 5, which lies within the line's 0 to 20 span.
        /// </summary>
        static DBText Label(double y, string text, double rotation = 0) => new DBText { Position = new Point3d(5, y, 0), TextString = text, Rotation = rotation };
        static CheckBox Reviewed(Form w) => Ui.Find<CheckBox>(w, c => c.Text == "I reviewed the assignments");
        /// <summary>
        /// Row cells are, in order: tick, "H" plus the source line's handle, label text, parsed
        /// level and status, as the assertions below show.
        /// </summary>
        static object[] Row(Form w, int i) => Ui.Rows(w)[i];
        /// <summary>
        /// Returns the messages the window shows during the click, so an empty list means the
        /// create went through without complaint.
        /// </summary>
        static System.Collections.Generic.List<string> Create(Form w) => Ui.Answering(() => Ui.Click(w, "Replace with elevated lines"));

        [Fact]
        public void ReviewedMatchReplacesTheLineByARaisedCopy()
        {
            var doc = Drawing.Open();
            var h = Drawing.Add(doc, Line(0), Label(.2, "RL 12.345"));
            using (var w = new TextLevelWindow(doc))
            {
                w.Show(); Drawing.Answer(doc, "ALL");
                Ui.Click(w, "Select all / area");
                Assert.Equal(new object[] { true, "H" + h[0], "RL 12.345", "12.345", "Suggested · text gap 0.300 m" }, Row(w, 0));
                // Creating is refused until the review checkbox is ticked, even with a ticked,
                // matched row.
                Assert.Equal(new[] { "Review the levels and tick the review checkbox first." }, Create(w));
                Reviewed(w).Checked = true;
                Assert.Empty(Create(w));
                Assert.Equal("Created at 12.345 m", Row(w, 0)[4]);
            }
            var made = (Line)Drawing.Entities(doc, "IC-TEXT-LEVELS-3D").Single();
            // After the window closes, the source line h[0] is gone, the label h[1] remains and
            // the copy comes last.
            Assert.Equal(new[] { h[1], made.Handle.ToString() }, Drawing.Entities(doc).Select(e => e.Handle.ToString()));
            // The copy keeps the source's X and Y and takes the level 12.345 as Z on both ends.
            Assert.Equal(new[] { 0, 0, 12.345, 20, 0, 12.345 }, new[] { made.StartPoint.X, made.StartPoint.Y, made.StartPoint.Z, made.EndPoint.X, made.EndPoint.Y, made.EndPoint.Z });
            Assert.Equal(7, made.ColorIndex);
        }

        [Fact]
        public void ConflictingOrUnalignedLabelsGiveNoSuggestionAndCannotBeTicked()
        {
            var doc = Drawing.Open();
            // The labels above and below the first line disagree (5 vs 6), and the label near the
            // second line is rotated by π/2.
            var h = Drawing.Add(doc, Line(0), Label(.2, "RL 5"), Label(-.4, "RL 6"), Line(10), Label(10.2, "RL 7", Math.PI / 2));
            using (var w = new TextLevelWindow(doc))
            {
                w.Show(); Drawing.Answer(doc, "ALL");
                Ui.Click(w, "Select all / area");
                Assert.Equal(new object[] { false, "H" + h[0], "—", "—", "Conflicting nearby levels — pick a pair" }, Row(w, 0));
                Assert.Equal(new object[] { false, "H" + h[3], "—", "—", "No nearby aligned level text" }, Row(w, 1));
                Reviewed(w).Checked = true;
                // Editing a row's tick after review clears the review checkbox, so every change
                // needs a fresh review.
                Ui.Find<DataGridView>(w).Rows[0].Cells[0].Value = true;
                Assert.False(Reviewed(w).Checked);
                Reviewed(w).Checked = true;
                Assert.Equal(new[] { "Only matched lines not yet created can be selected." }, Create(w));
            }
            // Every added handle is still present, so the refused create wrote nothing.
            Assert.Equal(h, Drawing.Entities(doc).Select(e => e.Handle.ToString()));
        }

        [Fact]
        public void ASourceChangedSinceMatchingIsRefusedAndNothingIsWritten()
        {
            // The line is kept so it can be reopened by ObjectId and moved after matching.
            var doc = Drawing.Open(); var moved = Line(10);
            var h = Drawing.Add(doc, Line(0), Label(.2, "RL 12.345"), moved, Label(10.2, "RL 8"));
            using (var w = new TextLevelWindow(doc))
            {
                // Two "ALL" answers are queued because the selection is clicked twice.
                w.Show(); Drawing.Answer(doc, "ALL", "ALL");
                Assert.Empty(Ui.Answering(() => Ui.Click(w, "Select all / area")));
                using (var tr = doc.TransactionManager.StartTransaction())
                {
                    ((Entity)tr.GetObject(moved.ObjectId, OpenMode.ForWrite)).TransformBy(Matrix3d.Displacement(new Vector3d(0, .1, 0))); tr.Commit();
                }
                // Declining the new selection keeps the review made before the line moved.
                Assert.Equal(new[] { "Replace the current review with this selection?" }, Ui.Answering(() => Ui.Click(w, "Select all / area"), "No"));
                Reviewed(w).Checked = true;
                Assert.Equal(new[] { "Source line H" + h[2] + " changed. Reselect it before creating." }, Create(w));
            }
            // The first line's copy and erasure are rolled back with the new layer.
            Assert.Equal(h, Drawing.Entities(doc).Select(e => e.Handle.ToString()));
            using (var tr = doc.TransactionManager.StartTransaction())
                Assert.False(((LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead)).Has("IC-TEXT-LEVELS-3D"));
        }
    }
}
