// Stand-in for RhinoCommon's Line and Polyline: straight segments and point chains, plain math.
namespace Rhino.Geometry
{
    public partial struct Line : IEquatable<Line>
    {
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        public Line(double x0, double y0, double z0, double x1, double y1, double z1) : this(new Point3d(x0, y0, z0), new Point3d(x1, y1, z1)) { }
        public Line(Point3d start, Vector3d span) : this(start, start + span) { }
        public Line(Point3d start, Vector3d direction, double length) : this()
        {
            var d = direction; d.Unitize();
            From = start; To = start + d * length;
        }
        public Point3d From { get; set; }
        public Point3d To { get; set; }
        public Vector3d Direction => To - From;
        public double Length => From.DistanceTo(To);
        public bool IsValid => From.IsValid && To.IsValid && From != To;
        public BoundingBox BoundingBox => new BoundingBox(new[] { From, To });
        public Point3d PointAt(double t) => From + (To - From) * t;
        public double ClosestParameter(Point3d point)
        {
            var d = Direction; double l2 = d.SquareLength;
            return l2 > 0 ? ((point - From) * d) / l2 : 0;
        }
        public Point3d ClosestPoint(Point3d point, bool limitToFiniteSegment)
        {
            double t = ClosestParameter(point);
            if (limitToFiniteSegment) t = Math.Clamp(t, 0, 1);
            return PointAt(t);
        }
        public double DistanceTo(Point3d point, bool limitToFiniteSegment) => point.DistanceTo(ClosestPoint(point, limitToFiniteSegment));
        public void Flip() { (From, To) = (To, From); }
        public bool Transform(Transform xform) { From = xform * From; To = xform * To; return true; }
        public static bool operator ==(Line a, Line b) => a.From == b.From && a.To == b.To;
        public static bool operator !=(Line a, Line b) => !(a == b);
        public bool Equals(Line other) => this == other;
        public override bool Equals(object obj) => obj is Line l && this == l;
        public override int GetHashCode() => HashCode.Combine(From, To);
    }

    /// <summary>A polyline is a list of points; closed when its first and last points coincide.</summary>
    public partial class Polyline : List<Point3d>
    {
        public Polyline() { }
        public Polyline(int initialCapacity) : base(initialCapacity) { }
        public Polyline(IEnumerable<Point3d> collection) : base(collection) { }
        /// <summary>
        /// Zero-length segments pass this check here, while RhinoCommon also counts a polyline with
        /// a zero-length segment as invalid.
        /// </summary>
        public bool IsValid => Count >= 2 && this.All(p => p.IsValid);
        /// <summary>
        /// A three-point chain whose ends coincide counts as closed here, while RhinoCommon treats
        /// any polyline with fewer than four points as open.
        /// </summary>
        public bool IsClosed => Count > 2 && this[0].DistanceTo(this[Count - 1]) <= RhinoMath.ZeroTolerance;
        public int SegmentCount => Math.Max(0, Count - 1);
        public Point3d First => this[0];
        public Point3d Last => this[Count - 1];
        public double Length { get { double l = 0; for (int i = 1; i < Count; i++) l += this[i - 1].DistanceTo(this[i]); return l; } }
        public Line SegmentAt(int index) => new Line(this[index], this[index + 1]);
        public Point3d PointAt(double t)
        {
            if (Count == 0) return Point3d.Unset;
            int i = (int)Math.Floor(t);
            if (i < 0) return this[0];
            if (i >= SegmentCount) return this[Count - 1];
            return SegmentAt(i).PointAt(t - i);
        }
        public double ClosestParameter(Point3d point)
        {
            if (Count < 2) return 0;
            double best = double.MaxValue, bestT = 0;
            for (int i = 0; i < SegmentCount; i++)
            {
                var s = SegmentAt(i);
                double t = Math.Clamp(s.ClosestParameter(point), 0, 1);
                double d = s.PointAt(t).DistanceTo(point);
                if (d < best) { best = d; bestT = i + t; }
            }
            return bestT;
        }
        public Point3d ClosestPoint(Point3d point) => PointAt(ClosestParameter(point));
        public BoundingBox BoundingBox => new BoundingBox(this);
        public Polyline Duplicate() => new Polyline(this);
        public bool Transform(Transform xform) { for (int i = 0; i < Count; i++) this[i] = xform * this[i]; return true; }
    }
}
