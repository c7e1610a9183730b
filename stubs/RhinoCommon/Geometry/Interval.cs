// Stand-in for RhinoCommon's Interval, BoundingBox, Box and Rectangle3d: plain domain and box math.
namespace Rhino.Geometry
{
    public partial struct Interval : IEquatable<Interval>
    {
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
        public Interval(Interval other) : this(other.T0, other.T1) { }
        public double T0 { get; set; }
        public double T1 { get; set; }
        public static Interval Unset => new Interval(RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public double this[int i] { get => i == 0 ? T0 : T1; set { if (i == 0) T0 = value; else T1 = value; } }
        public double Min => Math.Min(T0, T1);
        public double Max => Math.Max(T0, T1);
        public double Mid => T0 == T1 ? T0 : 0.5 * (T0 + T1);
        public double Length => T1 - T0;
        public bool IsValid => RhinoMath.IsValidDouble(T0) && RhinoMath.IsValidDouble(T1);
        public bool IsIncreasing => IsValid && T0 < T1;
        public bool IsSingleton => IsValid && T0 == T1;
        /// <summary>
        /// This stub does not check the argument; RhinoCommon returns RhinoMath.UnsetValue when the
        /// normalized parameter is not a valid double.
        /// </summary>
        public double ParameterAt(double normalizedParameter) => (1 - normalizedParameter) * T0 + normalizedParameter * T1;
        public void Swap() { (T0, T1) = (T1, T0); }
        public void Reverse() { (T0, T1) = (-T1, -T0); }
        public void Grow(double value) { if (T0 > T1) Swap(); if (value < T0) T0 = value; if (value > T1) T1 = value; }
        public static Interval Union(Interval a, Interval b) => new Interval(Math.Min(a.Min, b.Min), Math.Max(a.Max, b.Max));
        public static bool operator ==(Interval a, Interval b) => a.T0 == b.T0 && a.T1 == b.T1;
        public static bool operator !=(Interval a, Interval b) => !(a == b);
        public bool Equals(Interval other) => this == other;
        public override bool Equals(object obj) => obj is Interval i && this == i;
        public override int GetHashCode() => HashCode.Combine(T0, T1);
        public override string ToString() => FormattableString.Invariant($"{T0} To {T1}");
    }

