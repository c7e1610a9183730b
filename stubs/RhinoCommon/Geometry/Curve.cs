// Stand-in for RhinoCommon's Curve, PolylineCurve and LineCurve: every curve evaluates through a NURBS shape; lengths by Gauss quadrature, closest points by sampling and golden-section refinement, perpendicular frames by rotation-minimising double reflection.
namespace Rhino.Geometry
{
    public abstract partial class Curve
    {
        internal abstract NurbsCurve Shape { get; }

        public Interval Domain { get { var s = Shape; return new Interval(s.knots[s.order - 2], s.knots[s.cv.Length - 1]); } }
        public override bool IsValid { get { var s = Shape; return s.cv.Length >= s.order && s.order >= 2 && Domain.Length > 0; } }
        public bool IsClosed => Shape.cv.Length > 2 && PointAtStart.DistanceTo(PointAtEnd) <= 1e-10 * Math.Max(1, GetBoundingBox(false).Diagonal.Length);
        public Point3d PointAtStart => PointAt(Domain.T0);
        public Point3d PointAtEnd => PointAt(Domain.T1);
        public Point3d PointAt(double t) { var d = Shape.Derivatives(t, 0)[0]; return new Point3d(d.X, d.Y, d.Z); }

        public Vector3d TangentAt(double t)
        {
            var d = Shape.Derivatives(t, Math.Min(2, Shape.order - 1));
            var v = d[1];
            if (!v.Unitize() && d.Length > 2) { v = d[2]; v.Unitize(); }
            return v;
        }

        internal List<double> Breaks()
        {
            var s = Shape;
            var b = new List<double>();
            for (int i = s.order - 2; i < s.cv.Length; i++)
                if (b.Count == 0 || s.knots[i] > b[^1]) b.Add(s.knots[i]);
            return b;
        }

        public int SpanCount => Breaks().Count - 1;
        public Interval SpanDomain(int spanIndex) { var b = Breaks(); return new Interval(b[spanIndex], b[spanIndex + 1]); }

        private static readonly double[] GaussX = { -0.9061798459386640, -0.5384693101056831, 0, 0.5384693101056831, 0.9061798459386640 };
        private static readonly double[] GaussW = { 0.2369268850561891, 0.4786286704993665, 0.5688888888888889, 0.4786286704993665, 0.2369268850561891 };

        private double Speed(double t) => Shape.Derivatives(t, 1)[1].Length;

        private double Integrate(double a, double b)
        {
            double sum = 0, half = 0.5 * (b - a), mid = 0.5 * (a + b);
            for (int i = 0; i < 5; i++) sum += GaussW[i] * Speed(mid + half * GaussX[i]);
            return sum * half;
        }

        public double GetLength() => GetLength(Domain);

        public double GetLength(Interval subdomain)
        {
            double a = Math.Min(subdomain.T0, subdomain.T1), b = Math.Max(subdomain.T0, subdomain.T1), total = 0;
            var cuts = new List<double> { a };
            foreach (var k in Breaks()) if (k > a && k < b) cuts.Add(k);
            cuts.Add(b);
            for (int i = 0; i + 1 < cuts.Count; i++)
                for (int j = 0; j < 8; j++)
                    total += Integrate(cuts[i] + (cuts[i + 1] - cuts[i]) * j / 8, cuts[i] + (cuts[i + 1] - cuts[i]) * (j + 1) / 8);
            return total;
        }

        public bool LengthParameter(double segmentLength, out double t) => LengthParameter(segmentLength, out t, Domain);

        /// <summary>The parameter at which the arc length from subdomain.T0 equals segmentLength (bisection on the length).</summary>
        public bool LengthParameter(double segmentLength, out double t, Interval subdomain)
        {
            double total = GetLength(subdomain), tol = 1e-9 * Math.Max(1, total);
            t = subdomain.T0;
            if (segmentLength < -tol || segmentLength > total + tol) return false;
            double a = subdomain.T0, b = subdomain.T1;
            for (int i = 0; i < 60; i++)
            {
                double m = 0.5 * (a + b);
                if (GetLength(new Interval(subdomain.T0, m)) < segmentLength) a = m; else b = m;
            }
            t = 0.5 * (a + b);
            return true;
        }

        private double Refine(Func<double, double> f, double a, double b)
        {
            const double g = 0.6180339887498949;
            double c = b - g * (b - a), d = a + g * (b - a), fc = f(c), fd = f(d);
            for (int i = 0; i < 80; i++)
            {
                if (fc < fd) { b = d; d = c; fd = fc; c = b - g * (b - a); fc = f(c); }
                else { a = c; c = d; fc = fd; d = a + g * (b - a); fd = f(d); }
            }
            return 0.5 * (a + b);
        }

        internal List<double> Samples(int perSpan)
        {
            var b = Breaks();
            var s = new List<double>();
            for (int i = 0; i + 1 < b.Count; i++)
                for (int j = 0; j < perSpan; j++) s.Add(b[i] + (b[i + 1] - b[i]) * j / perSpan);
            s.Add(b[^1]);
            return s;
        }

