// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry: points, vectors and affine matrices.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public double DistanceTo(Point3d p) => (p - this).Length;
        public Point3d TransformBy(Matrix3d m) => m.Apply(this);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public override string ToString() => FormattableString.Invariant($"({X},{Y},{Z})");
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        /// <summary>The unit vector; a zero vector stays zero.</summary>
        public Vector3d GetNormal() { double l = Length; return l == 0 ? this : this / l; }
        public static Vector3d operator *(Vector3d v, double s) => new Vector3d(v.X * s, v.Y * s, v.Z * s);
        public static Vector3d operator *(double s, Vector3d v) => v * s;
        public static Vector3d operator /(Vector3d v, double s) => new Vector3d(v.X / s, v.Y / s, v.Z / s);
        public static Vector3d operator -(Vector3d v) => new Vector3d(-v.X, -v.Y, -v.Z);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    }

    /// <summary>An affine transform: a 3×3 linear part and a translation.</summary>
    public struct Matrix3d
    {
        /// <summary>
        /// Only the identity and plain translations can be built in this stub, while AutoCAD's
        /// Matrix3d also offers factories such as Rotation, Scaling and Mirroring. A default
        /// Matrix3d has a null array here and so leaves points unchanged in Apply.
        /// </summary>
        readonly double[] m; // row-major 3×4; null means identity
        Matrix3d(double[] values) { m = values; }
        public static Matrix3d Identity => new Matrix3d(null);
        public static Matrix3d Displacement(Vector3d v) => new Matrix3d(new[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z });
        internal Point3d Apply(Point3d p) => m == null ? p : new Point3d(
            m[0] * p.X + m[1] * p.Y + m[2] * p.Z + m[3], m[4] * p.X + m[5] * p.Y + m[6] * p.Z + m[7], m[8] * p.X + m[9] * p.Y + m[10] * p.Z + m[11]);
    }

    public class Point3dCollection : List<Point3d>
    {
        public Point3dCollection() { }
        public Point3dCollection(Point3d[] points) : base(points) { }
    }
}
