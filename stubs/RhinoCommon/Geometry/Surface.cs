// Stand-in for RhinoCommon's Surface: every surface evaluates through a NURBS shape (points, derivatives, normals, frames, iso-curves, spans); transpose, reverse and trim build new NURBS surfaces.
namespace Rhino.Geometry
{
    public abstract partial class Surface
    {
        internal abstract NurbsSurface Shape { get; }

        public Interval Domain(int direction)
        {
            var s = Shape;
            return direction == 0 ? new Interval(s.knotsU[s.orderU - 2], s.knotsU[s.cv.GetLength(0) - 1])
                : new Interval(s.knotsV[s.orderV - 2], s.knotsV[s.cv.GetLength(1) - 1]);
        }

        public override bool IsValid
        {
            get
            {
                var s = Shape;
                return s.cv.GetLength(0) >= s.orderU && s.cv.GetLength(1) >= s.orderV && Domain(0).Length > 0 && Domain(1).Length > 0
                    && s.cv.Cast<Point3d>().All(p => p.IsValid);
            }
        }

        private double Size => Math.Max(1, GetBoundingBox(false).Diagonal.Length);

        public bool IsClosed(int direction)
        {
            var d = Domain(direction);
            var o = Domain(1 - direction);
            for (int i = 0; i <= 4; i++)
            {
                double c = o.ParameterAt(i / 4.0);
                var a = direction == 0 ? PointAt(d.T0, c) : PointAt(c, d.T0);
                var b = direction == 0 ? PointAt(d.T1, c) : PointAt(c, d.T1);
                if (a.DistanceTo(b) > 1e-10 * Size) return false;
            }
            return true;
        }

        /// <summary>True when the side (0 south v=min, 1 east u=max, 2 north v=max, 3 west u=min) collapses to a point.</summary>
        public bool IsSingular(int side)
        {
            var iso = side == 0 ? IsoCurve(0, Domain(1).T0) : side == 1 ? IsoCurve(1, Domain(0).T1) : side == 2 ? IsoCurve(0, Domain(1).T1) : IsoCurve(1, Domain(0).T0);
            return iso.GetLength() <= 1e-10 * Size;
        }

        public Point3d PointAt(double u, double v) { var d = Shape.Derivatives(u, v, 0)[0]; return new Point3d(d.X, d.Y, d.Z); }

        /// <summary>The point and its partial derivatives: Su, Sv (and Suu, Suv, Svv when numberDerivatives is 2).</summary>
        public bool Evaluate(double u, double v, int numberDerivatives, out Point3d point, out Vector3d[] derivatives)
        {
            var d = Shape.Derivatives(u, v, Math.Max(0, numberDerivatives));
            point = new Point3d(d[0].X, d[0].Y, d[0].Z);
            derivatives = d.Skip(1).ToArray();
            return point.IsValid;
        }

        public Vector3d NormalAt(double u, double v)
        {
            var d = Shape.Derivatives(u, v, 1);
            var n = Vector3d.CrossProduct(d[1], d[2]);
            if (!n.Unitize())
            {
                // On a collapsed side the limit normal is taken a little way inside.
                var du = Domain(0); var dv = Domain(1);
                double uu = u + (du.Mid - u) * 1e-6, vv = v + (dv.Mid - v) * 1e-6;
                d = Shape.Derivatives(uu, vv, 1);
                n = Vector3d.CrossProduct(d[1], d[2]);
                n.Unitize();
            }
            return n;
        }

        public bool FrameAt(double u, double v, out Plane frame)
        {
            var d = Shape.Derivatives(u, v, 1);
            var n = NormalAt(u, v);
            var x = d[1];
            x -= n * Vector3d.Multiply(x, n);
            if (!x.Unitize()) x = NurbsMath.Perpendicular(n);
            frame = new Plane(new Point3d(d[0].X, d[0].Y, d[0].Z), x, Vector3d.CrossProduct(n, x));
            return !n.IsZero;
        }

