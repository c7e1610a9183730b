/*
 * Tests the Brep components through MeshComponentTests.Solve, which calls each component's private
 * solve with a FilledAccess. Plate builds bilinear patches from a corner and two side vectors;
 * Flat is such a patch in XY, turned into a Brep. Size rounds bounding-box diagonals to six places
 * so sizes compare as exact tuples. The expected counts and sizes below follow from the plate
 * dimensions and the offsets or distances passed in.
 */
using Grasshopper.Kernel;
using QuickSet.Components;
using Rhino.Geometry;
using Xunit;
using static QuickSet.Tests.MeshComponentTests;

namespace QuickSet.Tests;

public class KernelComponentTests
{
    // A bilinear patch from its corner at (u, v) = (0, 0) along the two sides.
    static NurbsSurface Plate(Point3d corner, Vector3d sideU, Vector3d sideV) =>
        CurveSolver.Surface(2, 2, new[,] { { corner, corner + sideV }, { corner + sideU, corner + sideU + sideV } });

    static Brep Flat(double width, double height) => Brep.CreateFromSurface(Plate(Point3d.Origin, new Vector3d(width, 0, 0), new Vector3d(0, height, 0)));

    static List<Brep> Breps(object output) => ((IEnumerable<Brep>)output).ToList();

    /// <summary>
    /// Rounding to six places absorbs floating-point noise, so sizes can be compared with
    /// Assert.Equal.
    /// </summary>
    static (double X, double Y, double Z) Size(GeometryBase geometry) { var d = geometry.GetBoundingBox(true).Diagonal; return (Math.Round(d.X, 6), Math.Round(d.Y, 6), Math.Round(d.Z, 6)); }

    [Fact]
    public void OffsetSurfaceMovesAPlanarFaceAlongItsNormalAndSolidAddsWalls()
    {
        var offset = Breps(Solve(new OffsetSurfaceComponent(), new List<Brep> { Flat(10, 4) }, 2.0)[0]).Single();
        var box = offset.GetBoundingBox(true);
        // A 10 × 4 face offset by 2 along its +Z normal lies wholly at z = 2.
        Assert.True(box.Min.DistanceTo(new Point3d(0, 0, 2)) < 1e-9 && box.Max.DistanceTo(new Point3d(10, 4, 2)) < 1e-9);

        var solid = Breps(Solve(new OffsetSurfaceComponent(), new List<Brep> { Flat(10, 4) }, 2.0, true)[0]).Single();
        Assert.True(solid.IsSolid);
        // Passing true adds walls between the face and its offset: a closed 10 × 4 × 2 box with 6
        // faces.
        Assert.Equal(6, solid.Faces.Count);
        Assert.Equal((10.0, 4.0, 2.0), Size(solid));
    }

