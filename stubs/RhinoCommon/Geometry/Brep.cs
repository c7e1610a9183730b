// Stand-in for RhinoCommon's Brep and its faces, edges, trims and loops: a brep is a set of untrimmed NURBS faces, each with one outer loop of four trims (the sides of its
// parameter rectangle); sides that meet in space share one edge (seams, joins), collapsed sides have a trim without an edge. Joining only shares coincident edges; no CAD kernel.
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public enum BrepLoopType { Unknown = 0, Outer = 1, Inner = 2, Slit = 3, CurveOnSurface = 4, PointOnSurface = 5 }
    public enum EdgeAdjacency { None = 0, Naked = 1, Interior = 2, NonManifold = 3 }

    public partial class Brep
    {
        internal readonly List<BrepFace> faces = new();
        internal readonly List<BrepEdge> edges = new();
        internal readonly List<BrepTrim> trims = new();
        internal readonly List<BrepLoop> loops = new();
        internal double joinTolerance = -1;

        public BrepFaceList Faces => new(this);
        public BrepEdgeList Edges => new(edges);
        public BrepTrimList Trims => new(trims);
        public BrepLoopList Loops => new(loops);

        public static Brep CreateFromSurface(Surface surface)
        {
            if (surface is null || !surface.IsValid) return null;
            var brep = new Brep();
            brep.AddFace(surface.Shape.Copy(), surface is BrepFace f && f.OrientationIsReversed);
            return brep;
        }

        /// <summary>All faces of all breps in one brep, with the edges that coincide within tolerance shared; null when nothing was joined.</summary>
        public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance)
        {
            // Every face of every input goes into one brep, even when the pieces share no edge,
            // unlike Rhino, which keeps pieces that cannot be joined as separate breps in the
            // returned array.
            var brep = new Brep { joinTolerance = tolerance };
            foreach (var b in brepsToJoin)
                if (b != null) foreach (var f in b.faces) brep.AddFace(f.surface.Copy(), f.OrientationIsReversed);
            return brep.faces.Count == 0 ? null : new[] { brep };
        }

        public static Brep TryConvertBrep(GeometryBase geometry) => geometry switch
        {
            Brep b => b.DuplicateBrep(),
            Extrusion e => e.ToBrep(),
            Surface s => CreateFromSurface(s),
            _ => null,
        };

        internal BrepFace AddFace(NurbsSurface surface, bool reversed)
        {
            var face = new BrepFace(this, surface, faces.Count) { OrientationIsReversed = reversed };
            faces.Add(face);
            var loop = new BrepLoop(face, loops.Count, BrepLoopType.Outer);
            loops.Add(loop);
            face.loops.Add(loop);
            Interval du = face.Domain(0), dv = face.Domain(1);
            var corners = new[] { (du.T0, dv.T0), (du.T1, dv.T0), (du.T1, dv.T1), (du.T0, dv.T1) };
            double size = Math.Max(1, face.GetBoundingBox(false).Diagonal.Length);
            double tol = joinTolerance > 0 ? joinTolerance : 1e-9 * size;
            for (int side = 0; side < 4; side++)
            {
                var (a, b) = (corners[side], corners[(side + 1) % 4]);
                var curve2d = NurbsCurve.ThroughPoints(new[] { new Point3d(a.Item1, a.Item2, 0), new Point3d(b.Item1, b.Item2, 0) });
                var trim = new BrepTrim(loop, curve2d, trims.Count);
                trims.Add(trim);
                loop.trims.Add(trim);
                // the side in space, running the way the loop does
                var iso = (NurbsCurve)(side % 2 == 0 ? face.IsoCurve(0, a.Item2) : face.IsoCurve(1, a.Item1));
                if (side >= 2) iso.Reverse();
                if (iso.GetLength() <= tol) continue;
                var edge = edges.FirstOrDefault(e => Same(e, iso, tol));
                if (edge is null) { edge = new BrepEdge(this, iso, edges.Count); edges.Add(edge); }
                trim.Edge = edge;
                edge.trims.Add(trim);
            }
            return face;
        }

        private static bool Same(Curve e, Curve c, double tol)
        {
            Point3d a = e.PointAtStart, b = e.PointAtEnd, m = e.PointAt(e.Domain.Mid);
            bool ends = (a.DistanceTo(c.PointAtStart) <= tol && b.DistanceTo(c.PointAtEnd) <= tol) || (a.DistanceTo(c.PointAtEnd) <= tol && b.DistanceTo(c.PointAtStart) <= tol);
            return ends && c.ClosestPoint(m, out var t) && c.PointAt(t).DistanceTo(m) <= tol;
        }

        public Brep DuplicateBrep()
        {
            var copy = new Brep { joinTolerance = joinTolerance };
            foreach (var f in faces) copy.AddFace(f.surface.Copy(), f.OrientationIsReversed);
            return copy;
        }

        public override GeometryBase Duplicate() => DuplicateBrep();
        protected override bool ContentEquals(GeometryBase other) => ((Brep)other).faces.Count == faces.Count && ((Brep)other).DataCRC(0) == DataCRC(0);
        public override bool IsValid => faces.Count > 0 && faces.All(f => f.IsValid);
        public bool IsSolid => edges.Count > 0 && edges.All(e => e.Valence == EdgeAdjacency.Interior);

        public override bool Transform(Transform xform)
        {
            foreach (var f in faces) f.Transform(xform);
            foreach (var e in edges) e.Transform(xform);
            return true;
        }

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(faces.SelectMany(f => f.BoxPoints(accurate)));

        /// <summary>A checksum of the faces' control points and weights, continuing from currentRemainder.</summary>
        public uint DataCRC(uint currentRemainder)
        {
            // This is an FNV-1a style hash of the control points, weights and knots, not the CRC
            // that Rhino computes, so its values do not match Rhino's.
            uint h = currentRemainder ^ 2166136261;
            void Mix(double d) { ulong bits = (ulong)BitConverter.DoubleToInt64Bits(d); for (int i = 0; i < 8; i++) { h ^= (byte)(bits >> (8 * i)); h *= 16777619; } }
            foreach (var f in faces)
            {
                var s = f.surface;
                foreach (var k in s.knotsU.Concat(s.knotsV)) Mix(k);
                for (int i = 0; i < s.cv.GetLength(0); i++) for (int j = 0; j < s.cv.GetLength(1); j++) { Mix(s.cv[i, j].X); Mix(s.cv[i, j].Y); Mix(s.cv[i, j].Z); Mix(s.W(i, j)); }
                Mix(f.OrientationIsReversed ? 1 : 0);
            }
            return h;
        }
    }

    public partial class BrepFace
    {
        internal NurbsSurface surface;
        internal readonly List<BrepLoop> loops = new();

        internal BrepFace(Brep brep, NurbsSurface surface, int index) { Brep = brep; this.surface = surface; FaceIndex = index; }

        internal override NurbsSurface Shape => surface;
        public Brep Brep { get; }
        public int FaceIndex { get; internal set; }
        public bool OrientationIsReversed { get; set; }
        public bool IsSurface => loops.Count == 1;
        public BrepLoopList Loops => new(loops);
        public BrepLoop OuterLoop => loops.FirstOrDefault(l => l.LoopType == BrepLoopType.Outer);
        public Surface UnderlyingSurface() => surface;
        public Surface DuplicateSurface() => surface.Copy();
        /// <summary>
        /// duplicateMeshes is ignored in this stub because its faces keep no render meshes, whereas
        /// in Rhino true also copies the face's meshes.
        /// </summary>
        public Brep DuplicateFace(bool duplicateMeshes) => Brep.CreateFromSurface(this);
    }

    public partial class BrepEdge
    {
        internal NurbsCurve curve;
        internal readonly List<BrepTrim> trims = new();
        internal BrepEdge(Brep brep, NurbsCurve curve, int index) { Brep = brep; this.curve = curve; EdgeIndex = index; }
        internal override NurbsCurve Shape => curve;
        public Brep Brep { get; }
        public int EdgeIndex { get; }
        public EdgeAdjacency Valence => trims.Count switch { 0 => EdgeAdjacency.None, 1 => EdgeAdjacency.Naked, 2 => EdgeAdjacency.Interior, _ => EdgeAdjacency.NonManifold };
        public override Curve DuplicateCurve() => curve.Copy();
    }

    public partial class BrepTrim
    {
        internal NurbsCurve curve2d;
        internal BrepTrim(BrepLoop loop, NurbsCurve curve, int index) { Loop = loop; curve2d = curve; TrimIndex = index; }
        internal override NurbsCurve Shape => curve2d;
        public BrepLoop Loop { get; }
        public BrepFace Face => Loop.Face;
        public BrepEdge Edge { get; internal set; }
        public int TrimIndex { get; }
        public override Curve DuplicateCurve() => curve2d.Copy();
    }

    public partial class BrepLoop
    {
        internal readonly List<BrepTrim> trims = new();
        internal BrepLoop(BrepFace face, int index, BrepLoopType type) { Face = face; LoopIndex = index; LoopType = type; }
        public BrepFace Face { get; }
        public int LoopIndex { get; }
        public BrepLoopType LoopType { get; }
        public BrepTrimList Trims => new(trims);

        /// <summary>The loop in the face's parameter space (z = 0), its trims joined end to end.</summary>
        public Curve To2dCurve() => Join(trims.Select(t => (Curve)t));

        private static Curve Join(IEnumerable<Curve> parts)
        {
            var points = new List<Point3d>();
            foreach (var c in parts)
            {
                var pts = c.Shape.order == 2 ? c.Shape.cv : c.Samples(16).Select(c.PointAt).ToArray();
                foreach (var p in pts) if (points.Count == 0 || points[^1].DistanceTo(p) > 0) points.Add(p);
            }
            return points.Count < 2 ? null : new PolylineCurve(points);
        }
    }
}

