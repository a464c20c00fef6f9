// Stand-in for AutoCAD's entities (Autodesk.AutoCAD.DatabaseServices): what the plug-in reads and
// writes on them, and what the example host needs to draw them. Text extents are estimated from
// the character count (0.6 × height a character).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum AttachmentPoint { TopLeft = 1, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight }
    public enum Poly3dType { SimplePoly }

    public abstract class Entity : DBObject
    {
        string layer = "0"; ObjectId layerId;
        /// <summary>An entity not yet in a drawing keeps the name and finds its layer once added.</summary>
        public string Layer
        {
            get => layerId.Resolve() is LayerTableRecord r ? r.Name : layer;
            set { layer = value; layerId = ObjectId.Null; }
        }
        public ObjectId LayerId
        {
            get => layerId.IsNull && Db != null ? ((LayerTable)Db.LayerTableId.Resolve())[layer] : layerId;
            set { layerId = value; if (value.Resolve() is LayerTableRecord r) layer = r.Name; }
        }
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        /// <summary>256 is ByLayer and 0 ByBlock.</summary>
        public int ColorIndex { get => Color.ColorIndex; set => Color = Color.FromColorIndex(ColorMethod.ByAci, (short)value); }
        public Extents3d GeometricExtents
        {
            get
            {
                var p = Outline.ToList(); if (p.Count == 0) throw new AcException(ErrorStatus.InvalidInput);
                return new Extents3d(new Point3d(p.Min(a => a.X), p.Min(a => a.Y), p.Min(a => a.Z)), new Point3d(p.Max(a => a.X), p.Max(a => a.Y), p.Max(a => a.Z)));
            }
        }
        public abstract void TransformBy(Matrix3d transform);
        /// <summary>The DXF name that selection filters compare.</summary>
        internal abstract string DxfName { get; }
        internal abstract IEnumerable<Point3d> Outline { get; }
        /// <summary>Corners of a w × h box placed at (dx, dy) from the origin, then turned by the angle.</summary>
        internal static IEnumerable<Point3d> Box(Point3d at, double rotation, double dx, double dy, double w, double h)
        {
            double c = Math.Cos(rotation), s = Math.Sin(rotation);
            foreach (var (x, y) in new[] { (dx, dy), (dx + w, dy), (dx + w, dy + h), (dx, dy + h) })
                yield return new Point3d(at.X + x * c - y * s, at.Y + x * s + y * c, at.Z);
        }
    }

    public sealed class DBPoint : Entity
    {
        public DBPoint() { }
        public DBPoint(Point3d position) { Position = position; }
        public Point3d Position { get; set; }
        public override void TransformBy(Matrix3d m) => Position = Position.TransformBy(m);
        internal override string DxfName => "POINT";
        internal override IEnumerable<Point3d> Outline => new[] { Position };
    }

    public sealed class DBText : Entity
    {
        public Point3d Position { get; set; }
        public string TextString { get; set; } = "";
        public double Height { get; set; } = 0.2;
        public double Rotation { get; set; }
        /// <summary>
        /// Only the position moves. Height and Rotation stay as they were, whereas AutoCAD scales
        /// and turns the text with the matrix.
        /// </summary>
        public override void TransformBy(Matrix3d m) => Position = Position.TransformBy(m);
        internal override string DxfName => "TEXT";
        internal override IEnumerable<Point3d> Outline => Box(Position, Rotation, 0, 0, 0.6 * Height * Math.Max(1, TextString.Length), Height);
    }

    public sealed class MText : Entity
    {
        public Point3d Location { get; set; }
        public string Contents { get; set; } = "";
        public double TextHeight { get; set; } = 0.2;
        public double Width { get; set; }
        public double Rotation { get; set; }
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public ObjectId TextStyleId { get; set; }
        /// <summary>Contents without its formatting: groups, font and colour codes go; \P is a new line.</summary>
        public string Text
        {
            get
            {
                var s = Contents ?? ""; var b = new StringBuilder();
                for (int i = 0; i < s.Length; i++)
                {
                    char c = s[i];
                    if (c == '{' || c == '}') continue;
                    if (c != '\\' || i + 1 >= s.Length) { b.Append(c); continue; }
                    char n = s[++i];
                    if (n == '\\' || n == '{' || n == '}') b.Append(n);
                    else if (n == 'P') b.Append('\n');
                    else if (n == '~') b.Append(' ');
                    else if ("LlOoKk".IndexOf(n) >= 0) { }
                    else { int end = s.IndexOf(';', i); if (n == 'S') b.Append(s.Substring(i + 1, (end < 0 ? s.Length : end) - i - 1).Replace('^', '/').Replace('#', '/')); i = end < 0 ? s.Length : end; }
                }
                return b.ToString();
            }
        }
        /// <summary>
        /// Only the location moves. TextHeight, Width, Rotation and Normal stay as they were,
        /// unlike AutoCAD.
        /// </summary>
        public override void TransformBy(Matrix3d m) => Location = Location.TransformBy(m);
        internal override string DxfName => "MTEXT";
        internal override IEnumerable<Point3d> Outline
        {
            get
            {
                var lines = Text.Split('\n'); double w = Width > 0 ? Width : 0.6 * TextHeight * Math.Max(1, lines.Max(l => l.Length));
                double h = TextHeight * (1.667 * lines.Length - 0.667); int col = ((int)Attachment - 1) % 3, row = ((int)Attachment - 1) / 3;
                return Box(Location, Rotation, -col * w / 2, row == 0 ? -h : row == 1 ? -h / 2 : 0, w, h);
            }
        }
    }

    /// <summary>A 3DFACE: four corners; a triangle repeats its third corner.</summary>
    public sealed class Face : Entity
    {
        List<Point3d> corners;
        /// <summary>
        /// The four edge visibility flags are dropped, so every edge counts as visible. AutoCAD
        /// stores the flag for each edge.
        /// </summary>
        public Face(Point3d p0, Point3d p1, Point3d p2, Point3d p3, bool e0, bool e1, bool e2, bool e3) { corners = new List<Point3d> { p0, p1, p2, p3 }; }
        public Point3d GetVertexAt(short index) => corners[index];
        public override void TransformBy(Matrix3d m) => corners = corners.Select(p => p.TransformBy(m)).ToList();
        internal override string DxfName => "3DFACE";
        internal override IEnumerable<Point3d> Outline => corners;
    }

    public sealed class Solid : Entity
    {
        List<Point3d> corners;
        public Solid(Point3d p0, Point3d p1, Point3d p2, Point3d p3) { corners = new List<Point3d> { p0, p1, p2, p3 }; }
        public Point3d GetPointAt(short index) => corners[index];
        public override void TransformBy(Matrix3d m) => corners = corners.Select(p => p.TransformBy(m)).ToList();
        internal override string DxfName => "SOLID";
        internal override IEnumerable<Point3d> Outline => corners;
    }

    public sealed class AttributeReference : Entity
    {
        public string Tag { get; set; } = "";
        public string TextString { get; set; } = "";
        public Point3d Position { get; set; }
        public override void TransformBy(Matrix3d m) => Position = Position.TransformBy(m);
        internal override string DxfName => "ATTRIB";
        internal override IEnumerable<Point3d> Outline => new[] { Position };
    }

    /// <summary>The attributes of a block reference, enumerated as object ids.</summary>
    public sealed class AttributeCollection : IEnumerable
    {
        readonly BlockReference owner;
        internal AttributeCollection(BlockReference block) { owner = block; }
        public ObjectId AppendAttribute(AttributeReference attribute)
        {
            owner.Touch(); owner.Attributes.Add(attribute);
            return owner.Db == null ? ObjectId.Null : owner.Db.Add(attribute, owner.ObjectId);
        }
        public IEnumerator GetEnumerator() => owner.Attributes.Select(a => a.ObjectId).GetEnumerator();
    }

    /// <summary>A block insert. The stand-in keeps no block definitions: the block is known by Name.</summary>
    public sealed class BlockReference : Entity
    {
        internal List<AttributeReference> Attributes = new List<AttributeReference>();
        public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; }
        public Point3d Position { get; set; }
        public string Name { get; set; } = "";
        public AttributeCollection AttributeCollection => new AttributeCollection(this);
        public override object Clone() { var c = (BlockReference)base.Clone(); c.Attributes = Attributes.Select(a => (AttributeReference)a.Clone()).ToList(); return c; }
        public override void TransformBy(Matrix3d m) { Position = Position.TransformBy(m); foreach (var a in Attributes) a.TransformBy(m); }
        internal override IEnumerable<DBObject> Children => Attributes;
        internal override void Forget(ObjectId child) => Attributes.RemoveAll(a => a.ObjectId == child);
        internal override string DxfName => "INSERT";
        internal override IEnumerable<Point3d> Outline => new[] { Position };
    }
}
