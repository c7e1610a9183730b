// Stand-in for RhinoCommon's NurbsCurve: real NURBS evaluation (de Boor basis and derivatives, rational weights) with Rhino-style knot vectors (order + count - 2 knots).
namespace Rhino.Geometry
{
    /// <summary>B-spline basis math shared by curves and surfaces. Knot vectors are Rhino-style, without the two superfluous end knots.</summary>
    internal static class NurbsMath
    {
        public static int FindSpan(double[] k, int order, int count, double t)
        {
            // Rhino knots: span i runs over k[i+order-2] .. k[i+order-1], i = 0 .. count-order.
            int lo = order - 2, hi = count - 1;
            if (t >= k[hi]) { int s = hi - 1; while (s > lo && k[s] >= k[s + 1]) s--; return s; }
            if (t <= k[lo]) { int s = lo; while (s < hi - 1 && k[s + 1] <= k[s]) s++; return s; }
            int a = lo, b = hi;
            while (b - a > 1) { int m = (a + b) / 2; if (t < k[m]) b = m; else a = m; }
            return a;
        }

        // Derivatives (0..nd) of the order nonzero basis functions at t; knot index s is such that k[s] <= t < k[s+1].
        public static double[,] Basis(double[] k, int order, int s, double t, int nd)
        {
            int p = order - 1;
            double Knot(int i) => k[Math.Max(0, Math.Min(k.Length - 1, i))];
            // full-vector span index is s+1; full knot U[j] = k[j-1] clamped.
            double U(int j) => Knot(j - 1);
            int span = s + 1;
            var ndu = new double[p + 1, p + 1];
            var left = new double[p + 1];
            var right = new double[p + 1];
            ndu[0, 0] = 1;
            for (int j = 1; j <= p; j++)
            {
                left[j] = t - U(span + 1 - j);
                right[j] = U(span + j) - t;
                double saved = 0;
                for (int r = 0; r < j; r++)
                {
                    ndu[j, r] = right[r + 1] + left[j - r];
                    double tmp = ndu[j, r] == 0 ? 0 : ndu[r, j - 1] / ndu[j, r];
                    ndu[r, j] = saved + right[r + 1] * tmp;
                    saved = left[j - r] * tmp;
                }
                ndu[j, j] = saved;
            }
            var ders = new double[nd + 1, p + 1];
            for (int j = 0; j <= p; j++) ders[0, j] = ndu[j, p];
            var a = new double[2, p + 1];
            for (int r = 0; r <= p; r++)
            {
                int s1 = 0, s2 = 1;
                a[0, 0] = 1;
                for (int q = 1; q <= nd; q++)
                {
                    double d = 0;
                    int rk = r - q, pk = p - q;
                    if (r >= q) { a[s2, 0] = ndu[pk + 1, rk] == 0 ? 0 : a[s1, 0] / ndu[pk + 1, rk]; d = a[s2, 0] * ndu[rk, pk]; }
                    int j1 = rk >= -1 ? 1 : -rk, j2 = r - 1 <= pk ? q - 1 : p - r;
                    for (int j = j1; j <= j2; j++)
                    {
                        a[s2, j] = ndu[pk + 1, rk + j] == 0 ? 0 : (a[s1, j] - a[s1, j - 1]) / ndu[pk + 1, rk + j];
                        d += a[s2, j] * ndu[rk + j, pk];
                    }
                    if (r <= pk) { a[s2, q] = ndu[pk + 1, r] == 0 ? 0 : -a[s1, q - 1] / ndu[pk + 1, r]; d += a[s2, q] * ndu[r, pk]; }
                    ders[q, r] = d;
                    (s1, s2) = (s2, s1);
                }
            }
            int f = p;
            for (int q = 1; q <= nd; q++) { for (int j = 0; j <= p; j++) ders[q, j] *= f; f *= p - q; }
            return ders;
        }

        public static double Binomial(int n, int k) { double r = 1; for (int i = 1; i <= k; i++) r = r * (n - k + i) / i; return r; }

        // Rational derivatives from homogeneous ones: a[i] = sum N^(i) w P, w[i] = sum N^(i) w.
        public static Vector3d[] Rational(Vector3d[] a, double[] w)
        {
            var c = new Vector3d[a.Length];
            for (int q = 0; q < a.Length; q++)
            {
                var v = a[q];
                for (int i = 1; i <= q; i++) v -= Binomial(q, i) * w[i] * c[q - i];
                c[q] = v / w[0];
            }
            return c;
        }

        public static Point3d Apply(Transform x, Point3d p)
        {
            double w = x.M30 * p.X + x.M31 * p.Y + x.M32 * p.Z + x.M33;
            if (w == 0) w = 1;
            return new Point3d((x.M00 * p.X + x.M01 * p.Y + x.M02 * p.Z + x.M03) / w,
                (x.M10 * p.X + x.M11 * p.Y + x.M12 * p.Z + x.M13) / w,
                (x.M20 * p.X + x.M21 * p.Y + x.M22 * p.Z + x.M23) / w);
        }

        public static Vector3d Perpendicular(Vector3d v)
        {
            var a = Math.Abs(v.X) <= Math.Abs(v.Y) && Math.Abs(v.X) <= Math.Abs(v.Z) ? new Vector3d(1, 0, 0)
                : Math.Abs(v.Y) <= Math.Abs(v.Z) ? new Vector3d(0, 1, 0) : new Vector3d(0, 0, 1);
            var p = Vector3d.CrossProduct(v, a);
            p.Unitize();
            return p;
        }

        public static double[] Uniform(int order, int count, double t0, double t1)
        {
            var k = new double[order + count - 2];
            int spans = count - order + 1;
            for (int i = 0; i < k.Length; i++)
                k[i] = t0 + (t1 - t0) * Math.Max(0, Math.Min(spans, i - (order - 2))) / spans;
            return k;
        }
    }

    public partial class NurbsCurve
    {
        internal int order;
        internal double[] knots;
        internal Point3d[] cv;
        internal double[] weights;

        internal NurbsCurve(int order, double[] knots, Point3d[] points, double[] weights = null)
        {
            this.order = order;
            this.knots = knots;
            cv = points;
            this.weights = weights;
        }

        /// <summary>A degree-1 curve through the points, one unit of parameter per segment (Rhino's polyline parameterization).</summary>
        internal static NurbsCurve ThroughPoints(IReadOnlyList<Point3d> points, double t0 = 0, double step = 1)
        {
            var k = new double[points.Count];
            for (int i = 0; i < k.Length; i++) k[i] = t0 + i * step;
            return new NurbsCurve(2, k, points.ToArray());
        }

        internal override NurbsCurve Shape => this;
        public int Order => order;

        internal Vector3d[] Derivatives(double t, int nd)
        {
            int s = NurbsMath.FindSpan(knots, order, cv.Length, t);
            var b = NurbsMath.Basis(knots, order, s, t, nd);
            var a = new Vector3d[nd + 1];
            var w = new double[nd + 1];
            int first = s - order + 2;
            for (int q = 0; q <= nd; q++)
                for (int j = 0; j < order; j++)
                {
                    double ww = weights == null ? 1 : weights[first + j];
                    var p = cv[first + j];
                    a[q] += new Vector3d(p.X, p.Y, p.Z) * (b[q, j] * ww);
                    w[q] += b[q, j] * ww;
                }
            return weights == null ? a : NurbsMath.Rational(a, w);
        }

        internal NurbsCurve Copy() => new NurbsCurve(order, (double[])knots.Clone(), (Point3d[])cv.Clone(), (double[])weights?.Clone());
        public override Curve DuplicateCurve() => Copy();
    }
}
