/*
 * Holds panel handlers that each answer a page request by posting a typed message. Online
 * downloads and browser sign-in run on worker threads and post back through PostToWebView. The
 * example model import records the new object IDs so removal deletes only those. Inspection opens
 * a copy of the active script on the Grasshopper canvas, and FindInspectedDocument recognizes the
 * copy by its file path. Bake helpers tag and match baked objects through user-dictionary strings.
 * The graph predicates cover Stream Gate and Stream Filter routing, empty data, and hidden or
 * locked outputs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Eto.Forms;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.Kernel;
using QuickSet.Auth;
using QuickSet.Runtime;
using Rhino;
using Rhino.DocObjects;

namespace QuickSet.UI.Panel;

// Local library, online scripts and account, example model, inspection in Grasshopper, bake helpers and the graph analysis.
public partial class QuickSetWebPanel
{
    // ---- Local library

    private void SendLocalScripts() => PostToWebView("SET_LOCAL_SCRIPTS", ScriptParser.GetLocalScriptsJson());

    private void SendLocalLibraryMetadata()
    {
        // A script removed by hand is left out.
        var metadata = LocalLibraryManager.GetMetadata().Values.Where(meta => File.Exists(meta.Path)).Select(meta => new
        {
            path = meta.Path,
            isFavorite = meta.IsFavorite,
            lastOpenedUtc = meta.LastOpenedUtc,
            openCount = meta.OpenCount
        });
        PostToWebView("LOCAL_LIBRARY_METADATA", JsonSerializer.Serialize(metadata));
    }

    private void SendLocalFolders()
    {
        // Folders are listed even when missing, with exists set to false.
        var folders = LocalLibraryManager.GetFolders().Select(path => new { path, exists = Directory.Exists(path) });
        PostToWebView("LOCAL_FOLDERS", JsonSerializer.Serialize(folders));
    }

    private void AddLocalFolder()
    {
        var dialog = new SelectFolderDialog { Title = "Add a folder of QuickSet scripts" };
        // Cancelling the dialog or picking nothing changes no state and sends nothing.
        if (dialog.ShowDialog(this) != DialogResult.Ok || string.IsNullOrWhiteSpace(dialog.Directory))
            return;

        // Both lists are resent whether or not AddFolder accepted the folder.
        if (LocalLibraryManager.AddFolder(dialog.Directory))
            Logger.Log($"Folder added to the local library: {dialog.Directory}");
        SendLocalFolders();
        SendLocalScripts();
    }

    // ---- Online scripts and account

    private void SendCachedScripts()
    {
        // One entry per cached script ID with its local path; needsAccessCheck is asked of
        // OnlineScriptCache for each ID.
        var cached = OnlineScriptCache.GetCachedEntries().Select(entry => new
        {
            id = entry.Key,
            path = entry.Value,
            fileName = Path.GetFileName(entry.Value),
            needsAccessCheck = OnlineScriptCache.NeedsAccessCheck(entry.Key)
        });
        PostToWebView("CACHED_SCRIPTS", JsonSerializer.Serialize(cached));
    }

    private void BeginOnlineDownload(string scriptId, string name, string url, bool force, string tier)
    {
        // The scriptId must be 1 to 200 letters, digits, underscores or hyphens, and the URL must
        // be absolute http or https. Otherwise the page gets a failed result at once.
        if (string.IsNullOrWhiteSpace(scriptId) || !Regex.IsMatch(scriptId, "^[A-Za-z0-9_-]{1,200}$")
            || !Uri.TryCreate(url, UriKind.Absolute, out Uri address)
            || (address.Scheme != Uri.UriSchemeHttps && address.Scheme != Uri.UriSchemeHttp))
        {
            PostDownloadResult(scriptId, false, null, "Invalid download request.");
            return;
        }

        // Path.GetFileName keeps only the last segment of the name or URL path. A name without an
        // extension falls back to the URL's last segment; for example, name "Tower" with URL path
        // /s/tower.gh gives tower.gh.
        string fileName = Path.GetFileName(string.IsNullOrWhiteSpace(name) ? address.AbsolutePath : name);
        if (string.IsNullOrWhiteSpace(Path.GetExtension(fileName)))
            fileName = Path.GetFileName(address.AbsolutePath);

        // One download at a time: a new request replaces the running one.
        _downloadCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        _downloadCancellation = cancellation;
        // The download runs off the UI thread; its results reach the page through PostToWebView,
        // which hands them back to the UI thread.
        Task.Run(() => DownloadOnlineScriptAsync(scriptId, fileName, url, force, tier, cancellation));
    }

    private void PostDownloadResult(string scriptId, bool ok, string path, string error) =>
        PostToWebView("QUICKSET_DOWNLOAD_RESULT", JsonSerializer.Serialize(new { scriptId, ok, path, error }));

    /// <summary>Signs in through the system browser; the ID token that returns to the loopback address goes to the page.</summary>
    private void BeginDesktopSignIn()
    {
        // Runs on a worker thread, and PostToWebView hands both outcomes to the UI thread. Not
        // finishing within five minutes is reported as reason "timeout"; any other failure is
        // reported by its message.
        Task.Run(async () =>
        {
            try
            {
                DesktopSignInResult result = await QuickSetFirebaseAuth.SignInWithBrowserAsync(TimeSpan.FromMinutes(5)).ConfigureAwait(false);
                PostToWebView("DESKTOP_SIGNIN_RESULT", JsonSerializer.Serialize(result));
            }
            catch (Exception ex)
            {
                Logger.Log($"Desktop sign-in failed: {ex.Message}");
                PostToWebView("DESKTOP_SIGNIN_FAILED", JsonSerializer.Serialize(new { reason = ex is TimeoutException ? "timeout" : ex.Message }));
            }
        });
    }

    // ---- Example model

    /// <summary>Imports the model the script was authored against and points its geometry inputs back at it.</summary>
    private void LoadExampleModel(bool confirmed)
    {
        RhinoDoc doc = RhinoDoc.ActiveDoc;
        string model = _engine == null ? null : OnlineScriptCache.FindExampleModel(_engine.DocumentPath);
        // When both are absent, the missing model is reported rather than the missing document.
        if (doc == null || model == null)
        {
            PostToWebView("EXAMPLE_MODEL_FAILED", JsonSerializer.Serialize(new { reason = model == null ? "no_example_model" : "no_document" }));
            return;
        }

        // Adding the model to the user's document is the user's choice.
        if (!confirmed)
        {
            PostToWebView("EXAMPLE_MODEL_CONFIRM", JsonSerializer.Serialize(new { name = Path.GetFileName(model) }));
            return;
        }

        // Object IDs are taken before the import; any ID present afterwards but not in this set
        // belongs to the imported objects.
        var before = doc.Objects.Select(obj => obj.Id).ToHashSet();
        if (!doc.Import(model))
        {
            PostToWebView("EXAMPLE_MODEL_FAILED", JsonSerializer.Serialize(new { reason = "import_failed" }));
            return;
        }

        // The IDs are added to the list, so repeated imports accumulate and RemoveExampleModel
        // deletes all of them.
        _exampleObjectIds.AddRange(doc.Objects.Select(obj => obj.Id).Where(id => !before.Contains(id)));
        // The number of references the engine restored is reported together with the object count.
        int restored = _engine.RestoreExampleReferences();
        UpdatePreview();
        SendAllGeometryStatus();
        doc.Views.Redraw();
        PostToWebView("EXAMPLE_MODEL_LOADED", JsonSerializer.Serialize(new { name = Path.GetFileName(model), objects = _exampleObjectIds.Count, restored }));
    }

    private void RemoveExampleModel()
    {
        RhinoDoc doc = RhinoDoc.ActiveDoc;
        int deleted = 0;
        if (doc != null)
        {
            // Objects the user has already deleted are skipped; the second argument to Delete asks
            // for a quiet delete.
            foreach (Guid id in _exampleObjectIds)
                if (doc.Objects.FindId(id) is RhinoObject obj && doc.Objects.Delete(obj, true))
                    deleted++;
            doc.Views.Redraw();
        }

        // The list is cleared even when no document was open, so the IDs are forgotten either way.
        _exampleObjectIds.Clear();
        PostToWebView("EXAMPLE_MODEL_REMOVED", JsonSerializer.Serialize(new { deleted }));
    }

    /// <summary>Gives the document the unit system of the script's example model.</summary>
    private void MatchDocumentToScript()
    {
        RhinoDoc doc = RhinoDoc.ActiveDoc;
        string model = _engine == null ? null : OnlineScriptCache.FindExampleModel(_engine.DocumentPath);
        // The example model is read only to take its unit system and is disposed on return.
        using var file = model == null ? null : Rhino.FileIO.File3dm.Read(model);
        if (doc == null || file == null)
        {
            PostToWebView("UNITS_MATCH_FAILED", JsonSerializer.Serialize(new { reason = file == null ? "no_example_model" : "no_document" }));
            return;
        }

        // Passing true to AdjustModelUnitSystem scales existing geometry to the new units; nothing
        // changes when the units already match.
        UnitSystem units = file.Settings.ModelUnitSystem;
        if (doc.ModelUnitSystem != units)
            doc.AdjustModelUnitSystem(units, true);
        PostToWebView("UNITS_MATCHED", JsonSerializer.Serialize(new { units = units.ToString() }));
    }

    // ---- Inspect in Grasshopper

    /// <summary>The copy of the active script open on the Grasshopper canvas, if any.</summary>
    private GH_Document FindInspectedDocument()
    {
        // Matches only a canvas document other than the engine's own, whose file path equals the
        // script's under PathsMatch.
        GH_Document document = Instances.ActiveCanvas?.Document;
        return _engine != null && document != null && !ReferenceEquals(document, _engine.Document)
            && !string.IsNullOrEmpty(document.FilePath) && PathsMatch(document.FilePath, _engine.DocumentPath)
            ? document
            : null;
    }

    /// <summary>Opens a copy of the active script on the Grasshopper canvas, carrying its current values and geometry.</summary>
    private void InspectActiveScript()
    {
        var canvas = Instances.ActiveCanvas;
        string path = _engine?.DocumentPath;
        // Checks run in order: no script, no canvas, then a .qsh script, which is refused. The
        // first check that applies is the one reported.
        string reason = _engine == null ? "no_script"
            : canvas == null ? "grasshopper_unavailable"
            : path.EndsWith(".qsh", StringComparison.OrdinalIgnoreCase) ? "protected_script"
            : null;

        var archive = new GH_Archive();
        var document = new GH_Document();
        // The file is read only when nothing has failed yet; its Definition chunk fills the fresh
        // document.
        if (reason == null && !(archive.ReadFromFile(path) && archive.ExtractObject(document, "Definition")))
            reason = "unreadable";
        if (reason != null)
        {
            PostToWebView("INSPECT_FAILED", JsonSerializer.Serialize(new { reason }));
            return;
        }

        // The full path is what lets FindInspectedDocument later recognize this document as the
        // inspected copy.
        document.FilePath = Path.GetFullPath(path);
        canvas.Document = document;
        // Current values and referenced geometry from the engine's document are carried onto the
        // copy.
        InspectBridge.Migrate(_engine.Document, document, _engine.SourceObjectsByParam);
        InspectBridge.ZoomExtents(document);
        // The panel's preview is off while the canvas copy is open; CloseInspectedWithoutSaving
        // turns it back on.
        _conduit.Enabled = false;
        RhinoDoc.ActiveDoc?.Views.Redraw();
        PostToWebView("INSPECT_STATE", JsonSerializer.Serialize(new { open = true, path }));
    }

    private void MigrateToInspected()
    {
        GH_Document document = FindInspectedDocument();
        if (document == null)
        {
            PostToWebView("INSPECT_FAILED", JsonSerializer.Serialize(new { reason = "not_inspecting" }));
            return;
        }

        // Carries the current values into the copy that is already open; the result's Values,
        // Geometry and Missing are passed to the page.
        var carried = InspectBridge.Migrate(_engine.Document, document, _engine.SourceObjectsByParam);
        PostToWebView("INSPECT_MIGRATED", JsonSerializer.Serialize(new { values = carried.Values, geometry = carried.Geometry, missing = carried.Missing }));
    }

    private void ZoomToInspected(string id)
    {
        GH_Document document = FindInspectedDocument();
        // An unparsable or unknown ID falls back to zooming to the whole document.
        bool found = document != null && Guid.TryParse(id, out Guid objectId) && InspectBridge.ZoomTo(document, objectId);
        if (document != null && !found)
            InspectBridge.ZoomExtents(document);
        PostToWebView("INSPECT_ZOOM", JsonSerializer.Serialize(new { id, found }));
    }

    /// <summary>Saves the inspected copy over the script (its own geometry references put back first) and reopens it.</summary>
    private void SaveAndCloseInspected()
    {
        GH_Document document = FindInspectedDocument();
        if (document == null)
        {
            PostToWebView("INSPECT_FAILED", JsonSerializer.Serialize(new { reason = "not_inspecting" }));
            return;
        }

        string path = _engine.DocumentPath;
        InspectBridge.RestoreGeometry(document);
        var archive = new GH_Archive();
        if (!archive.AppendObject(document, "Definition"))
        {
            PostToWebView("INSPECT_FAILED", JsonSerializer.Serialize(new { reason = "save_failed" }));
            return;
        }

        // Writes over the script file itself.
        File.WriteAllBytes(path, archive.Serialize_Binary());
        Logger.Log($"Inspected script saved: {path}");
        CloseInspectedWithoutSaving();
        // Reloading replaces the engine, updates the preview and publishes the new state; a
        // refusal prints no console message.
        LoadScriptRuntime(path, true, true, false);
    }

    private void CloseInspectedWithoutSaving()
    {
        GH_Document document = FindInspectedDocument();
        // The canvas is cleared only when the inspected copy was found.
        if (document != null && Instances.ActiveCanvas is { } canvas)
            canvas.Document = null;
        document?.Dispose();

        // The preview comes back only when a script is active.
        _conduit.Enabled = _engine != null;
        RhinoDoc.ActiveDoc?.Views.Redraw();
        PostToWebView("INSPECT_STATE", JsonSerializer.Serialize(new { open = false, path = _engine?.DocumentPath }));
    }

    // ---- Bake helpers

    /// <summary>A digest of the input values a bake was made from; equal inputs give the same signature.</summary>
    private static string BuildBakeInputSignature(List<PresetParameterState> parameters)
    {
        // Parameters are ordered by Id before serializing, so the same values in any order give
        // the same SHA-256 hex digest.
        string canonical = JsonSerializer.Serialize(parameters.OrderBy(parameter => parameter.Id));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
    }

    private static bool MatchesBakeInputSignature(RhinoObject obj, string scriptName, string signature)
    {
        var dictionary = obj.Attributes.UserDictionary;
        // Both the script tag and the signature must match.
        return dictionary.TryGetString(BakeTagKey, out string tag) && tag == scriptName
            && dictionary.TryGetString(BakeInputSignatureKey, out string baked) && baked == signature;
    }

    /// <summary>Guid.Empty matches every output; otherwise the object must come from that output.</summary>
    private static bool MatchesBakeOutputId(RhinoObject obj, Guid outputId)
    {
        return outputId == Guid.Empty
            || obj.Attributes.UserDictionary.TryGetString(BakeOutputIdKey, out string baked)
               && Guid.TryParse(baked, out Guid bakedId) && bakedId == outputId;
    }

    /// <summary>A name usable for layers and groups: characters Rhino refuses become underscores.</summary>
    private static string CleanBakeName(string name, string fallback)
    {
        // Anything other than word characters, whitespace, hyphens or dots becomes an underscore;
        // for example, "Roof/A:1" gives "Roof_A_1". An all-blank result uses fallback.
        string clean = Regex.Replace(name ?? string.Empty, @"[^\w\s\-\.]", "_").Trim();
        return clean.Length > 0 ? clean : fallback;
    }

    private static int AddNamedGroup(RhinoDoc doc, string name)
    {
        int index = doc.Groups.Add(name, Enumerable.Empty<Guid>());
        // A negative index means the named group was not added, so an unnamed group is added
        // instead.
        return index >= 0 ? index : doc.Groups.Add();
    }

    private static ObjectType EveryObject() => ObjectType.AnyObject;

    // ---- Graph analysis for input visibility

    private static IEnumerable<IGH_Param> GetOutputParams(IGH_DocumentObject obj) => obj switch
    {
        IGH_Component component => component.Params.Output,
        IGH_Param param => new[] { param },
        _ => Enumerable.Empty<IGH_Param>()
    };

    /// <summary>Stream Gate sends its input to the one output its gate selects.</summary>
    private static bool IsStreamGate(IGH_DocumentObject obj) => obj is IGH_Component && obj.Name == "Stream Gate";

    private static bool IsStreamFilter(IGH_DocumentObject obj) => obj is IGH_Component && obj.Name == "Stream Filter";

    /// <summary>The integer a gate input holds, or -1 when it holds none.</summary>
    private static int GetSelectedGateIndex(IGH_Param gate)
    {
        // Only the first item across all branches is read.
        var goo = gate.VolatileData.AllData(true).FirstOrDefault();
        if (goo == null)
            return -1;
        // Otherwise the text is parsed with the invariant culture and rounded; for example, "1.6"
        // gives 2. Anything unreadable gives -1.
        if (goo.CastTo(out int index))
            return index;
        return double.TryParse(goo.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out double value) ? (int)Math.Round(value) : -1;
    }

    /// <summary>The component a parameter belongs to, or the parameter itself when it stands alone.</summary>
    private static IGH_DocumentObject GetParamOwner(IGH_Param param) => param.Attributes?.GetTopLevel?.DocObject ?? param;

    /// <summary>Stream Filter lets through only the stream its gate (input 0) selects; everything else is entered freely.</summary>
    private static bool CanEnterStreamRouter(IGH_DocumentObject obj, IGH_Param recipient)
    {
        if (!IsStreamFilter(obj))
            return true;

        // The cast holds because IsStreamFilter accepts only components.
        var inputs = ((IGH_Component)obj).Params.Input;
        int stream = inputs.IndexOf(recipient);
        // Input 0 is the gate and always passes, as does a parameter not among the inputs (index
        // -1). Stream input k passes only when the gate holds k-1; for example, gate 1 lets input
        // 2 in.
        return stream <= 0 || stream - 1 == GetSelectedGateIndex(inputs[0]);
    }

    private static bool IsEmptyData(IGH_Param param) => param.VolatileData.DataCount == 0;

    /// <summary>
    /// An object with no output parameters counts as having no data.
    /// </summary>
    private static bool HasNonEmptyOutput(IGH_DocumentObject obj) => GetOutputParams(obj).Any(output => !IsEmptyData(output));

    /// <summary>An output that shows something: not hidden from the preview and not disabled.</summary>
    private bool IsLiveOutputTarget(IGH_DocumentObject obj)
    {
        // A locked object shows nothing.
        if (obj is IGH_ActiveObject active && active.Locked)
            return false;
        // Objects that are not preview objects count as live.
        return !(obj is IGH_PreviewObject preview && preview.Hidden);
    }

    /// <summary>Inputs the interface may hide when they cannot change any output; geometry the user has set stays.</summary>
    private bool IsAutoHideCandidate(IGH_DocumentObject obj)
    {
        // Needs at least one output parameter, and the object's ID must not be a key of the
        // engine's source objects. With no engine, the second check passes.
        return GetOutputParams(obj).Any()
            && _engine?.SourceObjectsByParam.ContainsKey(obj.InstanceGuid) != true;
    }
}
