/*
 * Drives the surface components through the Run and Out helpers and checks their results on small
 * hand-built NURBS patches, meshes and a joined box. Helpers build control-point grids, a 10 x 10
 * patch with a raised middle, isocurve direction vectors and the largest angle between
 * neighbouring mesh faces. The tests then compare component outputs against exact coordinates,
 * counts, flags and angle limits.
 */
using Grasshopper.Kernel;
using QuickSet.Components;
using Rhino.Geometry;
using Xunit;
using static QuickSet.Tests.CurveSolver;

namespace QuickSet.Tests;

public class SurfaceComponentTests
{
    /// <summary>
    /// Fills an nu by nv grid, with i on the first index and j on the second, from a point
    /// function.
    /// </summary>
    static Point3d[,] Points(int nu, int nv, Func<int, int, Point3d> at)
    {
        var points = new Point3d[nu, nv];
        for (int i = 0; i < nu; i++) for (int j = 0; j < nv; j++) points[i, j] = at(i, j);
        return points;
    }

    // A 10 x 10 cubic patch with a bump in the middle.
    static NurbsSurface Bump() => Surface(4, 4, Points(4, 4, (i, j) => new Point3d(i * 10 / 3.0, j * 10 / 3.0, (i is 1 or 2) && (j is 1 or 2) ? 3 : 0)));

    /// <summary>
    /// Chord vector from start to end, used only to read which way an isocurve runs.
    /// </summary>
    static Vector3d Along(Curve curve) => curve.PointAtEnd - curve.PointAtStart;

    [Fact]
    public void AlignSurfaceUVTurnsVUpAndUAcross()
    {
        // In vDown the second grid index runs down in Z; uDown swaps the indices so the first
        // index runs down.
        var vDown = Surface(2, 2, Points(2, 2, (i, j) => new Point3d(i * 4, 0, -j * 3)));
        var uDown = Surface(2, 2, Points(2, 2, (i, j) => new Point3d(j * 4, 0, -i * 3)));
        // An upright square tube, closed round U, its V pointing down.
        var tube = Surface(2, 2, Points(5, 2, (i, j) => new Point3d(i is 1 or 2 ? 4 : 0, i is 2 or 3 ? 4 : 0, -j * 3)));
        var align = Run(new AlignSurfaceUVComponent(), new List<Surface> { vDown, uDown, tube });
        var surfaces = Out<Surface>(align, 0);
        // Output 1 is true only for uDown, the one patch whose first index runs down, while output
        // 2 is true for all three.
        Assert.Equal(new[] { false, true, false }, Out<bool>(align, 1));
        Assert.Equal(new[] { true, true, true }, Out<bool>(align, 2));
        foreach (var surface in surfaces)
        {
            // IsoCurve(1, mid U) runs along V, so after alignment V must climb in Z and the U
            // isocurve must stay level to 9 digits.
            Assert.True(Along(surface.IsoCurve(1, surface.Domain(0).Mid)).Z > 0);
            Assert.Equal(0, Along(surface.IsoCurve(0, surface.Domain(1).Mid)).Z, 9);
        }
    }

    /// <summary>
    /// Largest angle, in radians, between the normals of two faces sharing an edge, or 0 if no edge
    /// is shared.
    /// </summary>
    static double MaxNeighbourAngle(Mesh mesh)
    {
        var normals = new List<Vector3d>();
        var sides = new Dictionary<(int, int), List<int>>();
        for (int f = 0; f < mesh.Faces.Count; f++)
        {
            var face = mesh.Faces[f];
            var corners = face.IsQuad ? new[] { face.A, face.B, face.C, face.D } : new[] { face.A, face.B, face.C };
            Point3d P(int k) => mesh.Vertices[corners[k % corners.Length]];
            // Normal from the cross product of the diagonals; for a triangle P(3) wraps to P(0),
            // giving (C - A) x (A - B).
            normals.Add(Vector3d.CrossProduct(P(2) - P(0), P(3) - P(1)));
            for (int k = 0; k < corners.Length; k++)
            {
                // The edge key puts the smaller vertex index first, so the same edge walked in
                // either direction lands in one list.
                var key = (Math.Min(corners[k], corners[(k + 1) % corners.Length]), Math.Max(corners[k], corners[(k + 1) % corners.Length]));
                if (!sides.TryGetValue(key, out var list)) sides[key] = list = new List<int>();
                list.Add(f);
            }
        }
        // Only edges with exactly two faces count, which leaves out border edges.
        return sides.Values.Where(l => l.Count == 2).Select(l => Vector3d.VectorAngle(normals[l[0]], normals[l[1]])).DefaultIfEmpty(0).Max();
    }

