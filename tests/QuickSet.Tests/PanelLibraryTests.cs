/*
 * Extends PanelTests with tests for the library commands. Last, Outputs and ShapeTotal read the
 * newest payload of a message type. BakeWithPoint sets up a baked run, and LeftAlone checks that a
 * command does not overwrite a store file that has been cut short. StoreFolder gives the folders
 * under the user's application data where the library, presets and log are kept. Each test sets up
 * the script, then checks the posted payloads and the Rhino document after each command.
 */
using System.Text.Json;
using Eto.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Rhino.Geometry;
using Xunit;

namespace QuickSet.Tests;

// The panel's library jobs driven through quickset:// navigations: local library, input visibility, restore from bake,
// history, presets, layers, video window and the log.
public sealed partial class PanelTests
{
    // The newest payload of one type, as the page reads it.
    JsonElement Last(string type) => Payload(Posted(type).Last());

    // Result and Tint show the point only when Shape holds it.
    int Outputs() => Last("OUTPUT_STATE").GetProperty("outputCount").GetInt32();

    /// <summary>
    /// This reads the total from the newest GEOMETRY_STATUS, which the tests use as the number of
    /// items Shape holds.
    /// </summary>
    int ShapeTotal() => Last("GEOMETRY_STATUS").GetProperty("total").GetInt32();

    // The script open with one point picked for Shape and Size at 6, then baked: returns the point's id.
    Guid BakeWithPoint()
    {
        // The returned point lets callers tell the source apart from the baked objects, which are
        // everything else in the document.
        OpenScript();
        Guid point = _doc.Objects.Add(new Point(new Point3d(1, 2, 3)));
        Select(point);
        Go($"setparamgeometry?id={_shape}&action=replace&isMultiple=false");
        Go($"updateparam?id={_size}&type=slider&value=6");
        // Idle runs before the bake so the Size 6 result is what gets baked; the space in the
        // layer name is escaped as %20.
        Idle();
        Go("apply?layer=QuickSet%20Bake&scriptName=Lift");
        Idle();
        return point;
    }

    // Cuts a store file short, as an interrupted write leaves it, runs the command and returns whether the file was left as it was.
    bool LeftAlone(string store, string command)
    {
        // The file is cut to its first half: a 10-character file keeps 5. It returns true only if
        // the command left the cut text untouched; the whole text is written back afterwards
        // either way.
        string whole = File.ReadAllText(store), cut = whole[..(whole.Length / 2)];
        File.WriteAllText(store, cut);
        Go(command);
        Idle();
        bool left = File.ReadAllText(store) == cut;
        File.WriteAllText(store, whole);
        return left;
    }

    /// <summary>
    /// For example, StoreFolder("Logs") is &lt;application data&gt;/QuickSet/Logs.
    /// </summary>
    static string StoreFolder(string name) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuickSet", name);

