/*
 * Tests the mesh components and holds helpers shared with the other test classes. FilledAccess
 * plays the data access: it hands input i to the component if the type matches and records every
 * output by index. Solve invokes the private SolveQuickSetInstance through it, so no pass is
 * needed. Cube and Grid build small meshes with known vertex numbering. Checks on single vertices
 * rely on the components keeping that numbering, as HeightsAt does. The expected counts and
 * heights below are worked from those meshes.
 */
using System.Collections;
using System.Reflection;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using QuickSet.Components;
using Rhino.Geometry;
using Xunit;

namespace QuickSet.Tests;

/// <summary>A data access the test fills: input i is inputs[i] (null: not given); outputs are kept by index.</summary>
sealed class FilledAccess(params object?[] inputs) : IGH_DataAccess
{
    /// <summary>
    /// A later write to the same output index replaces the earlier one.
    /// </summary>
    public readonly Dictionary<int, object> Outputs = new();
    public int Iteration => 0;
    public bool GetData<T>(int index, ref T destination)
    {
        // Missing or wrongly typed input returns false and leaves destination untouched, as an
        // empty parameter would.
        if (index >= inputs.Length || inputs[index] is not T value) return false;
        destination = value;
        return true;
    }
    /// <summary>
    /// List inputs must already be IEnumerable&lt;T&gt;; items are appended to the caller's list.
    /// </summary>
    public bool GetDataList<T>(int index, List<T> list) { if (index >= inputs.Length || inputs[index] is not IEnumerable<T> items) return false; list.AddRange(items); return true; }
    public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo { tree = (index < inputs.Length ? inputs[index] as GH_Structure<T> : null)!; return tree != null; }
    public bool SetData(int index, object data) { Outputs[index] = data; return true; }
    public bool SetDataList(int index, IEnumerable data) { Outputs[index] = data; return true; }
    public bool SetDataTree(int index, IGH_Structure tree) { Outputs[index] = tree; return true; }
}

