/*
 * Static helpers for the text-level workflow: they test whether a curve type is supported, capture
 * a flat curve's points, read a numeric label, choose the best label for a curve, and make a copy
 * moved along Z. Match scores each label by its distance from the curve and by whether the text
 * runs along the curve. The window compares the points and label values captured at matching
 * against fresh reads, using SameShape and ReadLabel, before Raised copies the curve.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace RenraRel.Workspace
{
    public static class TextLevels
    {
        public static bool Supported(Entity e)
        {
            return e is Line || e is Polyline || e is Arc || e is Polyline3d;
        }

        public static List<WPoint> Shape(Entity e, Transaction tr)
        {
            if (!Supported(e)) throw new ArgumentException("Select LINE, ARC, lightweight or 3D polylines.");
            var route = Cad.ReadRoute(e, tr);
            // A curve counts as flat only when the spread of its point Z values is at most 1e-6.
            if (route.Points.Max(p => p.Z) - route.Points.Min(p => p.Z) > 1e-6)
                throw new ArgumentException("Line is not flat. Use the graded road option for changing elevations.");
            return route.Points;
        }

        public static LevelLabel ReadLabel(Entity e)
        {
            var t = e as DBText; var m = e as MText;
            if (t == null && m == null) throw new ArgumentException("Select a TEXT or MTEXT level.");
            string raw = t != null ? t.TextString : m.Text;
            double z = Geometry.ParseLevel(raw);
            Point3d c = t != null ? t.Position : m.Location;
            // The centre of the text's bounding box replaces the insertion point when the extents
            // can be read; any failure keeps the insertion point. Z always comes from the
            // insertion point.
            try { var b = e.GeometricExtents; c = new Point3d((b.MinPoint.X + b.MaxPoint.X) / 2, (b.MinPoint.Y + b.MaxPoint.Y) / 2, c.Z); } catch {}
            return new LevelLabel {
                Id = e.ObjectId, Handle = e.Handle.ToString(), Text = raw, Level = z, Centre = c,
                Rotation = t != null ? t.Rotation : m.Rotation
            };
        }

        /// <summary>Pairs by aligned distance from label centre to curve.</summary>
        public static LevelMatch Match(Entity e, Transaction tr, List<LevelLabel> texts, double maxGap)
        {
            // NaN would pass a plain maxGap <= 0 test, so it is checked separately.
            if (double.IsNaN(maxGap) || double.IsInfinity(maxGap) || maxGap <= 0)
                throw new ArgumentException("Maximum text gap must be a positive distance in metres.");
            var row = new LevelMatch {
                Id = e.ObjectId, Handle = e.Handle.ToString(), Shape = Shape(e, tr),
                Status = "No nearby aligned level text"
            };
            var crv = (Curve)e; double baseZ = row.Shape[0].Z;
            var candidates = new List<Tuple<LevelLabel, double, double>>();
            foreach (var t in texts)
            {
                // The label centre is moved to the curve's own Z, so the gap is measured in plan
                // only.
                var pt = new Point3d(t.Centre.X, t.Centre.Y, baseZ);
                // false means the curve is not extended, so the closest point always lies on the
                // curve itself, possibly at an end.
                Point3d closest = crv.GetClosestPointTo(pt, false);
                double gap = pt.DistanceTo(closest);
                if (gap > maxGap) continue;
                Vector3d d;
                try { d = crv.GetFirstDerivative(closest); } catch { continue; }
                double len = Math.Sqrt(d.X * d.X + d.Y * d.Y);
                if (len < 1e-12) continue;
                // The absolute cosine between the curve's XY tangent and the text direction. The
                // 30° limit (cos ≈ 0.866) accepts text running either way along the curve,
                // including upside down.
                double alignment = Math.Abs((d.X * Math.Cos(t.Rotation) + d.Y * Math.Sin(t.Rotation)) / len);
                if (alignment < Math.Cos(Math.PI / 6)) continue; // not aligned along the line
                // footDist is the distance from the label to the tangent line at the closest
                // point. For a label 0.4 m to the side, footDist = 0.4 and gap = 0.4, so the score
                // is 0.42. For a label 0.3 m beyond an end, lying on the line's extension,
                // footDist = 0 and the score is 0.015.
                double footDist = Math.Abs((pt.X - closest.X) * d.Y - (pt.Y - closest.Y) * d.X) / len;
                candidates.Add(Tuple.Create(t, footDist + 0.05 * gap, gap));
            }
            if (candidates.Count == 0) return row;
            var ordered = candidates.OrderBy(x => x.Item2).ToList();
            // The tie tolerance is 5% of the best score, with a minimum of 0.005. A best score of
            // 0.42 gives a tolerance of 0.021, so every label scoring up to 0.441 must agree on
            // its level to within 1e-7.
            double tol = Math.Max(0.005, ordered[0].Item2 * 0.05);
            var near = ordered.Where(x => x.Item2 <= ordered[0].Item2 + tol).ToList();
            if (near.Any(x => Math.Abs(x.Item1.Level - near[0].Item1.Level) > 1e-7))
            { row.Status = "Conflicting nearby levels — pick a pair"; return row; }
            var best = ordered[0];
            row.TextId = best.Item1.Id; row.TextPoint = best.Item1.Centre; row.TextRotation = best.Item1.Rotation;
            row.Text = best.Item1.Text; row.Level = best.Item1.Level;
            row.Status = "Suggested · text gap " + Geometry.M(best.Item3) + " m";
            return row;
        }

        /// <summary>Original geometry, only Z changed.</summary>
        public static Entity Raised(Entity e, double level)
        {
            if (double.IsNaN(level) || double.IsInfinity(level))
                throw new ArgumentException("Enter a finite level in metres.");
            var crv = (Curve)e;
            var clone = (Entity)e.Clone();
            // The copy moves by the level minus the start Z; a flat curve at Z 0 with a level of
            // 12.5 rises by 12.5 throughout.
            try { clone.TransformBy(Matrix3d.Displacement(new Vector3d(0, 0, level - crv.StartPoint.Z))); return clone; }
            catch { clone.Dispose(); throw; }
        }

        public static bool SameShape(List<WPoint> a, List<WPoint> b)
        {
            // Points are compared in order, coordinate by coordinate, within 1e-9; lists of
            // different length never match.
            return a.Count == b.Count && !a.Where((p, i) =>
                Math.Abs(p.X - b[i].X) > 1e-9 ||
                Math.Abs(p.Y - b[i].Y) > 1e-9 ||
                Math.Abs(p.Z - b[i].Z) > 1e-9).Any();
        }
    }
}