    [Fact]
    public void LocalLibraryListsFolderScriptsWithThumbnailsAndKeepsFavouritesAndRecent()
    {
        Open();
        // The script sits in Library/Towers, and its parent Library is the folder that gets added.
        // Plain.qsh is an encrypted copy, and an 800 by 400 PNG named after Lift serves as its
        // thumbnail.
        string folder = Directory.CreateDirectory(Path.Combine(_folder, "Library", "Towers")).FullName;
        string script = Path.Combine(folder, "Lift.gh"), plain = Path.Combine(folder, "Plain.qsh");
        File.Copy(WriteScript(), script);
        QuickSet.Security.ScriptProtector.EncryptFile(script, plain);
        using (var image = new SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32>(800, 400))
            SixLabors.ImageSharp.ImageExtensions.SaveAsPng(image, Path.Combine(folder, "Lift.png"));
        // A script in QuickSet's own Scripts folder is listed without adding a folder, under its subfolder's name.
        string own = Path.Combine(Grasshopper.Folders.AppDataFolder, "QuickSet", "Scripts", "Furniture", Path.GetFileName(_folder) + ".gh");
        Directory.CreateDirectory(Path.GetDirectoryName(own));
        File.Copy(script, own);
        JsonElement Meta() => Last("LOCAL_LIBRARY_METADATA").EnumerateArray().Single(m => m.GetProperty("path").GetString() == script);
        // Single throws unless the path appears exactly once, which is how the double folder add
        // is checked.
        JsonElement Listed(string path) => Last("SET_LOCAL_SCRIPTS").EnumerateArray().Single(s => s.GetProperty("path").GetString() == path);

        // The same folder added again, spelt with a trailing separator, is not listed twice.
        SelectFolderDialog.Picked = Path.GetDirectoryName(folder);
        try { Go("addlocalfolder"); SelectFolderDialog.Picked += Path.DirectorySeparatorChar; Go("addlocalfolder"); } finally { SelectFolderDialog.Picked = null; }
        Go("getlocalscripts");
        // The own-folder script is deleted once it has been listed, and the check below reads the
        // list already posted.
        File.Delete(own);
        // Folder is the script's subfolder and category is the added folder's name.
        Assert.Equal(("Towers", "Library"), (Listed(script).GetProperty("folder").GetString(), Listed(script).GetProperty("category").GetString()));
        string thumbnail = Listed(script).GetProperty("thumbnailUrl").GetString();
        Assert.StartsWith("data:image/png;base64,", thumbnail);
        // The base64 after the comma decodes to a PNG that is 512 wide, down from 800.
        Assert.Equal(512, SixLabors.ImageSharp.Image.Identify(Convert.FromBase64String(thumbnail.Split(',')[1])).Width);
        // The encrypted script, which has no image beside it, gets a null thumbnail.
        Assert.Equal(JsonValueKind.Null, Listed(plain).GetProperty("thumbnailUrl").ValueKind);
        Assert.Equal("Furniture", Listed(own).GetProperty("category").GetString());
        // Trailing separators are trimmed before matching, so the two spellings count as one
        // folder.
        Assert.Single(Last("LOCAL_FOLDERS").EnumerateArray(), f => f.GetProperty("path").GetString().TrimEnd(Path.DirectorySeparatorChar) == Path.GetDirectoryName(folder));

        Go("loadscript?path=" + Uri.EscapeDataString(script));
        Go("getlocalmetadata");
        // Loading the script counts as one open.
        Assert.Equal(1, Meta().GetProperty("openCount").GetInt32());
        Go("togglefavorite?path=" + Uri.EscapeDataString(script));
        Assert.True(Meta().GetProperty("isFavorite").GetBoolean());
        // Clearing recent resets the open count and last-open time but keeps the favourite.
        Go("clearrecent");
        Assert.Equal((true, 0, JsonValueKind.Null), (Meta().GetProperty("isFavorite").GetBoolean(), Meta().GetProperty("openCount").GetInt32(), Meta().GetProperty("lastOpenedUtc").ValueKind));
        // A damaged library.json is not rewritten by the next favourite toggle.
        Assert.True(LeftAlone(Path.Combine(StoreFolder("LocalLibrary"), "library.json"), "togglefavorite?path=" + Uri.EscapeDataString(script)));

        // Removing the folder drops its scripts from the list.
        Go("removelocalfolder?path=" + Uri.EscapeDataString(Path.GetDirectoryName(folder)));
        Assert.DoesNotContain(Last("SET_LOCAL_SCRIPTS").EnumerateArray(), s => s.GetProperty("path").GetString() == script);
    }

