// Stand-in for RhinoCommon's brep modelling calls, which need Rhino's CAD kernel; each gives the simplest result computed from its input:
// offsets move each face's control points along the surface normal (solids add ruled walls along the open sides), inset cuts each face's
// parameter rectangle into a panel and eight frame patches, split cuts along iso-curve cutters, push-pull moves a face and the neighbouring
// control points it shares, and booleans join the faces of both sides, dropping the faces the two have in common (no intersections are computed).
namespace Rhino.Geometry
{
    public partial class Brep
    {
        /// <summary>The surface with each control point moved along the (face) normal at its Greville parameters.</summary>
        internal static NurbsSurface Offset(NurbsSurface s, double distance, bool reversed) => Offset(new[] { (s, reversed) }, distance, 0)[0];

        /// <summary>
        /// Each surface's control points moved distance along the normals at their Greville parameters; a point that several faces share
        /// (within tolerance) moves to where it stands distance off every one of them (least squares), so that the offset faces still meet.
        /// </summary>
        internal static NurbsSurface[] Offset(IList<(NurbsSurface surface, bool reversed)> faces, double distance, double tolerance)
        {
            double Greville(double[] k, int order, int i) { double sum = 0; for (int j = 0; j < order - 1; j++) sum += k[i + j]; return sum / (order - 1); }
            var points = new List<(int f, int i, int j, Point3d p, Vector3d n)>();
            for (int f = 0; f < faces.Count; f++)
            {
                var s = faces[f].surface;
                for (int i = 0; i < s.cv.GetLength(0); i++)
                    for (int j = 0; j < s.cv.GetLength(1); j++)
                    {
                        var n = s.NormalAt(Greville(s.knotsU, s.orderU, i), Greville(s.knotsV, s.orderV, j));
                        points.Add((f, i, j, s.cv[i, j], faces[f].reversed ? -n : n));
                    }
            }
            var result = faces.Select(x => x.surface.Copy()).ToArray();
            foreach (var (f, i, j, p, n) in points)
            {
                var normals = points.Where(q => q.f != f && q.p.DistanceTo(p) <= tolerance).Select(q => q.n).Append(n).ToList();
                // Solve (sum n n^T + e I) x = distance sum n for the move x.
                var a = new double[3, 3]; var b = new double[3];
                foreach (var m in normals) for (int r = 0; r < 3; r++) { b[r] += distance * m[r]; for (int c = 0; c < 3; c++) a[r, c] += m[r] * m[c]; }
                for (int r = 0; r < 3; r++) a[r, r] += 1e-12 * normals.Count;
                double Det(double[,] m) => m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1]) - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0]) + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);
                double det = Det(a);
                var x = new double[3];
                for (int c = 0; c < 3; c++) { var m = (double[,])a.Clone(); for (int r = 0; r < 3; r++) m[r, c] = b[r]; x[c] = Det(m) / det; }
                result[f].cv[i, j] = p + new Vector3d(x[0], x[1], x[2]);
            }
            return result;
        }

        // The side (0 south, 1 east, 2 north, 3 west) of a surface as a curve with the surface's knots.
        private static NurbsCurve Side(NurbsSurface s, int side)
        {
            var d = side % 2 == 0 ? s.Domain(1) : s.Domain(0);
            return (NurbsCurve)(side % 2 == 0 ? s.IsoCurve(0, side == 0 ? d.T0 : d.T1) : s.IsoCurve(1, side == 3 ? d.T0 : d.T1));
        }

        // The degree-1 ruled surface between two curves that share knots.
        private static NurbsSurface Ruled(NurbsCurve a, NurbsCurve b)
        {
            var points = new Point3d[a.cv.Length, 2];
            var weights = a.weights == null ? null : new double[a.cv.Length, 2];
            for (int i = 0; i < a.cv.Length; i++) { points[i, 0] = a.cv[i]; points[i, 1] = b.cv[i]; if (weights != null) weights[i, 0] = weights[i, 1] = a.weights[i]; }
            return new NurbsSurface(a.order, 2, (double[])a.knots.Clone(), new double[] { 0, 1 }, points, weights);
        }

        // Turns every face so that its normal points away from the middle of the faces (right for convex pieces).
        private Brep Outward()
        {
            var centre = new Vector3d();
            var mids = faces.Select(f => f.PointAt(f.Domain(0).Mid, f.Domain(1).Mid)).ToList();
            foreach (var m in mids) centre += new Vector3d(m);
            centre /= Math.Max(1, mids.Count);
            for (int i = 0; i < faces.Count; i++)
                if ((mids[i] - new Point3d(centre)) * faces[i].NormalAt(faces[i].Domain(0).Mid, faces[i].Domain(1).Mid) < 0 != faces[i].OrientationIsReversed) faces[i].OrientationIsReversed = !faces[i].OrientationIsReversed;
            return this;
        }

        private static Brep Join(IEnumerable<(NurbsSurface surface, bool reversed)> pieces, double tolerance)
        {
            var brep = new Brep { joinTolerance = Math.Max(tolerance, 1e-9) };
            foreach (var (surface, reversed) in pieces) brep.AddFace(surface, reversed);
            return brep.faces.Count == 0 ? null : brep;
        }

        // The walls standing on the given sides of a face between its surface and the offset one.
        private static IEnumerable<(NurbsSurface, bool)> Walls(NurbsSurface from, NurbsSurface to, IEnumerable<int> sides) =>
            sides.Select(side => (Side(from, side), Side(to, side))).Where(p => p.Item1.GetLength() > 0 || p.Item2.GetLength() > 0).Select(p => (Ruled(p.Item1, p.Item2), false));

        public static Brep CreateFromOffsetFace(BrepFace face, double offsetDistance, double offsetTolerance, bool bothSides, bool createSolid)
        {
            if (face is null) return null;
            bool rev = face.OrientationIsReversed;
            var top = Offset(face.surface, offsetDistance, rev);
            var bottom = bothSides ? Offset(face.surface, -offsetDistance, rev) : face.surface.Copy();
            if (!createSolid) return bothSides ? Join(new[] { (bottom, !rev), (top, rev) }, offsetTolerance) : Join(new[] { (top, rev) }, offsetTolerance);
            var open = Enumerable.Range(0, 4).Where(side => !face.IsClosed(side % 2 == 0 ? 1 : 0));
            return Join(new[] { (bottom, !rev), (top, rev) }.Concat(Walls(bottom, top, open)), offsetTolerance).Outward();
        }

        public static Brep[] CreateOffsetBrep(Brep brep, double distance, bool solid, bool extend, double tolerance, out Brep[] outBlends, out Brep[] outWalls) =>
            CreateOffsetBrep(brep, distance, solid, extend, false, tolerance, out outBlends, out outWalls);

        /// <summary>Every face offset along its normal; a solid adds the original faces turned over and walls along the brep's naked edges.</summary>
        public static Brep[] CreateOffsetBrep(Brep brep, double distance, bool solid, bool extend, bool shrink, double tolerance, out Brep[] outBlends, out Brep[] outWalls)
        {
            outBlends = Array.Empty<Brep>();
            outWalls = Array.Empty<Brep>();
            if (brep is null || brep.faces.Count == 0) return null;
            var pieces = new List<(NurbsSurface, bool)>();
            var offsets = Offset(brep.faces.Select(f => (f.surface, f.OrientationIsReversed)).ToList(), distance, Math.Max(tolerance, 1e-9));
            foreach (var f in brep.faces)
            {
                var offset = offsets[f.FaceIndex];
                pieces.Add((offset, f.OrientationIsReversed));
                if (!solid) continue;
                pieces.Add((f.surface.Copy(), !f.OrientationIsReversed));
                var naked = f.OuterLoop.trims.Select((t, side) => (t, side)).Where(p => p.t.Edge?.Valence == EdgeAdjacency.Naked).Select(p => p.side);
                pieces.AddRange(Walls(f.surface, offset, naked));
            }
            var result = Join(pieces, tolerance);
            return new[] { solid && !brep.IsSolid ? result.Outward() : result };
        }

        public static Brep[] CreateBooleanUnion(IEnumerable<Brep> breps, double tolerance) => Boolean(breps.SelectMany(b => b.faces.Select(f => (f, false))), tolerance);

        public static Brep[] CreateBooleanDifference(Brep firstBrep, Brep secondBrep, double tolerance) =>
            Boolean(firstBrep.faces.Select(f => (f, false)).Concat(secondBrep.faces.Select(f => (f, true))), tolerance);

        // Faces that cover the same place on both sides are inside the result and dropped; the rest are joined.
        private static Brep[] Boolean(IEnumerable<(BrepFace face, bool flip)> all, double tolerance)
        {
            var list = all.ToList();
            var keep = Enumerable.Repeat(true, list.Count).ToArray();
            Point3d[] Key(BrepFace f) { var du = f.Domain(0); var dv = f.Domain(1); return new[] { 0.0, 0.5, 1.0 }.SelectMany(a => new[] { 0.0, 0.5, 1.0 }.Select(b => f.PointAt(du.ParameterAt(a), dv.ParameterAt(b)))).ToArray(); }
            var keys = list.Select(p => Key(p.face)).ToList();
            bool Same(Point3d[] a, Point3d[] b) => a.All(p => b.Any(q => q.DistanceTo(p) <= tolerance)) && b.All(p => a.Any(q => q.DistanceTo(p) <= tolerance));
            for (int i = 0; i < list.Count; i++)
                for (int j = i + 1; j < list.Count && keep[i]; j++)
                    if (keep[j] && Same(keys[i], keys[j])) keep[i] = keep[j] = false;
            var result = Join(list.Where((p, i) => keep[i]).Select(p => (p.face.surface.Copy(), p.face.OrientationIsReversed ^ p.flip)), tolerance);
            return result is null ? Array.Empty<Brep>() : new[] { result };
        }

        /// <summary>Moves a face, and the control points of other faces that sit on its control points, so that its neighbours stretch to follow it.</summary>
        public Brep PushPullExtend(int faceIndex, Transform xform, double tolerance)
        {
            if (faceIndex < 0 || faceIndex >= faces.Count) return null;
            var moving = faces[faceIndex].surface.cv.Cast<Point3d>().ToList();
            var pieces = faces.Select((f, i) =>
            {
                var s = f.surface.Copy();
                for (int a = 0; a < s.cv.GetLength(0); a++)
                    for (int b = 0; b < s.cv.GetLength(1); b++)
                        if (i == faceIndex || moving.Any(p => p.DistanceTo(s.cv[a, b]) <= tolerance)) s.cv[a, b] = xform * s.cv[a, b];
                return (s, f.OrientationIsReversed);
            });
            var result = Join(pieces, tolerance);
            return result != null && result.IsValid && result.edges.Count == edges.Count ? result : null;
        }

        /// <summary>Each listed face becomes a panel inset by distance (measured along its middle iso-curves) and eight frame patches around it.</summary>
        public Brep InsetFaces(IEnumerable<int> faceIndices, double distance, bool loose, bool ignoreSeams, bool creaseCorners, double tolerance, double angleTolerance)
        {
            var inset = new HashSet<int>(faceIndices);
            var pieces = new List<(NurbsSurface, bool)>();
            foreach (var f in faces)
            {
                if (!inset.Contains(f.FaceIndex)) { pieces.Add((f.surface.Copy(), f.OrientationIsReversed)); continue; }
                Interval du = f.Domain(0), dv = f.Domain(1);
                double[] Cuts(Curve iso, Interval d)
                {
                    double length = iso.GetLength();
                    if (!(2 * distance < length) || !iso.LengthParameter(distance, out var a) || !iso.LengthParameter(length - distance, out var b)) return null;
                    return new[] { d.T0, a, b, d.T1 };
                }
                var us = Cuts(f.IsoCurve(0, dv.Mid), du);
                var vs = Cuts(f.IsoCurve(1, du.Mid), dv);
                if (us is null || vs is null) return null;
                for (int i = 0; i < 3; i++)
                    for (int j = 0; j < 3; j++)
                        pieces.Add((f.Trim(new Interval(us[i], us[i + 1]), new Interval(vs[j], vs[j + 1])).Shape, f.OrientationIsReversed));
            }
            return Join(pieces, tolerance);
        }

        /// <summary>Nothing is left unused in these breps.</summary>
        public bool Compact() => true;
    }

    public partial class BrepFace
    {
        /// <summary>The face cut along the cutters that run along its iso-curves (others are ignored); null when nothing cuts it.</summary>
        public Brep Split(IEnumerable<Curve> curves, double tolerance)
        {
            Interval du = Domain(0), dv = Domain(1);
            var us = new SortedSet<double> { du.T0, du.T1 };
            var vs = new SortedSet<double> { dv.T0, dv.T1 };
            foreach (var c in curves)
            {
                var ends = new[] { c.PointAtStart, c.PointAt(c.Domain.Mid), c.PointAtEnd }.Select(p => ClosestUV(p, tolerance)).ToArray();
                if (ends.Any(e => e is null)) continue;
                if (ends.All(e => Math.Abs(e.Value.u - ends[0].Value.u) <= 1e-9 * du.Length) && ends[0].Value.u > du.T0 && ends[0].Value.u < du.T1) us.Add(ends[0].Value.u);
                else if (ends.All(e => Math.Abs(e.Value.v - ends[0].Value.v) <= 1e-9 * dv.Length) && ends[0].Value.v > dv.T0 && ends[0].Value.v < dv.T1) vs.Add(ends[0].Value.v);
            }
            if (us.Count == 2 && vs.Count == 2) return null;
            var u = us.ToList(); var v = vs.ToList();
            var brep = new Brep { joinTolerance = Math.Max(tolerance, 1e-9) };
            for (int i = 0; i + 1 < u.Count; i++)
                for (int j = 0; j + 1 < v.Count; j++) brep.AddFace(Trim(new Interval(u[i], u[i + 1]), new Interval(v[j], v[j + 1])).Shape, OrientationIsReversed);
            return brep;
        }

        // The parameters of the point on the face nearest to p (grid search, then Newton), or null when it is farther than tolerance.
        private (double u, double v)? ClosestUV(Point3d p, double tolerance)
        {
            Interval du = Domain(0), dv = Domain(1);
            double bu = du.T0, bv = dv.T0, best = double.MaxValue;
            for (int i = 0; i <= 16; i++)
                for (int j = 0; j <= 16; j++)
                {
                    double u = du.ParameterAt(i / 16.0), v = dv.ParameterAt(j / 16.0), d = PointAt(u, v).DistanceTo(p);
                    if (d < best) { best = d; bu = u; bv = v; }
                }
            for (int k = 0; k < 20; k++)
            {
                var d = surface.Derivatives(bu, bv, 2);
                var r = d[0] - new Vector3d(p);
                double gu = d[1] * r, gv = d[2] * r, a = d[1] * d[1] + d[3] * r, b = d[1] * d[2] + d[4] * r, c = d[2] * d[2] + d[5] * r, det = a * c - b * b;
                if (!(Math.Abs(det) > 0)) break;
                bu = Math.Max(du.Min, Math.Min(du.Max, bu - (c * gu - b * gv) / det));
                bv = Math.Max(dv.Min, Math.Min(dv.Max, bv - (a * gv - b * gu) / det));
            }
            return PointAt(bu, bv).DistanceTo(p) <= Math.Max(tolerance, 1e-9) ? (bu, bv) : null;
        }
    }
}
