/*
 * Builds a representative Grasshopper definition in code and checks the QuickSet runtime against
 * it. The checks cover loading .gh and encrypted .qsh files into QuickSetEngine, ScriptParser's
 * JSON profile of each control, setters followed by Evaluate, and geometry inputs that track Rhino
 * objects. RuntimeScript.Write lays out the objects, records their instance ids in public fields
 * and saves a binary archive; tests then find controls by those ids and panels by nickname. Each
 * test creates its own Rhino document and temporary folder and disposes its engine through using.
 * Setting Example before Write seeds Shape with a reference to an existing Rhino object.
 */
using System.Drawing;
using System.Text.Json;
using GH_IO.Serialization;
using Grasshopper.GUI.Base;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Components;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using QuickSet.Runtime;
using QuickSet.Security;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace QuickSet.Tests;

/// <summary>A script as an author makes it: controls in the Inputs and Settings groups, panels and geometry in Outputs.</summary>
sealed class RuntimeScript
{
    /// <summary>
    /// Instance ids filled by Write; all are Guid.Empty until Write runs.
    /// </summary>
    public Guid Slider, Toggle, Values, Scale, Count, Label, File, Shape, Note, Tint, Mapper, Swatch, Result, Preview;
    /// <summary>
    /// When set to a Rhino object id before Write, Shape is saved with a mesh that references it,
    /// which the engine reports in SourceObjectsByParam.
    /// </summary>
    public Guid Example = Guid.Empty;

