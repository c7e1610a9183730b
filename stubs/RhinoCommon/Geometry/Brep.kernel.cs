// Stand-in for Rhino's brep kernel operations (offset, push-pull, boolean, inset, split) on breps of untrimmed NURBS faces: nothing is intersected. Approximated: an offset moves each control point along
// the face normal at its Greville point (a point that faces share moves to where their offset planes meet: corners stay sharp and joined, whatever extend asks); a solid offset adds
// the faces reversed and ruled walls along the open edges; push-pull moves the face and every control point of the other faces that sits on it; a boolean
// joins the faces of its inputs, dropping pairs that coincide; inset cuts each face into a 3x3 grid of iso-patches the distance in from its sides (loose, seams,
// corners and angle tolerance are not looked at); split cuts along the cutters that are iso-curves of the face and ignores the others.
namespace Rhino.Geometry
{
    public partial class Brep
    {
        public static Brep[] CreateOffsetBrep(Brep brep, double distance, bool solid, bool extend, double tolerance, out Brep[] outBlends, out Brep[] outWalls) =>
            CreateOffsetBrep(brep, distance, solid, extend, false, tolerance, out outBlends, out outWalls);

        public static Brep[] CreateOffsetBrep(Brep brep, double distance, bool solid, bool extend, bool shrink, double tolerance, out Brep[] outBlends, out Brep[] outWalls)
        {
            outBlends = Array.Empty<Brep>();
            outWalls = Array.Empty<Brep>();
            return brep == null || brep.faces.Count == 0 ? null : new[] { Offset(brep.faces, distance, solid, tolerance) };
        }

        /// <summary>The face offset by offsetDistance; with createSolid, closed with the face itself and side walls. bothSides starts from the face moved back by the distance.</summary>
        public static Brep CreateFromOffsetFace(BrepFace face, double offsetDistance, double offsetTolerance, bool bothSides, bool createSolid)
        {
            if (face == null) return null;
            if (bothSides) return CreateFromOffsetFace(Offset(new[] { face }, -offsetDistance, false, offsetTolerance).faces[0], 2 * offsetDistance, offsetTolerance, false, createSolid);
            return Offset(new[] { face }, offsetDistance, createSolid, offsetTolerance);
        }

        private static Brep Offset(IReadOnlyList<BrepFace> faces, double distance, bool solid, double tolerance)
        {
            // Every control point, grouped with those that coincide, and the distinct face normals at their Greville points.
            var groups = new List<(Point3d Point, List<Vector3d> Normals)>();
            var slot = new int[faces.Count][,];
            for (int f = 0; f < faces.Count; f++)
            {
                var s = faces[f].surface;
                slot[f] = new int[s.cv.GetLength(0), s.cv.GetLength(1)];
                for (int i = 0; i < s.cv.GetLength(0); i++)
                    for (int j = 0; j < s.cv.GetLength(1); j++)
                    {
                        var n = s.NormalAt(Greville(s.knotsU, s.orderU, i), Greville(s.knotsV, s.orderV, j)) * (faces[f].OrientationIsReversed ? -1 : 1);
                        int g = groups.FindIndex(x => x.Point.DistanceTo(s.cv[i, j]) <= tolerance);
                        if (g < 0) { g = groups.Count; groups.Add((s.cv[i, j], new List<Vector3d>())); }
                        if (!groups[g].Normals.Any(m => m * n > 1 - 1e-10)) groups[g].Normals.Add(n);
                        slot[f][i, j] = g;
                    }
            }
            var moves = groups.Select(x => Move(x.Normals, distance)).ToArray();
            var result = new Brep { joinTolerance = tolerance };
            var set = new HashSet<BrepFace>(faces);
            for (int f = 0; f < faces.Count; f++)
            {
                var face = faces[f];
                var offset = face.surface.Copy();
                for (int i = 0; i < offset.cv.GetLength(0); i++)
                    for (int j = 0; j < offset.cv.GetLength(1); j++) offset.cv[i, j] += moves[slot[f][i, j]];
                result.AddFace(offset, face.OrientationIsReversed ^ (solid && distance < 0));
                if (!solid) continue;
                result.AddFace(face.surface.Copy(), face.OrientationIsReversed ^ (distance > 0));
                Interval du = face.Domain(0), dv = face.Domain(1);
                var middle = face.PointAt(du.Mid, dv.Mid);
                var trims = face.OuterLoop.trims;
                for (int side = 0; side < trims.Count; side++)
                {
                    // A wall along each edge that no other offset face shares.
                    var edge = trims[side].Edge;
                    if (edge == null || edge.trims.Any(t => t != trims[side] && set.Contains(t.Face))) continue;
                    Curve Side(Surface s) => side % 2 == 0 ? s.IsoCurve(0, side == 0 ? dv.T0 : dv.T1) : s.IsoCurve(1, side == 1 ? du.T1 : du.T0);
                    var wall = Ruled((NurbsCurve)Side(face.surface), (NurbsCurve)Side(offset));
                    var w0 = wall.Domain(0).Mid;
                    var outward = wall.PointAt(w0, 0.5) - middle;
                    result.AddFace(wall, wall.NormalAt(w0, 0.5) * outward < 0);
                }
            }
            return result;
        }