        /// <summary>direction 0: the curve along U at v = constantParameter; direction 1: along V at u = constantParameter.</summary>
        public Curve IsoCurve(int direction, double constantParameter)
        {
            var s = Shape;
            int nu = s.cv.GetLength(0), nv = s.cv.GetLength(1);
            int order = direction == 0 ? s.orderV : s.orderU;
            var knots = direction == 0 ? s.knotsV : s.knotsU;
            int count = direction == 0 ? nv : nu;
            int span = NurbsMath.FindSpan(knots, order, count, constantParameter);
            var b = NurbsMath.Basis(knots, order, span, constantParameter, 0);
            int first = span - order + 2, n = direction == 0 ? nu : nv;
            var pts = new Point3d[n];
            var w = new double[n];
            for (int i = 0; i < n; i++)
            {
                double x = 0, y = 0, z = 0, ww = 0;
                for (int j = 0; j < order; j++)
                {
                    int a = direction == 0 ? i : first + j, c = direction == 0 ? first + j : i;
                    double f = b[0, j] * s.W(a, c);
                    x += f * s.cv[a, c].X; y += f * s.cv[a, c].Y; z += f * s.cv[a, c].Z; ww += f;
                }
                pts[i] = new Point3d(x / ww, y / ww, z / ww);
                w[i] = ww;
            }
            return new NurbsCurve(direction == 0 ? s.orderU : s.orderV, (double[])(direction == 0 ? s.knotsU : s.knotsV).Clone(), pts, s.weights == null ? null : w);
        }

        public double[] GetSpanVector(int direction)
        {
            var s = Shape;
            var k = direction == 0 ? s.knotsU : s.knotsV;
            int order = direction == 0 ? s.orderU : s.orderV, count = s.cv.GetLength(direction);
            var b = new List<double>();
            for (int i = order - 2; i < count; i++) if (b.Count == 0 || k[i] > b[^1]) b.Add(k[i]);
            return b.ToArray();
        }

        public int SpanCount(int direction) => GetSpanVector(direction).Length - 1;

        public Surface Transpose()
        {
            var s = Shape;
            int nu = s.cv.GetLength(0), nv = s.cv.GetLength(1);
            var p = new Point3d[nv, nu];
            var w = s.weights == null ? null : new double[nv, nu];
            for (int i = 0; i < nu; i++) for (int j = 0; j < nv; j++) { p[j, i] = s.cv[i, j]; if (w != null) w[j, i] = s.weights[i, j]; }
            return new NurbsSurface(s.orderV, s.orderU, (double[])s.knotsV.Clone(), (double[])s.knotsU.Clone(), p, w);
        }

        /// <summary>
        /// Knots are mirrored within their own first-to-last range. For example, clamped knots
        /// 0,0,1,1 stay 0,0,1,1, so the domain [a,b] is kept. RhinoCommon's Reverse instead changes
        /// the domain from [a,b] to [-b,-a].
        /// </summary>
        public Surface Reverse(int direction)
        {
            var s = Shape.Copy();
            int nu = s.cv.GetLength(0), nv = s.cv.GetLength(1);
            var src = Shape;
            for (int i = 0; i < nu; i++)
                for (int j = 0; j < nv; j++)
                {
                    int a = direction == 0 ? nu - 1 - i : i, c = direction == 0 ? j : nv - 1 - j;
                    s.cv[i, j] = src.cv[a, c];
                    if (s.weights != null) s.weights[i, j] = src.weights[a, c];
                }
            var k = direction == 0 ? s.knotsU : s.knotsV;
            double lo = k[0], hi = k[^1];
            Array.Reverse(k);
            for (int i = 0; i < k.Length; i++) k[i] = lo + hi - k[i];
            return s;
        }

