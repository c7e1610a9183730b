using System.Text.Json;
using Eto.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Components;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Microsoft.Web.WebView2.WinForms;
using QuickSet;
using QuickSet.UI.Panel;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;
using Xunit;

namespace QuickSet.Tests;

// The panel driven as the example host drives it: Rhino loads the plug-in, the panel is created through Panels,
// the page navigates quickset:// addresses and reads what the WebView was asked to run.
public sealed partial class PanelTests : IDisposable
{
    /// <summary>
    /// Panels are found by the type GUID of the panel class; the registration test asserts the
    /// plug-in registers under this id.
    /// </summary>
    static readonly Guid PanelId = typeof(QuickSetWebPanel).GUID;
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own document and its
    /// selections and bakes stay separate.
    /// </summary>
    readonly RhinoDoc _doc = RhinoDoc.Create(null);
    readonly string _folder = Directory.CreateTempSubdirectory("quickset-panel").FullName;
    /// <summary>
    /// Set by Open and null before it, so Go and Posted need Open or OpenScript to run first.
    /// </summary>
    WebView _view;
    /// <summary>
    /// Instance ids of the Size slider, Flip toggle, Shape and Result params, filled by WriteScript
    /// and sent as the id argument of update and geometry requests.
    /// </summary>
    Guid _size, _flip, _shape, _result;

    /// <summary>
    /// Shuts every plug-in down after each test, so the next test's Load starts with none loaded.
    /// </summary>
    public void Dispose() => PlugIn.ShutdownAll();

    /// <summary>
    /// The assertion stops the test here if loading fails, rather than failing later on a missing
    /// panel.
    /// </summary>
    static void Load() => Assert.NotNull(PlugIn.LoadPlugIn(typeof(QuickSetPlugin).Assembly.Location));

    internal static void Idle(double seconds = 0.4)
    {
        // UtcNow keeps the deadline unaffected by local clock changes.
        var until = DateTime.UtcNow.AddSeconds(seconds);
        // The do-while runs at least one pass even for zero seconds; each pass pumps Rhino, runs
        // one Eto iteration and sleeps 10 ms, so the default 0.4 s gives about 40 passes.
        do { RhinoApp.Pump(); Application.Instance.RunIteration(); Thread.Sleep(10); } while (DateTime.UtcNow < until);
    }

    internal void Open()
    {
        Load();
        // The panel exists only after the command succeeds, which is why Load comes first.
        Assert.Equal(Result.Success, Command.RunByEnglishName("QuickSet2Panel"));
        // The casts fail the test at once if the registered panel or its content is of another
        // type.
        _view = (WebView)((QuickSetWebPanel)Panels.GetPanel(PanelId)).Content;
    }

    internal void Go(string address) => _view.Navigate(new Uri("quickset://" + address));

    // Messages of one type posted to the page, by script or on the message channel, newest last.
    internal List<string> Posted(string type) => _view.Scripts.Concat(((WebView2)_view.ControlObject).CoreWebView2.PostedMessages)
        .Where(text => text.Contains($"type: \"{type}\"") || text.Contains($"type: '{type}'") || text.Contains($"\"type\":\"{type}\"")).ToList();

    // A script as a test author saves it: Size slider, Flip toggle and Shape geometry in Inputs;
    // Result (fed by Shape), a custom preview of Shape and panels showing Size and Flip in Outputs.
    internal string WriteScript()
    {
        var doc = new GH_Document();
        var size = new GH_NumberSlider { NickName = "Size" };
        // Range 0 to 10 starting at 1; the update test later sends mappedValue 7.5 inside this
        // range.
        size.Slider.Minimum = 0; size.Slider.Maximum = 10; size.Slider.Value = 1;
        var flip = new GH_BooleanToggle { NickName = "Flip" };
        var shape = new Param_Geometry { NickName = "Shape" };
        var result = new Param_Geometry { NickName = "Result" };
        var sizeOut = new GH_Panel { NickName = "Size out" };
        var flipOut = new GH_Panel { NickName = "Flip out" };
        var tint = new GH_CustomPreviewComponent { NickName = "Tint" };
        var orange = new GH_ColourSwatch { SwatchColour = System.Drawing.Color.Orange };
        result.AddSource(shape); sizeOut.AddSource(size); flipOut.AddSource(flip);
        // Input 0 of the preview takes Shape's geometry and input 1 takes the orange swatch; the
        // bake test reads this orange back as the material colour of the baked Tint object.
        tint.Params.Input[0].AddSource(shape); tint.Params.Input[1].AddSource(orange);
        foreach (IGH_DocumentObject obj in new IGH_DocumentObject[] { size, flip, shape, result, sizeOut, flipOut, tint, orange })
        {
            // Attributes are created before the object is added, and before Flip's pivot is set
            // below.
            obj.CreateAttributes();
            doc.AddObject(obj, false);
        }
        flip.Attributes.Pivot = new System.Drawing.PointF(0, 120);
        var inputs = new GH_Group { NickName = "Inputs" };
        var outputs = new GH_Group { NickName = "Outputs" };
        // Groups hold their members by instance id; the nicknames match the Inputs and Outputs
        // sections named in the comment above.
        foreach (var obj in new IGH_DocumentObject[] { size, flip, shape }) inputs.AddObject(obj.InstanceGuid);
        foreach (var obj in new IGH_DocumentObject[] { result, sizeOut, flipOut, tint }) outputs.AddObject(obj.InstanceGuid);
        doc.AddObject(inputs, false); doc.AddObject(outputs, false);
        (_size, _flip, _shape, _result) = (size.InstanceGuid, flip.InstanceGuid, shape.InstanceGuid, result.InstanceGuid);

        var archive = new GH_Archive();
        // The definition goes under the "Definition" key of a binary archive, the same form
        // RuntimeScript.Write uses.
        Assert.True(archive.AppendObject(doc, "Definition"));
        string path = Path.Combine(_folder, "Lift.gh");
        File.WriteAllBytes(path, archive.Serialize_Binary());
        return path;
    }

