// Stand-in for RhinoCommon's NurbsSurface: real tensor-product NURBS evaluation (points and derivatives, rational weights), Rhino-style knot vectors, knot insertion for trims.
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public partial class NurbsSurface
    {
        internal int orderU, orderV;
        internal double[] knotsU, knotsV;
        internal Point3d[,] cv;
        internal double[,] weights;

        internal NurbsSurface(int orderU, int orderV, double[] knotsU, double[] knotsV, Point3d[,] points, double[,] weights = null)
        {
            this.orderU = orderU; this.orderV = orderV;
            this.knotsU = knotsU; this.knotsV = knotsV;
            cv = points; this.weights = weights;
        }

        /// <summary>A surface with the given orders and control point counts, uniform clamped knots on [0,1] and all points at the origin.</summary>
        public static NurbsSurface Create(int dimension, bool isRational, int orderU, int orderV, int controlPointCountU, int controlPointCountV)
        {
            if (dimension != 3 || orderU < 2 || orderV < 2 || controlPointCountU < orderU || controlPointCountV < orderV) return null;
            double[,] w = null;
            if (isRational) { w = new double[controlPointCountU, controlPointCountV]; for (int i = 0; i < controlPointCountU; i++) for (int j = 0; j < controlPointCountV; j++) w[i, j] = 1; }
            return new NurbsSurface(orderU, orderV, NurbsMath.Uniform(orderU, controlPointCountU, 0, 1), NurbsMath.Uniform(orderV, controlPointCountV, 0, 1),
                new Point3d[controlPointCountU, controlPointCountV], w);
        }

        internal override NurbsSurface Shape => this;
        public NurbsSurfaceKnotList KnotsU => new NurbsSurfaceKnotList(knotsU);
        public NurbsSurfaceKnotList KnotsV => new NurbsSurfaceKnotList(knotsV);
        public NurbsSurfacePointList Points => new NurbsSurfacePointList(this);

        internal NurbsSurface Copy() => new NurbsSurface(orderU, orderV, (double[])knotsU.Clone(), (double[])knotsV.Clone(), (Point3d[,])cv.Clone(), (double[,])weights?.Clone());
        internal double W(int i, int j) => weights == null ? 1 : weights[i, j];

        /// <summary>S and its partial derivatives: [S, Su, Sv] for nd = 1, then Suu, Suv, Svv for nd = 2.</summary>
        internal Vector3d[] Derivatives(double u, double v, int nd)
        {
            int nu = cv.GetLength(0), nv = cv.GetLength(1);
            int su = NurbsMath.FindSpan(knotsU, orderU, nu, u), sv = NurbsMath.FindSpan(knotsV, orderV, nv, v);
            var bu = NurbsMath.Basis(knotsU, orderU, su, u, nd);
            var bv = NurbsMath.Basis(knotsV, orderV, sv, v, nd);
            int fu = su - orderU + 2, fv = sv - orderV + 2;
            var a = new Vector3d[nd + 1, nd + 1];
            var w = new double[nd + 1, nd + 1];
            for (int k = 0; k <= nd; k++)
                for (int l = 0; k + l <= nd; l++)
                    for (int i = 0; i < orderU; i++)
                        for (int j = 0; j < orderV; j++)
                        {
                            double ww = W(fu + i, fv + j), b = bu[k, i] * bv[l, j] * ww;
                            var p = cv[fu + i, fv + j];
                            a[k, l] += new Vector3d(p.X, p.Y, p.Z) * b;
                            w[k, l] += b;
                        }
            var s = new Vector3d[nd + 1, nd + 1];
            for (int k = 0; k <= nd; k++)
                for (int l = 0; k + l <= nd; l++)
                {
                    var x = a[k, l];
                    for (int j = 1; j <= l; j++) x -= NurbsMath.Binomial(l, j) * w[0, j] * s[k, l - j];
                    for (int i = 1; i <= k; i++)
                    {
                        x -= NurbsMath.Binomial(k, i) * w[i, 0] * s[k - i, l];
                        for (int j = 1; j <= l; j++) x -= NurbsMath.Binomial(k, i) * NurbsMath.Binomial(l, j) * w[i, j] * s[k - i, l - j];
                    }
                    s[k, l] = x / w[0, 0];
                }
            var r = new List<Vector3d> { s[0, 0] };
            for (int q = 1; q <= nd; q++) for (int l = 0; l <= q; l++) r.Add(s[q - l, l]);
            return r.ToArray();
        }

        internal static double[] Homogeneous(Point3d p, double w) => new[] { p.X * w, p.Y * w, p.Z * w, w };

        /// <summary>Boehm knot insertion on homogeneous points until t has multiplicity order-1; returns the new knots and points.</summary>
        internal static (double[] knots, double[][] points) Insert(int order, double[] knots, double[][] pts, double t)
        {
            int p = order - 1;
            var k = knots.ToList();
            var q = pts.ToList();
            while (k.Count(x => Math.Abs(x - t) < 1e-14) < p)
            {
                int s = NurbsMath.FindSpan(k.ToArray(), order, q.Count, t);
                // full-vector span s+1; affected points s+1-p .. s+1 (full) = s-p+1 .. s in point indices of the result
                var full = new double[k.Count + 2];
                full[0] = k[0]; for (int i = 0; i < k.Count; i++) full[i + 1] = k[i]; full[^1] = k[^1];
                int span = s + 1;
                var next = new List<double[]>();
                for (int i = 0; i <= q.Count; i++)
                {
                    if (i <= span - p) next.Add(q[i]);
                    else if (i > span) next.Add(q[i - 1]);
                    else
                    {
                        double den = full[i + p] - full[i], alpha = den == 0 ? 0 : (t - full[i]) / den;
                        next.Add(Enumerable.Range(0, 4).Select(c => alpha * q[i][c] + (1 - alpha) * q[i - 1][c]).ToArray());
                    }
                }
                k.Insert(s + 1, t);
                q = next;
            }
            return (k.ToArray(), q.ToArray());
        }

        /// <summary>The part of a curve (homogeneous points) between a and b, by knot insertion.</summary>
        internal static (double[] knots, double[][] points) Extract(int order, double[] knots, double[][] pts, double a, double b)
        {
            int p = order - 1;
            double t0 = knots[p - 1], t1 = knots[pts.Length - 1];
            var (k, q) = (knots, pts);
            if (a > t0) (k, q) = Insert(order, k, q, a);
            if (b < t1) (k, q) = Insert(order, k, q, b);
            int first = Array.FindIndex(k, x => x >= a - 1e-14);
            int last = Array.FindLastIndex(k, x => x <= b + 1e-14);
            // knots first .. last cover [a,b]; the curve passes through point [first] at a (Rhino-style: count = knots + 2 - order)
            var nk = k.Skip(first).Take(last - first + 1).ToArray();
            var np = q.Skip(first).Take(nk.Length + 2 - order).ToArray();
            return (nk, np);
        }

        internal static NurbsSurface FromRows(int orderU, int orderV, double[] ku, double[] kv, double[][][] rows, bool rational)
        {
            int nu = rows.Length, nv = rows[0].Length;
            var pts = new Point3d[nu, nv];
            var w = rational ? new double[nu, nv] : null;
            for (int i = 0; i < nu; i++)
                for (int j = 0; j < nv; j++)
                {
                    var h = rows[i][j];
                    pts[i, j] = new Point3d(h[0] / h[3], h[1] / h[3], h[2] / h[3]);
                    if (w != null) w[i, j] = h[3];
                }
            return new NurbsSurface(orderU, orderV, ku, kv, pts, w);
        }
    }
}

namespace Rhino.Geometry.Collections
{
    public partial class NurbsSurfaceKnotList
    {
        private readonly double[] knots;
        internal NurbsSurfaceKnotList(double[] knots) { this.knots = knots; }
        public int Count => knots.Length;
        public double this[int index] { get => knots[index]; set => knots[index] = value; }
    }

    public partial class NurbsSurfacePointList
    {
        private readonly NurbsSurface surface;
        internal NurbsSurfacePointList(NurbsSurface surface) { this.surface = surface; }
        /// <summary>
        /// Only the position is stored, and any existing weight is kept, whereas RhinoCommon
        /// documents this overload as setting the 4-D point (x, y, z, 1), so a rational surface
        /// would get weight 1 there.
        /// </summary>
        public bool SetPoint(int u, int v, Point3d point) { surface.cv[u, v] = point; return true; }
    }
}
