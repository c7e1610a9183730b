// Stand-in for RhinoCommon's Plane and Transform: orthonormal frames and 4x4 homogeneous matrices, plain math.
namespace Rhino.Geometry
{
    public partial struct Plane : IEquatable<Plane>
    {
        public Plane(Point3d origin, Vector3d normal)
        {
            Origin = origin;
            ZAxis = normal; var z = ZAxis; z.Unitize(); ZAxis = z;
            var x = new Vector3d(); x.PerpendicularTo(z); x.Unitize();
            XAxis = x;
            YAxis = Vector3d.CrossProduct(z, x);
        }
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            Origin = origin;
            var x = xDirection; x.Unitize();
            var z = Vector3d.CrossProduct(xDirection, yDirection); z.Unitize();
            XAxis = x; ZAxis = z; YAxis = Vector3d.CrossProduct(z, x);
        }
        public Plane(Point3d origin, Point3d xPoint, Point3d yPoint) : this(origin, xPoint - origin, yPoint - origin) { }
        public Plane(Plane other) : this() { this = other; }
        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; }
        public Vector3d YAxis { get; set; }
        public Vector3d ZAxis { get; set; }
        public Vector3d Normal => ZAxis;
        public static Plane WorldXY => new Plane { Origin = Point3d.Origin, XAxis = Vector3d.XAxis, YAxis = Vector3d.YAxis, ZAxis = Vector3d.ZAxis };
        public static Plane Unset => new Plane { Origin = Point3d.Unset, XAxis = Vector3d.Unset, YAxis = Vector3d.Unset, ZAxis = Vector3d.Unset };
        /// <summary>
        /// The check covers only finite components and nonzero axes, whereas RhinoCommon's
        /// Plane.IsValid also requires the axes to form a right-handed orthonormal frame, so frames
        /// built here from non-perpendicular directions can still pass.
        /// </summary>
        public bool IsValid => Origin.IsValid && XAxis.IsValid && YAxis.IsValid && ZAxis.IsValid && !XAxis.IsZero && !YAxis.IsZero && !ZAxis.IsZero;
        public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;
        public Point3d PointAt(double u, double v, double w) => Origin + XAxis * u + YAxis * v + ZAxis * w;
        public bool ClosestParameter(Point3d point, out double s, out double t)
        {
            var d = point - Origin;
            s = d * XAxis; t = d * YAxis;
            return true;
        }
        public Point3d ClosestPoint(Point3d point) { ClosestParameter(point, out double s, out double t); return PointAt(s, t); }
        public double DistanceTo(Point3d point) => (point - Origin) * ZAxis;
        public bool RemapToPlaneSpace(Point3d point, out Point3d mapped)
        {
            var d = point - Origin;
            mapped = new Point3d(d * XAxis, d * YAxis, d * ZAxis);
            return true;
        }
        public bool Transform(Transform xform)
        {
            var o = xform * Origin;
            var x = xform * (Origin + XAxis) - o;
            var y = xform * (Origin + YAxis) - o;
            this = new Plane(o, x, y);
            return IsValid;
        }
        public bool Translate(Vector3d delta) { Origin += delta; return true; }
        public bool Rotate(double angle, Vector3d axis) => Rotate(angle, axis, Origin);
        public bool Rotate(double angle, Vector3d axis, Point3d centerOfRotation) => Transform(Geometry.Transform.Rotation(angle, axis, centerOfRotation));
        public void Flip() { var x = XAxis; XAxis = YAxis; YAxis = x; ZAxis = -ZAxis; }
        public static bool operator ==(Plane a, Plane b) => a.Origin == b.Origin && a.XAxis == b.XAxis && a.YAxis == b.YAxis && a.ZAxis == b.ZAxis;
        public static bool operator !=(Plane a, Plane b) => !(a == b);
        public bool Equals(Plane other) => this == other;
        public override bool Equals(object obj) => obj is Plane p && this == p;
        public override int GetHashCode() => HashCode.Combine(Origin, XAxis, YAxis, ZAxis);
        public override string ToString() => $"Origin={Origin} XAxis={XAxis} YAxis={YAxis} ZAxis={ZAxis}";
    }

    public partial struct Transform : IEquatable<Transform>
    {
        public Transform(double diagonal) : this() { M00 = M11 = M22 = diagonal; M33 = 1; }
        public double M00 { get; set; } public double M01 { get; set; } public double M02 { get; set; } public double M03 { get; set; }
        public double M10 { get; set; } public double M11 { get; set; } public double M12 { get; set; } public double M13 { get; set; }
        public double M20 { get; set; } public double M21 { get; set; } public double M22 { get; set; } public double M23 { get; set; }
        public double M30 { get; set; } public double M31 { get; set; } public double M32 { get; set; } public double M33 { get; set; }
        public double this[int row, int column]
        {
            // Any row or column outside 0..3 falls through to the last row or column here, whereas
            // RhinoCommon's Transform indexer throws IndexOutOfRangeException for such indices.
            get => row switch
            {
                0 => column switch { 0 => M00, 1 => M01, 2 => M02, _ => M03 },
                1 => column switch { 0 => M10, 1 => M11, 2 => M12, _ => M13 },
                2 => column switch { 0 => M20, 1 => M21, 2 => M22, _ => M23 },
                _ => column switch { 0 => M30, 1 => M31, 2 => M32, _ => M33 },
            };
            // Like the getter, an out-of-range row or column writes some other cell here (the
            // default case sets M33) instead of throwing IndexOutOfRangeException as RhinoCommon
            // does.
            set
            {
                switch (row * 4 + column)
                {
                    case 0: M00 = value; break; case 1: M01 = value; break; case 2: M02 = value; break; case 3: M03 = value; break;
                    case 4: M10 = value; break; case 5: M11 = value; break; case 6: M12 = value; break; case 7: M13 = value; break;
                    case 8: M20 = value; break; case 9: M21 = value; break; case 10: M22 = value; break; case 11: M23 = value; break;
                    case 12: M30 = value; break; case 13: M31 = value; break; case 14: M32 = value; break; default: M33 = value; break;
                }
            }
        }
        public static Transform Identity => new Transform(1.0);
        /// <summary>
        /// All sixteen entries are zero in this stub, whereas RhinoCommon's ZeroTransformation
        /// keeps M33 at 1 (its all-zero matrix is Zero4x4).
        /// </summary>
        public static Transform ZeroTransformation => new Transform();
        public bool IsValid
        {
            get { for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) if (!RhinoMath.IsValidDouble(this[r, c])) return false; return true; }
        }
        public static Transform Translation(Vector3d motion) => Translation(motion.X, motion.Y, motion.Z);
        public static Transform Translation(double dx, double dy, double dz) { var t = Identity; t.M03 = dx; t.M13 = dy; t.M23 = dz; return t; }
        public static Transform Scale(Point3d anchor, double factor) => Scale(new Plane(anchor, Vector3d.ZAxis), factor, factor, factor);
        public static Transform Scale(Plane plane, double xScale, double yScale, double zScale)
        {
            var s = Identity; s.M00 = xScale; s.M11 = yScale; s.M22 = zScale;
            return ChangeBasis(plane, Plane.WorldXY) * s * ChangeBasis(Plane.WorldXY, plane);
        }
        public static Transform Rotation(double angle, Vector3d axis, Point3d center)
        {
            // Rodrigues' rotation about the axis through center.
            var a = axis; a.Unitize();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            var r = Identity;
            r.M00 = t * a.X * a.X + c; r.M01 = t * a.X * a.Y - s * a.Z; r.M02 = t * a.X * a.Z + s * a.Y;
            r.M10 = t * a.X * a.Y + s * a.Z; r.M11 = t * a.Y * a.Y + c; r.M12 = t * a.Y * a.Z - s * a.X;
            r.M20 = t * a.X * a.Z - s * a.Y; r.M21 = t * a.Y * a.Z + s * a.X; r.M22 = t * a.Z * a.Z + c;
            return Translation((Vector3d)center) * r * Translation(-(Vector3d)center);
        }
        public static Transform Rotation(Vector3d startDirection, Vector3d endDirection, Point3d center)
        {
            var axis = Vector3d.CrossProduct(startDirection, endDirection);
            double angle = Vector3d.VectorAngle(startDirection, endDirection);
            if (axis.IsTiny()) { if (angle < Math.PI / 2) return Identity; axis.PerpendicularTo(startDirection); }
            return Rotation(angle, axis, center);
        }
        /// <summary>Maps coordinates in plane0 to the same coordinates in plane1.</summary>
        public static Transform ChangeBasis(Plane plane0, Plane plane1)
        {
            // Point with coordinates (a,b,c) in plane0 -> coordinates (a',b',c') in plane1.
            var toWorld = FrameToWorld(plane0);
            var fromWorld = FrameToWorld(plane1);
            fromWorld.TryGetInverse(out var inverse);
            return inverse * toWorld;
        }
        public static Transform PlaneToPlane(Plane plane0, Plane plane1)
        {
            var from = FrameToWorld(plane0);
            from.TryGetInverse(out var inverse);
            return FrameToWorld(plane1) * inverse;
        }
        private static Transform FrameToWorld(Plane p)
        {
            var t = Identity;
            t.M00 = p.XAxis.X; t.M01 = p.YAxis.X; t.M02 = p.ZAxis.X; t.M03 = p.Origin.X;
            t.M10 = p.XAxis.Y; t.M11 = p.YAxis.Y; t.M12 = p.ZAxis.Y; t.M13 = p.Origin.Y;
            t.M20 = p.XAxis.Z; t.M21 = p.YAxis.Z; t.M22 = p.ZAxis.Z; t.M23 = p.Origin.Z;
            return t;
        }
        public bool TryGetInverse(out Transform inverse)
        {
            // Gauss-Jordan elimination with partial pivoting.
            var a = new double[4, 8];
            for (int r = 0; r < 4; r++) { for (int c = 0; c < 4; c++) a[r, c] = this[r, c]; a[r, r + 4] = 1; }
            inverse = ZeroTransformation;
            for (int col = 0; col < 4; col++)
            {
                int pivot = col;
                for (int r = col + 1; r < 4; r++) if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col])) pivot = r;
                if (Math.Abs(a[pivot, col]) < 1e-300) return false;
                for (int c = 0; c < 8; c++) (a[col, c], a[pivot, c]) = (a[pivot, c], a[col, c]);
                double d = a[col, col];
                for (int c = 0; c < 8; c++) a[col, c] /= d;
                for (int r = 0; r < 4; r++)
                {
                    if (r == col || a[r, col] == 0) continue;
                    double f = a[r, col];
                    for (int c = 0; c < 8; c++) a[r, c] -= f * a[col, c];
                }
            }
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) inverse[r, c] = a[r, c + 4];
            return true;
        }
        public Transform Transpose() { var t = this; for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) t[r, c] = this[c, r]; return t; }
        public static Transform operator *(Transform a, Transform b)
        {
            var t = ZeroTransformation;
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) t[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c];
            return t;
        }
        public static Point3d operator *(Transform m, Point3d p)
        {
            double w = m.M30 * p.X + m.M31 * p.Y + m.M32 * p.Z + m.M33;
            if (w == 0) w = 1;
            return new Point3d((m.M00 * p.X + m.M01 * p.Y + m.M02 * p.Z + m.M03) / w,
                               (m.M10 * p.X + m.M11 * p.Y + m.M12 * p.Z + m.M13) / w,
                               (m.M20 * p.X + m.M21 * p.Y + m.M22 * p.Z + m.M23) / w);
        }
        public static Vector3d operator *(Transform m, Vector3d v) =>
            new Vector3d(m.M00 * v.X + m.M01 * v.Y + m.M02 * v.Z, m.M10 * v.X + m.M11 * v.Y + m.M12 * v.Z, m.M20 * v.X + m.M21 * v.Y + m.M22 * v.Z);
        public static bool operator ==(Transform a, Transform b) { for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) if (a[r, c] != b[r, c]) return false; return true; }
        public static bool operator !=(Transform a, Transform b) => !(a == b);
        public bool Equals(Transform other) => this == other;
        public override bool Equals(object obj) => obj is Transform t && this == t;
        public override int GetHashCode() => HashCode.Combine(M00, M11, M22, M03, M13, M23, M01, M10);
    }
}