    internal string OpenScript()
    {
        Open();
        string path = WriteScript();
        // The full path is escaped so separators and spaces survive as one query value.
        Go("loadscript?path=" + Uri.EscapeDataString(path));
        return path;
    }

    // Selects objects as the user does before answering Rhino's prompt.
    void Select(params Guid[] ids)
    {
        // Clearing first makes the selection exactly the given ids, since each Select call only
        // adds.
        _doc.Objects.UnselectAll();
        foreach (Guid id in ids) _doc.Objects.Select(id, true);
    }

    /// <summary>
    /// Pulls the JSON payload out of a script written in either of two forms the panel emits.
    /// </summary>
    internal static JsonElement Payload(string script)
    {
        int start = script.IndexOf("JSON.parse('", StringComparison.Ordinal);
        if (start >= 0)
        {
            // The offset of 12 skips the characters of "JSON.parse('"; the quoted text is then
            // wrapped in double quotes and deserialized as a JSON string to undo its escapes
            // before being parsed itself.
            string encoded = script[(start + 12)..script.IndexOf("')", start, StringComparison.Ordinal)];
            return JsonDocument.Parse(JsonSerializer.Deserialize<string>("\"" + encoded + "\"")!).RootElement;
        }
        // The offset of 9 skips "payload: "; the object literal runs up to the last " }, '*')" and
        // is parsed directly.
        start = script.IndexOf("payload: ", StringComparison.Ordinal) + 9;
        return JsonDocument.Parse(script[start..script.LastIndexOf(" }, '*')", StringComparison.Ordinal)]).RootElement;
    }

    [Fact]
    public void LoadingThePlugInRegistersThePanelAndDocksItInTheSidebarOnIdle()
    {
        Load();
        Assert.True(Panels.IsRegistered(PanelId));
        // Right after loading, the panel is registered but not docked; docking waits for the idle
        // time supplied below.
        Assert.Empty(Panels.PanelDockBars(PanelId));

        Idle(2.5);

        // On idle the panel ends up in the same dock bar as Layers.
        Assert.Equal(Panels.PanelDockBar(PanelIds.Layers), Panels.PanelDockBar(PanelId));
        Assert.IsType<QuickSetWebPanel>(Panels.GetPanel(PanelId));
    }

    [Fact]
    public void PanelCommandDocksNextToObjectPropertiesOrOpensThePanelAndDocksItLater()
    {
        Load();
        // With Layers closed, the command docks the panel beside Object Properties instead.
        Panels.ClosePanel(PanelIds.Layers);
        Assert.Equal(Result.Success, Command.RunByEnglishName("QuickSet2Panel"));
        Assert.Equal(Panels.PanelDockBar(PanelIds.ObjectProperties), Panels.PanelDockBar(PanelId));

        Panels.ClosePanel(PanelId);
        Panels.ClosePanel(PanelIds.ObjectProperties);
        Command.RunByEnglishName("QuickSet2Panel");
        // With both the panel and Object Properties closed, the command still places the panel in
        // some dock bar, so the id is not empty.
        Guid floating = Panels.PanelDockBar(PanelId);
        Assert.NotEqual(Guid.Empty, floating);

        Command.RunByEnglishName("WindowLayout");
        Idle(2.5);
        // After WindowLayout and idle time, the panel is back beside Layers.
        Assert.Equal(Panels.PanelDockBar(PanelIds.Layers), Panels.PanelDockBar(PanelId));
    }

