/*
 * Builds a Penrose rhombus tiling cropped to a rectangle centred on a plane's origin. It starts
 * from a ring of ten thin half-tiles, then subdivides golden-ratio style until edges reach Size,
 * dropping at every round the triangles that miss the rectangle. BuildRhombi then fuses pairs of
 * half-tiles that share a base edge into closed rhombus polylines, keeping only rhombi wholly
 * inside the rectangle. All geometry is worked in plane coordinates and mapped through the Plane
 * only when curves are made.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Collections;
using Rhino.Geometry;

namespace QuickSet.Components;

/// <summary>
/// Fills a rectangular region with Penrose P3 rhombus tiles using complete
/// half-tile subdivision. Adjacent half-tiles are fused while generating, so
/// tile boundaries are single polylines rather than two overlaid triangles.
/// </summary>
public sealed class PenroseRectangleComponent : QuickSetComponent
{
    private const double Phi = 1.61803398874989484820458683436563811772030917980576;
    /// <summary>
    /// Caps both the up-front tile estimate and the triangle count after every subdivision round.
    /// </summary>
    private const int MaximumCandidates = 2000000;
    /// <summary>
    /// Type tags are also part of EdgeKey, so a thin and a thick half sharing a base edge are never
    /// fused together.
    /// </summary>
    private const byte Thin = 0;
    private const byte Thick = 1;

    public PenroseRectangleComponent()
        : base(
            "Penrose Rectangle",
            "Penrose",
            "Fills a rectangular region with complete Penrose rhombi.",
            "QuickSet",
            "Pattern")
    {
    }

    public override Guid ComponentGuid => new("F0C63B29-8547-4D1E-B90A-2E75C48D136B");
    public override GH_Exposure Exposure => GH_Exposure.primary;

    protected override Bitmap? Icon => Icons.Load("PenroseRectangle");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddPlaneParameter("Plane", "P",
            "Plane the tiling lies in, centred on its origin.", GH_ParamAccess.item, Plane.WorldXY);
        pManager.AddNumberParameter("X", "X", "Width of the rectangle.", GH_ParamAccess.item, 10.0);
        pManager.AddNumberParameter("Y", "Y", "Height of the rectangle.", GH_ParamAccess.item, 10.0);
        pManager.AddNumberParameter("Size", "S", "Edge length of one rhombus.", GH_ParamAccess.item, 1.0);

        // Every input is optional, so the defaults below apply when a wire is empty.
        for (int i = 0; i < pManager.ParamCount; i++)
            pManager[i].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddCurveParameter("Thick", "T", "The wide rhombi.", GH_ParamAccess.list);
        pManager.AddCurveParameter("Thin", "t", "The narrow rhombi.", GH_ParamAccess.list);
        pManager.AddCurveParameter("Rectangle", "R", "The rectangle the tiles were cropped to.", GH_ParamAccess.item);
    }

    protected override void SolveQuickSetInstance(IGH_DataAccess DA)
    {
        // These locals hold the same defaults as the registration; GetData leaves them untouched
        // when nothing is supplied.
        Plane plane = Plane.WorldXY;
        double width = 10.0;
        double height = 10.0;
        double size = 1.0;

        DA.GetData(0, ref plane);
        DA.GetData(1, ref width);
        DA.GetData(2, ref height);
        DA.GetData(3, ref size);

        // An invalid plane falls back to WorldXY silently, without a warning.
        if (!plane.IsValid)
            plane = Plane.WorldXY;
        if (!IsPositiveFinite(width) || !IsPositiveFinite(height))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "X and Y must be finite positive values");
            return;
        }

        if (!IsPositiveFinite(size))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Size must be a finite positive value");
            return;
        }

        double tilesAcross = width / size;
        double tilesUp = height / size;
        // A rough area-plus-perimeter estimate. For example, 10 by 10 with Size 1 gives 3·100 +
        // 10·20 + 100 = 600. A tiny Size can overflow the ratios to infinity, which is why
        // infinity is checked.
        double worstCaseTileCount = 3.0 * tilesAcross * tilesUp + 10.0 * (tilesAcross + tilesUp) + 100.0;
        if (double.IsInfinity(worstCaseTileCount) || worstCaseTileCount > MaximumCandidates)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                "Rectangle would generate too many tiles; increase Size");
            return;
        }

        double halfWidth = 0.5 * width;
        double halfHeight = 0.5 * height;

        // Enough golden subdivisions to make every tile crossing the rectangle
        // fit inside the bounding circle of the starting sun.
        double sunRadius = (Math.Sqrt(halfWidth * halfWidth + halfHeight * halfHeight)
                            + 2.0 * size) / Math.Cos(Math.PI / 10.0);
        // Each round shrinks edges by Phi, so n rounds from radius size·Phi^n end at edge Size.
        // For example, 10 by 10 with Size 1 gives a sun radius of about 9.54, log base Phi ≈ 4.69,
        // so 5 rounds.
        int subdivisions = Math.Max(1, (int)Math.Ceiling(Math.Log(sunRadius / size) / Math.Log(Phi)));
        double startRadius = size * Math.Pow(Phi, subdivisions);
        // Math.Pow can overflow to infinity for huge rectangles.
        if (!IsPositiveFinite(startRadius))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Rectangle dimensions are too large");
            return;
        }

        var bounds = new Bounds2d(-halfWidth, halfWidth, -halfHeight, halfHeight);
        List<Triangle> before = CreateSun(startRadius);
        var after = new List<Triangle>();
        // The tuple swap at the end of each round leaves the newest triangles in before, which is
        // why before is used after the loop.
        for (int i = 0; i < subdivisions; i++)
        {
            after.Clear();
            // A thick half splits into three children and a thin one into two, so three times the
            // parent count is an upper bound.
            int expected = Math.Min(MaximumCandidates, 3 * before.Count);
            if (after.Capacity < expected)
                after.Capacity = expected;
            SubdivideCropped(before, after, bounds);
            if (after.Count > MaximumCandidates)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Rectangle generated too many tile candidates; increase Size");
                return;
            }
            (before, after) = (after, before);
        }

        // Two halves make a rhombus and the results are split over two lists, so a quarter is only
        // a starting capacity.
        var thickCurves = new List<Curve>(before.Count / 4);
        var thinCurves = new List<Curve>(before.Count / 4);
        BuildRhombi(before, plane, bounds, size, thickCurves, thinCurves);

        DA.SetDataList(0, thickCurves);
        DA.SetDataList(1, thinCurves);
        DA.SetData(2, CreateRectangle(plane, bounds));
    }

    private static Curve CreateRectangle(Plane plane, in Bounds2d bounds)
    {
        // The first corner is added again at the end to close the polyline.
        Point3d corner0 = plane.PointAt(bounds.MinX, bounds.MinY);
        var polyline = new Polyline(5);
        polyline.Add(corner0);
        polyline.Add(plane.PointAt(bounds.MaxX, bounds.MinY));
        polyline.Add(plane.PointAt(bounds.MaxX, bounds.MaxY));
        polyline.Add(plane.PointAt(bounds.MinX, bounds.MaxY));
        polyline.Add(corner0);
        return new PolylineCurve(polyline);
    }

    /// <summary>
    /// Ten thin half-tiles, each spanning 36° with apex A at the origin. Alternate ones have their
    /// rim points swapped, so neighbours are mirror images.
    /// </summary>
    private static List<Triangle> CreateSun(double radius)
    {
        var triangles = new List<Triangle>(10);
        var centre = new Point2d(0.0, 0.0);
        for (int i = 0; i < 10; i++)
        {
            // For i = 0 the rim points sit at −18° and +18°.
            Point2d p1 = Polar(radius, (2 * i - 1) * Math.PI / 10.0);
            Point2d p2 = Polar(radius, (2 * i + 1) * Math.PI / 10.0);
            if ((i & 1) == 0)
                (p1, p2) = (p2, p1);
            triangles.Add(new Triangle(Thin, centre, p1, p2));
        }
        return triangles;
    }

    /// <summary>
    /// Every child's vertices are parent vertices or points on parent edges, so children stay
    /// inside their parent. A triangle dropped for missing the bounds can therefore lose no visible
    /// tile.
    /// </summary>
    private static void SubdivideCropped(List<Triangle> source, List<Triangle> result, in Bounds2d bounds)
    {
        for (int i = 0; i < source.Count; i++)
        {
            Triangle triangle = source[i];
            if (triangle.Type == Thin)
            {
                // q is the point 1/Phi of the way from A to B.
                Point2d q = DivideGolden(triangle.A, triangle.B);
                AddIfVisible(result, new Triangle(Thin, triangle.C, q, triangle.B), bounds);
                AddIfVisible(result, new Triangle(Thick, q, triangle.C, triangle.A), bounds);
            }
            else
            {
                Point2d q = DivideGolden(triangle.B, triangle.A);
                Point2d r = DivideGolden(triangle.B, triangle.C);
                AddIfVisible(result, new Triangle(Thick, r, triangle.C, triangle.A), bounds);
                AddIfVisible(result, new Triangle(Thick, q, r, triangle.B), bounds);
                AddIfVisible(result, new Triangle(Thin, r, q, triangle.A), bounds);
            }
        }
    }

    /// <summary>
    /// Uses bounding-box overlap, so a triangle whose box touches the rectangle is kept even if the
    /// triangle itself misses it.
    /// </summary>
    private static void AddIfVisible(List<Triangle> target, Triangle triangle, in Bounds2d bounds)
    {
        if (bounds.Intersects(triangle))
            target.Add(triangle);
    }

    /// <summary>
    /// Halves are keyed by type and unordered base edge B–C. The first half of a pair is stored;
    /// the second forms the rhombus apex, B, other apex, C. A half whose partner was cropped away
    /// never yields a curve.
    /// </summary>
    private static void BuildRhombi(List<Triangle> triangles, Plane plane, in Bounds2d bounds,
        double edgeSize, List<Curve> thick, List<Curve> thin)
    {
        // Coordinates are snapped to a grid of Size·1e-8, so rounding noise from different
        // subdivision paths still gives equal keys. For example, with Size 1, x = 0.123456789
        // becomes 12345679.
        double keyScale = 1.0e+08 / edgeSize;
        double inclusionTolerance = edgeSize * 1.0e-08;
        var halves = new Dictionary<EdgeKey, HalfTile>(triangles.Count);

        for (int i = 0; i < triangles.Count; i++)
        {
            Triangle triangle = triangles[i];
            var key = new EdgeKey(triangle.Type, triangle.B, triangle.C, keyScale);
            if (!halves.TryGetValue(key, out HalfTile companion))
            {
                halves.Add(key, new HalfTile(triangle.A, triangle.B, triangle.C));
                continue;
            }

            // Dropping any rhombus with a corner outside the rectangle is what makes every output
            // tile complete.
            if (!bounds.Contains(companion.Apex, inclusionTolerance)
                || !bounds.Contains(companion.BaseStart, inclusionTolerance)
                || !bounds.Contains(triangle.A, inclusionTolerance)
                || !bounds.Contains(companion.BaseEnd, inclusionTolerance))
            {
                continue;
            }

            Curve rhombus = CreateRhombus(plane, companion.Apex, companion.BaseStart,
                triangle.A, companion.BaseEnd);
            if (triangle.Type == Thin)
                thin.Add(rhombus);
            else
                thick.Add(rhombus);
        }
    }

    /// <summary>
    /// Swapping b and d makes the signed area positive, so every curve runs counter-clockwise in
    /// plane coordinates.
    /// </summary>
    private static Curve CreateRhombus(Plane plane, Point2d a, Point2d b, Point2d c, Point2d d)
    {
        // The branch constructions can produce either winding. Normalize it
        // only by swapping opposite corners, which preserves a rhombus.
        if (SignedArea(a, b, c, d) < 0.0)
            (b, d) = (d, b);

        Point3d p0 = plane.PointAt(a.X, a.Y);
        var polyline = new Polyline(5);
        polyline.Add(p0);
        polyline.Add(plane.PointAt(b.X, b.Y));
        polyline.Add(plane.PointAt(c.X, c.Y));
        polyline.Add(plane.PointAt(d.X, d.Y));
        polyline.Add(p0);
        return new PolylineCurve(polyline);
    }

    /// <summary>
    /// Shoelace sum equal to twice the signed area, positive for counter-clockwise order. For
    /// example, unit square (0,0),(1,0),(1,1),(0,1) gives 0 + 1 + 1 + 0 = 2.
    /// </summary>
    private static double SignedArea(Point2d a, Point2d b, Point2d c, Point2d d)
    {
        return a.X * b.Y - a.Y * b.X
            + b.X * c.Y - b.Y * c.X
            + c.X * d.Y - c.Y * d.X
            + d.X * a.Y - d.Y * a.X;
    }

    /// <summary>
    /// Returns the point about 0.618 of the way along. For example, (0,0) to (1,0) gives (0.618,0).
    /// </summary>
    private static Point2d DivideGolden(Point2d from, Point2d to)
    {
        return new Point2d(
            from.X + (to.X - from.X) / Phi,
            from.Y + (to.Y - from.Y) / Phi);
    }

    private static Point2d Polar(double radius, double angle)
    {
        return new Point2d(radius * Math.Cos(angle), radius * Math.Sin(angle));
    }

    /// <summary>
    /// Rejects zero, negatives, NaN and both infinities. For example, 1e-300 passes and 0.0 fails.
    /// </summary>
    internal static bool IsPositiveFinite(double value)
    {
        return value > 0.0 && !double.IsNaN(value) && !double.IsInfinity(value);
    }

    private readonly struct Bounds2d
    {
        public readonly double MinX;
        public readonly double MaxX;
        public readonly double MinY;
        public readonly double MaxY;

        public Bounds2d(double minX, double maxX, double minY, double maxY)
        {
            MinX = minX;
            MaxX = maxX;
            MinY = minY;
            MaxY = maxY;
        }

        /// <summary>
        /// Inclusive on every side and widened by tolerance, so corners lying exactly on the
        /// rectangle edge count as inside.
        /// </summary>
        public bool Contains(Point2d point, double tolerance)
        {
            return point.X >= MinX - tolerance && point.X <= MaxX + tolerance
                && point.Y >= MinY - tolerance && point.Y <= MaxY + tolerance;
        }

        /// <summary>
        /// Axis-aligned box overlap test; merely touching an edge counts as intersecting.
        /// </summary>
        public bool Intersects(Triangle triangle)
        {
            double triangleMinX = Math.Min(triangle.A.X, Math.Min(triangle.B.X, triangle.C.X));
            double triangleMaxX = Math.Max(triangle.A.X, Math.Max(triangle.B.X, triangle.C.X));
            double triangleMinY = Math.Min(triangle.A.Y, Math.Min(triangle.B.Y, triangle.C.Y));
            double triangleMaxY = Math.Max(triangle.A.Y, Math.Max(triangle.B.Y, triangle.C.Y));
            return triangleMinX <= MaxX && triangleMaxX >= MinX
                && triangleMinY <= MaxY && triangleMaxY >= MinY;
        }
    }

    /// <summary>
    /// A is the apex; B–C is the base edge shared with the mirror half that completes the rhombus.
    /// </summary>
    private readonly struct Triangle
    {
        public readonly byte Type;
        public readonly Point2d A;
        public readonly Point2d B;
        public readonly Point2d C;

        public Triangle(byte type, Point2d a, Point2d b, Point2d c)
        {
            Type = type;
            A = a;
            B = b;
            C = c;
        }
    }

    private readonly struct HalfTile
    {
        public readonly Point2d Apex;
        public readonly Point2d BaseStart;
        public readonly Point2d BaseEnd;

        public HalfTile(Point2d apex, Point2d baseStart, Point2d baseEnd)
        {
            Apex = apex;
            BaseStart = baseStart;
            BaseEnd = baseEnd;
        }
    }

    /// <summary>
    /// Rounds a scaled coordinate pair to integers so equal points hash and compare exactly.
    /// </summary>
    private readonly struct PointKey : IEquatable<PointKey>, IComparable<PointKey>
    {
        private readonly long _x;
        private readonly long _y;

        public PointKey(Point2d point, double scale)
        {
            _x = (long)Math.Round(point.X * scale);
            _y = (long)Math.Round(point.Y * scale);
        }

        /// <summary>
        /// Orders by x, then y; EdgeKey uses it only to put endpoints in a fixed order.
        /// </summary>
        public int CompareTo(PointKey other)
        {
            int x = _x.CompareTo(other._x);
            return x != 0 ? x : _y.CompareTo(other._y);
        }

        public bool Equals(PointKey other)
        {
            return _x == other._x && _y == other._y;
        }

        public override bool Equals(object? value)
        {
            return value is PointKey other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Folds both 32-bit halves of each long into the hash so large coordinates still
                // spread.
                return (int)_x * 397 ^ (int)(_x >> 32)
                    ^ (int)_y * 7919 ^ (int)(_y >> 32);
            }
        }
    }

    private readonly struct EdgeKey : IEquatable<EdgeKey>
    {
        private readonly byte _type;
        private readonly PointKey _first;
        private readonly PointKey _second;

        /// <summary>
        /// Sorting the endpoints makes B–C and C–B give the same key, as the two halves of a
        /// rhombus may list their shared base in either direction.
        /// </summary>
        public EdgeKey(byte type, Point2d start, Point2d end, double scale)
        {
            _type = type;
            var startKey = new PointKey(start, scale);
            var endKey = new PointKey(end, scale);
            if (startKey.CompareTo(endKey) <= 0)
            {
                _first = startKey;
                _second = endKey;
            }
            else
            {
                _first = endKey;
                _second = startKey;
            }
        }

        public bool Equals(EdgeKey other)
        {
            return _type == other._type && _first.Equals(other._first)
                && _second.Equals(other._second);
        }

        public override bool Equals(object? value)
        {
            return value is EdgeKey other && Equals(other);
        }

        public override int GetHashCode()
        {
            // The type is mixed in so same-edge keys of different types usually hash apart as well
            // as comparing unequal.
            return ((_type * 397) ^ _first.GetHashCode()) * 397 ^ _second.GetHashCode();
        }
    }
}
