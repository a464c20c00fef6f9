// Stand-in for AutoCAD's Autodesk.AutoCAD.ApplicationServices (and .Core): the open drawings,
// modal dialogs, alerts and system variables. The command events are raised by the example host
// (stubs/AcadHost), which plays AutoCAD's part.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);
    public delegate void CommandEventHandler(object sender, CommandEventArgs e);
    public delegate void LispWillStartEventHandler(object sender, LispWillStartEventArgs e);

    public sealed class DocumentCollectionEventArgs : EventArgs
    {
        internal DocumentCollectionEventArgs(Document doc) { Document = doc; }
        public Document Document { get; }
    }

    public sealed class CommandEventArgs : EventArgs
    {
        internal CommandEventArgs(string name) { GlobalCommandName = name; }
        public string GlobalCommandName { get; }
    }

    public sealed class LispWillStartEventArgs : EventArgs
    {
        internal LispWillStartEventArgs(string firstLine) { FirstLine = firstLine; }
        public string FirstLine { get; }
    }

    public sealed class Document
    {
        internal readonly Queue<string> Queued = new Queue<string>();
        internal Document(string name) { Name = name; Database = new Database(true, false); Editor = new Editor(this); }
        public string Name { get; }
        public Database Database { get; }
        public Editor Editor { get; }
        public TransactionManager TransactionManager => Database.TransactionManager;
        /// <summary>Queues the text as typed input; the host runs it once the current command ends.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) => Queued.Enqueue(command);
        public event LispWillStartEventHandler LispWillStart;
        public event EventHandler LispEnded, LispCancelled;
        public event CommandEventHandler CommandWillStart, CommandEnded, CommandCancelled, CommandFailed;
        internal void OnLispWillStart(string firstLine) => LispWillStart?.Invoke(this, new LispWillStartEventArgs(firstLine));
        internal void OnLispEnded(bool cancelled) => (cancelled ? LispCancelled : LispEnded)?.Invoke(this, EventArgs.Empty);
        internal void OnCommandWillStart(string name) => CommandWillStart?.Invoke(this, new CommandEventArgs(name));
        internal void OnCommandEnded(string name) => CommandEnded?.Invoke(this, new CommandEventArgs(name));
        internal void OnCommandCancelled(string name) => CommandCancelled?.Invoke(this, new CommandEventArgs(name));
        internal void OnCommandFailed(string name) => CommandFailed?.Invoke(this, new CommandEventArgs(name));
    }

    public sealed class DocumentCollection : IEnumerable
    {
        readonly List<Document> documents = new List<Document>();
        Document active;
        internal DocumentCollection() { }
        public int Count => documents.Count;
        /// <summary>Activating another open drawing raises DocumentActivated.</summary>
        public Document MdiActiveDocument
        {
            get => active;
            set { if (value == active) return; if (value != null && !documents.Contains(value)) throw new AcException(ErrorStatus.InvalidInput); active = value; if (value != null) DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(value)); }
        }
        /// <summary>Opens a new drawing and makes it the active one.</summary>
        public Document Add(string name)
        {
            var doc = new Document(name); documents.Add(doc);
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            MdiActiveDocument = doc; return doc;
        }
        /// <summary>
        /// DocumentToBeDestroyed is never raised in this stub, which has no way to close a drawing.
        /// </summary>
        public event DocumentCollectionEventHandler DocumentCreated, DocumentActivated, DocumentToBeDestroyed;
        public IEnumerator GetEnumerator() => documents.ToList().GetEnumerator();
    }

    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        /// <summary>Shows the form modally and returns how it closed.</summary>
        public static DialogResult ShowModalDialog(Form formToShow) => formToShow.ShowDialog();
        public static void ShowAlertDialog(string message) => Core.Application.ShowAlertDialog(message);
        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
        public static void SetSystemVariable(string name, object value) => Core.Application.SetSystemVariable(name, value);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        /// <summary>The stand-in writes the alert on the active drawing's command line.</summary>
        public static void ShowAlertDialog(string message)
        {
            var doc = DocumentManager.MdiActiveDocument;
            if (doc != null) doc.Editor.WriteMessage("\n** " + message + " **\n"); else Console.WriteLine("** " + message + " **");
        }
        // The system variables the stand-in knows, with a new drawing's values. Their types are kept.
        static readonly Dictionary<string, object> variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["FILEDIA"] = (short)1, ["CMDDIA"] = (short)1, ["DYNMODE"] = (short)3, ["DYNPROMPT"] = (short)1, ["OSMODE"] = (short)4133, ["3DOSMODE"] = (short)11,
            ["SNAPMODE"] = (short)0, ["ORTHOMODE"] = (short)0, ["POLARMODE"] = (short)0, ["CMDECHO"] = (short)1, ["GRIDMODE"] = (short)0, ["GRIDDISPLAY"] = (short)2,
            ["SNAPTYPE"] = (short)0, ["SNAPSTYL"] = (short)0, ["AUTOSNAP"] = (short)63, ["AUTOSNAPSIZE"] = (short)5, ["POLARANG"] = Math.PI / 4, ["POLARADDANG"] = "",
            ["OSNAPCOORD"] = (short)2, ["OSNAPZ"] = (short)0, ["PICKFIRST"] = (short)1, ["PICKADD"] = (short)2, ["PICKBOX"] = (short)3, ["PICKAUTO"] = (short)5,
            ["PICKDRAG"] = (short)2, ["PICKSTYLE"] = (short)1, ["SELECTIONPREVIEW"] = (short)3, ["SELECTIONCYCLING"] = (short)2, ["SELECTIONEFFECT"] = (short)1,
            ["HIGHLIGHT"] = (short)1, ["DYNINFOTIPS"] = (short)1, ["DYNTOOLTIPS"] = (short)1, ["DYNCONSTRAINTDISPLAY"] = (short)1, ["DIMZIN"] = (short)0,
            ["PDMODE"] = (short)0, ["PDSIZE"] = 0.0, ["UCSICON"] = (short)3, ["UCSFOLLOW"] = (short)0, ["CURSORSIZE"] = (short)5, ["STATUSBAR"] = (short)1,
            ["NAVBARDISPLAY"] = (short)1, ["CLAYER"] = "0", ["INSUNITS"] = (short)6, ["TEXTSIZE"] = 0.2, ["LUPREC"] = (short)4
        };
        /// <summary>An unknown name throws, as AutoCAD does.</summary>
        public static object GetSystemVariable(string name) => variables.TryGetValue(name ?? "", out var v) ? v : throw new AcException(ErrorStatus.InvalidInput);
        /// <summary>The value is converted to the variable's own type; one that won't convert throws.</summary>
        public static void SetSystemVariable(string name, object value)
        {
            var current = GetSystemVariable(name);
            // Any value that converts is kept, so CLAYER may name a layer the drawing lacks;
            // AutoCAD refuses that, and it also refuses values outside a variable's range.
            try { variables[name] = Convert.ChangeType(value, current.GetType(), CultureInfo.InvariantCulture); }
            catch (System.Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException) { throw new AcException(ErrorStatus.InvalidInput); }
        }
    }
}