namespace Rhino.Geometry.Collections
{
    public partial class BrepFaceList : IEnumerable<BrepFace>
    {
        private readonly Brep brep;
        internal BrepFaceList(Brep brep) { this.brep = brep; }
        public int Count => brep.faces.Count;
        public BrepFace this[int index] => brep.faces[index];
        public IEnumerator<BrepFace> GetEnumerator() => brep.faces.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Takes the face out of this brep and hands it back as a brep of its own; the remaining faces are rebuilt.</summary>
        public Brep ExtractFace(int faceIndex)
        {
            var face = brep.faces[faceIndex];
            var result = Brep.CreateFromSurface(face);
            var rest = brep.faces.Where(f => f != face).ToList();
            brep.faces.Clear(); brep.edges.Clear(); brep.trims.Clear(); brep.loops.Clear();
            foreach (var f in rest) brep.AddFace(f.surface, f.OrientationIsReversed);
            return result;
        }
    }

    public partial class BrepEdgeList : IEnumerable<BrepEdge>
    {
        private readonly List<BrepEdge> items;
        internal BrepEdgeList(List<BrepEdge> items) { this.items = items; }
        public int Count => items.Count;
        public BrepEdge this[int index] => items[index];
        public IEnumerator<BrepEdge> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class BrepTrimList : IEnumerable<BrepTrim>
    {
        private readonly List<BrepTrim> items;
        internal BrepTrimList(List<BrepTrim> items) { this.items = items; }
        public int Count => items.Count;
        public BrepTrim this[int index] => items[index];
        public IEnumerator<BrepTrim> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class BrepLoopList : IEnumerable<BrepLoop>
    {
        private readonly List<BrepLoop> items;
        internal BrepLoopList(List<BrepLoop> items) { this.items = items; }
        public int Count => items.Count;
        public BrepLoop this[int index] => items[index];
        public IEnumerator<BrepLoop> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
