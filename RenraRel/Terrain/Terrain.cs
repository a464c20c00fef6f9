/*
 * Builds triangulated terrain surfaces from points and measures cut and fill between two of them.
 * Triangulate.Build makes counter-clockwise Facets by a sweep Delaunay method, and Surface holds
 * them with their extents. FaceIndex buckets a surface's faces on a grid so Earthwork can pair
 * faces with overlapping boxes. Compare clips each survey face against each candidate design face,
 * sets Z to survey minus design height and splits the overlaps into cut and fill patches, which
 * DepthBands then re-clips by depth.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Web.Script.Serialization;
namespace RenraRel.Terrain
{
    public struct Vertex
    {
        public readonly double X, Y, Z;
        public Vertex(double x, double y, double z)
        {
            X = x; Y = y; Z = z;
        }
        public static Vertex Between(Vertex a, Vertex b, double t)
        {
            return new Vertex(a.X + t * (b.X - a.X), a.Y + t * (b.Y - a.Y), a.Z + t * (b.Z - a.Z));
        }
        /// <summary>
        /// Twice the signed plan area of a, b, p: positive when p lies left of a→b, zero when
        /// collinear; Z is ignored.
        /// </summary>
        public static double Cross(Vertex a, Vertex b, Vertex p)
        {
            return (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
        }
    }
    public class Facet
    {
        public readonly Vertex A, B, C;
        public readonly double TwiceArea, Left, Right, Bottom, Top;
        public Facet(Vertex a, Vertex b, Vertex c)
        {
            double d = Vertex.Cross(a, b, c);
            if (Math.Abs(d) < 1e-12) throw new InvalidDataException("Vertical or degenerate terrain face.");
            // B and C swap when needed so every Facet is counter-clockwise, which Intersection
            // relies on.
            A = a; B = d > 0 ? b : c; C = d > 0 ? c : b;
            TwiceArea = Math.Abs(d);
            Left = Math.Min(A.X, Math.Min(B.X, C.X));
            Right = Math.Max(A.X, Math.Max(B.X, C.X));
            Bottom = Math.Min(A.Y, Math.Min(B.Y, C.Y));
            Top = Math.Max(A.Y, Math.Max(B.Y, C.Y));
        }
        /// <summary>
        /// Barycentric plane height: the two ratios are the weights of B and C, so p=B gives B.Z
        /// and p=C gives C.Z; outside the triangle the plane is extrapolated.
        /// </summary>
        public double Height(Vertex p)
        {
            return A.Z + Vertex.Cross(A, p, C) / TwiceArea * (B.Z - A.Z) + Vertex.Cross(A, B, p) / TwiceArea * (C.Z - A.Z);
        }
    }
    public class Surface
    {
        public readonly List<Facet> Faces;
        public readonly double Left, Right, Bottom, Top, Low, High, Area;
        public readonly string Name;
        public Surface(List<Facet> faces, string name)
        {
            if (faces.Count == 0) throw new InvalidDataException("The surface has no valid triangles.");
            Faces = faces; Name = name;
            Left = faces.Min(t => t.Left); Right = faces.Max(t => t.Right);
            Bottom = faces.Min(t => t.Bottom); Top = faces.Max(t => t.Top);
            Low = faces.Min(t => Math.Min(t.A.Z, Math.Min(t.B.Z, t.C.Z)));
            High = faces.Max(t => Math.Max(t.A.Z, Math.Max(t.B.Z, t.C.Z)));
            Area = faces.Sum(t => t.TwiceArea / 2);
        }
    }
    public static class Triangulate
    {
        /// <summary>
        /// Circumcircle; X,Y is the centre and R is the squared radius, not the radius.
        /// </summary>
        class Circle
        {
            public int A, B, C;
            public double X, Y, R;
            public Circle(List<Vertex> p, int a, int b, int c)
            {
                A = a; B = b; C = c;
                Vertex v = p[a];
                double bx = p[b].X - v.X, by = p[b].Y - v.Y;
                double cx = p[c].X - v.X, cy = p[c].Y - v.Y;
                double d = 2 * (bx * cy - by * cx);
                double bb = bx * bx + by * by, cc = cx * cx + cy * cy;
                double x = (bb * cy - cc * by) / d, y = (bx * cc - cx * bb) / d;
                X = v.X + x; Y = v.Y + y; R = x * x + y * y;
            }
        }

        /// <summary>
        /// Sweep Bowyer-Watson: points enter in X order into a huge enclosing triangle, triangles
        /// whose circumcircle holds the new point are removed, and the hole is fanned to it.
        /// Duplicate XY points with the same Z are merged.
        /// </summary>
        public static List<Facet> Build(IEnumerable<Vertex> input)
        {
            List<Vertex> pts = new List<Vertex>();
            foreach (var g in input.GroupBy(v => Tuple.Create(v.X, v.Y)))
            {
                Vertex first = g.First();
                if (g.Any(v => Math.Abs(v.Z - first.Z) > 1e-8))
                    throw new InvalidDataException("Conflicting levels at identical XY coordinates.");
                pts.Add(first);
            }
            pts = pts.OrderBy(v => v.X).ThenBy(v => v.Y).ToList();
            int n = pts.Count;
            if (n < 3) throw new InvalidDataException("At least three distinct points are required.");
            double minY = pts.Min(v => v.Y), maxY = pts.Max(v => v.Y);
            double scale = Math.Max(pts[n - 1].X - pts[0].X, maxY - minY);
            double mx = (pts[0].X + pts[n - 1].X) / 2, my = (minY + maxY) / 2;
            // Enclosing triangle with indices n to n+2; addResult drops any triangle that uses one
            // of them.
            pts.Add(new Vertex(mx - 128 * scale, my - 64 * scale, 0));
            pts.Add(new Vertex(mx + 128 * scale, my - 64 * scale, 0));
            pts.Add(new Vertex(mx, my + 128 * scale, 0));
            List<Circle> active = new List<Circle> { new Circle(pts, n, n + 1, n + 2) };
            List<Facet> result = new List<Facet>();
            Action<Circle> addResult = t =>
                {
                    if (t.A < n && t.B < n && t.C < n) result.Add(new Facet(pts[t.A], pts[t.B], pts[t.C]));
            };
            for (int i = 0; i < n; i++)
            {
                Dictionary<long, int> edges = new Dictionary<long, int>();
                Vertex p = pts[i];
                Action<int, int> addEdge = (a, b) =>
                    {
                        // The key puts the smaller index high, so both directions match; an edge
                        // shared by two removed triangles toggles off, leaving only the cavity
                        // boundary.
                        long k = ((long)Math.Min(a, b) << 32) | (uint)Math.Max(a, b);
                        if (edges.ContainsKey(k)) edges.Remove(k); else edges[k] = 1;
                };
                for (int j = active.Count - 1; j >= 0; j--)
                {
                    Circle t = active[j];
                    double dx = p.X - t.X, dy = p.Y - t.Y;
                    double epsilon = Math.Max(1.0, t.R) * 1e-12;
                    // The circle lies wholly left of p, and with points in X order no later point
                    // can enter it, so the triangle is final. Epsilon is 1e-12 times R, or 1e-12
                    // when R is below 1.
                    if (dx > 0 && dx * dx > t.R + epsilon) { addResult(t); active.RemoveAt(j); continue; }
                    if (dx * dx + dy * dy <= t.R + epsilon)
                    {
                        addEdge(t.A, t.B); addEdge(t.B, t.C); addEdge(t.C, t.A);
                        active.RemoveAt(j);
                    }
                }
                foreach (long k in edges.Keys)
                {
                    int a = (int)(k >> 32), b = (int)(k & uint.MaxValue);
                    // Skips zero-area triangles from edges collinear with p.
                    if (Math.Abs(Vertex.Cross(pts[a], pts[b], p)) > 1e-12) active.Add(new Circle(pts, a, b, i));
                }
            }
            foreach (Circle t in active) addResult(t);
            HashSet<Vertex> used = new HashSet<Vertex>();
            foreach (Facet t in result) { used.Add(t.A); used.Add(t.B); used.Add(t.C); }
            // When all points are collinear, for instance, no triangle survives and the count
            // falls short.
            if (used.Count != n)
                throw new InvalidDataException("Some points could not be triangulated. Check for collinear points or extremely narrow triangles.");
            List<Vertex> lower = new List<Vertex>(), upper = new List<Vertex>();
            // Monotone chain hull: lower runs left to right and upper right to left, popping
            // unless the turn is strictly left, so the joined chain is counter-clockwise without
            // collinear points. Each chain's last point starts the other chain and is removed.
            Action<List<Vertex>, Vertex> addHull = (chain, v) =>
                {
                    while (chain.Count >= 2 && Vertex.Cross(chain[chain.Count - 2], chain[chain.Count - 1], v) <= 0)
                        chain.RemoveAt(chain.Count - 1);
                    chain.Add(v);
            };
            for (int i = 0; i < n; i++)
            {
                addHull(lower, pts[i]);
                addHull(upper, pts[n - 1 - i]);
            }
            lower.RemoveAt(lower.Count - 1); upper.RemoveAt(upper.Count - 1);
            lower.AddRange(upper);
            double hullArea = Earthwork.Area(lower);
            // A shortfall of face area against the hull area means part of the footprint has no
            // face.
            if (Math.Abs(result.Sum(f => f.TwiceArea / 2) - hullArea) > Math.Max(1e-7, hullArea * 1e-8))
                throw new InvalidDataException("The triangulation does not cover the full point footprint. Supply terrain faces for this layout.");
            return result;
        }
    }
    public class FaceIndex
    {
        readonly Surface s; readonly int n;
        readonly Dictionary<int, List<int>> buckets = new Dictionary<int, List<int>>();
        /// <summary>
        /// The grid cell is clamped to 0..n-1, so the maximum edge lands in the last cell rather
        /// than one past it.
        /// </summary>
        int X(double x) { return Math.Max(0, Math.Min(n - 1, (int)((x - s.Left) / (s.Right - s.Left) * n))); }
        int Y(double y) { return Math.Max(0, Math.Min(n - 1, (int)((y - s.Bottom) / (s.Top - s.Bottom) * n))); }
        IEnumerable<int> Keys(Facet f)
        {
            for (int y = Y(f.Bottom); y <= Y(f.Top); y++) for (int x = X(f.Left); x <= X(f.Right); x++) yield return y * n + x;
        }
        public FaceIndex(Surface surface)
        {
            // Grid side is sqrt(faces/5), at least 1: 500 faces give a 10×10 grid, about five per
            // cell if evenly spread. Each face joins every cell its box touches.
            s = surface; n = Math.Max(1, (int)Math.Sqrt(s.Faces.Count / 5.0));
            for (int i = 0; i < s.Faces.Count; i++) foreach (int k in Keys(s.Faces[i]))
                {
                    List<int> b; if (!buckets.TryGetValue(k, out b)) buckets[k] = b = new List<int>();
                    b.Add(i);
                }
        }
        public IEnumerable<int> Candidates(Facet f)
        {
            if (f.Right <= s.Left || f.Left >= s.Right || f.Top <= s.Bottom || f.Bottom >= s.Top)
                yield break;
            // seen reports a face once even though it sits in several buckets; boxes that only
            // touch are excluded.
            var seen = new HashSet<int>();
            foreach (int k in Keys(f))
            {
                List<int> list; if (!buckets.TryGetValue(k, out list)) continue;
                foreach (int i in list) if (seen.Add(i))
                    {
                        Facet g = s.Faces[i];
                        if (f.Right > g.Left && f.Left < g.Right && f.Top > g.Bottom && f.Bottom < g.Top) yield return i;
                    }
            }
        }
    }
    public class Patch { public List<Vertex> Points; public bool Cut; public Patch() { } }
    public class Quantities
    {
        public double Cut, Fill, Area;
        public readonly List<Patch> Patches = new List<Patch>();
        public Quantities() { }
    }
    public static class Earthwork
    {
        /// <summary>
        /// Keeps the part of src where distance ≥ 0, inserting a point where an edge crosses zero
        /// at t = da/(da−db); for example, da=2 and db=−1 give t=2/3. Z is interpolated too.
        /// </summary>
        static List<Vertex> Clip(List<Vertex> src, Func<Vertex, double> distance)
        {
            var output = new List<Vertex>(); if (src.Count == 0) return output;
            Vertex a = src[src.Count - 1]; double da = distance(a);
            foreach (Vertex b in src)
            {
                double db = distance(b);
                if (da < 0 != db < 0) output.Add(Vertex.Between(a, b, da / (da - db)));
                if (db >= 0) output.Add(b);
                a = b; da = db;
            }
            return output;
        }
        /// <summary>
        /// The inside of counter-clockwise b is the non-negative side of each edge; the result is
        /// convex and keeps a's heights.
        /// </summary>
        public static List<Vertex> Intersection(Facet a, Facet b)
        {
            var p = new List<Vertex> { a.A, a.B, a.C };
            p = Clip(p, v => Vertex.Cross(b.A, b.B, v));
            p = Clip(p, v => Vertex.Cross(b.B, b.C, v));
            return Clip(p, v => Vertex.Cross(b.C, b.A, v));
        }
        /// <summary>
        /// Fan area with absolute terms, exact for the convex polygons Clip returns; fewer than
        /// three points give 0.
        /// </summary>
        public static double Area(List<Vertex> p)
        {
            double sum = 0;
            for (int i = 1; i + 1 < p.Count; i++) sum += Math.Abs(Vertex.Cross(p[0], p[i], p[i + 1])) / 2;
            return sum;
        }
        public static void ValidateMesh(Surface s)
        {
            var index = new FaceIndex(s);
            // j < i tests each pair once; faces that share only an edge overlap by zero area.
            for (int i = 0; i < s.Faces.Count; i++) foreach (int j in index.Candidates(s.Faces[i]))
                    if (j < i)
                    {
                        Facet a = s.Faces[i], b = s.Faces[j];
                        if (Area(Intersection(a, b)) > Math.Max(1e-9, Math.Min(a.TwiceArea, b.TwiceArea) * 1e-9))
                            throw new InvalidDataException("Overlapping DXF faces. Supply one terrain surface per file.");
                    }
        }
        public class DepthBand
        {
            public double CutArea, FillArea, CutVolume, FillVolume;
            public readonly double Low, High;
            /// <summary>
            /// Band 0 is depth 0–0.25, band 1 is 0.25–0.5, and band i ≥ 2 is (i−1)/2 to i/2, so
            /// band 3 is 1.0–1.5.
            /// </summary>
            internal DepthBand(int i) { Low = i == 0 ? 0 : i == 1 ? .25 : (i - 1) * .5; High = i == 0 ? .25 : i * .5; }
        }
        /// <summary>
        /// Upper bounds are inclusive: 0.5 gives band 1 and 0.6 gives ceil(1.2)=2; a depth too
        /// large for an int throws OverflowException.
        /// </summary>
        static int BandIndex(double depth)
        {
            if (depth <= .25) return 0;
            return checked((int)Math.Ceiling(depth * 2));
        }
        /// <summary>
        /// Plan area of each fan triangle times its mean depth; the absolute value makes fill
        /// parts, whose Z is negative, positive. This assumes Z has one sign, as it does after the
        /// zero clip.
        /// </summary>
        static double Volume(List<Vertex> part)
        {
            double v = 0;
            for (int i = 1; i + 1 < part.Count; i++) v += Math.Abs(Vertex.Cross(part[0], part[i], part[i + 1])) * Math.Abs(part[0].Z + part[i].Z + part[i + 1].Z) / 6;
            return v;
        }
        /// <summary>
        /// Each patch is clipped to every band its absolute depth spans, only at the bounds it
        /// crosses, and volume counts the full depth of each piece. All-zero patches add to
        /// equalArea instead, and bands up to the deepest one reached are created, some possibly
        /// empty.
        /// </summary>
        public static List<DepthBand> DepthBands(Quantities q, out double equalArea)
        {
            var bands = new List<DepthBand>(); equalArea = 0;
            foreach (Patch patch in q.Patches)
            {
                List<Vertex> ring = patch.Points;
                double low = ring.Min(v => Math.Abs(v.Z)), high = ring.Max(v => Math.Abs(v.Z));
                if (high == 0) { equalArea += Area(ring); continue; }
                int first = BandIndex(low), last = BandIndex(high);
                while (bands.Count <= last) bands.Add(new DepthBand(bands.Count));
                for (int i = first; i <= last; i++)
                {
                    DepthBand band = bands[i]; List<Vertex> part = ring;
                    if (low < band.Low) part = Clip(part, v => Math.Abs(v.Z) - band.Low);
                    if (high > band.High) part = Clip(part, v => band.High - Math.Abs(v.Z));
                    double area = Area(part), volume = Volume(part);
                    if (patch.Cut) { band.CutArea += area; band.CutVolume += volume; }
                    else { band.FillArea += area; band.FillVolume += volume; }
                }
            }
            return bands;
        }
        /// <summary>
        /// Positive Z means the survey lies above the design (cut). An all-zero overlap is kept as
        /// a non-cut patch for equal area; otherwise each sign is clipped at zero and added with
        /// its volume, so an overlap that straddles zero yields both.
        /// </summary>
        public static Quantities Compare(Surface survey, Surface design)
        {
            FaceIndex index = new FaceIndex(design);
            Quantities q = new Quantities();
            foreach (Facet a in survey.Faces) foreach (int i in index.Candidates(a))
                {
                    Facet b = design.Faces[i];
                    List<Vertex> common = Intersection(a, b);
                    double area = Area(common);
                    if (area < 1e-12) continue;
                    q.Area += area;
                    for (int k = 0; k < common.Count; k++)
                    {
                        Vertex v = common[k];
                        common[k] = new Vertex(v.X, v.Y, a.Height(v) - b.Height(v));
                    }
                    if (common.All(v => v.Z == 0)) q.Patches.Add(new Patch { Points = common });
                    foreach (bool cut in new[] { true, false })
                    {
                        if (!common.Any(v => cut ? v.Z > 0 : v.Z < 0)) continue;
                        List<Vertex> part = Clip(common, v => cut ? v.Z : -v.Z);
                        double volume = Volume(part);
                        if (volume > 0)
                        {
                            if (cut) q.Cut += volume; else q.Fill += volume;
                            q.Patches.Add(new Patch { Cut = cut, Points = part });
                        }
                    }
                }
            if (q.Area <= 0) throw new InvalidDataException("No shared surface area. Check site grid and units.");
            return q;
        }
    }
}