    public partial struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
        public BoundingBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ) : this(new Point3d(minX, minY, minZ), new Point3d(maxX, maxY, maxZ)) { }
        public BoundingBox(IEnumerable<Point3d> points) : this()
        {
            this = Empty;
            foreach (var p in points) Union(p);
        }
        public Point3d Min { get; set; }
        public Point3d Max { get; set; }
        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
        public static BoundingBox Unset => new BoundingBox(Point3d.Unset, Point3d.Unset);
        public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public Point3d Center => (Min + Max) * 0.5;
        public Vector3d Diagonal => Max - Min;
        public double Volume => IsValid ? Diagonal.X * Diagonal.Y * Diagonal.Z : 0;
        /// <summary>
        /// Corners come in bit order (bit 0 picks X, bit 1 picks Y, bit 2 picks Z), so index 2 is
        /// (Min.X, Max.Y, Min.Z) and index 3 is (Max.X, Max.Y, Min.Z). RhinoCommon instead runs
        /// each layer counter-clockwise, so its index 2 is (Max.X, Max.Y, Min.Z). RhinoCommon also
        /// returns null for an invalid box, where this stub still returns eight points.
        /// </summary>
        public Point3d[] GetCorners()
        {
            var c = new Point3d[8];
            for (int i = 0; i < 8; i++) c[i] = new Point3d((i & 1) == 0 ? Min.X : Max.X, (i & 2) == 0 ? Min.Y : Max.Y, (i & 4) == 0 ? Min.Z : Max.Z);
            return c;
        }
        public void Union(Point3d p)
        {
            if (!IsValid) { Min = p; Max = p; return; }
            Min = new Point3d(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z));
            Max = new Point3d(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z));
        }
        public void Union(BoundingBox other)
        {
            if (!other.IsValid) return;
            if (!IsValid) { this = other; return; }
            Union(other.Min); Union(other.Max);
        }
        public static BoundingBox Union(BoundingBox a, BoundingBox b) { a.Union(b); return a; }
        public bool Contains(Point3d p) => IsValid && p.X >= Min.X && p.X <= Max.X && p.Y >= Min.Y && p.Y <= Max.Y && p.Z >= Min.Z && p.Z <= Max.Z;
        public bool Contains(BoundingBox box) => Contains(box.Min) && Contains(box.Max);
        public void Inflate(double amount) => Inflate(amount, amount, amount);
        public void Inflate(double x, double y, double z) { Min -= new Vector3d(x, y, z); Max += new Vector3d(x, y, z); }
        public Point3d ClosestPoint(Point3d p) => new Point3d(Math.Clamp(p.X, Min.X, Max.X), Math.Clamp(p.Y, Min.Y, Max.Y), Math.Clamp(p.Z, Min.Z, Max.Z));
        public bool Transform(Transform xform)
        {
            if (!IsValid) return false;
            var corners = GetCorners();
            this = Empty;
            foreach (var c in corners) Union(xform * c);
            return true;
        }
        public override string ToString() => $"{Min} - {Max}";
    }

    public partial struct Box
    {
        public Box(Plane basePlane, Interval xSize, Interval ySize, Interval zSize) { Plane = basePlane; X = xSize; Y = ySize; Z = zSize; }
        public Box(BoundingBox bbox) : this(Plane.WorldXY, new Interval(bbox.Min.X, bbox.Max.X), new Interval(bbox.Min.Y, bbox.Max.Y), new Interval(bbox.Min.Z, bbox.Max.Z)) { }
        public Box(Plane basePlane, IEnumerable<Point3d> points) : this()
        {
            Plane = basePlane; X = Interval.Unset; Y = Interval.Unset; Z = Interval.Unset;
            bool first = true;
            foreach (var p in points)
            {
                basePlane.RemapToPlaneSpace(p, out var q);
                if (first) { X = new Interval(q.X, q.X); Y = new Interval(q.Y, q.Y); Z = new Interval(q.Z, q.Z); first = false; continue; }
                var x = X; x.Grow(q.X); X = x; var y = Y; y.Grow(q.Y); Y = y; var z = Z; z.Grow(q.Z); Z = z;
            }
        }
        public Plane Plane { get; set; }
        public Interval X { get; set; }
        public Interval Y { get; set; }
        public Interval Z { get; set; }
        public static Box Unset => new Box(Plane.Unset, Interval.Unset, Interval.Unset, Interval.Unset);
        public bool IsValid => Plane.IsValid && X.IsValid && Y.IsValid && Z.IsValid && X.Length != 0 && Y.Length != 0 && Z.Length != 0;
        public Point3d PointAt(double x, double y, double z) => Plane.PointAt(X.ParameterAt(x), Y.ParameterAt(y), Z.ParameterAt(z));
        public Point3d Center => PointAt(0.5, 0.5, 0.5);
        public double Volume => Math.Abs(X.Length * Y.Length * Z.Length);
        public Point3d[] GetCorners()
        {
            var c = new Point3d[8];
            for (int i = 0; i < 8; i++) c[i] = Plane.PointAt(((i + 1) & 2) == 0 ? X.Min : X.Max, (i & 2) == 0 ? Y.Min : Y.Max, i < 4 ? Z.Min : Z.Max);
            return c;
        }
        public BoundingBox BoundingBox => new BoundingBox(GetCorners());
        public bool Transform(Transform xform)
        {
            var origin = Plane.PointAt(X.Min, Y.Min, Z.Min);
            var ex = xform * Plane.PointAt(X.Max, Y.Min, Z.Min) - xform * origin;
            var ey = xform * Plane.PointAt(X.Min, Y.Max, Z.Min) - xform * origin;
            var ez = xform * Plane.PointAt(X.Min, Y.Min, Z.Max) - xform * origin;
            var plane = new Plane(xform * origin, ex, ey);
            this = new Box(plane, new Interval(0, ex.Length), new Interval(0, ey.Length), new Interval(0, ez * plane.ZAxis));
            return IsValid;
        }
    }

    public partial struct Rectangle3d
    {
        public Rectangle3d(Plane plane, double width, double height) : this(plane, new Interval(0, width), new Interval(0, height)) { }
        public Rectangle3d(Plane plane, Interval width, Interval height) { Plane = plane; X = width; Y = height; }
        public Rectangle3d(Plane plane, Point3d cornerA, Point3d cornerB) : this()
        {
            plane.ClosestParameter(cornerA, out double a0, out double a1);
            plane.ClosestParameter(cornerB, out double b0, out double b1);
            Plane = plane; X = new Interval(a0, b0); Y = new Interval(a1, b1);
        }
        public Plane Plane { get; set; }
        public Interval X { get; set; }
        public Interval Y { get; set; }
        public double Width => Math.Abs(X.Length);
        public double Height => Math.Abs(Y.Length);
        public bool IsValid => Plane.IsValid && X.IsValid && Y.IsValid;
        public Point3d Center => Plane.PointAt(X.Mid, Y.Mid);
        /// <summary>Corners counter-clockwise from (X.T0, Y.T0).</summary>
        public Point3d Corner(int index) => index switch
        {
            0 => Plane.PointAt(X.T0, Y.T0),
            1 => Plane.PointAt(X.T1, Y.T0),
            2 => Plane.PointAt(X.T1, Y.T1),
            _ => Plane.PointAt(X.T0, Y.T1),
        };
        public Polyline ToPolyline() => new Polyline(new[] { Corner(0), Corner(1), Corner(2), Corner(3), Corner(0) });
        /// <summary>The closed degree-1 NURBS curve through its corners.</summary>
        public NurbsCurve ToNurbsCurve() => NurbsCurve.ThroughPoints(new[] { Corner(0), Corner(1), Corner(2), Corner(3), Corner(0) }, 0, 1);
        public BoundingBox BoundingBox => new BoundingBox(new[] { Corner(0), Corner(1), Corner(2), Corner(3) });
    }
}