    [Fact]
    public void OffsetSurfaceSolidThickensAFaceAndAFoldedSheetIntoClosedSolids()
    {
        var single = Breps(Solve(new OffsetSurfaceSolidComponent(), new List<Brep> { Flat(10, 4) }, -1.5)[0]).Single();
        Assert.True(single.IsSolid);
        // A negative distance thickens the face downward, so the solid reaches z = −1.5.
        Assert.Equal(-1.5, single.GetBoundingBox(true).Min.Z, 9);

        // A floor and a wall meeting at x = 4, both facing into the fold: the offsets meet at (3, y, 1).
        var floor = Brep.CreateFromSurface(Plate(Point3d.Origin, new Vector3d(4, 0, 0), new Vector3d(0, 4, 0)));
        var wall = Brep.CreateFromSurface(Plate(new Point3d(4, 0, 0), new Vector3d(0, 0, 4), new Vector3d(0, 4, 0)));
        var component = new OffsetSurfaceSolidComponent();
        var folded = Breps(Solve(component, new List<Brep> { Brep.JoinBreps(new[] { floor, wall }, 0.001)[0] }, 1.0)[0]).Single();
        Assert.True(folded.IsSolid);
        // The fold's inner offsets are trimmed where they meet. The floor's inner face then runs
        // from x = 0 to 3 at z = 1, so its centre is (1.5, 2, 1).
        Assert.Equal(10, folded.Faces.Count);
        Assert.Contains(folded.Faces, f => f.PointAt(f.Domain(0).Mid, f.Domain(1).Mid).DistanceTo(new Point3d(1.5, 2, 1)) < 1e-9);
        Assert.Empty(component.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
    }

    [Fact]
    public void PushPullMovesTheChosenFaceAndKeepsTheBrepClosed()
    {
        // A one-sided offset of 3 with walls gives a closed 10 × 4 × 3 box.
        var box = Brep.CreateFromOffsetFace(Flat(10, 4).Faces[0], 3, 0.001, false, true);
        int top = box.Faces.First(f => f.GetBoundingBox(true).Min.Z > 2.9).FaceIndex;
        var pushed = (Brep)Solve(new PushPullFacesComponent(), box, top, 2.0)[0];
        Assert.True(pushed.IsSolid);
        Assert.Equal(6, pushed.Faces.Count);
        // Pushing the top face up by 2 makes the box 5 tall, still with 6 faces.
        Assert.Equal((10.0, 4.0, 5.0), Size(pushed));

        var outOfRange = new PushPullFacesComponent();
        // Face indices on a six-face box run 0–5, so 6 gives no output and a warning.
        Assert.Empty(Solve(outOfRange, box, 6, 2.0));
        Assert.Contains(outOfRange.RuntimeMessages(GH_RuntimeMessageLevel.Warning), m => m.Contains("out of range"));
    }

    [Fact]
    public void PanelAndFrameInsetsEachFaceIntoAPanelAndTheFrameAroundIt()
    {
        var right = Brep.CreateFromSurface(Plate(new Point3d(10, 0, 0), new Vector3d(6, 0, 0), new Vector3d(0, 4, 0)));
        var outputs = Solve(new PanelAndFrameComponent(), new List<Brep> { Brep.JoinBreps(new[] { Flat(10, 4), right }, 0.001)[0] }, 1.0);
        var panels = Breps(outputs[0]);
        var frames = Breps(outputs[1]);
        // Insetting by 1 shrinks each side by 2: the 10 × 4 face gives 8 × 2 and the 6 × 4 face
        // gives 4 × 2.
        Assert.Equal(new[] { (8.0, 2.0, 0.0), (4.0, 2.0, 0.0) }, panels.Select(Size));
        Assert.All(panels, p => Assert.Single(p.Faces));
        // Each frame is eight faces round its panel; the first still spans its whole 10 × 4 face.
        Assert.Equal(new[] { 8, 8 }, frames.Select(f => f.Faces.Count));
        Assert.Equal((10.0, 4.0, 0.0), Size(frames[0]));
    }

    [Fact]
    public void SplitFaceByDistanceCutsStrictOrEvenPiecesAndAlignsToTheHorizontal()
    {
        List<(double, double, double)> Pieces(Brep brep, params object[] inputs) =>
            Breps(Solve(new SplitFaceByDistanceComponent(), new object[] { brep }.Concat(inputs).ToArray())[0]).Single().Faces.Select(Size).ToList();

        var strict = Pieces(Flat(10, 4), 2.5, 1.0);
        // 10 / 2.5 = 4 columns and 4 / 1 = 4 rows give 16 pieces of 2.5 × 1.
        Assert.Equal(16, strict.Count);
        Assert.All(strict, s => Assert.Equal((2.5, 1.0, 0.0), s));
        // Strict division of 10 by 3 leaves a 1-wide remainder after three 3-wide pieces. A
        // distance of 4 on a 4-high face leaves it whole.
        Assert.Equal(new[] { 1.0, 3.0, 3.0, 3.0 }, Pieces(Flat(10, 4), 3.0, 4.0).Select(s => s.Item1).Order());
        // Passing false splits evenly instead: 10 / 3 rounds up to 3 pieces of 3.333333.
        Assert.Equal(new[] { 3.333333, 3.333333, 3.333333 }, Pieces(Flat(10, 4), 3.0, 4.0, false).Select(s => s.Item1));

        // Upright, U running down: Distance U goes across, V is divided from the bottom and its short piece comes out on top.
        var upright = Brep.CreateFromSurface(Plate(new Point3d(0, 0, 4), new Vector3d(0, 0, -4), new Vector3d(10, 0, 0)));
        var aligned = Breps(Solve(new SplitFaceByDistanceComponent(), upright, 2.5, 1.5, true, true, true)[0]).Single();
        // 10 / 2.5 = 4 columns across. Four metres high divided from the bottom gives 1.5, 1.5 and
        // a top piece of 1.0, so 3 rows and 12 faces.
        Assert.Equal(12, aligned.Faces.Count);
        Assert.All(aligned.Faces, f => Assert.Equal(2.5, Size(f).X));
        Assert.All(aligned.Faces, f => Assert.Equal(f.GetBoundingBox(true).Max.Z > 3.5 ? 1.0 : 1.5, Size(f).Z));

        var refused = new SplitFaceByDistanceComponent();
        // A zero distance gives no output and a warning.
        Assert.Empty(Solve(refused, Flat(10, 4), 0.0, 1.0));
        Assert.Contains(refused.RuntimeMessages(GH_RuntimeMessageLevel.Warning), m => m.Contains("greater than zero"));
    }

    [Fact]
    public void ReduceSurfaceByDistanceGivesTheInteriorEightFramePatchesAndTheirJoin()
    {
        var outputs = Solve(new ReduceSurfaceByDistanceComponent(), Plate(Point3d.Origin, new Vector3d(10, 0, 0), new Vector3d(0, 6, 0)), 1.0, 2.0, true);
        var interior = ((Surface)outputs[0]).GetBoundingBox(true);
        // Distances 1 in U and 2 in V trim the 10 × 6 plate to the interior (1, 2)–(9, 4).
        Assert.True(interior.Min.DistanceTo(new Point3d(1, 2, 0)) < 1e-9 && interior.Max.DistanceTo(new Point3d(9, 4, 0)) < 1e-9);
        var frame = ((IEnumerable<Surface>)outputs[1]).ToList();
        Assert.Equal(new[] { (1.0, 2.0, 0.0), (1.0, 2.0, 0.0), (8.0, 2.0, 0.0), (8.0, 2.0, 0.0), (1.0, 2.0, 0.0), (1.0, 2.0, 0.0), (1.0, 2.0, 0.0), (1.0, 2.0, 0.0) }, frame.Select(Size));
        var joined = (Brep)outputs[2];
        Assert.Equal(8, joined.Faces.Count);
        // The eight frame patches form a ring with a hole. The outer border has 3 edges a side, so
        // 12, and the hole has 4, making 16 naked edges.
        Assert.Equal(16, joined.Edges.Count(e => e.Valence == EdgeAdjacency.Naked));
    }
}