        private static double Greville(double[] knots, int order, int index)
        {
            double sum = 0;
            for (int k = index; k < index + order - 1; k++) sum += knots[k];
            return sum / (order - 1);
        }

        // The move that puts a point the distance away from every plane through it with these unit normals (least squares past three).
        private static Vector3d Move(List<Vector3d> normals, double distance)
        {
            if (normals.Count == 1) return normals[0] * distance;
            Vector3d a = normals[0], b = normals[1];
            if (normals.Count > 2)
            {
                Vector3d c0 = default, c1 = default, c2 = default, r = default;
                foreach (var n in normals) { c0 += n * n.X; c1 += n * n.Y; c2 += n * n.Z; r += n * distance; }
                double det = c0 * Vector3d.CrossProduct(c1, c2);
                if (Math.Abs(det) > 1e-9)
                    return new Vector3d(r * Vector3d.CrossProduct(c1, c2), c0 * Vector3d.CrossProduct(r, c2), c0 * Vector3d.CrossProduct(c1, r)) / det;
            }
            return 1 + a * b < 1e-9 ? a * distance : (a + b) * (distance / (1 + a * b));
        }

        private static NurbsSurface Ruled(NurbsCurve a, NurbsCurve b)
        {
            int n = a.cv.Length;
            var points = new Point3d[n, 2];
            var weights = a.weights == null ? null : new double[n, 2];
            for (int i = 0; i < n; i++)
            {
                points[i, 0] = a.cv[i];
                points[i, 1] = b.cv[i];
                if (weights != null) { weights[i, 0] = a.weights[i]; weights[i, 1] = b.weights[i]; }
            }
            return new NurbsSurface(a.order, 2, (double[])a.knots.Clone(), new double[] { 0, 1 }, points, weights);
        }

        /// <summary>The brep with the face moved by the transform, and with it every control point of the other faces that sits on the face.</summary>
        public Brep PushPullExtend(int faceIndex, Transform transform, double tolerance)
        {
            if (faceIndex < 0 || faceIndex >= faces.Count) return null;
            var moved = faces[faceIndex].surface.cv.Cast<Point3d>().ToList();
            var result = new Brep { joinTolerance = tolerance };
            foreach (var face in faces)
            {
                var s = face.surface.Copy();
                for (int i = 0; i < s.cv.GetLength(0); i++)
                    for (int j = 0; j < s.cv.GetLength(1); j++)
                        if (face.FaceIndex == faceIndex || moved.Any(p => p.DistanceTo(s.cv[i, j]) <= tolerance)) s.cv[i, j] = NurbsMath.Apply(transform, s.cv[i, j]);
                result.AddFace(s, face.OrientationIsReversed);
            }
            return result;
        }

        public static Brep[] CreateBooleanUnion(IEnumerable<Brep> breps, double tolerance) => Combine(breps, false, tolerance);
        public static Brep[] CreateBooleanDifference(Brep firstBrep, Brep secondBrep, double tolerance) => Combine(new[] { firstBrep, secondBrep }, true, tolerance);

        // The faces of all breps (those after the first reversed when subtracting) in one brep, less every face that coincides with a face of another brep.
        private static Brep[] Combine(IEnumerable<Brep> breps, bool subtract, double tolerance)
        {
            var parts = breps.Where(b => b != null).SelectMany((b, k) => b.faces.Select(f => (Face: f, Reversed: f.OrientationIsReversed ^ (subtract && k > 0)))).ToList();
            var kept = parts.Where(p => !parts.Any(q => q.Face.Brep != p.Face.Brep && Corners(q.Face).All(c => Corners(p.Face).Any(d => d.DistanceTo(c) <= tolerance)))).ToList();
            if (kept.Count == 0) return null;
            var result = new Brep { joinTolerance = tolerance };
            foreach (var (face, reversed) in kept) result.AddFace(face.surface.Copy(), reversed);
            return new[] { result };
        }

