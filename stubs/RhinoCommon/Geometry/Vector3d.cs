// Stand-in for RhinoCommon's vector structs (Vector3d, Vector3f, Vector2d): plain vector math.
using System.Globalization;

namespace Rhino.Geometry
{
    public partial struct Vector3d : IEquatable<Vector3d>
    {
        /// <summary>
        /// Any index other than 0 or 1 reads and writes Z in this stub, so an index of 3 or -1
        /// gives Z; RhinoCommon throws IndexOutOfRangeException for an index outside 0 to 2.
        /// </summary>
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3d(Point3d p) : this(p.X, p.Y, p.Z) { }
        public Vector3d(Vector3f v) : this(v.X, v.Y, v.Z) { }
        public Vector3d(Vector3d v) : this(v.X, v.Y, v.Z) { }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public static Vector3d Zero => new Vector3d(0, 0, 0);
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public static Vector3d Unset => new Vector3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public double this[int i] { get => i == 0 ? X : i == 1 ? Y : Z; set { if (i == 0) X = value; else if (i == 1) Y = value; else Z = value; } }
        /// <summary>
        /// Squares the components directly, so X = 1e200 overflows to infinity here; RhinoCommon
        /// scales by the largest component first and returns a finite length for such a vector.
        /// </summary>
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double SquareLength => X * X + Y * Y + Z * Z;
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
        public bool IsZero => X == 0 && Y == 0 && Z == 0;
        public bool IsTiny(double tolerance = RhinoMath.ZeroTolerance) => Math.Abs(X) <= tolerance && Math.Abs(Y) <= tolerance && Math.Abs(Z) <= tolerance;
        public bool Unitize()
        {
            double length = Length;
            if (!(length > 0) || !IsValid) return false;
            X /= length; Y /= length; Z /= length;
            return true;
        }
        public bool Reverse() { X = -X; Y = -Y; Z = -Z; return true; }
        public void Transform(Transform xform) => this = xform * this;
        public bool PerpendicularTo(Vector3d other)
        {
            // A vector perpendicular to other, as Rhino's rule picks it: drop the smallest component.
            double ax = Math.Abs(other.X), ay = Math.Abs(other.Y), az = Math.Abs(other.Z);
            this = az <= ax && az <= ay ? new Vector3d(-other.Y, other.X, 0) : ay <= ax ? new Vector3d(-other.Z, 0, other.X) : new Vector3d(0, -other.Z, other.Y);
            return !IsZero;
        }
        public bool Rotate(double angle, Vector3d axis) { Transform(Geometry.Transform.Rotation(angle, axis, Point3d.Origin)); return true; }
        public static Vector3d CrossProduct(Vector3d a, Vector3d b) => new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static double Multiply(Vector3d a, Vector3d b) => a * b;
        public static Vector3d Multiply(Vector3d v, double t) => v * t;
        public static Vector3d Multiply(double t, Vector3d v) => v * t;
        public static double VectorAngle(Vector3d a, Vector3d b)
        {
            if (!a.Unitize() || !b.Unitize()) return RhinoMath.UnsetValue;
            return Math.Acos(Math.Max(-1.0, Math.Min(1.0, a * b)));
        }
        public static double VectorAngle(Vector3d a, Vector3d b, Plane plane)
        {
            // Signed angle in the plane, 0..2π, measured counter-clockwise about the plane's normal.
            var pa = new Vector2d(a * plane.XAxis, a * plane.YAxis);
            var pb = new Vector2d(b * plane.XAxis, b * plane.YAxis);
            double angle = Math.Atan2(pb.Y, pb.X) - Math.Atan2(pa.Y, pa.X);
            return angle < 0 ? angle + 2 * Math.PI : angle;
        }
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d v) => new Vector3d(-v.X, -v.Y, -v.Z);
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d operator *(Vector3d v, double t) => new Vector3d(v.X * t, v.Y * t, v.Z * t);
        public static Vector3d operator *(double t, Vector3d v) => v * t;
        public static Vector3d operator /(Vector3d v, double t) => new Vector3d(v.X / t, v.Y / t, v.Z / t);
        public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
        public static implicit operator Vector3d(Vector3f v) => new Vector3d(v);
        public bool Equals(Vector3d other) => this == other;
        public override bool Equals(object obj) => obj is Vector3d v && this == v;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
    }

    public partial struct Vector3f : IEquatable<Vector3f>
    {
        public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public static Vector3f Zero => new Vector3f(0, 0, 0);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public bool IsZero => X == 0 && Y == 0 && Z == 0;
        public bool IsValid => float.IsFinite(X) && float.IsFinite(Y) && float.IsFinite(Z);
        public bool Unitize()
        {
            double length = Length;
            if (!(length > 0)) return false;
            X = (float)(X / length); Y = (float)(Y / length); Z = (float)(Z / length);
            return true;
        }
        public bool Reverse() { X = -X; Y = -Y; Z = -Z; return true; }
        public void Transform(Transform xform) => this = (Vector3f)(xform * (Vector3d)this);
        public static explicit operator Vector3f(Vector3d v) => new Vector3f((float)v.X, (float)v.Y, (float)v.Z);
        public static Vector3f operator +(Vector3f a, Vector3f b) => new Vector3f(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3f operator -(Vector3f a, Vector3f b) => new Vector3f(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3f operator -(Vector3f v) => new Vector3f(-v.X, -v.Y, -v.Z);
        public static Vector3f operator *(Vector3f v, float t) => new Vector3f(v.X * t, v.Y * t, v.Z * t);
        public static float operator *(Vector3f a, Vector3f b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static bool operator ==(Vector3f a, Vector3f b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3f a, Vector3f b) => !(a == b);
        public bool Equals(Vector3f other) => this == other;
        public override bool Equals(object obj) => obj is Vector3f v && this == v;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        /// <summary>
        /// Formats through the double conversion, so 0.1f prints as 0.100000001490116 here, whereas
        /// RhinoCommon formats the float components and prints 0.1.
        /// </summary>
        public override string ToString() => ((Vector3d)this).ToString();
    }

    public partial struct Vector2d
    {
        public Vector2d(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Length => Math.Sqrt(X * X + Y * Y);
        public bool Unitize() { double l = Length; if (!(l > 0)) return false; X /= l; Y /= l; return true; }
        public static Vector2d operator +(Vector2d a, Vector2d b) => new Vector2d(a.X + b.X, a.Y + b.Y);
        public static Vector2d operator -(Vector2d a, Vector2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Vector2d operator *(Vector2d v, double t) => new Vector2d(v.X * t, v.Y * t);
        public static double operator *(Vector2d a, Vector2d b) => a.X * b.X + a.Y * b.Y;
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", X, Y);
    }
}
