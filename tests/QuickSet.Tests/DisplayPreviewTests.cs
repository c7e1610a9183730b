/*
 * Checks the preview conduit's draw order with a camera above the origin looking down −Z. Opaque
 * meshes are handed to the render-mesh path, followed by curves and points. See-through meshes
 * come last, drawn from farthest to nearest. When the display mode ignores object materials, the
 * conduit draws the opaque mesh shaded itself. A disabled conduit draws nothing.
 */
using System.Drawing;
using QuickSet.Runtime;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Xunit;

namespace QuickSet.Tests;

public class DisplayPreviewTests
{
    /// <summary>
    /// A unit square quad at height z, with one face wound anticlockwise seen from above.
    /// </summary>
    static Mesh Square(double z)
    {
        var mesh = new Mesh();
        mesh.Vertices.Add(0, 0, z); mesh.Vertices.Add(1, 0, z); mesh.Vertices.Add(1, 1, z); mesh.Vertices.Add(0, 1, z);
        mesh.Faces.AddFace(0, 1, 2, 3);
        return mesh;
    }

    [Fact]
    public void Redraw_HandsOpaqueMeshesToTheProvider_DrawsSeeThroughBackToFront_AndNothingOnceDisabled()
    {
        var doc = RhinoDoc.Create(null);
        var view = doc.Views.ActiveView;
        // From z = 100 looking down, the square at z = 10 is nearer than the one at z = −10.
        view.ActiveViewport.CameraLocation = new Point3d(0, 0, 100);
        view.ActiveViewport.CameraDirection = new Vector3d(0, 0, -1);
        Mesh opaque = Square(0), near = Square(10), far = Square(-10);
        var curve = new LineCurve(new Point3d(0, 0, 0), new Point3d(5, 0, 0));
        var glass = new DisplayMaterial(Color.Blue, 0.5);
        var conduit = new QuickSetPreviewConduit();
        conduit.RenderObjects = new List<(GeometryBase, DisplayMaterial)>
        {
            (near, glass), (opaque, new DisplayMaterial(Color.Red)), (curve, new DisplayMaterial(Color.Green)),
            (far, glass), (new Rhino.Geometry.Point(new Point3d(1, 2, 3)), null),
        };
        conduit.Enabled = true;
        doc.Views.Redraw();

        // Only what this conduit drew: another test's conduit may still be enabled.
        var ours = new object[] { opaque, near, far, curve, new Point3d(1, 2, 3) };
        List<DrawnItem> Drawn() => view.DisplayPipeline.Drawn.Where(d => ours.Contains(d.Geometry)).ToList();
        var drawn = Drawn();
        // The opaque mesh is handed over first, then the curve and the point. The two see-through
        // meshes follow back to front.
        Assert.Equal(new[] { "RenderMesh", "Curve", "Point", "MeshShaded", "MeshShaded" }, drawn.Select(d => d.Kind));
        Assert.Same(opaque, drawn[0].Geometry);
        Assert.Equal(Color.Red.ToArgb(), drawn[0].Color.ToArgb());
        Assert.Same(curve, drawn[1].Geometry);
        Assert.Same(far, drawn[3].Geometry);
        Assert.Same(near, drawn[4].Geometry);
        // The conduit's bounding box covers all its geometry, from z = −10 up to z = 10.
        Assert.True(view.ConduitBoundingBox.Contains(new BoundingBox(new Point3d(0, 0, -10), new Point3d(5, 2, 10))));

        // A display mode without object materials: the conduit draws the opaque mesh itself, first.
        view.DisplayMode = new DisplayPipelineAttributes { UseAssignedObjectMaterial = false };
        doc.Views.Redraw();
        Assert.Equal("MeshShaded", Drawn()[0].Kind);
        Assert.Same(opaque, Drawn()[0].Geometry);

        conduit.Enabled = false;
        // Restores a plain display mode so later redraws in other tests are not affected.
        doc.Views.ActiveView.DisplayMode = new DisplayPipelineAttributes();
        doc.Views.Redraw();
        Assert.Empty(Drawn());
    }
}
