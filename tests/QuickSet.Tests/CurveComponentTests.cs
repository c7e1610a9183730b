/*
 * Runs the curve, sweep and tiling components and checks their geometry. CurveSolver loads each
 * given input into branch {0} of the component's parameters. It then invokes the private
 * SolveQuickSetInstance with a real GH_DataAccess and reads the outputs back through GH_Convert.
 * The tests check counts, distances and areas that follow from the input shapes, plus the warnings
 * given for inputs a component refuses.
 */
using System.Collections;
using System.Reflection;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using QuickSet.Components;
using Rhino.Geometry;
using Xunit;

namespace QuickSet.Tests;

/// <summary>Feeds a component's inputs, runs the solve that the access check guards, and reads its outputs.</summary>
internal static class CurveSolver
{
    /// <summary>
    /// A null input is skipped and left empty. An IList fills a list-access parameter as one list;
    /// any other value goes in as item 0 of path {0}.
    /// </summary>
    public static T Run<T>(T component, params object?[] inputs) where T : GH_Component
    {
        for (int i = 0; i < inputs.Length; i++)
        {
            if (inputs[i] is null) continue;
            var param = component.Params.Input[i];
            if (inputs[i] is IList list && param.Access == GH_ParamAccess.list) param.AddVolatileDataList(new GH_Path(0), list);
            else param.AddVolatileData(new GH_Path(0), 0, inputs[i]);
        }
        // Calls the solve that sits behind the access check, so these tests do not need a pass.
        typeof(T).GetMethod("SolveQuickSetInstance", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(component, new object[] { new GH_DataAccess(component) });
        return component;
    }

    public static List<TOut> Out<TOut>(GH_Component component, int index) =>
        component.Params.Output[index].VolatileData.AllData(true).Select(g => GH_Convert.TryConvert(g, typeof(TOut), out var value) ? (TOut)value : throw new InvalidCastException(g.TypeName)).ToList();

    public static PolylineCurve Polyline(params (double X, double Y, double Z)[] points) => new(points.Select(p => new Point3d(p.X, p.Y, p.Z)));

    public static NurbsSurface Surface(int orderU, int orderV, Point3d[,] points)
    {
        // A 3-D, non-rational NURBS surface whose control-point counts come from the array's two
        // dimensions.
        var surface = NurbsSurface.Create(3, false, orderU, orderV, points.GetLength(0), points.GetLength(1));
        for (int i = 0; i < points.GetLength(0); i++)
            for (int j = 0; j < points.GetLength(1); j++) surface.Points.SetPoint(i, j, points[i, j]);
        return surface;
    }
}

public class CurveComponentTests
{
    [Fact]
    public void MeshLoftJoinsMatchingPolylinesVertexToVertex()
    {
        var sections = Enumerable.Range(0, 3).Select(z => (Curve)CurveSolver.Polyline((0, 0, z), (1, 0, z), (2, 1, z), (3, 1, z))).ToList();
        var loft = CurveSolver.Run(new MeshLoftComponent(), sections);
        var mesh = CurveSolver.Out<Mesh>(loft, 0).Single();
        // Three sections of four vertices give 3 − 1 = 2 bands of 4 − 1 = 3 quads, so 6 faces on 3
        // × 4 = 12 vertices.
        Assert.Equal(2 * (4 - 1), mesh.Faces.Count);
        Assert.Equal(12, mesh.Vertices.Count);
        Assert.All(Enumerable.Range(0, mesh.Faces.Count), f => Assert.True(mesh.Faces[f].IsQuad));

        var fewer = CurveSolver.Polyline((0, 0, 5), (1, 0, 5), (2, 0, 5));
        // The closed square repeats its first point, so it is refused just like the three-point
        // section.
        var closed = CurveSolver.Polyline((0, 0, 5), (1, 0, 5), (1, 1, 5), (0, 1, 5), (0, 0, 5));
        foreach (var odd in new Curve[] { fewer, closed })
        {
            var refused = CurveSolver.Run(new MeshLoftComponent(), new List<Curve> { sections[0], odd });
            Assert.Empty(CurveSolver.Out<Mesh>(refused, 0));
            Assert.Contains(refused.RuntimeMessages(GH_RuntimeMessageLevel.Warning), m => m.Contains("matching vertex counts"));
        }
    }

