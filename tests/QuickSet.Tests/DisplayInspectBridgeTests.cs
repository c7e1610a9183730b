using System.Drawing;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using QuickSet.Runtime;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace QuickSet.Tests;

public class DisplayInspectBridgeTests
{
    static Mesh Triangle(double x)
    {
        var mesh = new Mesh();
        mesh.Vertices.Add(x, 0, 0); mesh.Vertices.Add(x + 1, 0, 0); mesh.Vertices.Add(x, 1, 0);
        mesh.Faces.AddFace(0, 1, 2);
        return mesh;
    }

    static GH_Document CanvasCopy(GH_Document document)
    {
        var archive = new GH_Archive();
        archive.AppendObject(document, "Definition");
        var read = new GH_Archive();
        read.Deserialize_Binary(archive.Serialize_Binary());
        var copy = new GH_Document();
        read.ExtractObject(copy, "Definition");
        return copy;
    }

    [Fact]
    public void Migrate_CarriesValuesAndLiveGeometry_AndRestoreGeometryPutsTheCopysOwnDataBack()
    {
        var rhino = RhinoDoc.Create(null);
        Guid live = rhino.Objects.Add(Triangle(5)), original = rhino.Objects.Add(Triangle(0));
        var file = new GH_Document();
        var slider = new GH_NumberSlider();
        slider.Slider.Maximum = 10;
        var toggle = new GH_BooleanToggle();
        var list = new GH_ValueList();
        list.ListItems.Add(new GH_ValueListItem("A", "1"));
        list.ListItems.Add(new GH_ValueListItem("B", "2"));
        list.SelectItem(0);
        var panel = new GH_Panel { UserText = "before" };
        var geometry = new Param_Geometry();
        geometry.SetPersistentData(new GH_Mesh(Triangle(0)) { ReferenceID = original });
        foreach (var obj in new IGH_DocumentObject[] { slider, toggle, list, panel, geometry }) file.AddObject(obj, false);
        var copy = CanvasCopy(file);

        slider.SetSliderValue(7); toggle.Value = true; list.SelectItem(1); panel.UserText = "after";
        var carried = InspectBridge.Migrate(file, copy, new Dictionary<Guid, List<Guid>> { [geometry.InstanceGuid] = new() { live } });

        Assert.Equal((4, 1, 0), (carried.Values, carried.Geometry, carried.Missing));
        Assert.Equal(7m, ((GH_NumberSlider)copy.FindObject(slider.InstanceGuid, true)).CurrentValue);
        Assert.True(((GH_BooleanToggle)copy.FindObject(toggle.InstanceGuid, true)).Value);
        Assert.Equal("B", ((GH_ValueList)copy.FindObject(list.InstanceGuid, true)).FirstSelectedItem.Name);
        Assert.Equal("after", ((GH_Panel)copy.FindObject(panel.InstanceGuid, true)).UserText);
        var fed = (Param_Geometry)copy.FindObject(geometry.InstanceGuid, true);
        Assert.Equal(live, fed.PersistentData.AllData(true).Cast<IGH_GeometricGoo>().Single().ReferenceID);

        Assert.Equal(1, InspectBridge.RestoreGeometry(copy));
        Assert.Equal(original, fed.PersistentData.AllData(true).Cast<IGH_GeometricGoo>().Single().ReferenceID);
        Assert.Equal(0, InspectBridge.RestoreGeometry(copy));
    }

    [Fact]
    public void ZoomTo_SelectsJustTheTargetOnTheActiveCanvas_AndIsFalseWhenItIsNotThere()
    {
        var document = new GH_Document();
        var target = new GH_Panel();
        var other = new GH_Panel();
        document.AddObject(target, false);
        document.AddObject(other, false);
        target.Attributes.Pivot = new PointF(450, 320);
        other.Attributes.Selected = true;
        Instances.ShowDocumentEditor();

        Assert.True(InspectBridge.ZoomTo(document, target.InstanceGuid));
        var canvas = Instances.ActiveCanvas;
        Assert.Same(document, canvas.Document);
        Assert.True(target.Attributes.Selected);
        Assert.False(other.Attributes.Selected);
        Assert.Equal(new PointF(450, 320), canvas.Viewport.MidPoint);
        Assert.True(Instances.DocumentEditor.Visible);

        Assert.False(InspectBridge.ZoomTo(document, Guid.NewGuid()));
    }
}
