// Stand-in for AutoCAD's curves (Autodesk.AutoCAD.DatabaseServices): lines, arcs, circles and
// polylines, each built from straight and circular pieces. Parameters follow AutoCAD: distance
// along a line, angle on an arc or circle, vertex index on a polyline.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>One stretch of a curve between parameters P0 and P1.</summary>
    abstract class Piece
    {
        public double P0, P1;
        public abstract Point3d At(double p);
        public abstract Vector3d Derivative(double p);
        /// <summary>The parameter of the nearest point on this piece.</summary>
        public abstract double Nearest(Point3d q);
        public abstract IEnumerable<Point3d> Extremes();
        protected double T(double p) => P1 == P0 ? 0 : (p - P0) / (P1 - P0);
    }

    sealed class StraightPiece : Piece
    {
        readonly Point3d a, b;
        public StraightPiece(Point3d start, Point3d end, double p0, double p1) { a = start; b = end; P0 = p0; P1 = p1; }
        public override Point3d At(double p) => a + (b - a) * T(p);
        public override Vector3d Derivative(double p) => P1 == P0 ? b - a : (b - a) / (P1 - P0);
        public override double Nearest(Point3d q)
        {
            var d = b - a; double l2 = d.X * d.X + d.Y * d.Y + d.Z * d.Z;
            double t = l2 < 1e-24 ? 0 : Math.Max(0, Math.Min(1, ((q.X - a.X) * d.X + (q.Y - a.Y) * d.Y + (q.Z - a.Z) * d.Z) / l2));
            return P0 + t * (P1 - P0);
        }
        public override IEnumerable<Point3d> Extremes() => new[] { a, b };
    }

    /// <summary>A circular arc parallel to XY: angle a0 + sweep × t, counter-clockwise for a positive sweep.</summary>
    sealed class ArcPiece : Piece
    {
        readonly Point3d c; readonly double r, a0, sweep;
        public ArcPiece(Point3d centre, double radius, double start, double sweepAngle, double p0, double p1) { c = centre; r = radius; a0 = start; sweep = sweepAngle; P0 = p0; P1 = p1; }
        double Angle(double p) => a0 + sweep * T(p);
        public override Point3d At(double p) { double a = Angle(p); return new Point3d(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a), c.Z); }
        public override Vector3d Derivative(double p) { double a = Angle(p), k = r * sweep / (P1 - P0); return new Vector3d(-Math.Sin(a) * k, Math.Cos(a) * k, 0); }
        public override double Nearest(Point3d q)
        {
            double turn = 2 * Math.PI, a = Math.Atan2(q.Y - c.Y, q.X - c.X);
            double along = ((sweep >= 0 ? a - a0 : a0 - a) % turn + turn) % turn;
            if (along <= Math.Abs(sweep)) return P0 + along / Math.Abs(sweep) * (P1 - P0);
            return At(P0).DistanceTo(q) <= At(P1).DistanceTo(q) ? P0 : P1;
        }
        public override IEnumerable<Point3d> Extremes()
        {
            yield return At(P0); yield return At(P1);
            for (int k = -8; k <= 8; k++)
            {
                double a = k * Math.PI / 2, along = sweep >= 0 ? a - a0 : a0 - a;
                if (along > 0 && along < Math.Abs(sweep)) yield return new Point3d(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a), c.Z);
            }
        }
        /// <summary>The arc from a to b with an AutoCAD bulge (tan of a quarter of the sweep).</summary>
        public static ArcPiece FromBulge(Point3d a, Point3d b, double bulge, double p0, double p1)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, d = Math.Sqrt(dx * dx + dy * dy), k = (1 - bulge * bulge) / (4 * bulge);
            var centre = new Point3d((a.X + b.X) / 2 - dy * k, (a.Y + b.Y) / 2 + dx * k, a.Z);
            return new ArcPiece(centre, d * (1 + bulge * bulge) / (4 * Math.Abs(bulge)), Math.Atan2(a.Y - centre.Y, a.X - centre.X), 4 * Math.Atan(bulge), p0, p1);
        }
    }

    public abstract class Curve : Entity
    {
        internal abstract List<Piece> Pieces();
        public virtual double StartParam => Pieces()[0].P0;
        public virtual double EndParam => Pieces().Last().P1;
        public Point3d StartPoint => GetPointAtParameter(StartParam);
        public Point3d EndPoint => GetPointAtParameter(EndParam);
        Piece PieceAt(double p)
        {
            var pieces = Pieces();
            if (p < StartParam - 1e-9 || p > EndParam + 1e-9) throw new AcException(ErrorStatus.InvalidInput);
            return pieces.FirstOrDefault(x => p <= x.P1) ?? pieces.Last();
        }
        public Point3d GetPointAtParameter(double value) => PieceAt(value).At(value);
        public Vector3d GetFirstDerivative(double value) => PieceAt(value).Derivative(value);
        /// <summary>A point off the curve throws, as AutoCAD does.</summary>
        public Vector3d GetFirstDerivative(Point3d point) => GetFirstDerivative(GetParameterAtPoint(point));
        public double GetParameterAtPoint(Point3d point)
        {
            double p = Nearest(point); if (GetPointAtParameter(p).DistanceTo(point) > 1e-6) throw new AcException(ErrorStatus.InvalidInput);
            return p;
        }
        /// <summary>The stand-in never extends the curve, whatever extend says.</summary>
        public Point3d GetClosestPointTo(Point3d point, bool extend) => GetPointAtParameter(Nearest(point));
        double Nearest(Point3d q) => Pieces().Select(x => x.Nearest(q)).OrderBy(p => GetPointAtParameter(p).DistanceTo(q)).First();
        internal override IEnumerable<Point3d> Outline => Pieces().SelectMany(x => x.Extremes());
    }

    public sealed class Line : Curve
    {
        Point3d start, end;
        public Line() { }
        public Line(Point3d pointer1, Point3d pointer2) { start = pointer1; end = pointer2; }
        internal override List<Piece> Pieces() => new List<Piece> { new StraightPiece(start, end, 0, start.DistanceTo(end)) };
        public override void TransformBy(Matrix3d m) { start = start.TransformBy(m); end = end.TransformBy(m); }
        internal override string DxfName => "LINE";
    }

    public sealed class Arc : Curve
    {
        public Arc() { }
        public Arc(Point3d center, double radius, double startAngle, double endAngle) { Center = center; Radius = radius; StartAngle = startAngle; EndAngle = endAngle; }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        /// <summary>Counter-clockwise from the start angle; the end parameter is above the start.</summary>
        internal override List<Piece> Pieces()
        {
            double end = EndAngle; while (end <= StartAngle) end += 2 * Math.PI;
            return new List<Piece> { new ArcPiece(Center, Radius, StartAngle, end - StartAngle, StartAngle, end) };
        }
        /// <summary>
        /// Only the centre moves. A rotation or scale leaves the radius and the start and end
        /// angles as they were, whereas AutoCAD transforms the whole arc.
        /// </summary>
        public override void TransformBy(Matrix3d m) => Center = Center.TransformBy(m);
        internal override string DxfName => "ARC";
    }

    public sealed class Circle : Curve
    {
        public Circle() { }
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Normal = normal; Radius = radius; }
        public Point3d Center { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Radius { get; set; }
        /// <summary>
        /// The normal is ignored, so the circle always lies parallel to XY. AutoCAD places a circle
        /// in the plane of its normal.
        /// </summary>
        internal override List<Piece> Pieces() => new List<Piece> { new ArcPiece(Center, Radius, 0, 2 * Math.PI, 0, 2 * Math.PI) };
        /// <summary>
        /// Only the centre moves. The radius and normal stay as they were, whereas AutoCAD scales
        /// and turns the circle with the matrix.
        /// </summary>
        public override void TransformBy(Matrix3d m) => Center = Center.TransformBy(m);
        internal override string DxfName => "CIRCLE";
    }

    /// <summary>A lightweight polyline: 2D vertices with bulges at one elevation.</summary>
    public sealed class Polyline : Curve
    {
        struct Vertex { public double X, Y, Bulge; }
        List<Vertex> vertices = new List<Vertex>();
        public bool Closed { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Elevation { get; set; }
        public int NumberOfVertices => vertices.Count;
        /// <summary>
        /// Start and end widths are dropped, so a wide segment reads back with zero width. AutoCAD
        /// stores both widths.
        /// </summary>
        public void AddVertexAt(int index, Point2d point, double bulge, double startWidth, double endWidth) => vertices.Insert(index, new Vertex { X = point.X, Y = point.Y, Bulge = bulge });
        /// <summary>
        /// The point is built from X, Y and Elevation without regard to Normal. AutoCAD converts
        /// from the polyline's own plane to world coordinates.
        /// </summary>
        public Point3d GetPoint3dAt(int index) => new Point3d(vertices[index].X, vertices[index].Y, Elevation);
        public double GetBulgeAt(int index) => vertices[index].Bulge;
        /// <summary>Segment k runs from vertex k to the next; a closed polyline adds the segment back to vertex 0.</summary>
        internal override List<Piece> Pieces()
        {
            if (vertices.Count < 2) throw new AcException(ErrorStatus.InvalidInput);
            var list = new List<Piece>(); int n = Closed ? vertices.Count : vertices.Count - 1;
            for (int k = 0; k < n; k++)
            {
                Point3d a = GetPoint3dAt(k), b = GetPoint3dAt((k + 1) % vertices.Count); double bulge = vertices[k].Bulge;
                list.Add(Math.Abs(bulge) < 1e-12 || a.DistanceTo(b) < 1e-12 ? new StraightPiece(a, b, k, k + 1) : ArcPiece.FromBulge(a, b, bulge, k, k + 1));
            }
            return list;
        }
        public override void TransformBy(Matrix3d m)
        {
            var moved = vertices.Select(v => new Point3d(v.X, v.Y, Elevation).TransformBy(m)).ToList();
            vertices = vertices.Select((v, i) => new Vertex { X = moved[i].X, Y = moved[i].Y, Bulge = v.Bulge }).ToList();
            if (moved.Count > 0) Elevation = moved[0].Z;
        }
        internal override string DxfName => "LWPOLYLINE";
    }

    public sealed class PolylineVertex3d : Entity
    {
        public PolylineVertex3d(Point3d position) { Position = position; }
        public Point3d Position { get; set; }
        public override void TransformBy(Matrix3d m) => Position = Position.TransformBy(m);
        internal override string DxfName => "VERTEX";
        internal override IEnumerable<Point3d> Outline => new[] { Position };
    }

    /// <summary>A 3D polyline; enumerating it gives the ids of its vertex objects.</summary>
    public sealed class Polyline3d : Curve, IEnumerable
    {
        List<PolylineVertex3d> vertices;
        public Polyline3d(Poly3dType polyType, Point3dCollection vertices, bool closed) { this.vertices = vertices.Select(p => new PolylineVertex3d(p)).ToList(); Closed = closed; }
        public bool Closed { get; set; }
        internal override List<Piece> Pieces()
        {
            if (vertices.Count < 2) throw new AcException(ErrorStatus.InvalidInput);
            var list = new List<Piece>(); int n = Closed ? vertices.Count : vertices.Count - 1;
            for (int k = 0; k < n; k++) list.Add(new StraightPiece(vertices[k].Position, vertices[(k + 1) % vertices.Count].Position, k, k + 1));
            return list;
        }
        public IEnumerator GetEnumerator() => vertices.Select(v => v.ObjectId).GetEnumerator();
        public override object Clone() { var c = (Polyline3d)base.Clone(); c.vertices = vertices.Select(v => (PolylineVertex3d)v.Clone()).ToList(); return c; }
        public override void TransformBy(Matrix3d m) { foreach (var v in vertices) v.TransformBy(m); }
        internal override IEnumerable<DBObject> Children => vertices;
        internal override string DxfName => "POLYLINE";
    }
}