public class MeshComponentTests
{
    // The component's own computation, from behind the access check.
    internal static Dictionary<int, object> Solve(GH_Component component, params object?[] inputs)
    {
        var access = new FilledAccess(inputs);
        // Calls the private solve directly, so the access check in SolveInstance is not run.
        component.GetType().GetMethod("SolveQuickSetInstance", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(component, new object[] { access });
        return access.Outputs;
    }

    internal static Mesh Cube(bool inward = false)
    {
        var mesh = new Mesh();
        // The unit cube's eight corners: bottom four at z = 0, then the same four at z = 1.
        foreach (var (x, y, z) in new[] { (0, 0, 0), (1, 0, 0), (1, 1, 0), (0, 1, 0), (0, 0, 1), (1, 0, 1), (1, 1, 1), (0, 1, 1) }) mesh.Vertices.Add(x, y, z);
        foreach (var f in new[] { (0, 3, 2, 1), (4, 5, 6, 7), (0, 1, 5, 4), (1, 2, 6, 5), (2, 3, 7, 6), (3, 0, 4, 7) })
            mesh.Faces.AddFace(inward ? new MeshFace(f.Item1, f.Item4, f.Item3, f.Item2) : new MeshFace(f.Item1, f.Item2, f.Item3, f.Item4));
        return mesh;
    }

    // Unit quads facing +Z; faces right of column `seam` take their own vertices on it (an unwelded seam).
    internal static Mesh Grid(int columns, int rows, int seam = -1)
    {
        var mesh = new Mesh();
        // The key carries a seam flag only at x == seam. Faces at or right of the seam column
        // therefore get their own copies of the seam points, while all other points are shared.
        var index = new Dictionary<(int, int, bool), int>();
        int At(int x, int y, bool right)
        {
            var key = (x, y, right && x == seam);
            if (!index.TryGetValue(key, out var v)) index[key] = v = mesh.Vertices.Add(x, y, 0);
            return v;
        }
        for (int y = 0; y < rows; y++)
            for (int x = 0; x < columns; x++)
            {
                bool right = x >= seam && seam >= 0;
                // For Grid(3, 3, seam: 2), the 16 grid points plus 4 extra copies at x = 2 give 20
                // vertices.
                mesh.Faces.AddFace(At(x, y, right), At(x + 1, y, right), At(x + 1, y + 1, right), At(x, y + 1, right));
            }
        return mesh;
    }

    // Heights in the result of the vertices that stood at (x, y) in the source: same numbering.
    static double[] HeightsAt(Mesh source, Mesh result, double x, double y) =>
        Enumerable.Range(0, source.Vertices.Count).Where(i => source.Vertices[i].X == x && source.Vertices[i].Y == y).Select(i => (double)result.Vertices[i].Z).ToArray();

    static void Lift(Mesh mesh, double x, double y)
    {
        for (int i = 0; i < mesh.Vertices.Count; i++)
            if (mesh.Vertices[i].X == x && mesh.Vertices[i].Y == y) mesh.Vertices[i] = new Point3f((float)x, (float)y, 1);
    }

    [Fact]
    public void CatmullClarkSplitsEveryCornerAndKeepsOrFollowsTheBorder()
    {
        var once = (Mesh)Solve(new CatmullClarkComponent(), Cube(), 1)[0];
        // One step on the cube makes 6 × 4 = 24 quads. Its vertices are 8 corners + 12 edge points
        // + 6 face points = 26.
        Assert.Equal(24, once.Faces.QuadCount);
        Assert.Equal(26, once.Vertices.Count);
        Assert.True(once.IsClosed);
        // A second step gives 24 × 4 = 96 faces.
        Assert.Equal(96, ((Mesh)Solve(new CatmullClarkComponent(), Cube(), 2)[0]).Faces.Count);

        var grid = Grid(2, 2);
        var pinned = (Mesh)Solve(new CatmullClarkComponent(), grid, 1, true)[0];
        Assert.Contains(Point3d.Origin, pinned.Vertices.ToPoint3dArray());
        // With the border pinned, the grid's corners stay where they were.
        Assert.Equal(grid.GetBoundingBox(true).Max, pinned.GetBoundingBox(true).Max);

        // Unpinned, the open border follows the cubic B-spline of its polygon: the corner goes to (1·P₋ + 6·P + 1·P₊)/8.
        var loose = (Mesh)Solve(new CatmullClarkComponent(), grid, 1, false)[0];
        // The corner's border neighbours are (1, 0) and (0, 1), so (1·(0,1) + 6·(0,0) + 1·(1,0)) /
        // 8 = (0.125, 0.125).
        Assert.Contains(loose.Vertices.ToPoint3dArray(), p => p.DistanceTo(new Point3d(0.125, 0.125, 0)) < 1e-6);
        Assert.All(loose.Vertices.Where(p => p.Y == 0 || p.X == 0), p => Assert.Equal(0, p.Z));
    }

    [Fact]
    public void LaplacianSmoothMovesInteriorPointsAndHoldsBordersAndSeams()
    {
        var mesh = Grid(3, 3, seam: 2);
        Lift(mesh, 1, 1);
        Lift(mesh, 2, 1);

        var held = (Mesh)Solve(new LaplacianSmoothComponent(), mesh, 1, 1.0, true, true)[0];
        Assert.Equal(0.25, HeightsAt(mesh, held, 1, 1).Single(), 6); // neighbours 0, 0, 0 and 1
        // With seams held, both copies of the lifted seam point at (2, 1) stay at height 1.
        Assert.All(HeightsAt(mesh, held, 2, 1), z => Assert.Equal(1, z));
        Assert.All(HeightsAt(mesh, held, 1, 0), z => Assert.Equal(0, z));
        // Smoothing moves vertices only; the face list is unchanged.
        Assert.Equal(mesh.Faces.ToIntArray(false), held.Faces.ToIntArray(false));
        var still = (Mesh)Solve(new LaplacianSmoothComponent(), mesh, 1, 0.0, true, true)[0];
        // A weight of 0 leaves the lifted point where it was.
        Assert.Equal(1, HeightsAt(mesh, still, 1, 1).Single());

        var free = (Mesh)Solve(new LaplacianSmoothComponent(), mesh, 1, 1.0, false, false)[0];
        // With borders free, (1, 0) averages (0, 0), (2, 0) and the lifted (1, 1): (0 + 0 + 1) /
        // 3.
        Assert.Equal(1 / 3.0, HeightsAt(mesh, free, 1, 0).Single(), 6);
        Assert.All(HeightsAt(mesh, free, 2, 1), z => Assert.True(z < 1));
    }

    [Fact]
    public void RepairMeshCullsDegenerateFacesAndTurnsAClosedMeshOutward()
    {
        var broken = Cube(inward: true);
        // Adds a face with a repeated vertex to an inward-wound cube, which makes the mesh
        // invalid.
        broken.Faces.AddFace(0, 0, 1);
        Assert.False(broken.IsValid);

        var outputs = Solve(new RepairMeshComponent(), broken);
        var repaired = (Mesh)outputs[0];
        Assert.True((bool)outputs[1]);
        // The repeated-vertex face is removed, leaving 6 faces turned outward; outputs[1] is true.
        Assert.Equal(6, repaired.Faces.Count);
        Assert.Equal(1, repaired.SolidOrientation());
        // The input mesh keeps all 7 faces, so the result is built on a separate mesh.
        Assert.Equal(7, broken.Faces.Count);
    }

    [Fact]
    public void MultiPipeCreaseKeepsTheSupportLoopsBesideARimSharp()
    {
        // A ring of six four-valent points between two six-valent poles: the ring is a junction rim.
        var mesh = new Mesh();
        int top = mesh.Vertices.Add(0, 0, 1), bottom = mesh.Vertices.Add(0, 0, -1);
        // Ring points are spaced 60° apart on the unit circle at z = 0.
        for (int i = 0; i < 6; i++) mesh.Vertices.Add(Math.Cos(i * Math.PI / 3), Math.Sin(i * Math.PI / 3), 0);
        for (int i = 0; i < 6; i++)
        {
            int a = 2 + i, b = 2 + (i + 1) % 6;
            // Top fans are wound one way and bottom fans the other, so every shared edge runs
            // opposite in its two faces.
            mesh.Faces.AddFace(top, a, b);
            mesh.Faces.AddFace(bottom, b, a);
        }

        var component = new MultiPipeCreaseComponent();
        var creased = (Mesh)Solve(component, mesh)[0];
        // 12 triangles, each split into 3 quads, give 36.
        Assert.Equal(36, creased.Faces.QuadCount);
        var edges = creased.TopologyEdges;
        // Each support loop runs face point, edge point, face point ... round the ring: twelve sharp edges a side.
        Assert.Equal(24, Enumerable.Range(0, edges.Count).Count(edges.IsEdgeUnwelded));
        Assert.True(creased.IsClosed);
        Assert.Empty(component.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
    }

    [Fact]
    public void SolidMeshOffsetThickensAnOpenGridAndOffsetsAClosedMesh()
    {
        var grid = Grid(2, 2);
        grid.Normals.ComputeNormals();
        // The open 2 × 2 grid faces +Z and is thickened 0.5 below itself, closing into a shell
        // from z = −0.5 to 0.
        var shell = ((GH_Mesh)Solve(new SolidMeshOffsetComponent(), grid, 0.5)[0]).Value;
        Assert.True(shell.IsClosed);
        Assert.True(shell.IsValid);
        Assert.Equal(new Point3d(0, 0, -0.5), shell.GetBoundingBox(true).Min);
        Assert.Equal(new Point3d(2, 2, 0), shell.GetBoundingBox(true).Max);

        var bumpy = Grid(2, 2);
        // Raises only the centre vertex to z = 0.5, so the grid is no longer flat.
        bumpy.Vertices.SetVertex(Enumerable.Range(0, bumpy.Vertices.Count).Single(i => bumpy.Vertices.Point3dAt(i) == new Point3d(1, 1, 0)), 1, 1, 0.5);
        bumpy.Normals.ComputeNormals();
        var slab = ((GH_Mesh)Solve(new SolidMeshOffsetComponent(), bumpy, 0.3)[0]).Value;
        Assert.True(slab.IsClosed);
        // The thickened bumpy grid is closed and outward-facing (orientation 1), and reaches below
        // z = 0.
        Assert.Equal(1, slab.SolidOrientation());
        Assert.True(slab.GetBoundingBox(true).Min.Z < 0);

        var cube = Cube();
        var grown = ((GH_Mesh)Solve(new SolidMeshOffsetComponent(), cube, 0.25)[0]).Value;
        Assert.True(grown.IsClosed);
        for (int i = 0; i < cube.Vertices.Count; i++)
            Assert.Equal(0.25, cube.Vertices.Point3dAt(i).DistanceTo(grown.Vertices.Point3dAt(i)), 6);
    }

    /// <summary>
    /// A flat unit-square Brep from (x, 0) to (x + 1, 1) at z = 0, built as a degree-1 surface.
    /// </summary>
    static Brep Patch(double x)
    {
        var surface = NurbsSurface.Create(3, false, 2, 2, 2, 2);
        for (int u = 0; u < 2; u++) for (int v = 0; v < 2; v++) surface.Points.SetPoint(u, v, new Point3d(x + u, v, 0));
        return Brep.CreateFromSurface(surface);
    }

    [Fact]
    public void GeometryByTypeSortsMixedGooAndKeepsEveryPath()
    {
        var input = new GH_Structure<IGH_Goo>();
        // Branch {0} holds a one-face Brep, a two-face joined Brep and a mesh. Branch {1} holds a
        // curve, a point and a number.
        input.AppendRange(new IGH_Goo[] { new GH_Brep(Patch(0)), new GH_Brep(Brep.JoinBreps(new[] { Patch(0), Patch(1) }, 0.01)[0]), new GH_Mesh(Cube()) }, new GH_Path(0));
        input.AppendRange(new IGH_Goo[] { new GH_Curve(new LineCurve(Point3d.Origin, new Point3d(1, 0, 0))), new GH_Point(Point3d.Origin), new GH_Number(3) }, new GH_Path(1));
        // An empty branch {2}, which every output must still carry.
        input.EnsurePath(2);

        var outputs = Solve(new GeometryByTypeComponent(), input);
        for (int kind = 0; kind < 7; kind++)
        {
            var tree = (GH_Structure<IGH_Goo>)outputs[kind];
            Assert.Equal(new[] { new GH_Path(0), new GH_Path(1), new GH_Path(2) }, tree.Paths);
            // Each kind lands in the branch it came from; nothing here is a SubD (2).
            Assert.Equal(kind == 2 ? new[] { 0, 0, 0 } : kind < 4 ? new[] { 1, 0, 0 } : new[] { 0, 1, 0 }, tree.Branches.Select(b => b.Count));
        }
    }
}