    [Fact]
    public void InputVisibilityReportsDeadInputsAndHidesSourcesOrPreviews()
    {
        // Lift with Spare (wired to nothing), the empty Base and Gap (fed by Base, reaching Result only through the empty Mid) added to its inputs.
        Open();
        var archive = new GH_Archive();
        Assert.True(archive.ReadFromFile(WriteScript()));
        var doc = new GH_Document();
        archive.ExtractObject(doc, "Definition");
        var spare = new GH_NumberSlider { NickName = "Spare" };
        var gap = new Param_Geometry { NickName = "Gap" };
        var mid = new Param_Geometry { NickName = "Mid" };
        var @base = new Param_Geometry { NickName = "Base" };
        // The chain is Base → Gap → Mid → Result. Spare feeds nothing.
        mid.AddSource(gap); gap.AddSource(@base);
        ((IGH_Param)doc.FindObject(_result, true)).AddSource(mid);
        // Each object needs attributes before it is added to the document.
        foreach (var obj in new IGH_DocumentObject[] { spare, gap, mid, @base }) { obj.CreateAttributes(); doc.AddObject(obj, false); }
        var inputs = doc.Objects.OfType<GH_Group>().Single(g => g.NickName == "Inputs");
        // Mid stays out of the Inputs group, so only the three inputs get a reason.
        inputs.AddObject(spare.InstanceGuid); inputs.AddObject(gap.InstanceGuid); inputs.AddObject(@base.InstanceGuid);
        archive = new GH_Archive();
        archive.AppendObject(doc, "Definition");
        string path = Path.Combine(_folder, "Gaps.gh");
        File.WriteAllBytes(path, archive.Serialize_Binary());
        Go("loadscript?path=" + Uri.EscapeDataString(path));

        Go("getinputvisibility");
        // The results are keyed by id; ToDictionary throws on a repeated id.
        var reasons = Last("INPUT_VISIBILITY_UPDATED").EnumerateArray().ToDictionary(s => Guid.Parse(s.GetProperty("Id").GetString()), s => s.GetProperty("Reason").GetString());
        Assert.Equal("visible", reasons[_size]);
        Assert.Equal("does_not_reach_live_outputs", reasons[spare.InstanceGuid]);
        Assert.Equal("blocked_by_empty_data", reasons[gap.InstanceGuid]);
        Assert.Equal("visible", reasons[@base.InstanceGuid]);

        Guid point = _doc.Objects.Add(new Point(new Point3d(1, 2, 3)));
        Select(point);
        Go($"setparamgeometry?id={_shape}&action=replace&isMultiple=false");
        Idle();
        // With autoHide on, the point picked for Shape is hidden.
        Go("initsourcevisibility?autoHide=true");
        Assert.False(_doc.Objects.FindId(point).Visible);
        // Setting togglehide to false shows the sources again, and the per-input hide hides them
        // once more.
        Go("togglehide?value=false");
        Assert.True(_doc.Objects.FindId(point).Visible);
        Go($"toggleparamhide?id={_shape}&value=true");
        Assert.False(_doc.Objects.FindId(point).Visible);
        Assert.Contains(Last("SOURCE_VISIBILITY").GetProperty("parameters").EnumerateArray(), p => p.GetProperty("state").GetString() == "hidden");

        // Tint's id is taken from the local document that the file was written from, so it matches
        // the loaded script.
        Guid tint = doc.Objects.Single(o => o.NickName == "Tint").InstanceGuid;
        Assert.Equal(2, Outputs());
        // Hiding Tint's preview drops the output count from 2 to 1.
        Go($"toggleparamhide?id={tint}&value=true");
        Idle();
        Assert.Equal(1, Outputs());

        // An input let go shows its objects again, unless the page asked for them to stay hidden.
        Go($"setparamgeometry?id={_shape}&action=clear");
        Assert.True(_doc.Objects.FindId(point).Visible);
        Select(point);
        Go($"setparamgeometry?id={_shape}&action=replace&isMultiple=false");
        Idle();
        Go($"toggleparamhide?id={_shape}&value=true");
        // With keepHidden set, closing the script leaves the point hidden.
        Go("inputcleanupoptions?keepHidden=true");
        Go("closescript");
        Assert.False(_doc.Objects.FindId(point).Visible);
    }

    [Fact]
    public void RestoreFromBakeReloadsTheScriptWithItsGeometryAndReplacesOrKeepsTheBakeOrOffersARelink()
    {
        Guid point = BakeWithPoint();
        // After the first bake, every object except the source point is a baked result.
        Guid[] baked = _doc.Objects.Select(o => o.Id).Where(id => id != point).ToArray();
        Go("closescript");
        // This takes the 32 characters that follow "token":" in the newest SCRIPT_LOADED message.
        string Token() => Posted("SCRIPT_LOADED").Last().Split("\"token\":\"")[1][..32];

        Select(baked);
        Go("restorefrombake");
        Idle();
        // Restoring reloads the script with the point back in Shape.
        Assert.Equal(1, ShapeTotal());
        // A token that does not match is ignored, so no success is posted.
        Go("restoreuiready?token=stale");
        Assert.Empty(Posted("RESTORE_BAKE_SUCCESS"));
        Go("restoreuiready?token=" + Token());
        Idle();
        // With the current token, both old baked objects are replaced and reported as deleted.
        Assert.Equal(2, Last("RESTORE_BAKE_SUCCESS").GetProperty("deleted").GetInt32());
        Assert.All(baked, id => Assert.Null(_doc.Objects.FindId(id)));

        Go("apply?layer=QuickSet%20Bake&scriptName=Lift");
        Idle();
        baked = _doc.Objects.Select(o => o.Id).Where(id => id != point).ToArray();
        // Once the source point is deleted, the restore is partial: one source is missing and the
        // bake is kept.
        _doc.Objects.Delete(point, true);
        Select(baked);
        Go("restorefrombake");
        Idle();
        Go("restoreuiready?token=" + Token());
        Idle();
        Assert.Equal(1, Last("RESTORE_BAKE_PARTIAL").GetProperty("sourcesMissing").GetInt32());
        Assert.All(baked, id => Assert.NotNull(_doc.Objects.FindId(id)));

        Go("closescript");
        // After the script file is moved, the restore fails with script_missing and a token that
        // relinkbake takes.
        File.Move(Path.Combine(_folder, "Lift.gh"), Path.Combine(_folder, "Moved.gh"));
        Select(baked);
        Go("restorefrombake");
        Idle();
        var failed = Last("RESTORE_BAKE_FAILED");
        Assert.Equal("script_missing", failed.GetProperty("reason").GetString());
        Go($"relinkbake?token={failed.GetProperty("token").GetString()}&scriptId=lift-online&title=Lift");
        Idle();
        Assert.Equal(2, Last("BAKE_RELINKED").GetProperty("updated").GetInt32());
        // Relinking rewrites the QuickSet.Restore entry on both baked objects to name the online
        // id.
        Assert.All(baked, id => Assert.True(_doc.Objects.FindId(id).Attributes.UserDictionary.TryGetString("QuickSet.Restore", out string data) && data.Contains("lift-online")));
    }