    [Fact]
    public void BridgeHandshakeDropsRepeatedRequestsAndHoldsSliderRequestsUntilApplied()
    {
        OpenScript();
        Go("bridgeready");
        // The ready reply travels on the message channel as raw JSON rather than as a script.
        Assert.Contains("{\"channel\":\"quickset-bridge\",\"ready\":true}", ((WebView2)_view.ControlObject).CoreWebView2.PostedMessages);
        Go("bridgeconfirmed");

        Go("getlastbakestate?session=s1&requestId=1");
        // The same session and requestId a second time is dropped, so only one LAST_BAKE_STATE
        // reply exists.
        Go("getlastbakestate?session=s1&requestId=1");
        Assert.Single(Posted("LAST_BAKE_STATE"));

        Go($"updateparam?id={_size}&type=slider&value=4&session=s1&requestId=2");
        // The slider request is held: no completion for requestId 2 exists until an idle pass
        // applies it.
        Assert.DoesNotContain(Posted("BRIDGE_REQUEST_COMPLETE"), m => m.Contains("\"requestId\":2"));
        Idle();
        Assert.Contains(Posted("BRIDGE_REQUEST_COMPLETE"), m => m.Contains("\"requestId\":2"));
    }

    [Fact]
    public void LoadScriptSendsTheProfileAndFailuresAndCloseAreReported()
    {
        string path = OpenScript();
        string loaded = Assert.Single(Posted("SCRIPT_LOADED"));
        Assert.Contains("Size", loaded);
        Assert.Contains(_shape.ToString(), loaded);
        // A .gh file opened by path carries no script id, so scriptId is JSON null.
        Assert.Equal(JsonValueKind.Null, Payload(loaded).GetProperty("scriptId").ValueKind);

        Go("loadscript?path=");
        Go("loadscript?path=" + Uri.EscapeDataString(path + ".missing"));
        // An empty path and a missing file each post one failure.
        Assert.Equal(2, Posted("SCRIPT_LOAD_FAILED").Count);

        Go("closescript");
        Assert.Single(Posted("SCRIPT_CLOSED"));
    }

    [Fact]
    public void SliderAndToggleUpdatesAreAppliedOnTheNextIdlePassAndSolved()
    {
        OpenScript();
        // Baselines taken after loading, so the checks below count only what these updates cause.
        int computed = Posted("COMPUTE_ENDED").Count, redraws = _doc.Views.RedrawCount;
        // Size out should show mappedValue 7.5, not the raw value 3.
        Go($"updateparam?id={_size}&type=slider&value=3&mappedValue=7.5&min=0&max=10");
        Go($"updateparam?id={_flip}&type=toggle&value=true");
        // Neither update solves during navigation.
        Assert.Equal(computed, Posted("COMPUTE_ENDED").Count);

        Idle();

        // Both updates are applied in one idle pass and give exactly one solution.
        Assert.Equal(computed + 1, Posted("COMPUTE_ENDED").Count);
        Assert.True(_doc.Views.RedrawCount > redraws);
        Assert.NotEmpty(Posted("COMPUTE_STARTED"));
        Assert.NotEmpty(Posted("OUTPUT_STATE"));
        string panels = Posted("OUTPUT_PANELS").Last();
        Assert.Contains("7.5", panels);
        // "True" is the Flip toggle's value shown in Flip out.
        Assert.Contains("True", panels);
    }

    [Fact]
    public void GeometryInputsTakeTheSelectionAndTheLockedSolverDefersTheSolution()
    {
        OpenScript();
        Guid a = _doc.Objects.Add(new Point(new Point3d(1, 2, 3)));
        Guid b = _doc.Objects.Add(new Point(new Point3d(4, 5, 6)));
        // Reads total from the newest GEOMETRY_STATUS payload.
        int Total() => Payload(Posted("GEOMETRY_STATUS").Last()).GetProperty("total").GetInt32();

        Select(a);
        Go($"setparamgeometry?id={_shape}&action=replace&isMultiple=true");
        Idle();
        Assert.Equal(1, Total());
        Select(b);
        Go($"setparamgeometry?id={_shape}&action=add&isMultiple=true");
        Idle();
        Assert.Equal(2, Total());
        Select(a);
        Go($"setparamgeometry?id={_shape}&action=remove&isMultiple=true");
        Idle();
        // replace sets Shape to a (1), add appends b (2), and remove takes a out again (1).
        Assert.Equal(1, Total());

        Go("locksolver?value=true");
        int computed = Posted("COMPUTE_ENDED").Count;
        Go($"setparamgeometry?id={_shape}&action=clear");
        // With the solver locked, clear updates the status at once, but no solution runs and
        // SOLVER_STATE reports dirty.
        Assert.Equal(0, Total());
        Assert.Equal(computed, Posted("COMPUTE_ENDED").Count);
        Assert.Contains("dirty: true", Posted("SOLVER_STATE").Last());

        Go("locksolver?value=false");
        // Unlocking solves the pending change during the navigation itself, without Idle.
        Assert.Equal(computed + 1, Posted("COMPUTE_ENDED").Count);
        Assert.Contains("dirty: false", Posted("SOLVER_STATE").Last());
    }