    public static string NewFolder()
    {
        // The "N" format gives 32 hex digits without hyphens, so each call makes its own folder
        // and tests do not share files.
        var folder = Path.Combine(Path.GetTempPath(), "QuickSetRuntimeTests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Names, places and adds one object, returning it with its own type so callers can go on
    /// configuring it.
    /// </summary>
    static T At<T>(GH_Document doc, T obj, string nick, float x, float y) where T : IGH_DocumentObject
    {
        obj.NickName = nick;
        obj.Attributes.Pivot = new PointF(x, y);
        doc.AddObject(obj, false);
        return obj;
    }

    static GH_Group Group(GH_Document doc, string name, params IGH_DocumentObject[] members)
    {
        // Groups sit at the origin and hold their members by instance id.
        var group = At(doc, new GH_Group(), name, 0, 0);
        foreach (var member in members) group.AddObject(member.InstanceGuid);
        return group;
    }

    static GH_Panel Shows(GH_Document doc, IGH_Param source, string nick, float y)
    {
        // Panels sit at x 500, fed by their source; the "out" nicknames are how Shown finds them.
        var panel = At(doc, new GH_Panel(), nick, 500, y);
        panel.AddSource(source);
        return panel;
    }

    /// <summary>Writes the script as ScriptProtector writes one: archive, Serialize_Binary, bytes to the file.</summary>
    public string Write(string folder, string name = "Script")
    {
        var doc = new GH_Document();
        var slider = At(doc, new GH_NumberSlider(), "Width", 0, 0);
        // One decimal place gives the asserted decimals 1, step 0.1 and accuracy "float"; the
        // minimum stays 0, the maximum is 10 and the value is 2.
        slider.Slider.DecimalPlaces = 1; slider.Slider.Maximum = 10; slider.Slider.Value = 2;
        var toggle = At(doc, new GH_BooleanToggle(), "Flip", 0, 20);
        var values = At(doc, new GH_ValueList(), "Mode", 0, 40);
        // A is selected, so Mode out shows "1"; C's quoted expression makes Mode out show three
        // once it is chosen.
        values.ListItems.Add(new GH_ValueListItem("A", "1") { Selected = true });
        values.ListItems.Add(new GH_ValueListItem("B", "2"));
        values.ListItems.Add(new GH_ValueListItem("C", "\"three\""));
        var scale = At(doc, new Param_Number(), "Scale", 0, 60); scale.SetPersistentData(1.5);
        var count = At(doc, new Param_Integer(), "Count", 0, 80); count.SetPersistentData(3);
        var label = At(doc, new Param_String(), "Label", 0, 100); label.SetPersistentData("hi");
        var file = At(doc, new Param_FilePath(), "File", 0, 120);
        // The parser strips the "[multiple]" suffix into label Shape and sets isMultipleHint.
        var shape = At(doc, new Param_Geometry(), "Shape [multiple]", 0, 140);
        // The referencing mesh goes into branch 0 of the persistent data.
        if (Example != Guid.Empty) shape.PersistentData.Append(new GH_Mesh { ReferenceID = Example }, new Grasshopper.Kernel.Data.GH_Path(0));
        var note = At(doc, new GH_Panel { UserText = "typed" }, "Note", 0, 160);
        // The text after the [info] tag becomes the Width slider's info; the scribble sits at y 2,
        // just below the slider at y 0.
        var info = At(doc, new GH_Scribble { Text = "[info] How wide it is" }, "Info", 0, 2);
        var tint = At(doc, new Param_Colour(), "Tint", 200, 0); tint.SetPersistentData(Color.Red);
        var feed = At(doc, new Param_Number(), "Graph input", 900, 0); feed.SetPersistentData(0.25);
        // The graph input of 0.25 maps through the default graph to 0.25, as Curve out first
        // shows.
        var mapper = At(doc, new GH_GraphMapper(), "Curve", 200, 20); mapper.AddSource(feed);
        var swatch = At(doc, new GH_ColourSwatch { SwatchColour = Color.Blue }, "Paint", 200, 40);
        var result = At(doc, new Param_Geometry(), "Result", 400, 0); result.AddSource(shape);
        var preview = At(doc, new GH_CustomPreviewComponent(), "Preview", 400, 20);
        preview.Params.Input[0].AddSource(shape); preview.Params.Input[1].AddSource(swatch);
        // Seven panels plus Result and Preview form Outputs; the parser reports exactly seven
        // output_panel controls.
        var panels = new IGH_DocumentObject[]
        {
            Shows(doc, slider, "Width out", 0), Shows(doc, toggle, "Flip out", 20), Shows(doc, values, "Mode out", 40), Shows(doc, scale, "Scale out", 60),
            Shows(doc, label, "Label out", 80), Shows(doc, tint, "Tint out", 100), Shows(doc, mapper, "Curve out", 120), result, preview,
        };
        // Count, File, Shape, Note and Info have no panels of their own.
        Group(doc, "Inputs", slider, toggle, values, scale, count, label, file, shape, note, info);
        Group(doc, "Settings", tint, mapper, swatch);
        Group(doc, "Outputs", panels);
        (Slider, Toggle, Values, Scale, Count, Label, File, Shape, Note, Tint, Mapper, Swatch, Result, Preview) = (slider.InstanceGuid, toggle.InstanceGuid, values.InstanceGuid,
            scale.InstanceGuid, count.InstanceGuid, label.InstanceGuid, file.InstanceGuid, shape.InstanceGuid, note.InstanceGuid, tint.InstanceGuid, mapper.InstanceGuid,
            swatch.InstanceGuid, result.InstanceGuid, preview.InstanceGuid);

        var archive = new GH_Archive();
        Assert.True(archive.AppendObject(doc, "Definition"));
        var path = Path.Combine(folder, name + ".gh");
        // The type is fully qualified because the File field hides System.IO.File in this class.
        System.IO.File.WriteAllBytes(path, archive.Serialize_Binary());
        return path;
    }

    /// <summary>
    /// One right triangle with legs of the given size; vertex 1 lies at (size, 0, 0), so its X
    /// tells which triangle was used.
    /// </summary>
    public static Mesh Triangle(double size)
    {
        var mesh = new Mesh();
        mesh.Vertices.Add(0, 0, 0); mesh.Vertices.Add(size, 0, 0); mesh.Vertices.Add(0, size, 0);
        mesh.Faces.AddFace(new MeshFace(0, 1, 2));
        return mesh;
    }
}

public class RuntimeScriptTests
{
    [Fact]
    public void EngineLoadsGhAndQshAndReportsUnreadableFiles()
    {
        // Creates a document for the engine to work with.
        RhinoDoc.Create(null);
        var folder = RuntimeScript.NewFolder();
        var script = new RuntimeScript();
        var gh = script.Write(folder);
        using (var engine = new QuickSetEngine(gh))
        {
            Assert.Equal(Path.GetFullPath(gh), engine.Document.FilePath);
            // The engine resolves the path to a full path and marks its document as nested.
            Assert.True(engine.Document.Nested);
            Assert.IsType<GH_NumberSlider>(engine.Document.FindObject(script.Slider, true));
        }

        var qsh = Path.Combine(folder, "Script.qsh");
        ScriptProtector.EncryptFile(gh, qsh);
        // The encrypted copy differs from the plain archive bytes, yet it loads to the same
        // objects below.
        Assert.NotEqual(System.IO.File.ReadAllBytes(gh), System.IO.File.ReadAllBytes(qsh));
        using (var engine = new QuickSetEngine(qsh))
            Assert.IsType<GH_Panel>(engine.Document.FindObject(script.Note, true));

        Assert.Equal("Failed to read script.", Assert.Throws<Exception>(() => new QuickSetEngine(Path.Combine(folder, "missing.gh"))).Message);
        System.IO.File.WriteAllText(Path.Combine(folder, "broken.gh"), "not a definition");
        // A missing file and a file that is not an archive both give the same message.
        Assert.Equal("Failed to read script.", Assert.Throws<Exception>(() => new QuickSetEngine(Path.Combine(folder, "broken.gh"))).Message);
        System.IO.File.WriteAllBytes(Path.Combine(folder, "broken.qsh"), new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 });
        // Sixteen bytes that are not a valid encrypted script give the decryption message instead.
        Assert.Equal("Decryption failed. Invalid or corrupt file.", Assert.Throws<Exception>(() => new QuickSetEngine(Path.Combine(folder, "broken.qsh"))).Message);
    }

    /// <summary>
    /// Finds a control by id string; Single fails the test if the id is absent or appears twice.
    /// </summary>
    static JsonElement Control(JsonElement profile, Guid id) =>
        profile.GetProperty("controls").EnumerateArray().Single(c => c.GetProperty("id").GetString() == id.ToString());

    [Fact]
    public void ParserDescribesInputsSettingsAndOutputs()
    {
        RhinoDoc.Create(null);
        var script = new RuntimeScript();
        var path = script.Write(RuntimeScript.NewFolder());
        var profile = JsonDocument.Parse(ScriptParser.ParseScript(path)).RootElement;

        var slider = Control(profile, script.Slider);
        Assert.Equal(("slider", "inputs", 2.0, 0.0, 10.0, "float", 1, 0.1, "How wide it is"), (slider.GetProperty("type").GetString(), slider.GetProperty("section").GetString(),
            slider.GetProperty("value").GetDouble(), slider.GetProperty("min").GetDouble(), slider.GetProperty("max").GetDouble(), slider.GetProperty("accuracy").GetString(),
            slider.GetProperty("decimals").GetInt32(), slider.GetProperty("step").GetDouble(), slider.GetProperty("info").GetString()));
        // A new toggle defaults to false.
        Assert.False(Control(profile, script.Toggle).GetProperty("value").GetBoolean());
        var values = Control(profile, script.Values);
        Assert.Equal(new[] { "A", "B", "C" }, values.GetProperty("listItems").EnumerateArray().Select(v => v.GetString()));
        Assert.Equal("DropDown", values.GetProperty("selectionMode").GetString());
        Assert.Equal(1.5, Control(profile, script.Scale).GetProperty("value").GetDouble());
        Assert.Equal(3, Control(profile, script.Count).GetProperty("value").GetInt32());
        Assert.Equal("hi", Control(profile, script.Label).GetProperty("value").GetString());
        Assert.Equal("filepath", Control(profile, script.File).GetProperty("type").GetString());
        var shape = Control(profile, script.Shape);
        Assert.Equal(("geometry", "Geometry", "Shape", true), (shape.GetProperty("type").GetString(), shape.GetProperty("paramType").GetString(),
            shape.GetProperty("label").GetString(), shape.GetProperty("isMultipleHint").GetBoolean()));
        var note = Control(profile, script.Note);
        Assert.Equal(("string", "typed"), (note.GetProperty("type").GetString(), note.GetProperty("value").GetString()));
        // A typed-in panel becomes a string control with no paramType.
        Assert.False(note.TryGetProperty("paramType", out _));

        // A Colour param in Settings is reported as type geometry with paramType Colour.
        Assert.Equal(("geometry", "settings", "Colour"), (Control(profile, script.Tint).GetProperty("type").GetString(),
            Control(profile, script.Tint).GetProperty("section").GetString(), Control(profile, script.Tint).GetProperty("paramType").GetString()));
        var mapper = Control(profile, script.Mapper);
        Assert.Equal("GH_LinearGraph", mapper.GetProperty("graphType").GetString());
        Assert.Equal(51, mapper.GetProperty("gauge").GetArrayLength());
        // 51 samples span the graph from 0 to 1, so index 25 is the midpoint, where the linear
        // graph gives 0.5.
        Assert.Equal(0.5, mapper.GetProperty("gauge")[25].GetDouble(), 6);
        Assert.Equal(2, mapper.GetProperty("grips").GetArrayLength());
        // The blue swatch is written as a CSS rgba string.
        Assert.Equal("rgba(0,0,255,1)", Control(profile, script.Swatch).GetProperty("value").GetString());

        var preview = Control(profile, script.Preview);
        Assert.Equal(("output_preview", script.Swatch.ToString(), "rgba(0,0,255,1)"), (preview.GetProperty("type").GetString(),
            preview.GetProperty("colorId").GetString(), preview.GetProperty("color").GetString()));
        Assert.Equal(7, profile.GetProperty("controls").EnumerateArray().Count(c => c.GetProperty("type").GetString() == "output_panel"));
        // A missing file yields an empty controls list rather than an exception.
        Assert.Equal(0, JsonDocument.Parse(ScriptParser.ParseScript(path + ".missing")).RootElement.GetProperty("controls").GetArrayLength());
    }

    [Fact]
    public void SettersChangeTheDocumentAndEvaluateSolvesIt()
    {
        RhinoDoc.Create(null);
        var script = new RuntimeScript();
        using var engine = new QuickSetEngine(script.Write(RuntimeScript.NewFolder()));
        string panels = null;
        // Keeps only the latest panels JSON; Shown joins one panel's lines with "|".
        engine.OnOutputPanelsUpdated += json => panels = json;
        string Shown(string name) => string.Join("|", JsonDocument.Parse(panels).RootElement.EnumerateArray()
            .Single(p => p.GetProperty("name").GetString() == name).GetProperty("lines").EnumerateArray().Select(l => l.GetString()));

        engine.Evaluate();
        // Defaults: width 2, Mode A shown as its value "1", red tint as "255,0,0", and the curve
        // at 0.25.
        Assert.Equal(("2", "False", "1", "1.5", "hi", "255,0,0", "0.25"), (Shown("Width out"), Shown("Flip out"), Shown("Mode out"), Shown("Scale out"), Shown("Label out"), Shown("Tint out"), Shown("Curve out")));

        // 12.5 is above the maximum of 10; the assertions below show the maximum raised to 12.5.
        engine.SetSliderValue(script.Slider, 12.5, null, null);
        engine.SetToggleValue(script.Toggle, true);
        engine.SetParamValue(script.Values, "valuelist", "2");
        engine.SetParamValue(script.Scale, "number", "4.5");
        engine.SetParamValue(script.Label, "string", "abc");
        // Alpha 0.5 becomes 127 of 255, and the panel lists it first, as "127,0,128,255".
        engine.SetParamValue(script.Tint, "color", "rgba(0,128,255,0.5)");
        engine.SetParamValue(script.Swatch, "color", "#00FF00");
        // Moving grip 1 to (1.0, 0.5) halves the output here, so 0.25 maps to 0.125.
        engine.SetGraphGrip(script.Mapper, 1, 1.0, 0.5);
        engine.Evaluate();
        Assert.Equal(("12.5", "True", "three", "4.5", "abc", "127,0,128,255", "0.125"), (Shown("Width out"), Shown("Flip out"), Shown("Mode out"), Shown("Scale out"), Shown("Label out"), Shown("Tint out"), Shown("Curve out")));
        Assert.True(engine.SliderStateMatches(script.Slider, 12.5));
        Assert.Equal(12.5m, ((GH_NumberSlider)engine.Document.FindObject(script.Slider, true)).Slider.Maximum);

        engine.SetGraphType(script.Mapper, "GH_ParabolaGraph");
        engine.Evaluate();
        // After switching to the parabola graph, Curve out shows 0.25 again.
        Assert.Equal("0.25", Shown("Curve out"));
        engine.ConsumeExpiry();
        // The first call drains the expiry left by Evaluate; a second call finds none.
        Assert.False(engine.ConsumeExpiry());
        engine.Document.FindObject(script.Toggle, true).ExpireSolution(false);
        // Expiring any object in the document sets the flag again.
        Assert.True(engine.ConsumeExpiry());
    }

    [Fact]
    public void GeometryInputsFollowTheirRhinoObjects()
    {
        var doc = RhinoDoc.Create(null);
        var first = doc.Objects.Add(RuntimeScript.Triangle(1));
        var second = doc.Objects.Add(RuntimeScript.Triangle(2));
        var script = new RuntimeScript { Example = first };
        using var engine = new QuickSetEngine(script.Write(RuntimeScript.NewFolder()));
        // The Example reference is read back as Shape's source object.
        Assert.Equal(new[] { first }, engine.SourceObjectsByParam[script.Shape]);

        Assert.True(engine.SetGeometry(script.Shape, new List<Guid> { second }));
        engine.Evaluate();
        var outputs = engine.GetOutputGeometry();
        Assert.Equal(new[] { "Result", "Preview" }, outputs.Select(o => o.name));
        // Vertex 1's X of 2 shows the second triangle, of size 2, was used.
        Assert.Equal(2, ((Mesh)outputs[0].geometry).Vertices[1].X, 6);
        Assert.Null(outputs[0].material);
        // Result bakes without a material, while Preview takes the blue swatch as its diffuse
        // colour.
        Assert.Equal(Color.Blue.ToArgb(), outputs[1].material.Diffuse.ToArgb());

        var bigger = RuntimeScript.Triangle(5);
        bigger.Vertices.Add(5, 5, 0);
        bigger.Faces.AddFace(new MeshFace(1, 3, 2));
        Assert.True(doc.Objects.Replace(second, bigger));
        // Replacing the Rhino object makes the engine's copy stale until it is refreshed.
        Assert.True(engine.HasStaleGeometry);
        Assert.True(engine.RefreshStaleGeometry());
        engine.Evaluate();
        // The refreshed mesh has two faces.
        Assert.Equal(2, ((Mesh)engine.GetOutputGeometry()[0].geometry).Faces.Count);

        // One reference is restored, putting Shape back onto the first triangle.
        Assert.Equal(1, engine.RestoreExampleReferences());
        Assert.Equal(new[] { first }, engine.SourceObjectsByParam[script.Shape]);
        Assert.True(doc.Objects.Delete(first, true));
        Assert.True(engine.RefreshStaleGeometry());
        // Once that object is deleted, the refresh drops Shape's entry, so no output geometry
        // remains and nothing is left to restore.
        Assert.False(engine.SourceObjectsByParam.ContainsKey(script.Shape));
        engine.Evaluate();
        Assert.Empty(engine.GetOutputGeometry());
        Assert.Equal(0, engine.RestoreExampleReferences());
    }
}