    [Fact]
    public void HistoryRestoresTheBakedStateOrSaysWhyNot()
    {
        Open();
        Go("restorehistory?id=none");
        // With no script open, the restore fails before the id is looked up.
        Assert.Equal("history_no_script_open", Last("HISTORY_RESTORE_FAILED").GetProperty("reason").GetString());

        Guid point = BakeWithPoint();
        string path = Path.Combine(_folder, "Lift.gh");
        Go("gethistory");
        // The entry added by the bake is found by its script path.
        string id = Last("HISTORY_LOADED").EnumerateArray().First(h => h.GetProperty("scriptPath").GetString() == path).GetProperty("id").GetString();
        Go($"setparamgeometry?id={_shape}&action=clear");
        Go($"updateparam?id={_size}&type=slider&value=2");
        Idle();

        // The restore puts back Size 6 and the point, so both outputs show again.
        Go("restorehistory?id=" + id);
        Assert.Equal("Lift", Last("HISTORY_RESTORE_APPLIED").GetProperty("name").GetString());
        Assert.Contains(Last("PRESET_APPLIED").EnumerateArray(), p => p.GetProperty("id").GetString() == _size.ToString() && p.GetProperty("value").GetDouble() == 6);
        Idle();
        Assert.Equal(2, Outputs());

        Select(_doc.Objects.Add(new Point(new Point3d(4, 5, 6))));
        Go($"setparamgeometry?id={_shape}&action=replace&isMultiple=false");
        Idle();
        _doc.Objects.Delete(point, true);
        // Shape holds a new point and the baked source is deleted. The restore reports one missing
        // source, and the output count staying at 2 shows Shape still holds a point.
        Go("restorehistory?id=" + id);
        Assert.Equal(1, Last("RESTORE_HISTORY_PARTIAL").GetProperty("sourcesMissing").GetInt32());
        Assert.Equal(2, Outputs());

        File.Copy(path, Path.Combine(_folder, "Other.gh"));
        Go("loadscript?path=" + Uri.EscapeDataString(Path.Combine(_folder, "Other.gh")));
        // The same history id fails while another script is open, and an unknown id reports
        // history_script_missing.
        Go("restorehistory?id=" + id);
        Assert.Equal("history_different_script", Last("HISTORY_RESTORE_FAILED").GetProperty("reason").GetString());
        Go("restorehistory?id=gone");
        Assert.Equal("history_script_missing", Last("HISTORY_RESTORE_FAILED").GetProperty("reason").GetString());

        Go("deletehistory?id=" + id);
        Assert.DoesNotContain(Last("HISTORY_LOADED").EnumerateArray(), h => h.GetProperty("id").GetString() == id);
        // The history keeps the newest 50 bakes, newest first.
        for (int i = 0; i <= 50; i++) QuickSet.Runtime.HistoryManager.Add(path, "Lift " + i, new(), []);
        Go("gethistory");
        var names = Last("HISTORY_LOADED").EnumerateArray().Select(h => h.GetProperty("scriptName").GetString()).ToList();
        // The loop adds 51 entries, Lift 0 to Lift 50. The oldest, Lift 0, is dropped, leaving 50
        // from Lift 50 down to Lift 1.
        Assert.Equal((50, "Lift 50", "Lift 1"), (names.Count, names[0], names[^1]));
        Go("clearhistory");
        Assert.Empty(Last("HISTORY_LOADED").EnumerateArray());
    }

