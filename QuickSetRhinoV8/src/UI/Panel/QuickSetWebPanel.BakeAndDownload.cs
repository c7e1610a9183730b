/*
 * Bakes the engine's current output geometry into the active Rhino document and handles the
 * messages that go with a bake. Each baked object gets layers, groups, materials and
 * user-dictionary tags. Every baked object also carries a shared JSON restore snapshot. A bake
 * runs inside one undo record, updates history, and can then delete its inputs through
 * BakeInputCleanup. Separate handlers finish token-checked restore and relink requests from the
 * web page, and download online scripts with progress reports. WebMessageChannel reaches the
 * WebView2 core through reflection, so it can post JSON and receive string messages without a
 * compile-time reference.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using QuickSet.Runtime;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace QuickSet.UI.Panel
{
    [Guid("90065EBB-9FA9-4720-A154-C7ECEBF3B987")]
    public partial class QuickSetWebPanel : Eto.Forms.Panel
    {
        private enum BridgeRequestState
        {
            Pending,
            Complete
        }

        /// <summary>
        /// Whether or not any geometry is added, the finally block closes the undo record, posts
        /// BAKE_FINISHED and logs the elapsed time. This also happens on the early return when the
        /// layer cannot be created.
        /// </summary>
        private void BakeCurrentGeometry(
            Guid outputFilterId,
            bool groupAll,
            bool groupSub,
            string layerName,
            bool overwrite,
            string meshQuality,
            string scriptName,
            bool deleteInputs = false)
        {
            var bakeStopwatch = Stopwatch.StartNew();
            var rhinoDoc = RhinoDoc.ActiveDoc;
            // The serial is 0 when no document is active, and only a nonzero serial is closed at
            // the end.
            uint undoRecordSerial = rhinoDoc?.BeginUndoRecord("QuickSet Bake") ?? 0;
            try
            {
                // Source ids are captured before baking so the optional input cleanup later works
                // on the inputs this bake used.
                Guid[] sourceObjects = _engine.GetAllSourceObjects().ToArray();
                var outputs = _engine.GetOutputGeometry();
                bool subsetBake = outputFilterId != Guid.Empty;
                // A non-empty outputFilterId bakes just the outputs from that one instance.
                if (subsetBake) outputs = outputs.Where(output => output.instanceId == outputFilterId).ToList();
                // The && binds before ||. Example: on a subset bake, groupSub alone still creates
                // the top group. On a full bake, groupSub alone creates only the per-output
                // groups.
                bool groupTopLayer = subsetBake && (groupAll || groupSub) || groupAll;
                bool groupSubLayers = subsetBake && groupAll || groupSub;

                var doc = RhinoDoc.ActiveDoc;
                var bakedIds = new List<Guid>();
                var skippedTypes = new List<string>();
                var bakeSettings = new BakeSettingsSnapshot
                {
                    Layer = layerName,
                    GroupAll = groupAll,
                    GroupSub = groupSub,
                    Overwrite = overwrite,
                    MeshQuality = meshQuality
                };
                // The parameters are captured once and reused for the input signature, the restore
                // snapshot and the history entry, so all three describe the same state.
                var historyParameters = CapturePresetParameters();
                string bakeInputSignature = BuildBakeInputSignature(historyParameters);
                if (doc is not null)
                {
                    if (overwrite)
                    {
                        // Enumerates a copy of the object table because matching objects are
                        // deleted inside the loop. Only objects tagged with this script name and
                        // input signature, and accepted by MatchesBakeOutputId for the filter, are
                        // removed before the new bake is added.
                        foreach (RhinoObject obj in doc.Objects.ToList())
                        {
                            if (MatchesBakeInputSignature(obj, scriptName, bakeInputSignature)
                                && MatchesBakeOutputId(obj, outputFilterId))
                                doc.Objects.Delete(obj, true);
                        }
                    }
                    // One run id in "N" format (32 hex digits, no hyphens) is shared by every
                    // object of this bake.
                    var bakeRunId = Guid.NewGuid().ToString("N");
                    // Serialized once, so every baked object stores the identical snapshot string.
                    string bakeRestoreMetadata = JsonSerializer.Serialize(new BakeRestoreSnapshot
                    {
                        BakeRunId = bakeRunId,
                        CreatedUtc = DateTime.UtcNow,
                        ScriptId = OnlineScriptCache.ScriptIdFor(_engine.DocumentPath) ?? string.Empty,
                        ScriptPath = _engine.DocumentPath,
                        ScriptName = scriptName,
                        BakeSettings = bakeSettings,
                        State = new PresetRecord
                        {
                            Name = "Baked Geometry",
                            UpdatedUtc = DateTime.UtcNow,
                            Parameters = historyParameters
                        }
                    });
                    int topLayerIndex = -1;
                    // Matches either the short name or the full path, and the first undeleted
                    // match wins. A short name can therefore pick up a nested layer with that
                    // name.
                    Layer topLayer = doc.Layers.FirstOrDefault(l => !l.IsDeleted && (l.Name == layerName || l.FullPath == layerName));
                    if (topLayer == null)
                    {
                        var newTop = new Rhino.DocObjects.Layer();
                        newTop.Name = layerName;
                        newTop.Color = System.Drawing.Color.MediumPurple;
                        topLayerIndex = doc.Layers.Add(newTop);
                    }
                    else
                    {
                        topLayerIndex = topLayer.Index;
                    }
                    // Layers.Add returns a negative index on failure. Returning here skips history
                    // and APPLY_SUCCESS, but the finally block still runs.
                    if (topLayerIndex < 0)
                    {
                        RhinoApp.WriteLine($"QuickSet: the layer \"{layerName}\" could not be added; nothing was baked.");
                        return;
                    }

                    string safeScriptName = CleanBakeName(scriptName, "QuickSet_Bake");
                    int parentGroupIndex = -1;
                    if (groupTopLayer)
                    {
                        // Stays -1 when no group is made, and the >= 0 check below then leaves
                        // objects ungrouped.
                        parentGroupIndex = AddNamedGroup(doc, safeScriptName);
                    }

                    MeshingParameters bakeMeshing = null;
                    try
                    {
                        // Created once for the whole bake and disposed in the finally, even if
                        // adding objects throws.
                        bakeMeshing = QuickSetBakeMeshing.Create(meshQuality);
                        // Caches document material indexes per display material, so outputs
                        // sharing one material add it to the document only once.
                        var materialIndexes = new Dictionary<DisplayMaterial, int>();
                        // Each (instance id, name) pair gets its own group. The sub-layer lookup
                        // matches only the name, case-insensitively, under the top layer, so pairs
                        // with the same name share one sub-layer.
                        foreach (var subGroup in outputs.GroupBy(output => (outputId: output.instanceId, output.name)))
                        {
                            Guid outputId = subGroup.Key.outputId;
                            string subLayerName = subGroup.Key.name;

                            int subLayerIndex = -1;
                            Layer subLayer = doc.Layers.FirstOrDefault(l => !l.IsDeleted && string.Equals(l.Name, subLayerName, StringComparison.OrdinalIgnoreCase) && l.ParentLayerId == doc.Layers[topLayerIndex].Id);
                            if (subLayer == null)
                            {
                                var newSub = new Rhino.DocObjects.Layer();
                                newSub.Name = subLayerName;
                                newSub.ParentLayerId = doc.Layers[topLayerIndex].Id;
                                subLayerIndex = doc.Layers.Add(newSub);
                            }
                            else
                            {
                                subLayerIndex = subLayer.Index;
                            }

                            int subGroupIndex = -1;
                            if (groupSubLayers)
                            {
                                subGroupIndex = AddNamedGroup(doc, subLayerName);
                            }

                            foreach (var output in subGroup)
                            {
                                var geo = output.geometry;
                                DisplayMaterial displayMaterial = output.material;
                                ObjectAttributes atts = doc.CreateDefaultAttributes();

                                // Bake the resolved meshing only. Rhino may still refine exact
                                // geometry for viewport display and explode/extents calculations.
                                if (bakeMeshing != null)
                                {
                                    // Only Brep, Surface and Extrusion get the custom meshing.
                                    // Meshes, curves and other types are added unchanged.
                                    if (geo is Brep || geo is Surface || geo is Extrusion)
                                    {
                                        atts.CustomMeshingParameters = bakeMeshing;
                                    }
                                }

                                atts.Name = subLayerName;
                                atts.LayerIndex = subLayerIndex;
                                // These tags let a later bake, restore or relink find these
                                // objects: script name, run id, restore JSON, input signature,
                                // output id in hyphenated "D" format, and output name.
                                atts.UserDictionary.Set(BakeTagKey, scriptName);
                                atts.UserDictionary.Set(BakeRunIdKey, bakeRunId);
                                atts.UserDictionary.Set(BakeRestoreKey, bakeRestoreMetadata);
                                atts.UserDictionary.Set(BakeInputSignatureKey, bakeInputSignature);
                                atts.UserDictionary.Set(BakeOutputIdKey, outputId.ToString("D"));
                                atts.UserDictionary.Set(BakeOutputNameKey, subLayerName);

                                // An object can belong to both its sub-layer group and the top
                                // group.
                                if (subGroupIndex >= 0) atts.AddToGroup(subGroupIndex);
                                if (parentGroupIndex >= 0) atts.AddToGroup(parentGroupIndex);

                                if (displayMaterial is not null)
                                {
                                    if (!materialIndexes.TryGetValue(displayMaterial, out int materialIndex))
                                    {
                                        // The suffix counts distinct materials in this bake.
                                        // Example: the second new material under sub-layer "Walls"
                                        // is named with "_Walls_Material_2".
                                        string materialName = $"{safeScriptName}_{subLayerName}_Material_{materialIndexes.Count + 1}";
                                        materialIndex = AddBakeMaterial(doc, displayMaterial, materialName);
                                        materialIndexes[displayMaterial] = materialIndex;
                                    }
                                    atts.MaterialIndex = materialIndex;
                                    // With both sources set to the material, its colour drives the
                                    // object's display colour.
                                    atts.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                                    atts.ColorSource = ObjectColorSource.ColorFromMaterial;
                                }

                                Guid objId;
                                try
                                {
                                    // A thrown exception and a Guid.Empty result are treated
                                    // alike: the object is reported as skipped by its geometry
                                    // type name.
                                    objId = doc.Objects.Add(geo, atts);
                                }
                                catch
                                {
                                    objId = Guid.Empty;
                                }

                                if (objId != Guid.Empty)
                                    bakedIds.Add(objId);
                                else
                                    skippedTypes.Add(geo.GetType().Name);
                            }
                        }
                    }
                    finally
                    {
                        bakeMeshing?.Dispose();
                    }
                }

                doc?.Views.Redraw();

                if (skippedTypes.Count > 0)
                {
                    // The count covers every skipped object, while the type list is de-duplicated.
                    // Example: three skipped objects of two types report 3 with two names.
                    string uniqueTypes = string.Join(", ", skippedTypes.Distinct());
                    Logger.Log($"Bake skipped {skippedTypes.Count} object(s) Rhino would not accept: {uniqueTypes}");
                    RhinoApp.WriteLine($"QuickSet: {skippedTypes.Count} object(s) could not be baked ({uniqueTypes}).");
                }

                if (doc is not null)
                {
                    // History and last-bake state are updated even when some outputs were skipped.
                    _lastBakeObjectIds = bakedIds;
                    HistoryManager.Add(_engine.DocumentPath, scriptName, bakeSettings, historyParameters);
                    SendHistory();
                    SendLastBakeState();
                }
                if (deleteInputs && doc is not null)
                {
                    // Expected is the output count after the subset filter and failed is the skip
                    // count. Any skipped output therefore leaves every input in place.
                    int deleted = BakeInputCleanup.DeleteAfterSuccessfulBake(doc, sourceObjects, bakedIds,
                        outputs.Count, skippedTypes.Count);
                    // Geometry status, source visibility and the views are refreshed only when an
                    // input was actually deleted.
                    if (deleted > 0)
                    {
                        SendAllGeometryStatus();
                        SendSourceVisibility();
                        doc.Views.Redraw();
                    }
                }
                _webView.ExecuteScriptAsync("window.postMessage({ type: 'APPLY_SUCCESS' }, '*');");
            }
            finally
            {
                // Runs on every exit path, including exceptions and the early return, so the undo
                // record is always closed.
                if (undoRecordSerial != 0) rhinoDoc?.EndUndoRecord(undoRecordSerial);
                PostToWebView("BAKE_FINISHED", "null");
                Logger.Log($"Bake finished in {bakeStopwatch.ElapsedMilliseconds} ms.");
            }
        }

        private void CompletePendingRestoreIfReady(NameValueCollection readyQuery)
        {
            // Ignored unless a restore is pending and the query carries the same token.
            if (_pendingRestoreToken == null || readyQuery["token"] != _pendingRestoreToken) return;
            // The callback is read into a local before CancelPendingRestore, so it is still
            // invoked after that call has run.
            Action complete = _completePendingRestore;
            CancelPendingRestore();
            complete?.Invoke();
        }

        private void RelinkBakeFromQuery(NameValueCollection values)
        {
            string scriptId = values["scriptId"] ?? string.Empty;
            // Needs the current relink token and a scriptId of 1 to 200 letters, digits,
            // underscores or hyphens. Anything else is dropped with no reply.
            if (_bakeRelinkToken == null || values["token"] != _bakeRelinkToken
                || !Regex.IsMatch(scriptId, "^[A-Za-z0-9_-]{1,200}$"))
            {
                return;
            }
            // Reports 0 when no relink callback is set. The token and callback are then cleared,
            // so the same query cannot relink twice.
            int relinked = _relinkBake?.Invoke(scriptId, values["title"] ?? string.Empty) ?? 0;
            _bakeRelinkToken = null;
            _relinkBake = null;
            PostToWebView("BAKE_RELINKED", JsonSerializer.Serialize(new { relinked, scriptId }));
        }

        private async Task DownloadOnlineScriptAsync(
            string scriptId,
            string safeName,
            string url,
            bool force,
            string tier,
            CancellationTokenSource cancellation)
        {
            try
            {
                // force skips the cache lookup, and a null path from TryGetFresh also leads to a
                // download.
                string path = force ? null : OnlineScriptCache.TryGetFresh(scriptId, safeName);
                if (path == null)
                {
                    // Each progress percent is posted to the page as a small JSON message. Because
                    // of ConfigureAwait(false), the code after the await may run on a thread-pool
                    // thread.
                    path = await OnlineScriptCache.DownloadAsync(scriptId, safeName, url,
                        percent => PostToWebView("QUICKSET_DOWNLOAD_PROGRESS",
                            JsonSerializer.Serialize(new { scriptId, percent })),
                        cancellation.Token, force).ConfigureAwait(false);
                }
                // A missing tier is recorded as "free".
                OnlineScriptCache.RecordAccess(scriptId, tier ?? "free");
                PostDownloadResult(scriptId, true, path, null);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
            }
            catch (Exception e)
            {
                // Cancellation that this source requested ends silently with no result. Any other
                // failure is logged and posted to the page as a failed download with its message.
                Logger.Log("Online download failed for " + scriptId + ": " + e.Message);
                PostDownloadResult(scriptId, false, null, e.Message);
            }
        }
    }

    /// <summary>
    /// Wraps a WebView2 core object found by reflection: it posts JSON to the page and forwards
    /// string messages from the page to a callback.
    /// </summary>
    internal sealed class WebMessageChannel
    {
        private readonly object _core;
        private readonly MethodInfo _postJson;
        private readonly Action<string> _onMessage;

        private WebMessageChannel(object core, MethodInfo postJson, Action<string> onMessage)
        {
            _core = core;
            _postJson = postJson;
            _onMessage = onMessage;
        }

        public object Core => _core;

        /// <summary>
        /// Follows the Eto control's ControlObject to the native control and reads its CoreWebView2
        /// property. It returns null when either property is missing or null, or when reflection
        /// throws.
        /// </summary>
        public static object FindCore(object webView)
        {
            try
            {
                object winForms = webView.GetType().GetProperty("ControlObject",
                    BindingFlags.Public | BindingFlags.Instance)?.GetValue(webView);
                return winForms?.GetType().GetProperty("CoreWebView2",
                    BindingFlags.Public | BindingFlags.Instance)?.GetValue(winForms);
            }
            catch (Exception e)
            {
                Logger.Verbose("No WebView message channel available: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the core lacks PostWebMessageAsJson(string) or
        /// WebMessageReceived, or when anything throws, including a null core. Otherwise it
        /// subscribes the channel's handler once and returns the channel.
        /// </summary>
        public static WebMessageChannel TryAttach(object core, Action<string> onMessage)
        {
            try
            {
                Type type = core.GetType();
                MethodInfo post = type.GetMethod("PostWebMessageAsJson", new[] { typeof(string) });
                EventInfo received = type.GetEvent("WebMessageReceived");
                if (post == null || received?.EventHandlerType == null) return null;

                var channel = new WebMessageChannel(core, post, onMessage);
                received.AddEventHandler(core, channel.BuildHandler(received.EventHandlerType));
                return channel;
            }
            catch (Exception e)
            {
                Logger.Verbose("No WebView message channel available: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds a delegate of the event's exact handler type, equivalent to (sender, e) =&gt;
        /// this.Receive((object)e). The event args type is taken from the handler type's first
        /// generic argument. The delegate holds this channel, so the channel lives as long as the
        /// subscription.
        /// </summary>
        private Delegate BuildHandler(Type handlerType)
        {
            MethodInfo receive = typeof(WebMessageChannel).GetMethod("Receive",
                BindingFlags.NonPublic | BindingFlags.Instance);
            Type eventArgsType = handlerType.GetGenericArguments()[0];
            var sender = Expression.Parameter(typeof(object), "sender");
            var args = Expression.Parameter(eventArgsType, "e");
            return Expression.Lambda(
                handlerType,
                Expression.Call(Expression.Constant(this), receive, Expression.Convert(args, typeof(object))),
                sender, args).Compile();
        }

        private void Receive(object args)
        {
            try
            {
                // A null or empty result is dropped. Exceptions from reflection or from the call
                // are logged, and the message is discarded.
                string message = args.GetType().GetMethod("TryGetWebMessageAsString",
                    Type.EmptyTypes)?.Invoke(args, null) as string;
                if (!string.IsNullOrEmpty(message)) _onMessage(message);
            }
            catch (Exception e)
            {
                Logger.Log("Unreadable message from the WebView: " + e.Message);
            }
        }

        /// <summary>
        /// The JSON is passed through unchanged. Failures are logged and turned into false instead
        /// of reaching the caller.
        /// </summary>
        public bool Post(string json)
        {
            try
            {
                _postJson.Invoke(_core, new object[] { json });
                return true;
            }
            catch (Exception e)
            {
                Logger.Verbose("Message channel refused a payload: " + e.Message);
                return false;
            }
        }
    }
}