    [Fact]
    public void MeshSweepPlacesRingsInTheRailsPerpendicularPlanesAndCaps()
    {
        // A rail that runs straight for its first span, then turns: a cubic iso-curve.
        var path = new[] { new Point3d(0, 0, 0), new Point3d(2, 0, 0), new Point3d(4, 0, 0), new Point3d(6, 0, 0), new Point3d(9, 1, 0), new Point3d(10, 4, 0), new Point3d(10, 7, 0) };
        var strip = new Point3d[7, 2];
        for (int i = 0; i < 7; i++) { strip[i, 0] = path[i]; strip[i, 1] = path[i] + new Vector3d(0, 0, 1); }
        // The iso-curve runs along the order-4 direction through the seven path points, so the
        // rail is cubic.
        var rail = CurveSolver.Surface(4, 2, strip).IsoCurve(0, 0);
        // A unit square in the YZ plane centred on the rail, so every corner lies √0.5 ≈ 0.707
        // from it.
        var profile = CurveSolver.Polyline((0, -0.5, -0.5), (0, 0.5, -0.5), (0, 0.5, 0.5), (0, -0.5, 0.5), (0, -0.5, -0.5));

        var sweep = CurveSolver.Run(new MeshSweepComponent(), rail, profile, 5.0);
        var mesh = CurveSolver.Out<Mesh>(sweep, 0).Single();
        var rings = new SortedSet<double>();
        for (int i = 0; i < mesh.Vertices.Count; i++)
        {
            Point3d vertex = mesh.Vertices[i];
            Assert.True(rail.ClosestPoint(vertex, out var t));
            var offset = vertex - rail.PointAt(t);
            // The offset from the rail is perpendicular to the tangent, so each ring lies in the
            // rail's normal plane.
            Assert.True(Math.Abs(offset * rail.TangentAt(t)) < 1e-3);
            Assert.Equal(Math.Sqrt(0.5), offset.Length, 3);
            // Rings are told apart by their rail parameter, using a 1e-6 tolerance.
            if (!rings.Any(r => Math.Abs(r - t) < 1e-6)) rings.Add(t);
        }
        // Four vertices per ring: the square's repeated closing point is not duplicated.
        Assert.Equal(mesh.Vertices.Count, 4 * rings.Count);
        var gaps = rings.Zip(rings.Skip(1), (a, b) => rail.PointAt(a).DistanceTo(rail.PointAt(b))).ToList();
        // The first, straight span gets a gap more than three times the smallest one, so rings are
        // spaced more densely where the rail turns.
        Assert.True(gaps[0] > 3 * gaps.Min());
        Assert.False(mesh.IsClosed);

        // The same sweep with a true sixth input comes out closed, with the extra faces that close
        // it.
        var capped = CurveSolver.Out<Mesh>(CurveSolver.Run(new MeshSweepComponent(), rail, profile, 5.0, 0.0, 0.0, true), 0).Single();
        Assert.True(capped.IsClosed);
        Assert.True(capped.Faces.Count > mesh.Faces.Count);
    }

    [Fact]
    public void PenroseRectangleFillsTheRectangleWithRhombiOfTheGivenSize()
    {
        // An 8 × 5 rectangle on WorldXY with rhombus edge 1: tiles must stay within |x| ≤ 4 and
        // |y| ≤ 2.5.
        var penrose = CurveSolver.Run(new PenroseRectangleComponent(), Plane.WorldXY, 8.0, 5.0, 1.0);
        var thick = CurveSolver.Out<Curve>(penrose, 0);
        var thin = CurveSolver.Out<Curve>(penrose, 1);
        Assert.NotEmpty(thick);
        Assert.NotEmpty(thin);
        foreach (var (tiles, angle) in new[] { (thick, 72.0), (thin, 36.0) })
            foreach (var tile in tiles)
            {
                Assert.True(tile.TryGetPolyline(out var corners));
                Assert.Equal(5, corners.Count);
                Assert.True(corners.IsClosed);
                for (int i = 0; i < 4; i++) Assert.Equal(1.0, corners[i].DistanceTo(corners[i + 1]), 6);
                Assert.All(corners, p => Assert.True(Math.Abs(p.X) <= 4 + 1e-6 && Math.Abs(p.Y) <= 2.5 + 1e-6 && p.Z == 0));
                // The area of a unit-sided rhombus is sin of its angle: sin 72° ≈ 0.951 for thick
                // tiles and sin 36° ≈ 0.588 for thin ones.
                var area = Vector3d.CrossProduct(corners[1] - corners[0], corners[3] - corners[0]).Length;
                Assert.Equal(Math.Sin(angle * Math.PI / 180), area, 6);
            }
        Assert.True(CurveSolver.Out<Curve>(penrose, 2).Single().TryGetPolyline(out var outline));
        // The outline is the rectangle centred on the plane origin, starting at its lower-left
        // corner.
        Assert.Equal(new[] { new Point3d(-4, -2.5, 0), new Point3d(4, -2.5, 0), new Point3d(4, 2.5, 0), new Point3d(-4, 2.5, 0), new Point3d(-4, -2.5, 0) }, outline);
    }
}
