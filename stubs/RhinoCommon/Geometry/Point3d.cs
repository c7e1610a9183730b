// Stand-in for RhinoCommon's point structs (Point3d, Point3f, Point2d, Point2f): plain coordinate math.
using System.Globalization;

namespace Rhino.Geometry
{
    public partial struct Point3d : IEquatable<Point3d>, IComparable<Point3d>
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(Point3f p) : this(p.X, p.Y, p.Z) { }
        public Point3d(Vector3d v) : this(v.X, v.Y, v.Z) { }
        public Point3d(Point3d p) : this(p.X, p.Y, p.Z) { }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
        /// <summary>
        /// Any index other than 0 or 1 reads or writes Z here, whereas RhinoCommon's Point3d
        /// indexer throws IndexOutOfRangeException for an index outside 0 to 2.
        /// </summary>
        public double this[int i] { get => i == 0 ? X : i == 1 ? Y : Z; set { if (i == 0) X = value; else if (i == 1) Y = value; else Z = value; } }
        public double DistanceTo(Point3d other) => (this - other).Length;
        public void Transform(Transform xform) => this = xform * this;
        public bool EpsilonEquals(Point3d other, double epsilon) => Math.Abs(X - other.X) <= epsilon && Math.Abs(Y - other.Y) <= epsilon && Math.Abs(Z - other.Z) <= epsilon;
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator +(Point3d p, Vector3f v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator +(Point3d a, Point3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator -(Point3d p) => new Point3d(-p.X, -p.Y, -p.Z);
        public static Point3d operator *(Point3d p, double t) => new Point3d(p.X * t, p.Y * t, p.Z * t);
        public static Point3d operator *(double t, Point3d p) => p * t;
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public static implicit operator Point3d(Point3f p) => new Point3d(p);
        public static explicit operator Vector3d(Point3d p) => new Vector3d(p.X, p.Y, p.Z);
        public static explicit operator Point3d(Vector3d v) => new Point3d(v);
        public bool Equals(Point3d other) => this == other;
        public override bool Equals(object obj) => obj is Point3d p && this == p;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public int CompareTo(Point3d other) => X != other.X ? X.CompareTo(other.X) : Y != other.Y ? Y.CompareTo(other.Y) : Z.CompareTo(other.Z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
    }

    public partial struct Point3f : IEquatable<Point3f>
    {
        public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public static Point3f Origin => new Point3f(0, 0, 0);
        /// <summary>
        /// Only finiteness is checked here, so RhinoMath.UnsetSingle counts as valid, whereas
        /// RhinoCommon's Point3f.IsValid also rejects that unset value.
        /// </summary>
        public bool IsValid => float.IsFinite(X) && float.IsFinite(Y) && float.IsFinite(Z);
        public double DistanceTo(Point3f other) => ((Point3d)this).DistanceTo(other);
        public void Transform(Transform xform) => this = (Point3f)(xform * (Point3d)this);
        public static explicit operator Point3f(Point3d p) => new Point3f((float)p.X, (float)p.Y, (float)p.Z);
        public static Point3f operator +(Point3f p, Vector3f v) => new Point3f(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Vector3f operator -(Point3f a, Point3f b) => new Vector3f(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static bool operator ==(Point3f a, Point3f b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3f a, Point3f b) => !(a == b);
        public bool Equals(Point3f other) => this == other;
        public override bool Equals(object obj) => obj is Point3f p && this == p;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => ((Point3d)this).ToString();
    }

    public partial struct Point2d : IEquatable<Point2d>
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
        public static Point2d Origin => new Point2d(0, 0);
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y);
        public double DistanceTo(Point2d other) => Math.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y));
        public static Point2d operator +(Point2d p, Vector2d v) => new Point2d(p.X + v.X, p.Y + v.Y);
        public static Point2d operator +(Point2d a, Point2d b) => new Point2d(a.X + b.X, a.Y + b.Y);
        public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Point2d operator *(Point2d p, double t) => new Point2d(p.X * t, p.Y * t);
        public static Point2d operator /(Point2d p, double t) => new Point2d(p.X / t, p.Y / t);
        public static bool operator ==(Point2d a, Point2d b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Point2d a, Point2d b) => !(a == b);
        public static implicit operator Point2d(Point2f p) => new Point2d(p.X, p.Y);
        public bool Equals(Point2d other) => this == other;
        public override bool Equals(object obj) => obj is Point2d p && this == p;
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", X, Y);
    }

    public partial struct Point2f
    {
        public Point2f(float x, float y) { X = x; Y = y; }
        public Point2f(double x, double y) : this((float)x, (float)y) { }
        public float X { get; set; }
        public float Y { get; set; }
        public static explicit operator Point2f(Point2d p) => new Point2f(p.X, p.Y);
        public override string ToString() => ((Point2d)this).ToString();
    }
}