        public bool ClosestPoint(Point3d testPoint, out double t)
        {
            var s = Samples(Shape.order == 2 ? 1 : 32);
            int best = 0;
            double bestD = double.MaxValue;
            for (int i = 0; i < s.Count; i++) { double d = PointAt(s[i]).DistanceTo(testPoint); if (d < bestD) { bestD = d; best = i; } }
            t = s[best];
            for (int side = -1; side <= 1; side += 2)
            {
                int j = best + side;
                if (j < 0 || j >= s.Count) continue;
                double r = Refine(u => PointAt(u).DistanceTo(testPoint), Math.Min(s[best], s[j]), Math.Max(s[best], s[j]));
                double d = PointAt(r).DistanceTo(testPoint);
                if (d < bestD) { bestD = d; t = r; }
            }
            var dom = Domain;
            for (int i = 0; i < 4; i++)
            {
                // Newton on (C - p) . C' = 0, kept only while it gets closer.
                var dd = Shape.Derivatives(t, 2);
                var off = dd[0] - new Vector3d(testPoint);
                double g = off * dd[1], gp = dd[1] * dd[1] + off * dd[2];
                if (!(Math.Abs(gp) > 0)) break;
                double n = Math.Max(dom.Min, Math.Min(dom.Max, t - g / gp)), nd = PointAt(n).DistanceTo(testPoint);
                if (!(nd < bestD)) break;
                bestD = nd; t = n;
            }
            return true;
        }

        public bool ClosestPoints(Curve otherCurve, out Point3d pointOnThisCurve, out Point3d pointOnOtherCurve)
        {
            var mine = Samples(16);
            var theirs = otherCurve.Samples(16);
            double bestD = double.MaxValue, ta = 0, tb = 0;
            foreach (var a in mine)
            {
                var p = PointAt(a);
                foreach (var b in theirs) { double d = p.DistanceTo(otherCurve.PointAt(b)); if (d < bestD) { bestD = d; ta = a; tb = b; } }
            }
            for (int i = 0; i < 8; i++) { otherCurve.ClosestPoint(PointAt(ta), out tb); ClosestPoint(otherCurve.PointAt(tb), out ta); }
            pointOnThisCurve = PointAt(ta);
            pointOnOtherCurve = otherCurve.PointAt(tb);
            return true;
        }

        public double[] DivideByCount(int segmentCount, bool includeEnds) => DivideByCount(segmentCount, includeEnds, out _);

        /// <summary>Parameters (and points) that cut the curve into segmentCount pieces of equal length.</summary>
        public double[] DivideByCount(int segmentCount, bool includeEnds, out Point3d[] points)
        {
            points = null;
            if (segmentCount < 1) return null;
            var d = Domain;
            double length = GetLength();
            var result = new List<double>();
            double previous = d.T0, run = 0;
            for (int i = 0; i <= segmentCount; i++)
            {
                if (i == 0) { result.Add(d.T0); continue; }
                if (i == segmentCount) { result.Add(d.T1); continue; }
                LengthParameter(length * i / segmentCount - run, out var t, new Interval(previous, d.T1));
                run = length * i / segmentCount;
                previous = t;
                result.Add(t);
            }
            bool closed = IsClosed;
            if (closed) result.RemoveAt(result.Count - 1);
            if (!includeEnds) { result.RemoveAt(0); if (!closed) result.RemoveAt(result.Count - 1); }
            points = result.Select(PointAt).ToArray();
            return result.ToArray();
        }

        public bool TryGetPolyline(out Polyline polyline)
        {
            polyline = null;
            var s = Shape;
            if (s.order != 2) return false;
            polyline = new Polyline(s.cv.Length);
            foreach (var p in s.cv) polyline.Add(p);
            return true;
        }

        /// <summary>Samples each span until the tangent turns less than maxAngleRadians (and segments are shorter than maximumEdgeLength) between neighbours.</summary>
        public PolylineCurve ToPolyline(int mainSegmentCount, int minimumSegments, double maxAngleRadians, double maxChordLengthRatio,
            double maxAspectRatio, double tolerance, double minimumEdgeLength, double maximumEdgeLength, bool keepStartPoint)
        {
            double angle = maxAngleRadians > 0 ? maxAngleRadians : Math.PI / 18;
            var b = Breaks();
            var ts = new List<double> { b[0] };
            void Split(double a, double c, int depth)
            {
                double cos = Math.Cos(angle), m = 0.5 * (a + c);
                bool bend = Shape.order > 2 && (Vector3d.Multiply(TangentAt(a), TangentAt(c)) < cos || Vector3d.Multiply(TangentAt(a), TangentAt(m)) < cos);
                bool tooLong = maximumEdgeLength > 0 && PointAt(a).DistanceTo(PointAt(c)) > maximumEdgeLength;
                if (depth < 12 && (bend || tooLong)) { Split(a, m, depth + 1); Split(m, c, depth + 1); }
                else ts.Add(c);
            }
            for (int i = 0; i + 1 < b.Count; i++) Split(b[i], b[i + 1], 0);
            while (ts.Count - 1 < Math.Max(minimumSegments, mainSegmentCount))
            {
                var more = new List<double> { ts[0] };
                for (int i = 1; i < ts.Count; i++) { more.Add(0.5 * (ts[i - 1] + ts[i])); more.Add(ts[i]); }
                ts = more;
            }
            return new PolylineCurve(ts.Select(PointAt));
        }