    [Fact]
    public void SurfaceQuadMeshRefinesCurvedSurfacesToTheAngle()
    {
        var flat = Surface(2, 2, Points(2, 2, (i, j) => new Point3d(i * 10, j * 5, 0)));
        // A flat 10 x 5 rectangle at a 10 degree limit needs no splitting and stays one face.
        Assert.Equal(1, Out<Mesh>(Run(new SurfaceQuadMeshComponent(), flat, 10.0), 0).Single().Faces.Count);

        var plain = Run(new SurfaceQuadMeshComponent(), Bump(), 10.0);
        var optimized = Run(new SurfaceQuadMeshComponent(), Bump(), 10.0, true);
        Assert.Equal("Quad Mesh", plain.Message);
        Assert.Equal("Adaptive Quad Mesh", optimized.Message);
        foreach (var mesh in new[] { Out<Mesh>(plain, 0).Single(), Out<Mesh>(optimized, 0).Single() })
        {
            Assert.True(mesh.Faces.Count > 4);
            // The 10 degree limit plus half a degree of slack, in radians.
            Assert.True(MaxNeighbourAngle(mesh) <= 10.5 * Math.PI / 180);
            Assert.All(Enumerable.Range(0, mesh.Faces.Count), f => Assert.True(mesh.Faces[f].IsQuad));
        }
    }

    [Fact]
    public void StaggeredQuadPanelsShiftAlternateRows()
    {
        var wall = Surface(2, 2, Points(2, 2, (i, j) => new Point3d(i * 10, j * 5, 0)));
        List<(double Y, double Width)> Panels(params object?[] more)
        {
            // Fixed inputs are the wall, 4, 2 and 0.5; any extra arguments are appended after
            // them.
            var panels = Out<Mesh>(Run(new StaggeredQuadPanelsComponent(), new object?[] { wall, 4, 2, 0.5 }.Concat(more).ToArray()), 0);
            Assert.All(panels, p => Assert.Equal(1, p.Faces.Count));
            // Each panel becomes its lowest Y and its X width, sorted by Y, so the bottom row
            // comes first.
            return panels.Select(p => (p.GetBoundingBox(true).Min.Y, p.GetBoundingBox(true).Diagonal.X)).OrderBy(p => p.Y).ToList();
        }
        var panels = Panels();
        Assert.Equal(9, panels.Count);
        // The 10-wide wall split into 4 gives four 2.5-wide bottom panels.
        Assert.Equal(new[] { 2.5, 2.5, 2.5, 2.5 }, panels.Where(p => p.Y == 0).Select(p => p.Width));
        // The upper row is shifted half a panel: two 1.25 end pieces around three full 2.5 panels,
        // five in all, giving the total of 9.
        Assert.Equal(new[] { 1.25, 1.25, 2.5, 2.5, 2.5 }, panels.Where(p => p.Y > 0).Select(p => Math.Round(p.Width, 9)).OrderBy(w => w));
        Assert.Equal(7, Panels(0.0, true).Count);
        Assert.All(Panels(0.5).Where(p => p.Y == 0), p => Assert.Equal(2.0, p.Width, 9));
    }

    [Fact]
    public void SurfaceMorphPutsPointsOnTheSurfaceAtTheirHeight()
    {
        var surface = Bump();
        var reference = new Box(new BoundingBox(new Point3d(0, 0, 0), new Point3d(10, 10, 2)));
        foreach (var rigid in new[] { false, true })
        {
            var points = new List<GeometryBase> { new Point(new Point3d(2.5, 5, 1)), new Point(new Point3d(7.5, 2, 0)) };
            var morphed = Out<GeometryBase>(Run(new SurfaceMorphComponent(), points, reference, surface, null, null, null, rigid), 0).Cast<Point>().ToList();
            Assert.Equal(2, morphed.Count);
            // The first point, at x 2.5 and y 5 in the 10 x 10 x 2 box, lands at parameters (0.25,
            // 0.5), and its height 1 ends 0.5 along the surface normal.
            Assert.True(morphed[0].Location.DistanceTo(surface.PointAt(0.25, 0.5) + surface.NormalAt(0.25, 0.5) * 0.5) < 1e-3);
            // A point at height 0 lands on the surface itself, at (0.75, 0.2) from x 7.5 and y 2.
            Assert.True(morphed[1].Location.DistanceTo(surface.PointAt(0.75, 0.2)) < 1e-3);
        }
    }

    [Fact]
    public void UvBoundariesMovesTheOuterLoopToTheOrigin()
    {
        var surface = Surface(2, 2, Points(2, 2, (i, j) => new Point3d(i * 7, j * 4, i * j)));
        // With two control points and two knots per direction, the domains become U 2 to 5 and V 1
        // to 3, widths 3 and 2.
        surface.KnotsU[0] = 2; surface.KnotsU[1] = 5;
        surface.KnotsV[0] = 1; surface.KnotsV[1] = 3;
        var uv = Run(new UvBoundariesComponent(), Brep.CreateFromSurface(surface));
        Assert.Equal(3.0, Out<double>(uv, 0).Single());
        Assert.Equal(2.0, Out<double>(uv, 1).Single());
        Assert.Empty(Out<Curve>(uv, 3));
        var corners = new[] { new Point3d(0, 0, 0), new Point3d(3, 0, 0), new Point3d(3, 2, 0), new Point3d(0, 2, 0) };
        foreach (var curve in new[] { Out<Curve>(uv, 2).Single(), Out<Curve>(uv, 4).Single() })
        {
            Assert.True(curve.IsClosed);
            Assert.True(curve.TryGetPolyline(out var loop));
            // Outputs 2 and 4 both hold the boundary moved so its corner is at the origin,
            // spanning 3 by 2.
            Assert.Equal(corners.OrderBy(p => p), loop.Take(4).OrderBy(p => p));
        }
    }

