using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using AcadHost;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using Autodesk.AutoCAD.DatabaseServices;
using RenraRel.Workspace;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

// Windows Forms and the stand-in's one set of drawings are shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenraRel.Tests
{
    /// <summary>Drawings made through the AutoCAD stand-in, with the plug-in started as the example host starts it.</summary>
    static class Drawing
    {
        static int count;
        static Drawing() { Host.Start(typeof(WorkspaceCommands).Assembly); }
        /// <summary>A new empty drawing, made the active one.</summary>
        public static Document Open() => AcApp.DocumentManager.Add("Test" + ++count + ".dwg");
        /// <summary>Appends the entities to model space and gives their handles.</summary>
        public static string[] Add(Document doc, params Entity[] entities)
        {
            using (var tr = doc.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite);
                foreach (var e in entities) { space.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true); }
                tr.Commit();
            }
            return entities.Select(e => e.Handle.ToString()).ToArray();
        }
        /// <summary>The lines answer the drawing's next prompts; what its command line shows is collected.</summary>
        public static StringWriter Answer(Document doc, params string[] lines)
        {
            doc.Editor.Input = new StringReader(string.Join("\n", lines) + "\n"); var output = new StringWriter(); doc.Editor.Output = output; return output;
        }
        /// <summary>The model-space entities that stand, optionally only those on one layer.</summary>
        public static List<Entity> Entities(Document doc, string layer = null)
        {
            using (var tr = doc.TransactionManager.StartTransaction())
                return ((BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead)).Cast<ObjectId>()
                    .Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).Where(e => layer == null || e.Layer == layer).ToList();
        }
    }

    /// <summary>Drives windows as a user would: finds controls by their text, clicks them and answers message boxes.</summary>
    static class Ui
    {
        public static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        public static T Find<T>(Control root, Func<T, bool> match = null) where T : Control => All(root).OfType<T>().FirstOrDefault(c => match == null || match(c)) ?? throw new InvalidOperationException("No " + typeof(T).Name + " found.");
        /// <summary>The cell values of the window's grid, row by row.</summary>
        public static object[][] Rows(Control root) => Find<DataGridView>(root).Rows.Cast<DataGridViewRow>().Select(r => r.Cells.Cast<DataGridViewCell>().Select(c => c.Value).ToArray()).ToArray();
        /// <summary>Clicks the enabled button with this text, wherever it sits (a hidden tab page included).</summary>
        public static void Click(Control root, string text)
        {
            var b = Find<ButtonBase>(root, c => c.Text == text && c.Enabled);
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(b, new object[] { EventArgs.Empty });
        }
        /// <summary>Shows the form as the program would, running the steps on it once it is up.</summary>
        public static void When<T>(Action<T> step) where T : Form
        {
            EventHandler idle = null;
            idle = (s, e) =>
            {
                var form = Application.OpenForms.OfType<T>().LastOrDefault(f => f.Visible); if (form == null) return;
                Application.Idle -= idle; step(form);
            };
            Application.Idle += idle;
        }
        /// <summary>
        /// Runs the action and answers each message box it shows with the next button (OK when none
        /// is left); gives the boxes' texts.
        /// </summary>
        public static List<string> Answering(Action action, params string[] buttons)
        {
            var texts = new List<string>(); var answers = new Queue<string>(buttons); var seen = new HashSet<Form>();
            EventHandler idle = (s, e) =>
            {
                var box = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.GetType().Name == "MessageBoxForm" && !seen.Contains(f)); if (box == null) return;
                seen.Add(box); texts.Add(Convert.ToString(box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box)));
                var answer = answers.Count > 0 ? answers.Dequeue() : "OK";
                box.Controls.OfType<Button>().First(b => b.Text == answer).PerformClick();
            };
            Application.Idle += idle;
            try { action(); } finally { Application.Idle -= idle; }
            return texts;
        }
    }
}