    [Fact]
    public void ApplyBakesOntoLayersWithGroupsMaterialsAndTagsOverwritesAndDeletesInputsOnlyAfterACompleteBake()
    {
        OpenScript();
        Guid source = _doc.Objects.Add(new Point(new Point3d(1, 2, 3)));
        Select(source);
        Go($"setparamgeometry?id={_shape}&action=replace&isMultiple=false");
        // Shape gets one point so Result and Tint have geometry to bake.
        Idle();

        Go("apply?layer=QuickSet%20Bake&scriptName=Lift&groupAll=true&groupSub=true");
        Idle();
        var baked = _doc.Objects.Where(o => o.Id != source).ToList();
        // Two objects are baked, Result and the Tint preview; with groupAll and groupSub, Result
        // belongs to two groups.
        Assert.Equal(2, baked.Count);
        var obj = baked.Single(o => o.Attributes.Name == "Result");
        // Each output bakes onto a sub-layer named after it under the requested layer.
        Assert.Equal("QuickSet Bake::Result", _doc.Layers[obj.Attributes.LayerIndex].FullPath);
        Assert.Equal(2, obj.Attributes.GroupCount);
        Assert.True(obj.Attributes.UserDictionary.TryGetString("QuickSet.Script", out string tag) && tag == "Lift");
        var tinted = baked.Single(o => o.Attributes.Name == "Tint");
        Assert.Equal(System.Drawing.Color.Orange.ToArgb(), _doc.Materials[tinted.Attributes.MaterialIndex].DiffuseColor.ToArgb());
        Assert.Single(Posted("APPLY_SUCCESS"));
        Assert.Contains("Lift", Posted("HISTORY_LOADED").Last());

        Go("apply?layer=QuickSet%20Bake&scriptName=Lift&overwrite=true");
        Idle();
        Assert.Equal(2, _doc.Objects.Count(o => o.Id != source));
        // overwrite replaces the previous bake: the count stays 2 and the old Result object is
        // gone.
        Assert.Null(_doc.Objects.FindId(obj.Id));

        // A bake layer the user deleted is made anew; a layer name Rhino refuses ("quickset bake" beside "QuickSet Bake") bakes nothing.
        foreach (var o in _doc.Objects.Where(o => o.Id != source).ToList()) _doc.Objects.Delete(o, true);
        // Layers are deleted in reverse table order, and each delete must succeed.
        foreach (var layer in _doc.Layers.Where(l => l.FullPath.StartsWith("QuickSet Bake")).Reverse().ToList()) Assert.True(_doc.Layers.Delete(layer.Index, true));
        Go("apply?layer=QuickSet%20Bake&scriptName=Lift");
        Go("apply?layer=quickset%20bake&scriptName=Lift");
        Idle();
        Assert.Equal(2, _doc.Objects.Count(o => o.Id != source && !_doc.Layers[o.Attributes.LayerIndex].IsDeleted));
        // The two applies above made one new bake of 2 objects; the refused name posts no
        // APPLY_SUCCESS, so three in total.
        Assert.Equal(3, Posted("APPLY_SUCCESS").Count);

        // A sub-layer the user renamed to "result" is the one Result bakes onto.
        _doc.Layers.Single(l => !l.IsDeleted && l.FullPath == "QuickSet Bake::Result").Name = "result";
        // Result now bakes onto the renamed "result" sub-layer, which still starts with "QuickSet
        // Bake::".
        Go("apply?layer=QuickSet%20Bake&scriptName=Lift&deleteInputs=true&deleteInputsConfirmed=true");
        Idle();
        Assert.Null(_doc.Objects.FindId(source));
        // The source point is gone after the bake, and 4 objects remain: 2 from the previous apply
        // and 2 new.
        Assert.Equal(4, _doc.Objects.Count());
        Assert.All(_doc.Objects, o => Assert.StartsWith("QuickSet Bake::", _doc.Layers[o.Attributes.LayerIndex]?.FullPath));

        Go("deletelastbake");
        Idle();
        // Only the latest bake's two objects are removed, leaving the earlier two.
        Assert.Equal(2, _doc.Objects.Count());
        Assert.Contains("deleted: 2", Posted("LAST_BAKE_DELETED").Last());
    }
}
