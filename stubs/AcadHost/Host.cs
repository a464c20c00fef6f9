// Example host standing in for AutoCAD, which can't run here: it opens one new drawing, loads the
// plug-in, starts its IExtensionApplication types and then runs what it reads, one line at a time:
// the plug-in's commands and Lisp functions, and a few drawing commands of its own to make input
// and look at output. Answers to the prompts inside a command are the next lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AcadHost
{
    public static class Host
    {
        static readonly Dictionary<string, MethodInfo> commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, MethodInfo> functions = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        static readonly List<IExtensionApplication> started = new List<IExtensionApplication>();
        static readonly Dictionary<string, Action<Document>> own = new Dictionary<string, Action<Document>>(StringComparer.OrdinalIgnoreCase)
        {
            ["LINE"] = d => Add(d, new Line(Point(d, "Start point"), Point(d, "End point"))),
            ["PLINE"] = Pline, ["3DPOLY"] = Poly3d,
            ["ARC"] = d => Add(d, new Arc(Point(d, "Centre"), Number(d, "Radius"), Radians(d, "Start angle"), Radians(d, "End angle"))),
            ["CIRCLE"] = d => Add(d, new Circle(Point(d, "Centre"), Vector3d.ZAxis, Number(d, "Radius"))),
            ["POINT"] = d => Add(d, new DBPoint(Point(d, "Point"))),
            ["TEXT"] = d => Add(d, new DBText { Position = Point(d, "Insertion point"), Height = Number(d, "Height"), Rotation = Radians(d, "Rotation"), TextString = Ask(d, "Text") }),
            ["MTEXT"] = d => Add(d, new MText { Location = Point(d, "Insertion point"), TextHeight = Number(d, "Height"), Contents = Ask(d, "Contents") }),
            ["3DFACE"] = Face, ["INSERT"] = Insert, ["LAYER"] = Layer, ["LIST"] = List,
            ["SETVAR"] = d => AcApp.SetSystemVariable(Ask(d, "Variable name"), Ask(d, "New value")),
        };

        /// <summary>Opens the first drawing, finds the plug-in's commands and starts its extension applications.</summary>
        public static void Start(Assembly plugin)
        {
            if (AcApp.DocumentManager.Count == 0) AcApp.DocumentManager.Add("Drawing1.dwg");
            // Every type is scanned and every concrete IExtensionApplication is started. AutoCAD
            // narrows this search with the assembly's CommandClass and ExtensionApplication
            // attributes, but those are ignored here.
            foreach (var type in plugin.GetTypes())
            {
                foreach (var m in type.GetMethods())
                {
                    foreach (var a in m.GetCustomAttributes<CommandMethodAttribute>()) commands[a.GlobalName] = m;
                    foreach (var a in m.GetCustomAttributes<LispFunctionAttribute>()) functions[a.GlobalName] = m;
                }
                if (typeof(IExtensionApplication).IsAssignableFrom(type) && !type.IsAbstract)
                {
                    var app = (IExtensionApplication)Activator.CreateInstance(type); app.Initialize(); started.Add(app);
                }
            }
        }

        public static int Main(string[] args)
        {
            var path = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RenraRel.dll");
            Start(Assembly.LoadFrom(Path.GetFullPath(path)));
            string line;
            while ((line = AcApp.DocumentManager.MdiActiveDocument.Editor.Ask("\nCommand: ")) != null) Execute(line);
            foreach (var app in started) app.Terminate();
            return 0;
        }

        /// <summary>Runs one line on the active drawing, then whatever it queued with SendStringToExecute.</summary>
        public static void Execute(string line)
        {
            var doc = AcApp.DocumentManager.MdiActiveDocument; line = line.Trim();
            if (line.Length == 0) return;
            if (line.StartsWith("(")) Lisp(doc, line);
            else
            {
                var name = line.TrimStart('_', '.');
                // Only global names are registered, so a command's localized name isn't recognised
                // here as it is in AutoCAD.
                if (commands.TryGetValue(name, out var method)) Command(doc, method, method.GetCustomAttributes<CommandMethodAttribute>().First(a => a.GlobalName.Equals(name, StringComparison.OrdinalIgnoreCase)).GlobalName);
                else if (own.TryGetValue(name, out var action))
                {
                    // The host's own drawing commands raise no CommandWillStart or CommandEnded
                    // events, unlike AutoCAD's built-in commands.
                    try { action(doc); }
                    catch (System.Exception e) when (!(e is OutOfMemoryException)) { doc.Editor.WriteMessage("\n; error: " + e.Message + "\n"); }
                }
                else doc.Editor.WriteMessage("\nUnknown command \"" + name.ToUpperInvariant() + "\".\n");
            }
            while (doc.Queued.Count > 0)
            {
                // A space or a new line is Enter; a last word without one stays typed and doesn't run.
                var text = doc.Queued.Dequeue(); var words = text.Split(new[] { ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                bool entered = text.Length > 0 && char.IsWhiteSpace(text[text.Length - 1]);
                // Each queued word is run as a command line of its own. Words meant as answers to
                // a command's prompts are therefore run as commands instead of being fed to that
                // command as AutoCAD would.
                for (int i = 0; i < words.Length; i++) if (entered || i < words.Length - 1) Execute(words[i]); else doc.Editor.WriteMessage("\nCommand: " + words[i] + "\n");
            }
        }

        /// <summary>Each run gets an instance of the command's class, as AutoCAD gives one per drawing.</summary>
        static void Command(Document doc, MethodInfo method, string name)
        {
            doc.OnCommandWillStart(name);
            // A new instance is made on every run, whereas AutoCAD keeps one per drawing and
            // reuses it, so instance fields don't last between runs here; CommandCancelled is
            // never raised.
            try { method.Invoke(method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType), null); }
            catch (TargetInvocationException e) { doc.OnCommandFailed(name); doc.Editor.WriteMessage("\n; error: " + e.InnerException.Message + "\n"); return; }
            doc.OnCommandEnded(name);
        }

        /// <summary>(name "text" atom …): the arguments reach the function as text; its answer is printed, nil for null.</summary>
        static void Lisp(Document doc, string line)
        {
            var words = new List<string>(); int i = 1;
            // Only a flat call is read: parsing stops at the first ')' outside a string, so nested
            // expressions, quoted lists and anything after that point are ignored, unlike
            // AutoCAD's Lisp reader.
            while (i < line.Length && line[i] != ')')
            {
                if (char.IsWhiteSpace(line[i])) { i++; continue; }
                var b = new StringBuilder();
                if (line[i] == '"')
                {
                    for (i++; i < line.Length && line[i] != '"'; i++)
                    {
                        if (line[i] == '\\' && i + 1 < line.Length) { char n = line[++i]; b.Append(n == 'n' ? '\n' : n == 't' ? '\t' : n == 'r' ? '\r' : n); } else b.Append(line[i]);
                    }
                    i++;
                }
                else for (; i < line.Length && !char.IsWhiteSpace(line[i]) && line[i] != ')'; i++) b.Append(line[i]);
                words.Add(b.ToString());
            }
            if (words.Count == 0 || !functions.TryGetValue(words[0], out var method)) { doc.Editor.WriteMessage("\n; error: no function definition: " + (words.Count == 0 ? "nil" : words[0].ToUpperInvariant()) + "\n"); return; }
            doc.OnLispWillStart(line);
            object result;
            // Every argument is passed as text: (f 1 2.5) gives "1" and "2.5", where AutoCAD would
            // pass an integer and a real.
            try { result = method.Invoke(method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType), new object[] { new ResultBuffer(words.Skip(1).Select(w => new TypedValue((int)DxfCode.Text, w)).ToArray()) }); }
            catch (TargetInvocationException e) { doc.OnLispEnded(true); doc.Editor.WriteMessage("\n; error: " + e.InnerException.Message + "\n"); return; }
            doc.OnLispEnded(false);
            doc.Editor.WriteMessage("\n" + (result == null ? "nil" : Convert.ToString(result, CultureInfo.InvariantCulture)) + "\n");
        }

        static string Ask(Document d, string prompt) => d.Editor.Ask("\n" + prompt + ": ") ?? throw new EndOfStreamException("Input ended.");
        static Point3d Point(Document d, string prompt) { var r = d.Editor.GetPoint("\n" + prompt + ": "); if (r.Status != PromptStatus.OK) throw new OperationCanceledException("Cancelled."); return r.Value; }
        static double Number(Document d, string prompt) { var r = d.Editor.GetDouble(new PromptDoubleOptions("\n" + prompt + ": ")); if (r.Status != PromptStatus.OK) throw new OperationCanceledException("Cancelled."); return r.Value; }
        static double Radians(Document d, string prompt) => Number(d, prompt + " (degrees)") * Math.PI / 180;

        /// <summary>Appends the entity to model space on the current layer (CLAYER) and prints its handle.</summary>
        static void Add(Document d, Entity e, Action<Transaction> then = null)
        {
            using (var tr = d.TransactionManager.StartTransaction())
            {
                var layers = (LayerTable)tr.GetObject(d.Database.LayerTableId, OpenMode.ForRead);
                e.LayerId = layers[Convert.ToString(AcApp.GetSystemVariable("CLAYER"))];
                ((BlockTableRecord)tr.GetObject(d.Database.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true);
                then?.Invoke(tr); tr.Commit();
            }
            d.Editor.WriteMessage("\n" + e.DxfName + " " + e.Handle + "\n");
        }

        /// <summary>Vertices as x,y[,bulge], one a line, until an empty line or CLOSE.</summary>
        static void Pline(Document d)
        {
            var pl = new Polyline(); string line;
            while (!string.IsNullOrEmpty(line = Ask(d, "Vertex x,y[,bulge] (Enter ends, CLOSE closes)")))
            {
                if (line.Equals("CLOSE", StringComparison.OrdinalIgnoreCase)) { pl.Closed = true; break; }
                var v = line.Split(',').Select(s => double.Parse(s.Trim(), CultureInfo.InvariantCulture)).ToArray();
                if (v.Length < 2 || v.Length > 3) throw new FormatException("Enter a vertex as x,y or x,y,bulge.");
                pl.AddVertexAt(pl.NumberOfVertices, new Point2d(v[0], v[1]), v.Length == 3 ? v[2] : 0, 0, 0);
            }
            if (pl.NumberOfVertices < 2) throw new ArgumentException("A polyline needs two vertices.");
            Add(d, pl);
        }

        static void Poly3d(Document d)
        {
            var points = new Point3dCollection();
            while (true) { var r = d.Editor.GetPoint("\nVertex x,y,z (Enter ends): "); if (r.Status != PromptStatus.OK) break; points.Add(r.Value); }
            if (points.Count < 2) throw new ArgumentException("A 3D polyline needs two vertices.");
            Add(d, new Polyline3d(Poly3dType.SimplePoly, points, false));
        }

        /// <summary>An empty fourth corner repeats the third, which makes a triangle.</summary>
        static void Face(Document d)
        {
            Point3d a = Point(d, "First corner"), b = Point(d, "Second corner"), c = Point(d, "Third corner");
            var r = d.Editor.GetPoint("\nFourth corner (Enter for a triangle): ");
            Add(d, new Face(a, b, c, r.Status == PromptStatus.OK ? r.Value : c, true, true, true, true));
        }

        /// <summary>A block name, its insertion point, then attribute texts one a line until an empty line.</summary>
        static void Insert(Document d)
        {
            var block = new BlockReference(Point3d.Origin, ObjectId.Null) { Name = Ask(d, "Block name") };
            block.Position = Point(d, "Insertion point");
            var texts = new List<string>(); string text;
            while (!string.IsNullOrEmpty(text = Ask(d, "Attribute text (Enter ends)"))) texts.Add(text);
            // No block definition is looked up. Attributes are tagged ATT1, ATT2 and so on in
            // typed order, not taken from attribute definitions as AutoCAD's INSERT does.
            Add(d, block, tr => { for (int i = 0; i < texts.Count; i++) { var a = new AttributeReference { Tag = "ATT" + (i + 1), TextString = texts[i], Position = block.Position }; block.AttributeCollection.AppendAttribute(a); tr.AddNewlyCreatedDBObject(a, true); } });
        }

        /// <summary>NEW makes a layer; LOCK, OFF and FREEZE set that state on one.</summary>
        static void Layer(Document d)
        {
            var option = Ask(d, "Option [New/Lock/Off/Freeze]").ToUpperInvariant(); var name = Ask(d, "Layer name");
            using (var tr = d.TransactionManager.StartTransaction())
            {
                var table = (LayerTable)tr.GetObject(d.Database.LayerTableId, OpenMode.ForWrite);
                if (option == "NEW") { var rec = new LayerTableRecord { Name = name }; table.Add(rec); tr.AddNewlyCreatedDBObject(rec, true); }
                else
                {
                    var rec = (LayerTableRecord)tr.GetObject(table[name], OpenMode.ForWrite);
                    if (option == "LOCK") rec.IsLocked = true; else if (option == "OFF") rec.IsOff = true; else if (option == "FREEZE") rec.IsFrozen = true; else throw new ArgumentException("Unknown option " + option + ".");
                }
                tr.Commit();
            }
        }

        /// <summary>Every model-space entity: handle, type, layer, colour, then its geometry or text.</summary>
        static void List(Document d)
        {
            Func<Point3d, string> P = p => string.Format(CultureInfo.InvariantCulture, "({0:0.###},{1:0.###},{2:0.###})", p.X, p.Y, p.Z);
            // No selection is asked for, unlike AutoCAD's LIST: every entity in the current space
            // is listed.
            using (var tr = d.TransactionManager.StartTransaction())
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(d.Database.CurrentSpaceId, OpenMode.ForRead))
                {
                    var e = (Entity)tr.GetObject(id, OpenMode.ForRead); string what;
                    switch (e)
                    {
                        case Polyline3d p3: what = string.Join(" ", p3.Cast<ObjectId>().Select(v => P(((PolylineVertex3d)tr.GetObject(v, OpenMode.ForRead)).Position))); break;
                        case Polyline pl: what = string.Join(" ", Enumerable.Range(0, pl.NumberOfVertices).Select(k => P(pl.GetPoint3dAt(k)) + (pl.GetBulgeAt(k) != 0 ? " bulge " + pl.GetBulgeAt(k).ToString(CultureInfo.InvariantCulture) : ""))) + (pl.Closed ? " closed" : ""); break;
                        case Arc a: what = "centre " + P(a.Center) + " radius " + a.Radius.ToString(CultureInfo.InvariantCulture) + " from " + P(a.StartPoint) + " to " + P(a.EndPoint); break;
                        case Circle c: what = "centre " + P(c.Center) + " radius " + c.Radius.ToString(CultureInfo.InvariantCulture); break;
                        case Curve c: what = P(c.StartPoint) + " to " + P(c.EndPoint); break;
                        case DBPoint p: what = P(p.Position); break;
                        case DBText t: what = P(t.Position) + " \"" + t.TextString + "\""; break;
                        case MText m: what = P(m.Location) + " \"" + m.Text + "\""; break;
                        case Face f: what = string.Join(" ", Enumerable.Range(0, 4).Select(k => P(f.GetVertexAt((short)k)))); break;
                        case Solid s: what = string.Join(" ", Enumerable.Range(0, 4).Select(k => P(s.GetPointAt((short)k)))); break;
                        case BlockReference b: what = b.Name + " at " + P(b.Position) + string.Concat(b.AttributeCollection.Cast<ObjectId>().Select(a => " " + ((AttributeReference)tr.GetObject(a, OpenMode.ForRead)).TextString)); break;
                        case Table t: what = "at " + P(t.Position) + string.Concat(Enumerable.Range(0, t.Rows.Count).Select(r => "\n    " + string.Join(" | ", Enumerable.Range(0, t.Columns.Count).Select(c => t.Cells[r, c].TextString)))); break;
                        default: what = ""; break;
                    }
                    d.Editor.WriteMessage("\n" + e.Handle + " " + e.DxfName + " layer " + e.Layer + " colour " + e.Color + " " + what);
                }
            d.Editor.WriteMessage("\n");
        }
    }
}