    [Fact]
    public void PresetsSaveAndLoadSliderValuesAndGeometryInputs()
    {
        OpenScriptWithExample();
        Guid point = _doc.Objects.Add(new Point(new Point3d(1, 2, 3)));
        Select(point);
        Go($"setparamgeometry?id={_shape}&action=replace&isMultiple=false");
        Idle();
        Go($"updateparam?id={_size}&type=slider&value=6");
        // Mode takes two indices, 0 and 1, and the preset returns them as [0,1].
        Go($"updateparam?id={_mode}&type=valuelist&value=0,1");
        Go("savepreset?name=Six");
        Go("getpresets");
        // The preset records four parameters.
        Assert.Equal(4, Last("PRESETS_LOADED").GetProperty("Six").GetProperty("ParameterCount").GetInt32());

        Go($"setparamgeometry?id={_shape}&action=clear");
        Go($"updateparam?id={_size}&type=slider&value=2");
        Idle();
        // With Shape cleared, no output shows until the preset restores Shape and Size 6.
        Assert.Equal(0, Outputs());
        Go("loadpreset?name=Six");
        Idle();
        Assert.Equal(2, Outputs());
        Assert.Contains("6", Posted("OUTPUT_PANELS").Last());
        Assert.Equal("[0,1]", Last("PRESET_APPLIED").EnumerateArray().Single(p => p.GetProperty("id").GetString() == _mode.ToString()).GetProperty("selectedIndices").GetRawText());

        // _folder is unique to the test, so exactly one preset store mentions it; Single throws
        // otherwise.
        string store = Directory.GetFiles(StoreFolder("PresetsV2")).Single(f => File.ReadAllText(f).Contains(_folder));
        // A cut-short preset store is not overwritten when another preset is saved.
        Assert.True(LeftAlone(store, "savepreset?name=Seven"));
        Go("deletepreset?name=Six");
        Assert.False(Last("PRESETS_LOADED").TryGetProperty("Six", out _));
    }

    [Fact]
    public void LayersAreSentWithTheirParents()
    {
        Open();
        int parent = _doc.Layers.Add("Site", System.Drawing.Color.Black);
        _doc.Layers.Add(new Rhino.DocObjects.Layer { Name = "Walls", ParentLayerId = _doc.Layers[parent].Id });
        Go("getlayers");
        Idle();
        string script = Posted("SET_LAYERS").Last();
        // Adding 6 skips atob(' ; the base64 text runs to the next ').
        int start = script.IndexOf("atob('", StringComparison.Ordinal) + 6;
        var layers = JsonDocument.Parse(Convert.FromBase64String(script[start..script.IndexOf("')", start, StringComparison.Ordinal)])).RootElement;
        var walls = layers.EnumerateArray().Single(l => l.GetProperty("name").GetString() == "Walls");
        // The full path joins the parent and the child with Rhino's :: separator.
        Assert.Equal("Site::Walls", walls.GetProperty("fullPath").GetString());
        Assert.Equal(_doc.Layers[parent].Id.ToString(), walls.GetProperty("parentId").GetString());
    }

    [Fact]
    public void VideoWindowOpensOnlyMuxPlayerAddressesAndCloses()
    {
        Open();
        // An address on another host does not open the window.
        Go("openvideo?url=" + Uri.EscapeDataString("https://evil.example/v") + "&title=Intro");
        Assert.False(Last("QUICKSET_VIDEO_STATE").GetProperty("open").GetBoolean());
        Go("openvideo?url=" + Uri.EscapeDataString("https://player.mux.com/abc") + "&title=Intro");
        Assert.True(Last("QUICKSET_VIDEO_STATE").GetProperty("open").GetBoolean());
        // Opening the same address again keeps one window with the title below.
        Go("openvideo?url=" + Uri.EscapeDataString("https://player.mux.com/abc") + "&title=Intro");
        Assert.Single(Application.Instance.Windows, w => w.Title == "QuickSet video");
        Go("closevideo");
        Assert.False(Last("QUICKSET_VIDEO_STATE").GetProperty("open").GetBoolean());
    }

    [Fact]
    public void LogIsWrittenAndRolledWithoutVerboseLines()
    {
        string log = Path.Combine(StoreFolder("Logs"), "QuickSet.log");
        Directory.CreateDirectory(Path.GetDirectoryName(log));
        // The log is pre-filled to 2 * 1024 * 1024 = 2,097,152 bytes.
        File.WriteAllText(log, new string('x', 2 * 1024 * 1024));
        Open();
        Go("getlayers");
        Idle();
        // The full old log is moved to QuickSet.log.previous at the same size, and the new log
        // starts with the getlayers line.
        Assert.Equal(2 * 1024 * 1024, new FileInfo(log + ".previous").Length);
        string text = File.ReadAllText(log);
        Assert.Contains("getlayers: document=", text);
        // The verbose line appears only when QUICKSET_VERBOSE_LOG is "1".
        Assert.Equal(Environment.GetEnvironmentVariable("QUICKSET_VERBOSE_LOG") == "1", text.Contains("Command received from WebView: getlayers"));
    }
}