        /// <summary>The part of the surface over the given sub-domains, cut out by knot insertion.</summary>
        public Surface Trim(Interval u, Interval v)
        {
            var s = Shape;
            int nu = s.cv.GetLength(0), nv = s.cv.GetLength(1);
            double u0 = Math.Max(Domain(0).T0, u.Min), u1 = Math.Min(Domain(0).T1, u.Max), v0 = Math.Max(Domain(1).T0, v.Min), v1 = Math.Min(Domain(1).T1, v.Max);
            if (!(u1 > u0) || !(v1 > v0)) return null;
            // rows along U for each j, cut in U
            var cols = new double[nv][][];
            double[] ku = null;
            for (int j = 0; j < nv; j++)
            {
                var row = Enumerable.Range(0, nu).Select(i => NurbsSurface.Homogeneous(s.cv[i, j], s.W(i, j))).ToArray();
                (ku, cols[j]) = NurbsSurface.Extract(s.orderU, s.knotsU, row, u0, u1);
            }
            int mu = cols[0].Length;
            var rows = new double[mu][][];
            double[] kv = null;
            for (int i = 0; i < mu; i++)
            {
                var col = Enumerable.Range(0, nv).Select(j => cols[j][i]).ToArray();
                (kv, rows[i]) = NurbsSurface.Extract(s.orderV, s.knotsV, col, v0, v1);
            }
            return NurbsSurface.FromRows(s.orderU, s.orderV, ku, kv, rows, s.weights != null);
        }

        protected override bool ContentEquals(GeometryBase other)
        {
            NurbsSurface a = Shape, b = ((Surface)other).Shape;
            return a.orderU == b.orderU && a.orderV == b.orderV && a.knotsU.SequenceEqual(b.knotsU) && a.knotsV.SequenceEqual(b.knotsV)
                && a.cv.GetLength(0) == b.cv.GetLength(0) && a.cv.Cast<Point3d>().SequenceEqual(b.cv.Cast<Point3d>()) && a.weights?.Cast<double>().SequenceEqual(b.weights?.Cast<double>() ?? []) != false;
        }

        public NurbsSurface ToNurbsSurface() => Shape.Copy();
        public Brep ToBrep() => Brep.CreateFromSurface(this);

        public bool TryGetPlane(out Plane plane)
        {
            FrameAt(Domain(0).Mid, Domain(1).Mid, out plane);
            var o = plane.Origin; var z = plane.ZAxis;
            double tol = 1e-9 * Size;
            return Shape.cv.Cast<Point3d>().All(p => Math.Abs(Vector3d.Multiply(p - o, z)) <= tol);
        }

        /// <summary>
        /// Every surface type duplicates to a NurbsSurface here, whereas RhinoCommon's Duplicate
        /// keeps the runtime type, so a PlaneSurface copies to a PlaneSurface.
        /// </summary>
        public override GeometryBase Duplicate() => Shape.Copy();

        public override bool Transform(Transform xform)
        {
            var c = Shape.cv;
            for (int i = 0; i < c.GetLength(0); i++) for (int j = 0; j < c.GetLength(1); j++) c[i, j] = NurbsMath.Apply(xform, c[i, j]);
            return true;
        }

        internal IEnumerable<Point3d> BoxPoints(bool accurate)
        {
            if (!accurate) return Shape.cv.Cast<Point3d>();
            var du = Domain(0); var dv = Domain(1);
            int n = 8 * Math.Max(SpanCount(0), SpanCount(1));
            return from i in Enumerable.Range(0, n + 1) from j in Enumerable.Range(0, n + 1) select PointAt(du.ParameterAt(i / (double)n), dv.ParameterAt(j / (double)n));
        }

        /// <summary>
        /// With accurate set to true, the box comes from a grid of sampled points, eight steps per
        /// span of the larger span count. It can therefore fall short of the surface's extent
        /// between samples, whereas RhinoCommon computes a physically accurate box.
        /// </summary>
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(BoxPoints(accurate));
    }
}