        private static IEnumerable<Point3d> Corners(BrepFace face)
        {
            Interval du = face.Domain(0), dv = face.Domain(1);
            return new[] { (du.T0, dv.T0), (du.T1, dv.T0), (du.T1, dv.T1), (du.T0, dv.T1), (du.Mid, dv.Mid) }.Select(p => face.PointAt(p.Item1, p.Item2));
        }

        /// <summary>Each chosen face cut into a panel the distance in from its sides (measured along its middle iso-curves) and the eight pieces around it.</summary>
        public Brep InsetFaces(IEnumerable<int> faceIndices, double distance, bool loose, bool ignoreSeams, bool creaseCorners, double tolerance, double angleTolerance)
        {
            var chosen = new HashSet<int>(faceIndices);
            var result = new Brep { joinTolerance = tolerance };
            foreach (var face in faces)
            {
                if (!chosen.Contains(face.FaceIndex)) { result.AddFace(face.surface.Copy(), face.OrientationIsReversed); continue; }
                Interval du = face.Domain(0), dv = face.Domain(1);
                if (!Inset(face.IsoCurve(0, dv.Mid), distance, out var u) || !Inset(face.IsoCurve(1, du.Mid), distance, out var v)) return null;
                double[] us = { du.T0, u.T0, u.T1, du.T1 }, vs = { dv.T0, v.T0, v.T1, dv.T1 };
                for (int i = 0; i < 3; i++)
                    for (int j = 0; j < 3; j++) result.AddFace(face.Trim(new Interval(us[i], us[i + 1]), new Interval(vs[j], vs[j + 1])).Shape, face.OrientationIsReversed);
            }
            return result;
        }

        private static bool Inset(Curve iso, double distance, out Interval inner)
        {
            inner = iso.Domain;
            double length = iso.GetLength(), start = 0, end = 0;
            if (!(2 * distance < length) || !iso.LengthParameter(distance, out start) || !iso.LengthParameter(length - distance, out end)) return false;
            inner = new Interval(start, end);
            return inner.IsIncreasing;
        }

        /// <summary>Faces, edges, trims and loops are kept without gaps here, so there is nothing to remove.</summary>
        public bool Compact() => true;
    }

    public partial class BrepFace
    {
        /// <summary>The face cut along the cutters that are its iso-curves, one face per cell, the pieces joined.</summary>
        public Brep Split(IEnumerable<Curve> curves, double tolerance)
        {
            Interval du = Domain(0), dv = Domain(1);
            var cuts = new[] { new SortedSet<double> { du.T0, du.T1 }, new SortedSet<double> { dv.T0, dv.T1 } };
            foreach (var curve in curves)
                for (int direction = 0; direction < 2 && curve != null; direction++)
                    if (IsoParameter(curve, direction, tolerance) is double t) { cuts[direction].Add(t); break; }
            var result = new Brep { joinTolerance = tolerance };
            double[] us = cuts[0].ToArray(), vs = cuts[1].ToArray();
            for (int i = 0; i + 1 < us.Length; i++)
                for (int j = 0; j + 1 < vs.Length; j++)
                    if (Trim(new Interval(us[i], us[i + 1]), new Interval(vs[j], vs[j + 1])) is Surface piece) result.AddFace(piece.Shape, OrientationIsReversed);
            return result;
        }

        // The parameter at which the cutter is this face's iso-curve: a constant u for direction 0 (found where it crosses the v = min side), a constant v for 1.
        private double? IsoParameter(Curve cutter, int direction, double tolerance)
        {
            var side = direction == 0 ? IsoCurve(0, Domain(1).T0) : IsoCurve(1, Domain(0).T0);
            var along = new[] { cutter.PointAtStart, cutter.PointAt(cutter.Domain.Mid), cutter.PointAtEnd };
            foreach (var end in new[] { along[0], along[2] })
            {
                side.ClosestPoint(end, out double t);
                var iso = IsoCurve(1 - direction, t);
                if (along.All(p => iso.ClosestPoint(p, out double s) && iso.PointAt(s).DistanceTo(p) <= tolerance)) return t;
            }
            return null;
        }
    }
}
