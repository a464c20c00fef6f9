/*
 * A modal dialog that reads DXF text into wall segments, lets the user choose the drawing units
 * and a layer, and returns the ticked segments in Walls. Changing units re-reads the source with
 * that unit's scale and rebuilds the layer choices; changing the layer refills the tick list and
 * the plan preview. The list and the plan stay in step: selecting a row highlights its wall, and
 * clicking a wall on the plan selects its row and toggles its tick. Import is refused until units
 * are chosen and at least one line is ticked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace RenraRel.AsBuilt {
    public class WallDxfDialog : Form {
        public List<WallSegment> Walls;
        private string source; private WallDxfResult parsed; private bool loading;
        private ComboBox units = new ComboBox(); private ComboBox layer = new ComboBox();
        private CheckedListBox list = new CheckedListBox();
        private ReferencePlan plan = new ReferencePlan();
        private Label note = new Label();
        /// <summary>
        /// Scale factors to metres, matched by position to the units combo items; for example,
        /// Millimetres is index 1, so a 2500-unit line becomes 2.5.
        /// </summary>
        private double[] scales = new double[] { 1, 0.001, 0.01, 0.3048, 0.0254 };
        public WallDxfDialog(string text) {
            source = text;
            Text = "Select the design wall lines from DXF";
            ClientSize = new Size(1180, 800); MinimumSize = new Size(900, 650);
            StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
            try { Icon = Icon.ExtractAssociatedIcon(typeof(AsBuiltPanel).Assembly.Location); } catch { }
            BackColor = AsBuiltPanel.Bg; ForeColor = AsBuiltPanel.Ink;
            Font = new Font("Segoe UI", 11);
            Controls.Add(plan);
            list.Dock = DockStyle.Left; list.Width = 340; list.BackColor = AsBuiltPanel.Card;
            list.ForeColor = AsBuiltPanel.Ink; list.CheckOnClick = true;
            Controls.Add(list);
            var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 100, Padding = new Padding(8) };
            Controls.Add(top);
            top.Controls.Add(new Label { Text = "Drawing units", Width = 120, Height = 30 });
            units.DropDownStyle = ComboBoxStyle.DropDownList; units.Width = 160;
            units.Items.AddRange(new object[] { "Metres", "Millimetres", "Centimetres", "Feet", "Inches" });
            top.Controls.Add(units);
            top.Controls.Add(new Label { Text = "Layer", Width = 60, Height = 30 });
            layer.Width = 320; layer.DropDownStyle = ComboBoxStyle.DropDownList;
            top.Controls.Add(layer);
            // Ticks every row currently listed, which after Filter holds only the chosen layer's
            // segments, or all of them under "(All layers)".
            top.Controls.Add(ReferenceReview.Button("Tick this layer", delegate {
                for (int i = 0; i < list.Items.Count; i++) list.SetItemChecked(i, true);
            }, 170));
            note.Width = 1100; note.Height = 50; top.Controls.Add(note);
            var bot = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 55 };
            Controls.Add(bot);
            bot.Controls.Add(ReferenceReview.Button("Import ticked wall lines", delegate {
                // Units are checked before ticks, so the units message is shown even when nothing
                // is ticked.
                if (units.SelectedIndex < 0) throw new ArgumentException("Select the drawing units first.");
                Walls = list.CheckedItems.Cast<WallSegment>().ToList();
                if (Walls.Count == 0) throw new ArgumentException("Tick at least one line on the chosen wall layer.");
                DialogResult = DialogResult.OK;
            }, 260));
            bot.Controls.Add(ReferenceReview.Button("Cancel", delegate { DialogResult = DialogResult.Cancel; }, 120));

            units.SelectedIndexChanged += delegate { Reparse(); };
            layer.SelectedIndexChanged += delegate { Filter(); };
            list.SelectedIndexChanged += delegate {
                if (list.SelectedItem is WallSegment) { plan.SelectedWall = ((WallSegment)list.SelectedItem).Id; plan.Invalidate(); }
            };
            plan.WallPicked = delegate(string id) {
                // Finds the first row whose Id matches, selects it and flips its tick.
                for (int i = 0; i < list.Items.Count; i++) if (((WallSegment)list.Items[i]).Id == id) {
                    list.SelectedIndex = i; list.SetItemChecked(i, !list.GetItemChecked(i)); break;
                }
            };
            // Read at scale 1 here only to learn the header units code; 63 maps DXF codes 6, 4, 5,
            // 2 and 1 to Metres, Millimetres, Centimetres, Feet and Inches.
            parsed = WallDxf.Read(source, 1);
            int prefer = parsed.Units == 6 ? 0 : parsed.Units == 4 ? 1 : parsed.Units == 5 ? 2 : parsed.Units == 2 ? 3 : parsed.Units == 1 ? 4 : -1;
            // Setting the index raises SelectedIndexChanged, which re-reads at the right scale;
            // for an unknown code the unscaled lines are shown, and the note asks for units.
            if (prefer >= 0) units.SelectedIndex = prefer;
            else Populate();
        }
        private void Reparse() {
            if (units.SelectedIndex < 0) return;
            // On failure, parsed keeps its previous result and the error is shown in a message
            // box.
            try { parsed = WallDxf.Read(source, scales[units.SelectedIndex]); Populate(); }
            catch (Exception e) { MessageBox.Show(this, e.Message, "DXF input"); }
        }
        private void Populate() {
            // Clearing the items and setting SelectedIndex can raise SelectedIndexChanged; the
            // flag makes Filter skip those events so that it runs once, at the end.
            loading = true;
            layer.Items.Clear(); layer.Items.Add("(All layers)");
            layer.Items.AddRange(parsed.Walls.Select(w => w.Layer).Distinct().OrderBy(n => n).Cast<object>().ToArray());
            // The count is always at least one, so "(All layers)" is selected.
            if (layer.Items.Count > 0) layer.SelectedIndex = 0;
            loading = false;
            note.Text = (units.SelectedIndex < 0 ? "UNITS NOT SET — choose units before importing. " : "") + parsed.Note;
            Filter();
        }
        private void Filter() {
            if (loading) return;
            list.Items.Clear();
            var keep = parsed.Walls.Where(w => layer.SelectedIndex == 0 || w.Layer == Convert.ToString(layer.SelectedItem)).ToList();
            foreach (var s in keep) list.Items.Add(s, false);
            // The preview gets only the filtered walls, and Fit rescales the view to them.
            plan.Job = new CheckJob { Mode = CheckMode.Walls, Walls = keep };
            plan.Fit();
        }
    }
}
