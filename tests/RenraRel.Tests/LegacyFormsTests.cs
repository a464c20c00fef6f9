/*
 * Each test calls ic-managed-form through the host with a quoted model list and scripts the
 * LegacyWindow that the call opens. It then compares the reply list the call prints. The reply
 * carries the chosen action's index, every field id with its value, and the list selection. A
 * refused action keeps the window open and prints nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using RenraRel.Workspace;
using Xunit;

namespace RenraRel.Tests
{
    public class LegacyFormsTests
    {
        /// <summary>
        /// One field of each type (TEXT, REAL, INT, YN, KW, COLOR), each with a starting value. The
        /// KW field also carries its choices A, B and C. The REAL value 12.3456 is never edited, so
        /// the replies show that it passes back unchanged.
        /// </summary>
        const string Fields = "('id' 'Name' 'TEXT' 'K1' nil '' 'Main') ('off' 'Offset' 'REAL' 12.3456 nil '' 'Main') ('n' 'Count' 'INT' 3 nil '' 'Main') " +
            "('lit' 'Lit' 'YN' T nil '' 'Opt') ('k' 'Kind' 'KW' 1 ('A' 'B' 'C') '' 'Opt') ('c' 'Colour' 'COLOR' 5 nil '' 'Opt')";
        /// <summary>
        /// This is static so that a step running inside Run can read what has been printed so far,
        /// as the bad-number test does.
        /// </summary>
        static StringWriter output;
        /// <summary>
        /// Lets the expected replies use single quotes instead of escaped double quotes.
        /// </summary>
        static string Q(string s) => s.Replace('\'', '"');
        /// <summary>Calls (ic-managed-form …) as the host does, runs the steps on its window and gives what it printed.</summary>
        static string Run(string fields, Action<LegacyWindow> steps)
        {
            // The steps are registered before Execute so that they run on the window the call
            // opens.
            output = Drawing.Answer(Drawing.Open()); Ui.When(steps);
            var model = "('Kerb' 'Set out' (" + fields + ") (('Draw' 'MAIN') ('Save' '')) ('ready') ('R1' 'R2') nil '')";
            // Every single quote becomes an escaped double quote. The whole model then travels as
            // one Lisp string argument.
            AcadHost.Host.Execute("(ic-managed-form \"" + model.Replace("'", "\\\"") + "\")");
            return output.ToString().Trim();
        }
        /// <summary>
        /// Calls a protected On… handler of a control through reflection, which imitates a mouse,
        /// key or click event without real input.
        /// </summary>
        static void Raise(Control c, string name, EventArgs e) => typeof(Control).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { e });

        [Fact]
        public void AnActionReturnsEveryFieldInTheReplyList()
        {
            var reply = Run(Fields, w =>
            {
                var boxes = Ui.All(w).OfType<TextBox>().ToArray();
                boxes[0].Text = "K2"; boxes[2].Text = "4";
                Ui.Find<CheckBox>(w).Checked = false; Ui.Find<ComboBox>(w).SelectedIndex = 2; Ui.Find<ListBox>(w).SelectedIndex = 1;
                Ui.Click(w, "Save");
            });
            // The leading 1 is the index of Save, since Draw is 0. ('lit' nil) comes from the
            // cleared check box and ('k' 2) from the third choice. The trailing '1' is the list
            // selection given as text.
            Assert.Equal(Q("(1 (('id' 'K2') ('off' 12.3456) ('n' 4) ('lit' nil) ('k' 2) ('c' 5)) '1')"), reply);
        }

        [Fact]
        public void ABadWholeNumberKeepsTheFormOpenAndCloseReturnsNils()
        {
            List<string> said = null; bool open = false; string early = null;
            var reply = Run(Fields, w =>
            {
                var count = Ui.All(w).OfType<TextBox>().ElementAt(2); count.Text = "2.5";
                // With "2.5" in Count, Draw is refused: the message is shown, the window stays
                // visible and nothing has been printed yet.
                said = Ui.Answering(() => Ui.Click(w, "Draw")); open = w.Visible; early = output.ToString();
                count.Text = "4"; Ui.Click(w, "Draw");
            });
            Assert.Equal(new[] { "Count needs a whole number." }, said);
            Assert.True(open); Assert.Equal("", early);
            Assert.Equal(Q("(0 (('id' 'K1') ('off' 12.3456) ('n' 4) ('lit' T) ('k' 1) ('c' 5)) nil)"), reply);
            // Closing the window without an action gives three nils.
            Assert.Equal("(nil nil nil)", Run(Fields, w => Ui.Click(w, "Close")));
        }

        [Fact]
        public void ColourFieldsPickThroughThePalette()
        {
            var reply = Run("('a' 'Edge' 'COLOR' 256 nil '' '') ('b' 'Fill' 'COLOR' 5 nil '' '')", w =>
            {
                var pick = Ui.All(w).OfType<ColourButton>().ToArray();
                Ui.When<ColourPalette>(p =>
                {
                    var grid = Ui.Find<ColourGrid>(p);
                    // The Down key then moves the pick to 33, which is the value the reply shows
                    // for field 'a'.
                    Raise(grid, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 57, 31, 0)); // row 1, column 2: 18
                    Raise(grid, "OnKeyDown", new KeyEventArgs(Keys.Down));
                    Ui.Click(p, "Use colour");
                });
                Raise(pick[0], "OnClick", EventArgs.Empty);
                // The second button picks ByLayer, which comes back as 256 for field 'b'.
                Ui.When<ColourPalette>(p => { Ui.Click(p, "▧  ByLayer"); Ui.Click(p, "Use colour"); });
                Raise(pick[1], "OnClick", EventArgs.Empty);
                // This third pick on the first button moves the cursor and then cancels, so 'a'
                // keeps 33.
                Ui.When<ColourPalette>(p => { Raise(Ui.Find<ColourGrid>(p), "OnKeyDown", new KeyEventArgs(Keys.Left)); Ui.Click(p, "Cancel"); });
                Raise(pick[0], "OnClick", EventArgs.Empty);
                Ui.Click(w, "Draw");
            });
            Assert.Equal(Q("(0 (('a' 33) ('b' 256)) nil)"), reply);
        }
    }
}