    [Fact]
    public void UvCagePrepareCorrectsThePatternWithoutFoldOvers()
    {
        var pattern = new Mesh();
        for (int j = 0; j <= 4; j++) for (int i = 0; i <= 4; i++) pattern.Vertices.Add(i / 4.0, j / 4.0, 0);
        // Vertex index is j * 5 + i, and each quad runs counter-clockwise seen from +Z.
        for (int j = 0; j < 4; j++) for (int i = 0; i < 4; i++) pattern.Faces.AddFace(j * 5 + i, j * 5 + i + 1, j * 5 + i + 6, j * 5 + i + 5);
        var cage = Run(new UvCagePrepareComponent(), Brep.CreateFromSurface(Bump()), pattern, 1.0, 4, 20);
        Assert.Empty(cage.RuntimeMessages(GH_RuntimeMessageLevel.Error));
        var corrected = Out<Mesh>(cage, 0).Single();
        Assert.Equal(25, corrected.Vertices.Count);
        Assert.True(Enumerable.Range(0, 25).Any(i => ((Point3d)corrected.Vertices[i]).DistanceTo(pattern.Vertices[i]) > 1e-4));
        for (int f = 0; f < 16; f++)
        {
            var face = corrected.Faces[f];
            Point3d a = corrected.Vertices[face.A], b = corrected.Vertices[face.B], c = corrected.Vertices[face.C], d = corrected.Vertices[face.D];
            // A positive Z for the cross product of the diagonals means no corrected quad has
            // flipped over.
            Assert.True(Vector3d.CrossProduct(c - a, d - b).Z > 0);
        }
        Assert.Equal(26, Out<Curve>(cage, 1).Count);
    }

    [Fact]
    public void VoronoiSolidTracesEachCellOnTheSkinAndTheWallsInside()
    {
        // The grid {{a, d}, {b, c}} puts the corners in the order a, b, c, d around each bilinear
        // side.
        static Brep Side(Point3d a, Point3d b, Point3d c, Point3d d) => Brep.CreateFromSurface(Surface(2, 2, new[,] { { a, d }, { b, c } }));
        Point3d P(int x, int y, int z) => new(10 * x, 10 * y, 10 * z);
        var box = Brep.JoinBreps(new[] {
            Side(P(0, 0, 0), P(0, 1, 0), P(1, 1, 0), P(1, 0, 0)), Side(P(0, 0, 1), P(1, 0, 1), P(1, 1, 1), P(0, 1, 1)),
            Side(P(0, 0, 0), P(1, 0, 0), P(1, 0, 1), P(0, 0, 1)), Side(P(1, 0, 0), P(1, 1, 0), P(1, 1, 1), P(1, 0, 1)),
            Side(P(1, 1, 0), P(0, 1, 0), P(0, 1, 1), P(1, 1, 1)), Side(P(0, 1, 0), P(0, 0, 0), P(0, 0, 1), P(0, 1, 1)) }, 0.001)[0];
        Assert.True(box.IsSolid);
        // Eight seeds, one in each octant of the 10-unit cube.
        var seeds = (from x in new[] { 3, 7 } from y in new[] { 3, 7 } from z in new[] { 3, 7 } select new Point3d(x, y, z)).ToList();
        var voronoi = Run(new VoronoiSolidComponent(), box, seeds, new Box(new BoundingBox(new Point3d(-5, -5, -5), new Point3d(15, 15, 15))));
        // Any output curve that is not a polyline throws and fails the test.
        var pattern = Out<Curve>(voronoi, 0).Select(c => c.TryGetPolyline(out var p) ? p : throw new InvalidCastException()).ToList();
        Assert.True(pattern.Count >= seeds.Count);
        // Distance to the nearest of the six cube faces.
        static double ToSkin(Point3d p) => new[] { p.X, p.Y, p.Z, 10 - p.X, 10 - p.Y, 10 - p.Z }.Min(Math.Abs);
        Assert.All(pattern.SelectMany(p => p), p => Assert.True(ToSkin(p) < 1e-6));
        var interior = Out<Line>(voronoi, 1);
        Assert.NotEmpty(interior);
        // Interior wall segments must have their midpoints off the skin.
        Assert.All(interior, l => Assert.True(ToSkin(l.PointAt(0.5)) > 1e-3));
        // Left without a box, the geometry's own box gives the same walls.
        var own = Run(new VoronoiSolidComponent(), box, seeds);
        Assert.Equal((pattern.Count, interior.Count), (Out<Curve>(own, 0).Count, Out<Line>(own, 1).Count));
    }
}
