// Stand-in for AutoCAD's Autodesk.AutoCAD.EditorInput: the command line. Each prompt is written to
// Output and its answer read as one line from Input (standard input unless a caller sets its own).
// A selection is a line of handles, or ALL for every model-space entity the filter passes; a point
// is x,y[,z]; an empty line cancels, or takes the default where one is allowed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { OK, Cancel, None, Error }

    public sealed class SelectionFilter
    {
        public SelectionFilter(TypedValue[] values) { Values = values; }
        internal TypedValue[] Values { get; }
    }

    public sealed class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; } = "\nSelect objects: ";
        public bool SingleOnly { get; set; }
        public bool SinglePickInSpace { get; set; }
    }

    public sealed class PromptDoubleOptions
    {
        public PromptDoubleOptions(string message) { Message = message; }
        public string Message { get; set; }
        public double DefaultValue { get; set; }
        public bool UseDefaultValue { get; set; }
        public bool AllowNegative { get; set; } = true;
        public bool AllowZero { get; set; } = true;
    }

    public sealed class SelectionSet
    {
        readonly ObjectId[] ids;
        internal SelectionSet(ObjectId[] objectIds) { ids = objectIds; }
        public ObjectId[] GetObjectIds() => (ObjectId[])ids.Clone();
    }

    public sealed class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public sealed class PromptPointResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public Point3d Value { get; }
    }

    public sealed class PromptDoubleResult
    {
        internal PromptDoubleResult(PromptStatus status, double value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public double Value { get; }
    }

    /// <summary>Returned by StartUserInteraction; AutoCAD brings the window back when it is disposed.</summary>
    public sealed class EditorUserInteraction : IDisposable
    {
        public void Dispose() { }
    }

    public sealed class Editor
    {
        readonly Document document;
        internal Editor(Document doc) { document = doc; }
        public TextReader Input { get; set; } = Console.In;
        public TextWriter Output { get; set; } = Console.Out;
        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;
        bool lineStart = true;
        /// <summary>A leading new line is dropped when the command line already stands at the start of a line.</summary>
        public void WriteMessage(string message)
        {
            if (string.IsNullOrEmpty(message)) return;
            if (lineStart && message[0] == '\n') message = message.Substring(1);
            Output.Write(message); Output.Flush(); if (message.Length > 0) lineStart = message[message.Length - 1] == '\n';
        }
        /// <summary>The stand-in has no screen to redraw.</summary>
        public void Regen() { }
        public EditorUserInteraction StartUserInteraction(IntPtr window) => new EditorUserInteraction();

        /// <summary>Writes the prompt and reads the answer; the end of input reads as null.</summary>
        internal string Ask(string prompt) { WriteMessage(prompt); var line = Input.ReadLine(); if (line != null) WriteMessage(line + "\n"); return line?.Trim(); }

        /// <summary>Handles that name nothing, erased objects and objects the filter refuses are left out, as a pick on them would be.</summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            var line = Ask(options.MessageForAdding);
            if (string.IsNullOrEmpty(line)) return new PromptSelectionResult(PromptStatus.Cancel, null);
            var types = new HashSet<string>(filter.Values.Where(v => v.TypeCode == (int)DxfCode.Start).SelectMany(v => Convert.ToString(v.Value).Split(',')).Select(t => t.Trim()), StringComparer.OrdinalIgnoreCase);
            var db = document.Database; var found = new List<ObjectId>();
            IEnumerable<ObjectId> candidates;
            if (line.Equals("ALL", StringComparison.OrdinalIgnoreCase)) candidates = ((BlockTableRecord)db.CurrentSpaceId.Resolve()).Cast<ObjectId>();
            else candidates = line.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(h => long.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var n) && db.Objects.ContainsKey(n) ? new ObjectId(db, n) : ObjectId.Null);
            foreach (var id in candidates)
                if (id.Resolve() is Entity e && !e.IsErased && e.OwnerId == db.CurrentSpaceId && (types.Count == 0 || types.Contains(e.DxfName)) && !found.Contains(id)) found.Add(id);
            if (options.SingleOnly && found.Count > 1) found.RemoveRange(1, found.Count - 1);
            return found.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(found.ToArray()));
        }

        /// <summary>A point in the current UCS, as AutoCAD returns it. A malformed answer asks again.</summary>
        public PromptPointResult GetPoint(string message)
        {
            while (true)
            {
                var line = Ask(message);
                if (string.IsNullOrEmpty(line)) return new PromptPointResult(PromptStatus.Cancel, Point3d.Origin);
                var parts = line.Split(',').Select(s => double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN).ToArray();
                if ((parts.Length == 2 || parts.Length == 3) && parts.All(v => !double.IsNaN(v) && !double.IsInfinity(v)))
                    return new PromptPointResult(PromptStatus.OK, new Point3d(parts[0], parts[1], parts.Length == 3 ? parts[2] : 0));
                WriteMessage("Enter a point as x,y or x,y,z.\n");
            }
        }

        public PromptDoubleResult GetDouble(PromptDoubleOptions options)
        {
            while (true)
            {
                var line = Ask(options.Message);
                if (line == null || line.Length == 0 && !options.UseDefaultValue) return new PromptDoubleResult(PromptStatus.Cancel, 0);
                if (line.Length == 0) return new PromptDoubleResult(PromptStatus.OK, options.DefaultValue);
                if (double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && !double.IsNaN(v) && !double.IsInfinity(v) && (options.AllowNegative || v >= 0) && (options.AllowZero || v != 0))
                    return new PromptDoubleResult(PromptStatus.OK, v);
                WriteMessage("Requires a number" + (options.AllowNegative ? "" : options.AllowZero ? " of zero or more" : " above zero") + ".\n");
            }
        }
    }
}
