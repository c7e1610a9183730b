/*
 * Handles the panel's bake commands: deleting the objects from the last bake, restoring a script
 * and its parameter state from JSON stored on baked Rhino objects, and sending the document's
 * layer list to the web view. A restore reads a snapshot from the selected objects, loads the
 * matching script runtime if it is not already active, and applies the saved preset. It then
 * stores a completion closure and a token in shared fields; a timer reports failure if
 * `_pendingRestoreToken` still holds that token when it fires. If the script cannot be loaded, a
 * relink closure is stored instead so the baked objects can later be pointed at another script id.
 * Every result reaches the web view as a `window.postMessage` call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;
using Eto.Forms;
using Eto.Drawing;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System.Runtime.InteropServices;
using System.IO;
using System.Text.Json.Serialization;
using QuickSet.Runtime;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Geometry;
using Grasshopper.Kernel.Special;
using Rhino.Display;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

namespace QuickSet.UI.Panel
{
  public partial class QuickSetWebPanel : Eto.Forms.Panel
  {
    /// <summary>
    /// Host names in this set are compared case-insensitively, so an upper-case spelling of a
    /// listed host still matches.
    /// </summary>
    private static readonly HashSet<string> AllowedBrowserHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "quickset.example",
        "www.patreon.com"
    };

    /// <summary>
    /// Matching is ordinal and case-sensitive, so a command spelled with different capitals is not
    /// in this set.
    /// </summary>
    private static readonly HashSet<string> CommandsHeldDuringInspect = new HashSet<string>(StringComparer.Ordinal)
    {
        "loadscript",
        "closescript",
        "inspectscript",
        "downloadscript",
        "updateparam",
        "setparamgeometry",
        "clearallinputs",
        "togglehide",
        "toggleparamhide",
        "locksolver",
        "loadpreset",
        "apply",
        "deletelastbake",
        "restorefrombake",
        "restorehistory",
        "loadexample",
        "removeexample",
        "matchunits"
    };

    /// <summary>
    /// Deletes whatever objects from `_lastBakeObjectIds` still exist in the active document and
    /// reports the count to the web view. With no document or no ids, it still refreshes the bake
    /// state and posts `deleted: 0`.
    /// </summary>
    private void OnDeleteLastBake()
    {
        RhinoDoc doc = RhinoDoc.ActiveDoc;
        int deleted = 0;
        if (doc != null && _lastBakeObjectIds.Count > 0)
        {
            // Loops over a copied list of the ids, so the loop does not enumerate the field
            // directly while objects are being deleted.
            foreach (Guid id in _lastBakeObjectIds.ToList())
            {
                RhinoObject obj = doc.Objects.FindId(id);
                // Ids whose object is already gone, or whose quiet delete fails, are skipped and
                // not counted.
                if (obj != null && doc.Objects.Delete(obj, true))
                {
                    deleted++;
                }
            }

            if (deleted > 0)
            {
                doc.Views.Redraw();
            }
        }

        SendLastBakeState();
        _webView.ExecuteScriptAsync($"window.postMessage({{ type: 'LAST_BAKE_DELETED', payload: {{ deleted: {deleted} }} }}, '*');");
    }

    /// <summary>
    /// Clears any earlier pending restore and relink state first, so a token or closure from an
    /// earlier attempt cannot act on this one.
    /// </summary>
    private void OnRestoreFromBake()
    {
        CancelPendingRestore();
        _bakeRelinkToken = null;
        _relinkBake = null;

        RhinoDoc doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            _webView.ExecuteScriptAsync("window.postMessage({ type: 'RESTORE_BAKE_FAILED', payload: { reason: 'no_document' } }, '*');");
            return;
        }

        // Only ordinary selected objects are read (lights and grips are excluded), and the first
        // one whose metadata parses into a non-null snapshot is used.
        RhinoObject[] selected = doc.Objects.GetSelectedObjects(false, false).ToArray();
        if (selected.Length == 0)
        {
            _webView.ExecuteScriptAsync("window.postMessage({ type: 'RESTORE_BAKE_FAILED', payload: { reason: 'no_selection' } }, '*');");
            return;
        }

        BakeRestoreSnapshot snapshot = null;
        foreach (RhinoObject selectedObject in selected)
        {
            if (!selectedObject.Attributes.UserDictionary.TryGetString(BakeRestoreKey, out string metadata) ||
                string.IsNullOrWhiteSpace(metadata))
            {
                continue;
            }

            try
            {
                snapshot = JsonSerializer.Deserialize<BakeRestoreSnapshot>(metadata);
            }
            catch (Exception ex)
            {
                // A parse error is logged and the next selected object is tried, rather than
                // ending the restore.
                Logger.Log($"Restore from baked geometry metadata read failed: {ex}");
            }

            if (snapshot != null)
            {
                break;
            }
        }

        // A snapshot needs at least a script path or a script id, or there is nothing to reload.
        if (snapshot == null || (string.IsNullOrWhiteSpace(snapshot.ScriptPath) && string.IsNullOrWhiteSpace(snapshot.ScriptId)))
        {
            _webView.ExecuteScriptAsync("window.postMessage({ type: 'RESTORE_BAKE_FAILED', payload: { reason: 'not_quickset_bake' } }, '*');");
            return;
        }

        // A stored id takes precedence; otherwise one is derived from the path. If the online
        // cache has an entry for that id, its cached path replaces the stored one.
        var restoreScriptId = string.IsNullOrWhiteSpace(snapshot.ScriptId)
            ? OnlineScriptCache.ScriptIdFor(snapshot.ScriptPath)
            : snapshot.ScriptId;
        if (!string.IsNullOrWhiteSpace(restoreScriptId) && OnlineScriptCache.GetCachedEntries().TryGetValue(restoreScriptId, out var restoreScriptPath))
        {
            snapshot.ScriptPath = restoreScriptPath;
        }

        var missingSourceIds = GetMissingRestoreSourceIds(snapshot.State, doc);
        var skipGeometryParamIds = GetGeometryParamsWithMissingSources(snapshot.State, doc);
        // Old baked geometry is replaced only if every input source the snapshot refers to is
        // still in the document; this flag is checked again at completion.
        var safeBakeReplacement = missingSourceIds.Count == 0;

        // The runtime is reloaded only when no engine exists or the engine has a different
        // document open; otherwise the loaded script is reused.
        if (_engine == null || !PathsMatch(snapshot.ScriptPath, _engine.DocumentPath))
        {
            if (!LoadScriptRuntime(snapshot.ScriptPath, setPreview: false, publishState: true, reportConnectionFailure: false))
            {
                // The objects to relink are every object sharing the snapshot's bake run id, or
                // just the current selection when the snapshot has no run id.
                var bakedIds = doc.Objects.GetObjectList(EveryObject())
                    .Where(o =>
                    {
                        if (string.IsNullOrWhiteSpace(snapshot.BakeRunId))
                        {
                            return selected.Any(selectedObject => selectedObject.Id == o.Id);
                        }

                        return o.Attributes.UserDictionary.TryGetString(BakeRunIdKey, out string runId) &&
                            runId == snapshot.BakeRunId;
                    })
                    .Select(o => o.Id)
                    .ToArray();
                var oldId = restoreScriptId ?? string.Empty;
                var oldPath = snapshot.ScriptPath;
                _bakeRelinkToken = Guid.NewGuid().ToString("N");
                // Relink closure: it takes a new online script id and title and rewrites the
                // metadata of each matching baked object under one undo record. It returns 0
                // without changes if the active document has changed since it was created.
                _relinkBake = (newId, title) =>
                {
                    if (RhinoDoc.ActiveDoc != doc) return 0;
                    int relinked = 0;
                    var undo = doc.BeginUndoRecord("QuickSet change restore script");
                    try
                    {
                        foreach (var id in bakedIds)
                        {
                            var o = doc.Objects.FindId(id);
                            if (o == null ||
                                !o.Attributes.UserDictionary.TryGetString(BakeRestoreKey, out var md) ||
                                string.IsNullOrEmpty(md))
                            {
                                continue;
                            }

                            var snap = JsonSerializer.Deserialize<BakeRestoreSnapshot>(md);
                            if (snap == null)
                            {
                                continue;
                            }

                            var targetScriptId = !string.IsNullOrWhiteSpace(snap.ScriptId)
                                ? snap.ScriptId
                                : OnlineScriptCache.ScriptIdFor(snap.ScriptPath) ?? string.Empty;
                            // Both the script id and the path must match the failed script, so an
                            // object baked from a different script in the same run is left alone.
                            if (targetScriptId != oldId || !PathsMatch(snap.ScriptPath, oldPath))
                            {
                                continue;
                            }

                            // The snapshot is rewritten as version 2, with the new id and title
                            // and an empty path, so later restores resolve the script by id.
                            snap.Version = 2;
                            snap.ScriptId = newId;
                            snap.ScriptName = title;
                            snap.ScriptPath = string.Empty;

                            var attributes = o.Attributes.Duplicate();
                            attributes.UserDictionary.Set(BakeRestoreKey, JsonSerializer.Serialize(snap));
                            if (doc.Objects.ModifyAttributes(o, attributes, quiet: true))
                            {
                                relinked++;
                            }
                        }
                    }
                    finally
                    {
                        if (undo != 0) doc.EndUndoRecord(undo);
                    }

                    Logger.Log($"Relinked {relinked} baked object(s) to online script {newId}.");
                    return relinked;
                };

                // The reason separates a script file that exists but would not load from one that
                // is absent; the token lets the web view tie a later relink reply to this attempt.
                var failure = new
                {
                    reason = File.Exists(snapshot.ScriptPath) ? "script_unavailable" : "script_missing",
                    scriptId = restoreScriptId,
                    token = _bakeRelinkToken,
                    name = snapshot.ScriptName,
                    path = snapshot.ScriptPath
                };
                // The JSON is escaped as a JavaScript string literal so quotes in names or paths
                // cannot break the single-quoted `JSON.parse` argument.
                _webView.ExecuteScriptAsync("window.postMessage({ type: 'RESTORE_BAKE_FAILED', payload: JSON.parse('" + HttpUtility.JavaScriptStringEncode(JsonSerializer.Serialize(failure)) + "') }, '*');");
                return;
            }
        }

        if (_engine == null)
        {
            _webView.ExecuteScriptAsync("window.postMessage({ type: 'RESTORE_BAKE_FAILED', payload: { reason: 'engine_unavailable' } }, '*');");
            return;
        }

        // Geometry parameters whose source objects are missing are left out of the preset, so they
        // keep their current values.
        ApplyPreset(snapshot.State, skipGeometryParamIds);
        var restoreToken = Guid.NewGuid().ToString("N");
        _pendingRestoreToken = restoreToken;

        // Completion closure, stored for later rather than run now. It does nothing if the
        // document changed or the engine has since switched to another script.
        _completePendingRestore = () =>
        {
            if (RhinoDoc.ActiveDoc != doc ||
                _engine == null ||
                !PathsMatch(snapshot.ScriptPath, _engine.DocumentPath))
            {
                return;
            }

            // Sources can disappear between applying the preset and completion, so a replacement
            // that started safe becomes unsafe if any is missing now.
            safeBakeReplacement = safeBakeReplacement && GetMissingRestoreSourceIds(snapshot.State, doc).Count == 0;
            var deleted = 0;
            var undo = doc.BeginUndoRecord("QuickSet restore baked geometry");
            try
            {
                // Only objects whose run id equals the snapshot's (ignoring case) are deleted, and
                // only when replacement is safe. Without a run id nothing is deleted, because the
                // old bake cannot be identified.
                if (safeBakeReplacement && !string.IsNullOrWhiteSpace(snapshot.BakeRunId))
                {
                    foreach (var rhinoObject in doc.Objects.ToList())
                    {
                        if (!rhinoObject.Attributes.UserDictionary.TryGetString(BakeRunIdKey, out var runId) ||
                            !string.Equals(runId, snapshot.BakeRunId, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        if (doc.Objects.Delete(rhinoObject, true))
                        {
                            deleted++;
                        }
                    }
                }
            }
            finally
            {
                if (undo != 0) doc.EndUndoRecord(undo);
            }

            Logger.Log($"Restore completed: {snapshot.ScriptName}; UI ready; removed {deleted} baked objects.");

            if (deleted > 0)
            {
                doc.Views.Redraw();
            }

            var payload = JsonSerializer.Serialize(new
            {
                scriptName = snapshot.ScriptName,
                deleted,
                bakeSettings = new
                {
                    layer = snapshot.BakeSettings.Layer,
                    groupAll = snapshot.BakeSettings.GroupAll,
                    groupSub = snapshot.BakeSettings.GroupSub,
                    overwrite = snapshot.BakeSettings.Overwrite,
                    meshQuality = snapshot.BakeSettings.MeshQuality
                }
            });

            // On success only the script name, deleted count and bake settings are sent. The
            // partial message also reports how many inputs and geometry parameters were skipped,
            // using the counts taken when the restore started.
            if (safeBakeReplacement)
            {
                _webView.ExecuteScriptAsync("window.postMessage({ type: 'RESTORE_BAKE_SUCCESS', payload: JSON.parse('" + HttpUtility.JavaScriptStringEncode(payload) + "') }, '*');");
            }
            else
            {
                var partialPayload = JsonSerializer.Serialize(new
                {
                    reason = "missing_input_geometry",
                    scriptName = snapshot.ScriptName,
                    skippedInputs = missingSourceIds.Count,
                    skippedGeometryParams = skipGeometryParamIds.Count,
                    deleted,
                    bakeSettings = new
                    {
                        layer = snapshot.BakeSettings.Layer,
                        groupAll = snapshot.BakeSettings.GroupAll,
                        groupSub = snapshot.BakeSettings.GroupSub,
                        overwrite = snapshot.BakeSettings.Overwrite,
                        meshQuality = snapshot.BakeSettings.MeshQuality
                    }
                });
                _webView.ExecuteScriptAsync("window.postMessage({ type: 'RESTORE_BAKE_PARTIAL', payload: JSON.parse('" + HttpUtility.JavaScriptStringEncode(partialPayload) + "') }, '*');");
            }
            SendLastBakeState();
        };

        // Eto's `UITimer.Interval` is in seconds, so the web view has 15 seconds before the
        // restore is treated as unacknowledged.
        _restoreReadyTimer = new UITimer { Interval = 15 };
        _restoreReadyTimer.Elapsed += (_, __) =>
        {
            // A newer restore replaces `_pendingRestoreToken`, so a timer from an older restore
            // returns without doing anything.
            if (_pendingRestoreToken != restoreToken)
            {
                return;
            }

            CancelPendingRestore();
            Logger.Log($"Restore UI did not acknowledge: {snapshot.ScriptPath}. Baked geometry preserved.");
            // No baked geometry has been deleted at this point, because deletion happens only
            // inside the completion closure.
            PostToWebView("RESTORE_BAKE_FAILED", JsonSerializer.Serialize(new { reason = "ui_not_ready", name = snapshot.ScriptName }));
        };
        _restoreReadyTimer.Start();

        PublishActiveScriptState(restoreToken);
        var escapedPresetPayload = HttpUtility.JavaScriptStringEncode(JsonSerializer.Serialize(BuildPresetUiPayload(snapshot.State)));
        // The preset payload is posted after a 100 ms delay in the page.
        _webView.ExecuteScriptAsync("setTimeout(() => window.postMessage({ type: 'PRESET_APPLIED', payload: JSON.parse('" + escapedPresetPayload + "') }, '*'), 100);");
    }

    /// <summary>
    /// Sends every layer that is not deleted, ordered by sort index with ties broken by index.
    /// Nothing is sent when there is no active document.
    /// </summary>
    private void OnGetLayers()
    {
        RhinoDoc doc = RhinoDoc.ActiveDoc;
        if (doc != null)
        {
            var layers = doc.Layers
                .Where(l => !l.IsDeleted)
                .OrderBy(l => l.SortIndex)
                .ThenBy(l => l.Index)
                .Select(l => new
                {
                    id = l.Id.ToString(),
                    name = l.Name,
                    parentId = l.ParentLayerId == Guid.Empty ? null : l.ParentLayerId.ToString(),
                    path = l.FullPath,
                    index = l.Index,
                    sortIndex = l.SortIndex
                }).ToList();

            Logger.Log($"getlayers: document='{doc.Name ?? "Untitled"}', serial={doc.RuntimeSerialNumber}, layers={layers.Count}");
            var json = JsonSerializer.Serialize(layers);
            // The JSON is sent as Base64 of its UTF-8 bytes. The page rebuilds the text with
            // `atob`, `escape` and `decodeURIComponent`, so layer names with quotes or non-ASCII
            // characters survive the script literal.
            var bytes = System.Text.Encoding.UTF8.GetBytes(json);
            var base64Str = Convert.ToBase64String(bytes);
            _webView.ExecuteScriptAsync($@"
                                try {{
                                    var decoded = decodeURIComponent(escape(window.atob('{base64Str}')));
                                    window.postMessage({{ type: 'SET_LAYERS', payload: JSON.parse(decoded) }}, '*');
                                }} catch(e) {{ console.error('Error parsing layers', e); }}
                            ");
        }
    }

    /// <summary>
    /// Holds a slider value and its optional bounds, so a new update can be compared with the last
    /// one sent.
    /// </summary>
    private readonly struct SliderUpdate
    {
        public SliderUpdate(double value, double? minimum, double? maximum)
        {
            Value = value;
            Minimum = minimum;
            Maximum = maximum;
        }

        public double Value { get; }

        public double? Minimum { get; }

        public double? Maximum { get; }

        public bool SameAs(SliderUpdate other)
        {
            return SameNumber(Value, other.Value) &&
                SameNumber(Minimum, other.Minimum) &&
                SameNumber(Maximum, other.Maximum);
        }

        private static bool SameNumber(double left, double right)
        {
            // The tolerance is relative above magnitude 1 and absolute below it. Example: for 1000
            // and 1000.0000000005 the allowed gap is 1e-12 × 1000 = 1e-9, and the difference of
            // 5e-10 counts as the same number.
            return Math.Abs(left - right) <= 1e-12 * Math.Max(1d, Math.Max(Math.Abs(left), Math.Abs(right)));
        }

        private static bool SameNumber(double? left, double? right)
        {
            // Two nulls are equal; a null and a value are never equal, whatever the value is.
            return left.HasValue == right.HasValue && (!left.HasValue || SameNumber(left.Value, right.Value));
        }
    }

    /// <summary>
    /// Identifies one bridge request by session and numeric id. Equality, hashing and `Key` all use
    /// both parts.
    /// </summary>
    private readonly struct BridgeRequest : IEquatable<BridgeRequest>
    {
        public BridgeRequest(string session, long requestId)
        {
            Session = session;
            RequestId = requestId;
        }

        public string Session { get; }

        public long RequestId { get; }

        /// <summary>
        /// Example: session "abc" with id 42 gives "abc:42"; a null session gives ":42".
        /// </summary>
        public string Key => $"{Session}:{RequestId}";

        public bool Equals(BridgeRequest other)
        {
            // The session is compared ordinally, so sessions that differ only in case are
            // different requests.
            return RequestId == other.RequestId && string.Equals(Session, other.Session, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return obj is BridgeRequest other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Session, RequestId);
        }
    }

    /// <summary>
    /// Defaults describe a visible input with the reason "visible" and an empty id until these
    /// properties are set.
    /// </summary>
    private sealed class InputVisibilityState
    {
        public string Id { get; set; } = string.Empty;

        public bool IsVisible { get; set; } = true;

        public string Reason { get; set; } = "visible";
    }

    /// <summary>
    /// Pairs a document object with a set of blocked object ids. The set starts empty rather than
    /// null, so ids can be added without a null check.
    /// </summary>
    private sealed class EmptyCut
    {
        public IGH_DocumentObject Owner { get; set; }

        public HashSet<Guid> BlockedObjectIds { get; set; } = new HashSet<Guid>();
    }
  }
}
