/*
 * Extends PanelTests with tests for the example model and for inspecting a script in Grasshopper.
 * OpenScriptWithExample rewrites the script file so that Shape references the Plate id, adds a
 * Mode value list and a Note panel, writes a JSON model file of the same name beside it and loads
 * the script. InspectWithOwnMesh then feeds Shape a user mesh and opens the copy in Grasshopper.
 * The tests check the import, unit matching, the inspect commands, and that saving keeps the
 * file's own reference while storing the panel's values. _mode and _note are set only by
 * OpenScriptWithExample, so it must run before any command that uses them.
 */
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace QuickSet.Tests;

// The example model and inspecting a script in Grasshopper, driven as the page drives the panel (PanelTests' helpers).
public sealed partial class PanelTests
{
    /// <summary>
    /// One id is shared by the script's Shape reference and the model file's object, so
    /// FindId(Plate) shows whether the example was imported.
    /// </summary>
    static readonly Guid Plate = Guid.NewGuid();
    /// <summary>
    /// These hold the ids of the added Mode list and Note panel, and stay unset until
    /// OpenScriptWithExample runs.
    /// </summary>
    Guid _mode, _note;

    // The script of WriteScript with its Shape input referencing a plate of the example model beside it (Lift.3dm, in metres),
    // and a Mode list (A chosen, B) in Inputs and a Note panel saying "before" added, loaded.
    string OpenScriptWithExample()
    {
        Open();
        string path = WriteScript();
        var archive = new GH_Archive();
        var doc = new GH_Document();
        // The file is read back and changed in memory. The reference goo carries only a
        // ReferenceID, so it points Shape at Plate without holding any geometry.
        Assert.True(archive.ReadFromFile(path) && archive.ExtractObject(doc, "Definition"));
        ((Param_Geometry)doc.FindObject(_shape, true)).SetPersistentData(new GH_Mesh { ReferenceID = Plate });
        var mode = new GH_ValueList { NickName = "Mode" };
        // Only A starts selected. A later updateparam with value=1 picks by index and so selects
        // B, which is what the saved-file check expects.
        mode.ListItems.Add(new GH_ValueListItem("A", "1") { Selected = true }); mode.ListItems.Add(new GH_ValueListItem("B", "2"));
        var note = new GH_Panel { NickName = "Note", UserText = "before" };
        doc.AddObject(mode, false); doc.AddObject(note, false);
        // Only Mode joins the Inputs group. Single throws unless exactly one group has that
        // nickname.
        doc.Objects.OfType<GH_Group>().Single(g => g.NickName == "Inputs").AddObject(mode.InstanceGuid);
        (_mode, _note) = (mode.InstanceGuid, note.InstanceGuid);
        // A fresh archive holds only the changed document, which is written over the script as
        // binary.
        archive = new GH_Archive();
        archive.AppendObject(doc, "Definition");
        File.WriteAllBytes(path, archive.Serialize_Binary());
        // The model file takes the script's name with a .3dm extension, so it sits beside the
        // script. $$$ makes only triple braces interpolate, which leaves the JSON braces literal.
        // Vertex 2 sits at x=1 metre; the tests read it as 1000 once imported and as 1 after
        // matchunits.
        File.WriteAllText(Path.ChangeExtension(path, ".3dm"), $$$"""
            {"format":"QuickSet-3dm/1","units":"Meters","objects":[{"id":"{{{Plate}}}","name":"Plate",
             "mesh":{"vertices":[[0,0,0],[1,0,0],[1,1,0],[0,1,0]],"faces":[[0,1,2,3]]}}]}
            """);
        // The path is escaped into the query, and the script is loaded only after both files
        // exist.
        Go("loadscript?path=" + Uri.EscapeDataString(path));
        return path;
    }

    // The user feeds Shape a mesh of their own, sets Size to 4 and opens the script in Grasshopper; returns the mesh's id.
    Guid InspectWithOwnMesh()
    {
        var mesh = new Mesh();
        // The mesh is a 2 by 2 square, so it differs from the 1 by 1 plate.
        foreach (var (x, y) in new[] { (0, 0), (2, 0), (2, 2), (0, 2) }) mesh.Vertices.Add(x, y, 0);
        mesh.Faces.AddFace(0, 1, 2, 3);
        Guid own = _doc.Objects.Add(mesh);
        Select(own);
        Go($"setparamgeometry?id={_shape}&action=replace&isMultiple=false");
        Go($"updateparam?id={_size}&type=slider&value=4");
        // This waits for the outputs to show Size 4, so the copy opened next carries the
        // recomputed values.
        PanelOnlineTests.Until(() => Posted("OUTPUT_PANELS").Last().Contains("[\"4\"]"));
        // Clearing the editor first lets ShowDocumentEditor set up the editor whose ActiveCanvas
        // the tests read.
        Instances.DocumentEditor = null;
        Instances.ShowDocumentEditor();
        Go("inspectscript");
        return own;
    }

    /// <summary>
    /// AllData(true) flattens the persistent data. Single throws unless the input holds exactly one
    /// item, and that item's ReferenceID is returned.
    /// </summary>
    static Guid ReferenceOf(GH_Document doc, Guid param) =>
        ((Param_Geometry)doc.FindObject(param, true)).PersistentData.AllData(true).Cast<IGH_GeometricGoo>().Single().ReferenceID;