        /// <summary>Rotation-minimising frames (ZAxis along the tangent) at increasing parameters, carried by double reflection.</summary>
        public Plane[] GetPerpendicularFrames(IEnumerable<double> parameters)
        {
            var ts = parameters.ToList();
            if (ts.Count == 0) return null;
            for (int i = 1; i < ts.Count; i++) if (ts[i] < ts[i - 1]) return null;
            var frames = new Plane[ts.Count];
            var t0 = TangentAt(ts[0]);
            var r = NurbsMath.Perpendicular(t0);
            frames[0] = new Plane(PointAt(ts[0]), r, Vector3d.CrossProduct(t0, r));
            for (int i = 1; i < ts.Count; i++)
            {
                const int steps = 16;
                for (int k = 1; k <= steps; k++)
                {
                    double a = ts[i - 1] + (ts[i] - ts[i - 1]) * (k - 1) / steps, c = ts[i - 1] + (ts[i] - ts[i - 1]) * k / steps;
                    Point3d pa = PointAt(a), pc = PointAt(c);
                    Vector3d ta = TangentAt(a), tc = TangentAt(c), v1 = pc - pa;
                    double c1 = Vector3d.Multiply(v1, v1);
                    if (c1 > 1e-24)
                    {
                        r -= v1 * (2 / c1 * Vector3d.Multiply(v1, r));
                        ta -= v1 * (2 / c1 * Vector3d.Multiply(v1, ta));
                    }
                    var v2 = tc - ta;
                    double c2 = Vector3d.Multiply(v2, v2);
                    if (c2 > 1e-24) r -= v2 * (2 / c2 * Vector3d.Multiply(v2, r));
                }
                var t = TangentAt(ts[i]);
                r -= t * Vector3d.Multiply(r, t);
                if (!r.Unitize()) r = NurbsMath.Perpendicular(t);
                frames[i] = new Plane(PointAt(ts[i]), r, Vector3d.CrossProduct(t, r));
            }
            return frames;
        }

        protected override bool ContentEquals(GeometryBase other)
        {
            NurbsCurve a = Shape, b = ((Curve)other).Shape;
            return a.order == b.order && a.knots.SequenceEqual(b.knots) && a.cv.SequenceEqual(b.cv) && (a.weights ?? []).SequenceEqual(b.weights ?? []);
        }

        public NurbsCurve ToNurbsCurve() => Shape.Copy();
        public abstract Curve DuplicateCurve();
        public override GeometryBase Duplicate() => DuplicateCurve();

        public bool Reverse()
        {
            // The knots are mirrored with a + b - k, so the domain stays [a, b] in this stub,
            // whereas RhinoCommon's Reverse turns a domain [a, b] into [-b, -a].
            var s = Shape;
            double a = s.knots[0], b = s.knots[^1];
            Array.Reverse(s.cv);
            if (s.weights != null) Array.Reverse(s.weights);
            Array.Reverse(s.knots);
            for (int i = 0; i < s.knots.Length; i++) s.knots[i] = a + b - s.knots[i];
            return true;
        }

        public override bool Transform(Transform xform)
        {
            var s = Shape;
            for (int i = 0; i < s.cv.Length; i++) s.cv[i] = NurbsMath.Apply(xform, s.cv[i]);
            return true;
        }

        internal IEnumerable<Point3d> BoxPoints(bool accurate) => accurate ? Samples(Shape.order == 2 ? 1 : 24).Select(PointAt) : Shape.cv;
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(BoxPoints(accurate));
    }

    public partial class PolylineCurve
    {
        internal NurbsCurve shape;
        internal override NurbsCurve Shape => shape;
        public PolylineCurve(IEnumerable<Point3d> points) { shape = NurbsCurve.ThroughPoints(points.ToList()); }
        public override Curve DuplicateCurve() => new PolylineCurve(shape.cv);
    }

    public partial class LineCurve
    {
        internal NurbsCurve shape;
        internal override NurbsCurve Shape => shape;
        public LineCurve(Point3d from, Point3d to) { shape = NurbsCurve.ThroughPoints(new[] { from, to }, 0, from.DistanceTo(to)); }
        public override Curve DuplicateCurve() => new LineCurve(shape.cv[0], shape.cv[1]);
    }
}