    [Fact]
    public void LoadExampleAsksFirstThenImportsTheModelPointsTheInputsAtItAndRemoveExampleTakesItOut()
    {
        // This user object must survive removeexample.
        Guid work = _doc.Objects.Add(new Point(new Point3d(1, 2, 3)));
        OpenScriptWithExample();
        // Without confirmed=true, only a confirmation request is posted and nothing is imported.
        Go("loadexample");
        Assert.Single(Posted("EXAMPLE_MODEL_CONFIRM"));
        Assert.Null(_doc.Objects.FindId(Plate));

        Go("loadexample?confirmed=true");
        // Vertex 2, at 1 metre, is scaled to 1000 in the working document's units.
        Assert.Equal(1000, ((Mesh)_doc.Objects.FindId(Plate).Geometry).Vertices[2].X, 3);
        Assert.Equal(1, Payload(Posted("EXAMPLE_MODEL_LOADED").Last()).GetProperty("restored").GetInt32());
        Assert.Equal(1, Payload(Posted("GEOMETRY_STATUS").Last()).GetProperty("total").GetInt32());

        Go("removeexample");
        Assert.Null(_doc.Objects.FindId(Plate));
        Assert.NotNull(_doc.Objects.FindId(work));
    }

    [Fact]
    public void MatchUnitsGivesTheDocumentTheUnitsOfTheExampleModel()
    {
        OpenScriptWithExample();
        Go("loadexample?confirmed=true");
        // Counting the computes first lets the wait below see the recompute that the unit change
        // starts.
        int computed = Posted("COMPUTE_ENDED").Count;
        Go("matchunits");
        Assert.Equal(UnitSystem.Meters, _doc.ModelUnitSystem);
        Assert.Equal(1, ((Mesh)_doc.Objects.FindId(Plate).Geometry).Vertices[2].X, 3);
        PanelOnlineTests.Until(() => Posted("COMPUTE_ENDED").Count > computed);
        Go("apply?layer=Bake&scriptName=Lift");
        Idle();
        // The baked result follows the rescaled plate, with vertex 2 at 1.
        Assert.Equal(1, ((Mesh)_doc.Objects.Single(o => o.Attributes.Name == "Result").Geometry).Vertices[2].X, 3);
    }

    [Fact]
    public void InspectScriptOpensACopyWithTheValuesAndGeometryHoldsCommandsZoomsMigratesAndCloses()
    {
        string path = OpenScript();
        _doc.Views.Redraw();
        Guid own = InspectWithOwnMesh();
        GH_Document copy = Instances.ActiveCanvas.Document;
        Assert.Equal(path, copy.FilePath);
        var slider = (GH_NumberSlider)copy.FindObject(_size, true);
        Assert.Equal(4m, slider.Slider.Value);
        Assert.Equal(own, ReferenceOf(copy, _shape));
        _doc.Views.Redraw();
        // The panel's preview is gone while the copy is open and comes back after closeinspect.
        Assert.False(_doc.Views.ActiveView.ConduitBoundingBox.IsValid);

        Go($"updateparam?id={_size}&type=slider&value=6");
        // Edits made in the panel during inspection are held, and the held command is reported by
        // name.
        Assert.Contains("updateparam", Posted("COMMAND_HELD_DURING_INSPECT").Last());

        Go($"zoomtocomponent?id={_flip}");
        Assert.True(copy.FindObject(_flip, true).Attributes.Selected);
        Assert.Equal(new System.Drawing.PointF(0, 120), Instances.ActiveCanvas.Viewport.MidPoint);
        float zoom = Instances.ActiveCanvas.Viewport.Zoom;
        Go("zoomtocomponent");
        Assert.NotEqual(zoom, Instances.ActiveCanvas.Viewport.Zoom);
        // An id that is not in the copy reports found as false.
        Go($"zoomtocomponent?id={Guid.NewGuid()}");
        Assert.False(Last("INSPECT_ZOOM").GetProperty("found").GetBoolean());

        slider.SetSliderValue(9);
        // Migrating pushes the panel's values into the copy, so the slider that was moved to 9
        // returns to 4. The report counts two values, one geometry reference and none missing.
        Go("migratetoinspect");
        Assert.Equal(4m, slider.Slider.Value);
        var migrated = Last("INSPECT_MIGRATED");
        Assert.Equal((2, 1, 0), (migrated.GetProperty("values").GetInt32(), migrated.GetProperty("geometry").GetInt32(), migrated.GetProperty("missing").GetInt32()));

        Go("closeinspect");
        Assert.Null(Instances.ActiveCanvas.Document);
        _doc.Views.Redraw();
        Assert.True(_doc.Views.ActiveView.ConduitBoundingBox.IsValid);
    }

    [Fact]
    public void SaveAndCloseInspectPutsTheFilesOwnGeometryBackSavesTheValuesAndReloadsTheScript()
    {
        string path = OpenScriptWithExample();
        Go($"updateparam?id={_flip}&type=toggle&value=true");
        Go($"updateparam?id={_mode}&type=valuelist&value=1");
        Go($"updateparam?id={_note}&type=string&value=after");
        InspectWithOwnMesh();
        // Saving writes Size 4 and the panel's values but keeps Shape pointing at Plate rather
        // than the user's mesh. It then closes the copy and reloads the script, which gives the
        // second SCRIPT_LOADED.
        Go("saveandcloseinspect");

        var archive = new GH_Archive();
        var saved = new GH_Document();
        Assert.True(archive.ReadFromFile(path) && archive.ExtractObject(saved, "Definition"));
        Assert.Equal(Plate, ReferenceOf(saved, _shape));
        Assert.Equal(4m, ((GH_NumberSlider)saved.FindObject(_size, true)).Slider.Value);
        Assert.Equal((true, "B", "after"), (((GH_BooleanToggle)saved.FindObject(_flip, true)).Value, ((GH_ValueList)saved.FindObject(_mode, true)).FirstSelectedItem.Name,
            ((GH_Panel)saved.FindObject(_note, true)).UserText));
        Assert.Null(Instances.ActiveCanvas.Document);
        Assert.Equal(2, Posted("SCRIPT_LOADED").Count);
    }
}
