using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Web;
using System.Text.RegularExpressions;
using Grasshopper.Kernel;
using EtoUI = Eto.Forms;

namespace QuickSet.UI.Panel
{
    public partial class QuickSetWebPanel : EtoUI.Panel
    {
        #region Bridge Command (JS to C#)
        private void HandleBridgeCommand(Uri commandUri)
        {
            // A null URI, or one with any other scheme, is ignored before any state changes.
            if (commandUri == null || commandUri.Scheme != "quickset")
                return;
            string command = commandUri.Host;
            string query = commandUri.Query;

            // Handshake step one: the page reports that it has loaded. The panel then announces
            // its message channel and lets the video windows advertise. Neither handshake command
            // registers a bridge request.
            if (command == "bridgeready")
            {
                _messageChannel?.Post("{\"channel\":\"quickset-bridge\",\"ready\":true}");
                _videoWindows?.Advertise();
                return;
            }

            if (command == "bridgeconfirmed")
            {
                // Handshake step two: the flag becomes true only if a message channel exists, so a
                // confirmation that arrives without one leaves _channelListening false.
                _channelListening = _messageChannel != null;
                if (_channelListening)
                    Logger.Log("WebView message channel confirmed by the interface.");
                return;
            }

            // bridgeRequest stays null for commands without a readable request id.
            // waitsForNestedCompletion becomes true only for an updateparam of type "slider" that
            // carries one.
            BridgeRequest? bridgeRequest = null;
            bool waitsForNestedCompletion = false;
            if (TryReadBridgeRequest(commandUri, out BridgeRequest requestFromCommand))
            {
                // The query is parsed here only to read its type, so that a slider update is
                // recognised before any command branch runs.
                NameValueCollection commandArgs = HttpUtility.ParseQueryString(query);
                waitsForNestedCompletion =
                    command == "updateparam" &&
                    string.Equals(
                        commandArgs["type"],
                        "slider",
                        StringComparison.Ordinal);

                // When BeginBridgeRequest refuses the request, the whole command is dropped and
                // none of the branches below run for it.
                if (!BeginBridgeRequest(requestFromCommand))
                    return;
                bridgeRequest = requestFromCommand;

                // Only slider updates keep their request open until the
                // queued update has been applied.
                if (!waitsForNestedCompletion)
                    CompleteBridgeRequest(requestFromCommand);
            }

            Logger.Verbose($"Command received from WebView: {command}");
            // A command held during inspection is not dispatched. A slider request kept open is
            // closed here, because it will never reach the update queue.
            if (HoldDuringInspect(command))
            {
                if (waitsForNestedCompletion && bridgeRequest.HasValue)
                    CompleteBridgeRequest(bridgeRequest.Value);
                return;
            }

            if (command == "openvideo")
            {
                // The raw query is parsed directly. A missing url becomes an empty string, and a
                // missing title falls back to a fixed caption.
                var args = HttpUtility.ParseQueryString(query);
                _videoWindows?.Open(args["url"] ?? "", args["title"] ?? "QuickSet tutorial");
            }
            else if (command == "closevideo")
                _videoWindows?.Close();
            else if (command == "signin")
                BeginDesktopSignIn();
            else if (command == "openbrowser")
            {
                // Prefixing a dummy base turns the query into an absolute URI, so Uri.Query
                // returns it and ParseQueryString decodes its name/value pairs. Most commands
                // below use the same idiom.
                var args = HttpUtility.ParseQueryString(new Uri("http://localhost" + query).Query);
                OpenInDefaultBrowser(args["url"]);
            }
            else if (command == "accessconfirmed")
            {
                var args = HttpUtility.ParseQueryString(new Uri("http://localhost" + query).Query);
                string scriptId = args["id"];
                // Only a non-blank id is marked verified in the online script cache. A blank id is
                // ignored without a log line.
                if (!string.IsNullOrWhiteSpace(scriptId))
                {
                    QuickSet.Runtime.OnlineScriptCache.MarkVerified(scriptId);
                    Logger.Log($"Access confirmed for {scriptId}.");
                }
            }
            else if (command == "signout")
            {
                // Signing out clears the stored access pass first. It then disables the document
                // under inspection, if there is one, and disposes the active script.
                QuickSet.Runtime.AccessPass.SignOut();

                // Disable the inspected document and stop the active script.
                var activeDocument = FindInspectedDocument();
                if (activeDocument != null)
                    activeDocument.Enabled = false;
                DisposeActiveScript(true, false);
                Logger.Log("Signed out; native access cleared and active script stopped.");
            }
            else if (command == "forgetpaidscripts")
            {
                // Removes the cached supporter scripts and forgets the access pass. It then
                // resends the cached script list so the interface sees the reduced set.
                int removed = QuickSet.Runtime.OnlineScriptCache.ForgetPaidScripts();
                QuickSet.Runtime.AccessPass.Forget();
                Logger.Log($"Cleared {removed} cached supporter script(s) at the panel's request.");
                SendCachedScripts();
            }
            else if (command == "storepass")
            {
                var args = HttpUtility.ParseQueryString(new Uri("http://localhost" + query).Query);
                // The token is stored together with its revision. A false result is only logged,
                // and the interface gets no reply either way.
                if (!QuickSet.Runtime.AccessPass.TryStore(args["token"], args["revision"]))
                    Logger.Log("Ignored an outdated or unwritable access-pass reply.");
            }
            else if (command == "getpassstate")
            {
                // Replies with an ACCESS_PASS_STATE snapshot. expiresUtc uses the round-trip "o"
                // format, or null when no expiry is known. The reason filled in by CanCompute is
                // not included in the payload.
                string computeReason = null;
                DateTime? expires = QuickSet.Runtime.AccessPass.ExpiresUtc();
                PostToWebView("ACCESS_PASS_STATE", System.Text.Json.JsonSerializer.Serialize(new {
                    revision = QuickSet.Runtime.AccessPass.Revision,
                    expiresUtc = expires?.ToString("o"),
                    canCompute = QuickSet.Runtime.AccessPass.CanCompute(out computeReason),
                    userId = QuickSet.Runtime.AccessPass.UserId,
                    tier = QuickSet.Runtime.AccessPass.Tier
                }));
            }
            else if (command == "accessrefused")
            {
                var args = HttpUtility.ParseQueryString(new Uri("http://localhost" + query).Query);
                string scriptId = args["id"];
                // A refusal removes the cached copy of that script and refreshes the cached list.
                // A blank id changes nothing.
                if (!string.IsNullOrWhiteSpace(scriptId))
                {
                    QuickSet.Runtime.OnlineScriptCache.Forget(scriptId);
                    SendCachedScripts();
                    Logger.Log($"Access refused for {scriptId}; cached copy removed.");
                }
            }
            else if (command == "getoutputstate")
            {
                // Output state and solver state are always sent as a pair for this request.
                SendOutputState();
                SendSolverState();
            }
            else if (command == "getcomputestate")
            {
                SendComputeState();
            }
            else if (command == "getactivescript")
            {
                SendActiveScriptOnStartup();
            }
            else if (command == "getscriptextras")
            {
                SendScriptExtras();
            }
            else if (command == "loadexample")
            {
                var args = HttpUtility.ParseQueryString(new Uri("http://localhost" + query).Query);
                // Only the literal string "true" counts as confirmed. Any other value, or none,
                // passes false.
                bool confirmed = args["confirmed"] == "true";
                LoadExampleModel(confirmed);
            }
            else if (command == "inspectscript")
            {
                InspectActiveScript();
            }
            else if (command == "saveandcloseinspect")
            {
                SaveAndCloseInspected();
            }
            else if (command == "closeinspect")
            {
                CloseInspectedWithoutSaving();
            }
            else if (command == "zoomtocomponent")
            {
                var args = HttpUtility.ParseQueryString(new Uri("http://localhost" + query).Query);
                ZoomToInspected(args["id"]);
            }
            else if (command == "migratetoinspect")
            {
                MigrateToInspected();
            }
            else if (command == "matchunits")
            {
                MatchDocumentToScript();
            }
            else if (command == "removeexample")
            {
                RemoveExampleModel();
            }
            else if (command == "getcachedscripts")
            {
                SendCachedScripts();
            }
            else if (command == "downloadscript")
            {
                var args = HttpUtility.ParseQueryString(new Uri("http://localhost" + query).Query);
                // force is true only for the literal "true". The id, name, url and tier are passed
                // on as received.
                BeginOnlineDownload(args["id"], args["name"], args["url"], args["force"] == "true", args["tier"]);
            }
            else if (command == "loadscript")
            {
                var args = HttpUtility.ParseQueryString(new Uri("http://localhost" + query).Query);
                string scriptPath = args["path"];
                bool empty = string.IsNullOrWhiteSpace(scriptPath);
                // fileExists is checked before loading and is false for an empty path.
                bool fileExists = !empty && File.Exists(scriptPath);
                // SCRIPT_LOAD_FAILED is posted when the path is empty, or when the file is absent
                // on disk and LoadScriptRuntime returns false. If the file exists, nothing is
                // posted here, whatever the load returns.
                if ((empty || !LoadScriptRuntime(scriptPath, true, true, false)) && !fileExists)
                {
                    PostToWebView("SCRIPT_LOAD_FAILED", System.Text.Json.JsonSerializer.Serialize(new { path = scriptPath, reason = "QuickSet could not find the script file." }));
                }
            }
            else if (command == "closescript")
            {
                DisposeActiveScript(true, false);
            }
            else if (command == "locksolver" && _engine != null)
            {
                var args = HttpUtility.ParseQueryString(new Uri("http://localhost" + query).Query);
                // A value that bool.TryParse rejects, such as "yes", leaves the lock state
                // unchanged.
                if (bool.TryParse(args["value"], out bool locked))
                    SetSolverLocked(locked);
            }
            else if (command == "updateparam" && _engine != null)
            {
                // Routes one parameter edit into the pending-update store for its type, keyed by
                // parameter id, and then calls ScheduleUpdate. Toggle and string edits overwrite
                // any earlier pending value for the same id. Graph type and graph mapper edits are
                // enqueued, so each one is kept in order.
                var args = HttpUtility.ParseQueryString(new Uri("http://localhost" + query).Query);
                string id = args["id"];
                string value = args["value"];
                string type = args["type"];
                // Only a slider request that carried a bridge id is tracked here.
                // retainsSynchronousRequest records whether the slider branch took charge of
                // completing it.
                BridgeRequest? synchronousRequest =
                    waitsForNestedCompletion
                        ? bridgeRequest
                        : null;
                bool retainsSynchronousRequest = false;

                // An id that does not parse as a Guid schedules nothing, and a tracked request is
                // then completed at the end of this branch.
                if (Guid.TryParse(id, out Guid paramId))
                {
                    Logger.Verbose($"updateparam: id={paramId}, type={type}, value={value}");
                    bool scheduled = false;

                    // Numbers are parsed with the invariant culture, so "0.5" reads the same on
                    // machines that use a comma as the decimal separator. A slider value that
                    // fails to parse falls through to the generic string branch below.
                    if (type == "slider" && double.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double uiVal))
                    {
                        string mappedValueText = args["mappedValue"];
                        double computeValue = uiVal;
                        // Example: with a mapped value, raw 0.5 mapped to 12.0 sends 12.0 to the
                        // solver and keeps 0.5 as the UI value. Without a mapped value, the raw
                        // value is used for both, and any earlier mapping stored for this id is
                        // removed.
                        if (mappedValueText != null && double.TryParse(mappedValueText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double mappedVal))
                        {
                            // In custom mapping mode, compute value is mapped value, ui val is raw slider value.
                            Logger.Verbose($"updateparam slider mapping: {paramId} raw value={uiVal}, mapped value={mappedVal}");
                            computeValue = mappedVal;
                            _sliderMappedVals[paramId] = mappedVal;
                            _sliderUiVals[paramId] = uiVal;
                        }
                        else
                        {
                            // In standard mode, both compute value and ui val are the same (raw slider value).
                            Logger.Verbose($"updateparam slider standard: {paramId} value={uiVal}");
                            _sliderUiVals[paramId] = uiVal;
                            _sliderMappedVals.Remove(paramId);
                        }

                        // min and max stay null when they are absent or cannot be parsed, and they
                        // travel with the value in the SliderUpdate.
                        string minStr = args["min"];
                        string maxStr = args["max"];
                        double? min = null, max = null;
                        if (minStr != null && double.TryParse(minStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double minVal))
                            min = minVal;
                        if (maxStr != null && double.TryParse(maxStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double maxVal))
                            max = maxVal;

                        // When the slider update is queued, its bridge request waits in
                        // _pendingSliderAcknowledgements until the update is applied. When
                        // QueueSliderUpdate schedules nothing, the request is completed at once.
                        scheduled = QueueSliderUpdate(paramId, new SliderUpdate(computeValue, min, max));
                        if (synchronousRequest.HasValue)
                        {
                            retainsSynchronousRequest = true;
                            if (scheduled)
                                _pendingSliderAcknowledgements.Add(
                                    synchronousRequest.Value);
                            else
                                CompleteBridgeRequest(synchronousRequest.Value);
                        }

                        // Step, decimals and expression are stored as raw strings per parameter
                        // id. Each one is replaced only when this request includes it, and is
                        // never cleared here.
                        string step = args["step"];
                        if (step != null)
                        {
                            _sliderSteps[paramId] = step;
                            Logger.Verbose($"updateparam slider step: {paramId} = '{step}'");
                        }
                        string decimals = args["decimals"];
                        if (decimals != null)
                        {
                            _sliderDecimals[paramId] = decimals;
                            Logger.Verbose($"updateparam slider decimals: {paramId} = '{decimals}'");
                        }
                        string expr = args["expr"];
                        if (expr != null)
                        {
                            _sliderExprs[paramId] = expr;
                            Logger.Verbose($"updateparam slider expr: {paramId} = '{expr}'");
                        }
                    }
                    else if (type == "toggle" && bool.TryParse(value, out bool toggleVal))
                    {
                        _pendingToggleUpdates[paramId] = toggleVal;
                        scheduled = true;
                    }
                    else if (type == "changegraphtype")
                    {
                        // graphType is null when the argument is absent and is enqueued as
                        // received.
                        string graphType = args["graphType"];
                        Logger.Log($"Enqueuing GraphType swap for {paramId} to {graphType}");
                        _pendingGraphTypeUpdates.Enqueue((paramId, graphType));
                        scheduled = true;
                    }
                    else if (type == "graphmapper")
                    {
                        // A grip edit needs an integer grip index and both coordinates. If any of
                        // them fails to parse, nothing is scheduled and no other branch takes the
                        // edit.
                        if (int.TryParse(args["gripIndex"], out int gripIndex) &&
                            double.TryParse(args["x"], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double gx) &&
                            double.TryParse(args["y"], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double gy))
                        {
                            _pendingGraphUpdates.Enqueue((paramId, gripIndex, gx, gy));
                            scheduled = true;
                        }
                    }
                    else
                    {
                        // Any other type, including unknown ones, is kept as a (type, value) pair.
                        // It replaces any pending string edit for the same id.
                        _pendingStringUpdates[paramId] = (type, value);
                        scheduled = true;
                    }

                    // ScheduleUpdate runs once per accepted edit. With the solver locked, the
                    // solver state is also resent.
                    if (scheduled)
                    {
                        ScheduleUpdate();
                        if (_solverLocked)
                            SendSolverState();
                    }
                }

                // Completes a tracked slider request on every path that did not hand it to the
                // queue, such as an invalid id or an unparsable slider value.
                if (synchronousRequest.HasValue && !retainsSynchronousRequest)
                    CompleteBridgeRequest(synchronousRequest.Value);
            }
            else if (command == "setparamgeometry" && _engine != null)
            {
                var args = HttpUtility.ParseQueryString(new Uri("http://localhost" + query).Query);
                string id = args["id"];
                // action defaults to "replace". "clear" empties the input at once, while every
                // other action starts an interactive pick on Rhino's UI thread.
                string action = args["action"] ?? "replace";
                string isMultipleStr = args["isMultiple"];
                bool isMultiple = isMultipleStr == "true";
                if (Guid.TryParse(id, out Guid paramGuid))
                {
                    if (action == "clear")
                    {
                        _engine.SetGeometry(paramGuid, new List<Guid>());
                        UpdatePreview();
                        SendGeometryStatus(paramGuid);
                    }
                    else
                    {
                        RhinoApp.InvokeOnUiThread(new Action(() =>
                    {
                        Logger.Log($"Prompting user for geometry for param {paramGuid}");
                        // The object filter is taken from words in the parameter's type name,
                        // tested in order, and the first match wins. A name containing both
                        // "Surface" and "Brep" therefore maps to Surface, and a name containing
                        // none of the words allows any object.
                        string expectedType = _engine.GetParamTypeName(paramGuid);
                        ObjectType expectedObjectType = ObjectType.AnyObject;

                        if (expectedType.IndexOf("Curve", StringComparison.OrdinalIgnoreCase) >= 0)
                            expectedObjectType = ObjectType.Curve;
                        else if (expectedType.IndexOf("Surface", StringComparison.OrdinalIgnoreCase) >= 0)
                            expectedObjectType = ObjectType.Surface;
                        else if (expectedType.IndexOf("Brep", StringComparison.OrdinalIgnoreCase) >= 0)
                            expectedObjectType = ObjectType.PolysrfFilter;
                        else if (expectedType.IndexOf("Mesh", StringComparison.OrdinalIgnoreCase) >= 0)
                            expectedObjectType = ObjectType.Mesh;
                        else if (expectedType.IndexOf("Point", StringComparison.OrdinalIgnoreCase) >= 0)
                            expectedObjectType = ObjectType.Point;

                        var ids = new List<Guid>();
                        Result res;

                        if (isMultiple)
                        {
                            string promptMsg = action == "add"
                                ? $"Select {expectedType}s to add"
                                : (action == "remove" ? $"Select {expectedType}s to remove" : $"Select {expectedType}s for this input");
                            // With isMultiple the user may pick several objects, otherwise exactly
                            // one. A cancelled or failed pick leaves ids empty and goes to the
                            // cancel path below.
                            res = Rhino.Input.RhinoGet.GetMultipleObjects(promptMsg, true, expectedObjectType, out ObjRef[] refs);
                            if (res == Result.Success && refs != null)
                                foreach (var r in refs) ids.Add(r.ObjectId);
                        }
                        else
                        {
                            res = Rhino.Input.RhinoGet.GetOneObject($"Select a {expectedType} for this input", true, expectedObjectType, out ObjRef r);
                            if (res == Result.Success && r != null) ids.Add(r.ObjectId);
                        }

                        if (res == Result.Success && ids.Count > 0)
                        {
                            Logger.Log($"User selected {ids.Count} objects.");
                            // COMPUTE_STARTED is posted only while the solver is unlocked.
                            if (!_solverLocked)
                                _webView.ExecuteScriptAsync("window.postMessage({ type: 'COMPUTE_STARTED' }, '*');");
                            var finalIds = new List<Guid>();

                            if (isMultiple)
                            {
                                if (action == "add" || action == "remove")
                                {
                                    // For add and remove, the starting list is the parameter's
                                    // current sources. Empty ids and objects no longer found in
                                    // the active document are dropped. With no recorded sources,
                                    // the list starts empty.
                                    if (_engine.SourceObjectsByParam.TryGetValue(paramGuid, out List<Guid> existing))
                                        finalIds = existing.Where(sourceId => sourceId != Guid.Empty && RhinoDoc.ActiveDoc?.Objects.FindId(sourceId) != null).ToList();
                                }
                            }

                            // Example: with existing sources {A, B} and a pick of {B, C}, add
                            // gives {A, B, C} without duplicates, remove gives {A}, and replace
                            // gives {B, C}.
                            if (isMultiple && action == "add")
                            {
                                foreach (var selectedId in ids)
                                    if (!finalIds.Contains(selectedId)) finalIds.Add(selectedId);
                            }
                            else if (isMultiple && action == "remove")
                            {
                                var removeIds = new HashSet<Guid>(ids);
                                finalIds = finalIds.Where(sourceId => !removeIds.Contains(sourceId)).ToList();
                            }
                            else
                            {
                                finalIds = ids;
                            }

                            // The preview is refreshed and the geometry status resent whether or
                            // not SetGeometry succeeded. A failure also writes a hint to the Rhino
                            // command line.
                            bool geomSuccess = _engine.SetGeometry(paramGuid, finalIds);
                            UpdatePreview();

                            if (geomSuccess)
                            {
                                SendGeometryStatus(paramGuid);
                            }
                            else
                            {
                                RhinoApp.WriteLine("Failed to set geometry. Ensure the selected object type matches the parameter (e.g. Curve for Curve).");
                                SendGeometryStatus(paramGuid);
                            }
                        }
                        else
                        {
                            // A cancelled or empty pick leaves the input unchanged but still
                            // resends its status.
                            Logger.Log("User canceled geometry selection.");
                            SendGeometryStatus(paramGuid);
                        }
                    }));
                    }
                }
            }
            else if (command == "inputcleanupoptions" && _inputGeometryVisibility != null)
            {
                NameValueCollection args = HttpUtility.ParseQueryString(new Uri("http://localhost" + query).Query);
                // Runs only when the visibility helper exists. KeepHiddenOnRelease is true only
                // for the literal "true".
                _inputGeometryVisibility.KeepHiddenOnRelease = args["keepHidden"] == "true";
            }
            else if (command == "initsourcevisibility" && _engine != null)
            {
                NameValueCollection args = HttpUtility.ParseQueryString(new Uri("http://localhost" + query).Query);
                // autoHide is true only for the literal "true". The resulting visibility is sent
                // back straight away.
                _inputGeometryVisibility?.Initialize(args["autoHide"] == "true");
                SendSourceVisibility();
            }
            else if (command == "clearallinputs" && _engine != null)
            {
                // Clears both the known geometry inputs and every parameter that still has
                // recorded sources. ToArray copies the ids first, so SetGeometry can change
                // SourceObjectsByParam without disturbing the loop.
                foreach (Guid paramId in _geometryInputIds.Union(_engine.SourceObjectsByParam.Keys).ToArray())
                    _engine.SetGeometry(paramId, new List<Guid>());

                UpdatePreview();
                SendAllGeometryStatus();
                SendSourceVisibility();
            }
            else if (command == "togglehide" && _engine != null)
            {
                var args = HttpUtility.ParseQueryString(new Uri("http://localhost" + query).Query);
                // An unparsable value changes nothing and sends no update.
                if (bool.TryParse(args["value"], out bool hidden))
                {
                    _inputGeometryVisibility?.SetAutoHide(hidden);
                    SendSourceVisibility();
                }
            }
            else if (command == "toggleparamhide" && _engine != null)
            {
                var args = HttpUtility.ParseQueryString(new Uri("http://localhost" + query).Query);
                if (Guid.TryParse(args["id"], out Guid paramId) && bool.TryParse(args["value"], out bool hidden))
                {
                    // An id that resolves to a component in the engine's document hides that
                    // component's preview. Any other id is treated as an input whose source
                    // geometry visibility is switched.
                    var proxy = _engine.Document.FindObject(paramId, true) as IGH_Component;
                    if (proxy != null)
                    {
                        proxy.Hidden = hidden;
                        UpdatePreview();
                    }
                    else
                    {
                        _inputGeometryVisibility?.SetInputHidden(paramId, hidden);
                        SendSourceVisibility();
                    }
                }
            }
            else if (command == "apply" && _engine != null)
            {
                // Baking is refused while the solver is locked, and the interface is told why.
                if (_solverLocked)
                {
                    _webView.ExecuteScriptAsync("window.postMessage({ type: 'APPLY_BLOCKED_SOLVER_LOCKED' }, '*');");
                    return;
                }

                var args = HttpUtility.ParseQueryString(new Uri("http://localhost" + query).Query);
                // Both the layer and the script name default to "QuickSet_Bake" when absent.
                string layerName = args["layer"] ?? "QuickSet_Bake";
                string scriptName = args["scriptName"] ?? "QuickSet_Bake";
                bool groupAll = args["groupAll"] == "true";
                bool groupSub = args["groupSub"] == "true";
                bool overwrite = args["overwrite"] == "true";
                // Inputs are deleted after baking only when the request carries both deleteInputs
                // and deleteInputsConfirmed as "true".
                bool deleteInputs = args["deleteInputs"] == "true" &&
                    args["deleteInputsConfirmed"] == "true";
                // The release behaviour of hidden inputs changes only when the request includes
                // keepInputsHidden.
                if (_inputGeometryVisibility != null && args["keepInputsHidden"] != null)
                    _inputGeometryVisibility.KeepHiddenOnRelease = args["keepInputsHidden"] == "true";
                string meshQuality = QuickSet.Runtime.QuickSetBakeMeshing.Normalize(args["meshQuality"]);
                Guid outputFilterId = Guid.Empty;
                // An absent or unparsable outputId leaves Guid.Empty, which means every output is
                // baked.
                Guid.TryParse(args["outputId"], out outputFilterId);
                // BAKE_STARTED is posted before the work is queued. The finally block below posts
                // BAKE_FINISHED on every exit, including the early return when the layer cannot be
                // added and any exception.
                PostToWebView("BAKE_STARTED", "null");

                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    var bakeTimer = Stopwatch.StartNew();
                    RhinoDoc bakeDoc = RhinoDoc.ActiveDoc;
                    // With no document, no undo record is opened and the value stays 0. The
                    // finally block ends the record only when it is non-zero, so a bake and its
                    // overwrite deletions undo as one step.
                    uint undoRecord = bakeDoc?.BeginUndoRecord("QuickSet Bake") ?? 0;
                    try
                    {
                    // Source object ids are captured before anything is deleted or added. Input
                    // cleanup later works on the inputs as they were when the bake began.
                    Guid[] bakedInputIds = _engine.GetAllSourceObjects().ToArray();
                    var geometryToBake = _engine.GetOutputGeometry();
                    bool singleOutput = outputFilterId != Guid.Empty;
                    if (singleOutput)
                    {
                        geometryToBake = geometryToBake
                            .Where(output => output.instanceId == outputFilterId)
                            .ToList();
                    }
                    // Example: with a single output and only groupSub set, both a top group and a
                    // sub group are created. For a full bake with only groupSub set, only the
                    // sub-layer groups are made.
                    bool groupTopLayer = (singleOutput && (groupAll || groupSub)) || groupAll;
                    bool groupSubLayers = (singleOutput && (groupAll || groupSub)) || groupSub;

                    var doc = RhinoDoc.ActiveDoc;
                    var bakedIds = new List<Guid>();
                    var skippedTypes = new List<string>();
                    var bakeSettings = new QuickSet.Runtime.BakeSettingsSnapshot
                    {
                        Layer = layerName,
                        GroupAll = groupAll,
                        GroupSub = groupSub,
                        Overwrite = overwrite,
                        MeshQuality = meshQuality
                    };
                    // The captured parameters feed three places: the input signature used for
                    // overwrite matching, the restore metadata on every baked object, and the
                    // history entry written after baking.
                    var capturedParameters = CapturePresetParameters();
                    string inputSignature = BuildBakeInputSignature(capturedParameters);
                    if (doc != null)
                    {
                        if (overwrite)
                        {
                            // Overwrite belongs to the document being
                            // baked: only objects carrying the same input
                            // signature and output are replaced.
                            foreach (RhinoObject existingObject in doc.Objects.ToList())
                            {
                                // doc.Objects is copied with ToList before any deletion, so
                                // removing objects does not disturb the enumeration. The deletions
                                // happen before the new objects are added.
                                if (MatchesBakeInputSignature(existingObject, scriptName, inputSignature)
                                    && MatchesBakeOutputId(existingObject, outputFilterId))
                                    doc.Objects.Delete(existingObject, true);
                            }
                        }

                        // One run id and one serialized restore snapshot are shared by every
                        // object of this bake, and restore later finds all objects of a bake by
                        // that run id. ScriptId is empty when the script path has no cached online
                        // id.
                        string bakeRunId = Guid.NewGuid().ToString("N");
                        string bakeRestoreMetadata = JsonSerializer.Serialize(new QuickSet.Runtime.BakeRestoreSnapshot
                        {
                            BakeRunId = bakeRunId,
                            CreatedUtc = DateTime.UtcNow,
                            ScriptId = QuickSet.Runtime.OnlineScriptCache.ScriptIdFor(_engine.DocumentPath)
                                ?? string.Empty,
                            ScriptPath = _engine.DocumentPath,
                            ScriptName = scriptName,
                            BakeSettings = bakeSettings,
                            State = new QuickSet.Runtime.PresetRecord
                            {
                                Name = "Baked Geometry",
                                UpdatedUtc = DateTime.UtcNow,
                                Parameters = capturedParameters
                            }
                        });

                        // Find or Create Top Layer
                        int topLayerIndex = -1;
                        // The top layer matches by short name or by full path, skipping deleted
                        // layers. When none matches, a new purple layer is created.
                        var topLayer = doc.Layers.FirstOrDefault(l => !l.IsDeleted && (l.Name == layerName || l.FullPath == layerName));

                        if (topLayer == null)
                        {
                            var baseLayer = new Layer { Name = layerName, Color = Color.MediumPurple };
                            topLayerIndex = doc.Layers.Add(baseLayer);
                        }
                        else
                        {
                            topLayerIndex = topLayer.Index;
                        }
                        // A negative index means the layer was not added. Returning here still
                        // runs the finally block, but APPLY_SUCCESS is not posted and no history
                        // is recorded.
                        if (topLayerIndex < 0)
                        {
                            RhinoApp.WriteLine($"QuickSet: the layer \"{layerName}\" could not be added; nothing was baked.");
                            return;
                        }

                        // Create a Group for the top layer objects
                        string safeScriptName = CleanBakeName(scriptName, "QuickSet_Bake");
                        int topGroupIndex = -1;

                        if (groupTopLayer)
                        {
                            topGroupIndex = AddNamedGroup(doc, safeScriptName);
                        }

                        // The meshing object is disposed when the bake ends. When Create returns
                        // null, objects keep their default meshing.
                        using var bakeMeshing = QuickSet.Runtime.QuickSetBakeMeshing.Create(meshQuality);

                        // Each display material is added to the document
                        // once and shared by every object that uses it.
                        var bakedMaterialIndex = new Dictionary<Rhino.Display.DisplayMaterial, int>();
                        // Outputs are grouped by instance id together with the cleaned output
                        // name, so each output gets its own pass and, when grouping, its own sub
                        // group. Two outputs with the same cleaned name share one sub-layer,
                        // because the lookup below finds the layer the first one created.
                        foreach (var outputGroup in geometryToBake.GroupBy(
                            output => new { OutputId = output.instanceId, SubLayer = CleanBakeName(output.name, "Geometry") }))
                        {
                            Guid outputId = outputGroup.Key.OutputId;
                            string subName = outputGroup.Key.SubLayer;

                            // Find or Create Sub-Layer
                            int subLayerIndex = -1;
                            // The sub-layer name is compared case-insensitively and only among
                            // undeleted children of the top layer.
                            var subLayer = doc.Layers.FirstOrDefault(l => !l.IsDeleted && string.Equals(l.Name, subName, StringComparison.OrdinalIgnoreCase) && l.ParentLayerId == doc.Layers[topLayerIndex].Id);

                            if (subLayer == null)
                            {
                                var nl = new Layer { Name = subName, ParentLayerId = doc.Layers[topLayerIndex].Id };
                                subLayerIndex = doc.Layers.Add(nl);
                            }
                            else
                            {
                                subLayerIndex = subLayer.Index;
                            }

                            // Create a Group for the sub-layer objects
                            int subGroupIndex = -1;
                            if (groupSubLayers)
                            {
                                subGroupIndex = AddNamedGroup(doc, subName);
                            }

                            // Only the geometry and its display material are used here. The
                            // tuple's other two fields are ignored in this loop.
                            foreach (var (geo, _, mat, _) in outputGroup)
                            {
                                var attr = doc.CreateDefaultAttributes();

                                // Breps, surfaces and extrusions carry the
                                // chosen bake meshing parameters.
                                if (bakeMeshing != null && (geo is Brep || geo is Surface || geo is Extrusion))
                                    attr.CustomMeshingParameters = bakeMeshing;
                                // Every baked object carries the script name, run id, restore
                                // snapshot, input signature, output id and output name. Overwrite,
                                // restore and relink read these keys back.
                                attr.Name = subName;
                                attr.LayerIndex = subLayerIndex;
                                attr.UserDictionary.Set(BakeTagKey, scriptName);
                                attr.UserDictionary.Set(BakeRunIdKey, bakeRunId);
                                attr.UserDictionary.Set(BakeRestoreKey, bakeRestoreMetadata);
                                attr.UserDictionary.Set(BakeInputSignatureKey, inputSignature);
                                attr.UserDictionary.Set(BakeOutputIdKey, outputId.ToString("D"));
                                attr.UserDictionary.Set(BakeOutputNameKey, subName);

                                // Explicitly link to the groups we created
                                if (subGroupIndex >= 0)
                                    attr.AddToGroup(subGroupIndex);

                                if (topGroupIndex >= 0)
                                    attr.AddToGroup(topGroupIndex);

                                if (mat != null)
                                {
                                    // The count in the name runs across the whole bake, not per
                                    // sub-layer. If the first output uses one material and the
                                    // second uses another, they are numbered _Material_1 and
                                    // _Material_2.
                                    if (!bakedMaterialIndex.TryGetValue(mat, out var matIndex))
                                    {
                                        var materialName = $"{safeScriptName}_{subName}_Material_{bakedMaterialIndex.Count + 1}";
                                        matIndex = AddBakeMaterial(doc, mat, materialName);
                                        bakedMaterialIndex[mat] = matIndex;
                                    }
                                    attr.MaterialIndex = matIndex;
                                    attr.MaterialSource = Rhino.DocObjects.ObjectMaterialSource.MaterialFromObject;
                                    attr.ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromMaterial;
                                }

                                Guid newId;
                                // An exception from Objects.Add is treated like a refused object.
                                // Its type name is collected for the report, and baking goes on
                                // with the next object.
                                try { newId = doc.Objects.Add(geo, attr); } catch { newId = Guid.Empty; }
                                if (newId != Guid.Empty)
                                {
                                    bakedIds.Add(newId);
                                }
                                else
                                {
                                    skippedTypes.Add(geo.GetType().Name);
                                }
                            }
                        }
                    }

                    doc?.Views.Redraw();

                    if (skippedTypes.Count > 0)
                    {
                        // Each skipped object counts, but each type name is listed once. Three
                        // refused point clouds report 3 with a single kind.
                        string kinds = string.Join(", ", skippedTypes.Distinct());
                        Logger.Log($"Bake skipped {skippedTypes.Count} object(s) Rhino would not accept: {kinds}");
                        RhinoApp.WriteLine($"QuickSet: {skippedTypes.Count} object(s) could not be baked ({kinds}).");
                    }

                    // Record this bake in the history together with the
                    // parameter values it was made from.
                    if (doc != null)
                    {
                        // This run's ids replace the previous list, so deletelastbake acts only on
                        // the most recent bake. History is recorded only when there was a
                        // document.
                        _lastBakeObjectIds = bakedIds;
                        QuickSet.Runtime.HistoryManager.Add(
                            _engine.DocumentPath,
                            scriptName,
                            bakeSettings,
                            capturedParameters);
                        SendHistory();
                        SendLastBakeState();
                    }

                    if (deleteInputs && doc != null)
                    {
                        // The cleanup receives the input ids captured before baking, the new
                        // object ids, and the numbers of outputs attempted and skipped. Status and
                        // visibility are resent only if something was deleted.
                        int deleted = QuickSet.Runtime.BakeInputCleanup.DeleteAfterSuccessfulBake(doc, bakedInputIds, bakedIds, geometryToBake.Count, skippedTypes.Count);
                        if (deleted > 0)
                        {
                            SendAllGeometryStatus();
                            SendSourceVisibility();
                            doc.Views.Redraw();
                        }
                    }

                    // APPLY_SUCCESS is posted whenever the work reaches this point, including runs
                    // with skipped objects or with no document.
                    _webView.ExecuteScriptAsync("window.postMessage({ type: 'APPLY_SUCCESS' }, '*');");
                    }
                    finally
                    {
                        if (undoRecord != 0)
                            bakeDoc?.EndUndoRecord(undoRecord);
                        PostToWebView("BAKE_FINISHED", "null");
                        Logger.Log($"Bake finished in {bakeTimer.ElapsedMilliseconds} ms.");
                    }
                }));
            }
            else if (command == "deletelastbake")
            {
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    var doc = RhinoDoc.ActiveDoc;
                    int deleted = 0;
                    // The id list is copied before deleting. Only objects that still exist and are
                    // actually deleted are counted, and the list itself is not cleared here.
                    if (doc != null && _lastBakeObjectIds.Count > 0)
                    {
                        foreach (var id in _lastBakeObjectIds.ToList())
                        {
                            RhinoObject obj = doc.Objects.FindId(id);
                            if (obj != null && doc.Objects.Delete(obj, true))
                                deleted++;
                        }
                        if (deleted > 0)
                            doc.Views.Redraw();
                    }
                    SendLastBakeState();
                    // The interface receives the number of objects removed, which is 0 when there
                    // was no document or no previous bake.
                    _webView.ExecuteScriptAsync($"window.postMessage({{ type: 'LAST_BAKE_DELETED', payload: {{ deleted: {deleted} }} }}, '*');");
                }));
            }
            else if (command == "getlastbakestate")
            {
                SendLastBakeState();
            }
            else if (command == "getinputvisibility")
            {
                SendInputVisibilityState();
            }
            else if (command == "restoreuiready")
            {
                // This is the second step of a restore from a bake: the interface echoes the token
                // that came with the new script profile. Arguments are parsed before the thread
                // switch. A missing or stale token does nothing.
                NameValueCollection restoreArgs =
                    HttpUtility.ParseQueryString(
                        new Uri("http://localhost" + query).Query);
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    if (_pendingRestoreToken == null
                        || restoreArgs["token"] != _pendingRestoreToken)
                    {
                        return;
                    }

                    // The completion action is read into a local first, because
                    // CancelPendingRestore runs before it is invoked.
                    Action pendingRestoreUpdate = _completePendingRestore;
                    CancelPendingRestore();
                    pendingRestoreUpdate?.Invoke();
                }));
            }
            else if (command == "relinkbake")
            {
                // The interface returns the token of the pending relink
                // confirmation; stale tokens do nothing.
                var relinkArgs = HttpUtility.ParseQueryString(new Uri("http://localhost" + query).Query);
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    string scriptId = relinkArgs["scriptId"] ?? string.Empty;
                    // The new script id must be 1 to 200 letters, digits, underscores or hyphens,
                    // and the token must match the pending relink offer. Otherwise nothing changes
                    // and no reply is sent.
                    if (_bakeRelinkToken == null || relinkArgs["token"] != _bakeRelinkToken || !Regex.IsMatch(scriptId, "^[A-Za-z0-9_-]{1,200}$"))
                    {
                        return;
                    }
                    // With no relink action the count is 0. Token and action are cleared after one
                    // use, so repeating the same command does nothing.
                    int updated = _relinkBake?.Invoke(scriptId, relinkArgs["title"] ?? string.Empty) ?? 0;
                    _bakeRelinkToken = null;
                    _relinkBake = null;
                    PostToWebView("BAKE_RELINKED", System.Text.Json.JsonSerializer.Serialize(new { updated = updated, scriptId = scriptId }));
                }));
            }
            else if (command == "restorefrombake")
            {
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    // Any restore still waiting for its UI acknowledgement and any pending relink
                    // offer are discarded before a new restore starts.
                    CancelPendingRestore();
                    _bakeRelinkToken = null;
                    _relinkBake = null;
                    var doc = RhinoDoc.ActiveDoc;
                    if (doc == null)
                    {
                        _webView.ExecuteScriptAsync("window.postMessage({ type: 'RESTORE_BAKE_FAILED', payload: { reason: 'no_document' } }, '*');");
                        return;
                    }

                    var selected = doc.Objects.GetSelectedObjects(false, false).ToList();
                    if (selected.Count == 0)
                    {
                        _webView.ExecuteScriptAsync("window.postMessage({ type: 'RESTORE_BAKE_FAILED', payload: { reason: 'no_selection' } }, '*');");
                        return;
                    }

                    QuickSet.Runtime.BakeRestoreSnapshot snapshot = null;
                    // The first selected object whose restore metadata deserializes is used.
                    // Unreadable metadata is logged and the search moves on to the next object.
                    foreach (var obj in selected)
                    {
                        if (obj.Attributes.UserDictionary.TryGetString(BakeRestoreKey, out var metadata)
                            && !string.IsNullOrWhiteSpace(metadata))
                        {
                            try
                            {
                                snapshot = System.Text.Json.JsonSerializer.Deserialize<QuickSet.Runtime.BakeRestoreSnapshot>(metadata);
                            }
                            catch (Exception ex)
                            {
                                Logger.Log($"Restore from baked geometry metadata read failed: {ex}");
                            }
                            if (snapshot != null)
                                break;
                        }
                    }

                    // Metadata is usable only if it names a script path or a script id.
                    if (snapshot == null || (string.IsNullOrWhiteSpace(snapshot.ScriptPath) && string.IsNullOrWhiteSpace(snapshot.ScriptId)))
                    {
                        _webView.ExecuteScriptAsync("window.postMessage({ type: 'RESTORE_BAKE_FAILED', payload: { reason: 'not_quickset_bake' } }, '*');");
                        return;
                    }

                    // When the script's id is in the online cache, the current cache path replaces
                    // the recorded path.
                    string expectedScriptId = string.IsNullOrWhiteSpace(snapshot.ScriptId) ? QuickSet.Runtime.OnlineScriptCache.ScriptIdFor(snapshot.ScriptPath) : snapshot.ScriptId;
                    if (!string.IsNullOrWhiteSpace(expectedScriptId) && QuickSet.Runtime.OnlineScriptCache.GetCachedEntries().TryGetValue(expectedScriptId, out string relocatedCachePath))
                    {
                        snapshot.ScriptPath = relocatedCachePath;
                    }

                    // Missing sources are counted for the report. Geometry parameters whose
                    // sources are gone are passed to ApplyPreset as parameters to skip.
                    List<Guid> missingSourceIds = GetMissingRestoreSourceIds(
                        snapshot.State,
                        doc);
                    HashSet<Guid> skipGeometryParamIds =
                        GetGeometryParamsWithMissingSources(snapshot.State, doc);
                    // The bake may be replaced only if no source object is missing now. The
                    // completion step checks this again.
                    bool canSafelyReplaceBake = missingSourceIds.Count == 0;

                    // The recorded script is loaded only when the engine is not already on it. If
                    // loading fails, the branch below offers a relink instead of restoring.
                    if ((_engine == null || !PathsMatch(snapshot.ScriptPath, _engine.DocumentPath))
                        && !LoadScriptRuntime(snapshot.ScriptPath, false, true, false))
                    {
                        // Existing baked geometry remains untouched. The web
                        // interface may answer with a relink command carrying
                        // this confirmation's token.
                        Guid[] targets = doc.Objects
                            .GetObjectList(EveryObject())
                            .Where(o => string.IsNullOrWhiteSpace(snapshot.BakeRunId)
                                ? selected.Any(selectedObject => selectedObject.Id == o.Id)
                                : o.Attributes.UserDictionary.TryGetString(BakeRunIdKey, out string runIdText)
                                    && runIdText == snapshot.BakeRunId)
                            .Select(o => o.Id)
                            .ToArray();
                        string oldId = (expectedScriptId ?? string.Empty);
                        string oldPath = snapshot.ScriptPath;
                        _bakeRelinkToken = Guid.NewGuid().ToString("N");
                        // The action does nothing unless the same document is still active. A
                        // target is rewritten only when its own recorded script id and path still
                        // match those seen now. All changes share one undo record.
                        _relinkBake = (newId, title) =>
                        {
                            if (RhinoDoc.ActiveDoc != doc) return 0;
                            int updated = 0;
                            uint record = doc.BeginUndoRecord("QuickSet change restore script");
                            try
                            {
                                foreach (Guid targetId in targets)
                                {
                                    RhinoObject target = doc.Objects.FindId(targetId);
                                    if (target == null || !target.Attributes.UserDictionary.TryGetString(BakeRestoreKey, out string metadata) || string.IsNullOrEmpty(metadata)) continue;
                                    var targetSnapshot = System.Text.Json.JsonSerializer.Deserialize<QuickSet.Runtime.BakeRestoreSnapshot>(metadata);
                                    if (targetSnapshot == null) continue;
                                    string targetScriptId = string.IsNullOrWhiteSpace(targetSnapshot.ScriptId)
                                        ? (QuickSet.Runtime.OnlineScriptCache.ScriptIdFor(targetSnapshot.ScriptPath) ?? string.Empty)
                                        : targetSnapshot.ScriptId;
                                    if (!string.Equals(targetScriptId, oldId, StringComparison.Ordinal)
                                        || !PathsMatch(targetSnapshot.ScriptPath, oldPath))
                                        continue;
                                    // Relinked metadata is marked version 2 and refers to the
                                    // online script only. The local path is emptied, and the title
                                    // from the interface becomes the script name.
                                    targetSnapshot.Version = 2;
                                    targetSnapshot.ScriptId = newId;
                                    targetSnapshot.ScriptName = title;
                                    targetSnapshot.ScriptPath = string.Empty;
                                    ObjectAttributes changed = target.Attributes.Duplicate();
                                    changed.UserDictionary.Set(BakeRestoreKey, System.Text.Json.JsonSerializer.Serialize(targetSnapshot));
                                    if (doc.Objects.ModifyAttributes(target, changed, true)) updated++;
                                }
                            }
                            finally { if (record != 0) doc.EndUndoRecord(record); }
                            Logger.Log($"Relinked {updated} baked object(s) to online script {newId}.");
                            return updated;
                        };
                        // reason tells apart a file that exists but could not be loaded from one
                        // that is gone. The token lets the interface answer with relinkbake.
                        string relinkPayload = System.Text.Json.JsonSerializer.Serialize(new
                        {
                            reason = System.IO.File.Exists(snapshot.ScriptPath) ? "script_unavailable" : "script_missing",
                            scriptId = expectedScriptId,
                            token = _bakeRelinkToken,
                            name = snapshot.ScriptName,
                            localPath = snapshot.ScriptPath
                        });
                        // The JSON is escaped for a single-quoted script literal and parsed again
                        // inside the page.
                        _webView.ExecuteScriptAsync("window.postMessage({ type: 'RESTORE_BAKE_FAILED', payload: JSON.parse('" + HttpUtility.JavaScriptStringEncode(relinkPayload) + "') }, '*');");
                        return;
                    }

                    // Reached when the engine is still absent after the loading step.
                    if (_engine == null)
                    {
                        _webView.ExecuteScriptAsync("window.postMessage({ type: 'RESTORE_BAKE_FAILED', payload: { reason: 'engine_unavailable' } }, '*');");
                        return;
                    }

                    // The first state write queues component changes on the
                    // loaded script, but the web UI still has its previous
                    // script profile. Complete only after a fresh profile
                    // arrives for the exact restored script.
                    ApplyPreset(snapshot.State, skipGeometryParamIds);
                    // A fresh token ties the later restoreuiready reply to this restore. Replies
                    // that carry an older token no longer match.
                    string restoreToken = Guid.NewGuid().ToString("N");
                    _pendingRestoreToken = restoreToken;
                    _completePendingRestore = () =>
                    {
                        // The completion gives up without a message if the active document, the
                        // engine or its loaded script changed while it was waiting.
                        if (RhinoDoc.ActiveDoc != doc
                            || _engine == null
                            || !PathsMatch(snapshot.ScriptPath, _engine.DocumentPath))
                        {
                            return;
                        }

                        // Sources are checked again, because objects may have been deleted while
                        // the interface loaded. A missing source at either check keeps the bake.
                        canSafelyReplaceBake = canSafelyReplaceBake
                            && GetMissingRestoreSourceIds(
                                snapshot.State,
                                doc).Count == 0;

                        int deleted = 0;
                        uint undoRecord = doc.BeginUndoRecord(
                            "QuickSet restore baked geometry");
                        try
                        {
                            // Only an exactly complete source graph may
                            // remove the baked geometry automatically. If
                            // anything cannot be resolved, the baked
                            // geometry is kept.
                            if (canSafelyReplaceBake && !string.IsNullOrWhiteSpace(snapshot.BakeRunId))
                            {
                                // Deletes every object of the same run, matched
                                // case-insensitively, from a copied list. Nothing is deleted when
                                // the snapshot has no run id.
                                foreach (RhinoObject obj in doc.Objects.ToList())
                                {
                                    if (obj.Attributes.UserDictionary.TryGetString(BakeRunIdKey, out string bakedRunId)
                                        && string.Equals(bakedRunId, snapshot.BakeRunId, StringComparison.OrdinalIgnoreCase)
                                        && doc.Objects.Delete(obj, true))
                                    {
                                        deleted++;
                                    }
                                }
                            }
                        }
                        finally
                        {
                            if (undoRecord != 0) doc.EndUndoRecord(undoRecord);
                        }
                        Logger.Log(
                            $"Restore completed: {snapshot.ScriptName}; UI ready; removed {deleted} baked objects.");
                        if (deleted > 0) doc.Views.Redraw();
                        // The restored bake settings are sent back so the interface can show the
                        // options the bake was made with.
                        string payload = System.Text.Json.JsonSerializer.Serialize(new
                        {
                            name = snapshot.ScriptName,
                            deleted = deleted,
                            bakeSettings = new
                            {
                                layer = snapshot.BakeSettings.Layer,
                                groupAll = snapshot.BakeSettings.GroupAll,
                                groupSub = snapshot.BakeSettings.GroupSub,
                                overwrite = snapshot.BakeSettings.Overwrite,
                                meshQuality = snapshot.BakeSettings.MeshQuality
                            }
                        });
                        // SUCCESS is sent when every source was present at both checks. Otherwise
                        // PARTIAL is sent with the numbers of missing sources and skipped geometry
                        // inputs, and the baked geometry is kept.
                        if (canSafelyReplaceBake)
                        {
                            _webView.ExecuteScriptAsync("window.postMessage({ type: 'RESTORE_BAKE_SUCCESS', payload: JSON.parse('" + HttpUtility.JavaScriptStringEncode(payload) + "') }, '*');");
                        }
                        else
                        {
                            string partialPayload = System.Text.Json.JsonSerializer.Serialize(new
                            {
                                reason = "missing_input_geometry",
                                name = snapshot.ScriptName,
                                sourcesMissing = missingSourceIds.Count,
                                geometrySkipped = skipGeometryParamIds.Count,
                                deleted = deleted,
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
                    // Eto's UITimer interval is in seconds, so the interface has 15 seconds to
                    // acknowledge before the restore is abandoned.
                    _restoreReadyTimer = new UITimer { Interval = 15 };
                    _restoreReadyTimer.Elapsed += (_, _) =>
                    {
                        // A tick that belongs to an older or finished restore does nothing,
                        // because the pending token has moved on.
                        if (_pendingRestoreToken != restoreToken)
                            return;

                        CancelPendingRestore();
                        Logger.Log($"Restore UI did not acknowledge: {snapshot.ScriptPath}. Baked geometry preserved.");
                        PostToWebView(
                            "RESTORE_BAKE_FAILED",
                            System.Text.Json.JsonSerializer.Serialize(new
                            {
                                reason = "ui_not_ready",
                                name = snapshot.ScriptName
                            }));
                    };
                    _restoreReadyTimer.Start();
                    // The active script state is published with the restore token, and the
                    // interface is expected to return it through restoreuiready.
                    PublishActiveScriptState(restoreToken);

                    // Also send current UI values immediately so the editor
                    // sliders move as soon as the newly loaded script reports.
                    var presetPayload = System.Text.Json.JsonSerializer.Serialize(BuildPresetUiPayload(snapshot.State));
                    string escapedPresetPayload = HttpUtility.JavaScriptStringEncode(presetPayload);
                    // The preset values are posted from inside the page after a 100 ms delay.
                    _webView.ExecuteScriptAsync("setTimeout(() => window.postMessage({ type: 'PRESET_APPLIED', payload: JSON.parse('" + escapedPresetPayload + "') }, '*'), 100);");
                }));
            }
            else if (command == "gethistory")
            {
                SendHistory();
            }
            else if (command == "deletehistory")
            {
                var args = HttpUtility.ParseQueryString(new Uri("http://localhost" + query).Query);
                string id = args["id"];
                // A blank id deletes nothing and sends no refreshed history.
                if (!string.IsNullOrWhiteSpace(id))
                {
                    QuickSet.Runtime.HistoryManager.Delete(id);
                    SendHistory();
                }
            }
            else if (command == "clearhistory")
            {
                QuickSet.Runtime.HistoryManager.Clear();
                SendHistory();
            }
            else if (command == "restorehistory" && _engine == null)
            {
                // With no script open, history cannot be applied, and the interface gets a
                // specific failure reason.
                PostToWebView(
                    "HISTORY_RESTORE_FAILED",
                    System.Text.Json.JsonSerializer.Serialize(new
                    {
                        reason = "history_no_script_open"
                    }));
            }
            else if (command == "restorehistory" && _engine != null)
            {
                var args = HttpUtility.ParseQueryString(new Uri("http://localhost" + query).Query);
                string id = args["id"];

                if (!string.IsNullOrWhiteSpace(id))
                {
                    QuickSet.Runtime.HistoryRecord history = QuickSet.Runtime.HistoryManager.Get(id);
                    // An entry is applied only to the script currently open, compared by path.
                    // Otherwise the reason tells whether the entry is unknown or belongs to
                    // another script.
                    if (history != null && PathsMatch(history.ScriptPath, _engine.DocumentPath))
                    {
                        RhinoDoc historyDocument = RhinoDoc.ActiveDoc;
                        // Without an active document, nothing is reported missing and no geometry
                        // parameter is skipped.
                        List<Guid> missingSourceIds = historyDocument == null
                            ? new List<Guid>()
                            : GetMissingRestoreSourceIds(
                                history.State,
                                historyDocument);
                        HashSet<Guid> missingGeometryParamIds =
                            historyDocument == null
                                ? new HashSet<Guid>()
                                : GetGeometryParamsWithMissingSources(
                                    history.State,
                                    historyDocument);

                        // Apply the recorded state directly.
                        ApplyPreset(history.State, missingGeometryParamIds);
                        var payload = System.Text.Json.JsonSerializer.Serialize(BuildPresetUiPayload(history.State));
                        string escapedPayload = HttpUtility.JavaScriptStringEncode(payload);
                        _webView.ExecuteScriptAsync($"window.postMessage({{ type: 'PRESET_APPLIED', payload: JSON.parse('{escapedPayload}') }}, '*');");
                        PostToWebView(
                            "HISTORY_RESTORE_APPLIED",
                            System.Text.Json.JsonSerializer.Serialize(new
                            {
                                name = history.ScriptName
                            }));
                        // The partial notice follows the success messages, so the entry is applied
                        // even when sources are missing.
                        if (missingSourceIds.Count > 0)
                        {
                            string partialPayload =
                                System.Text.Json.JsonSerializer.Serialize(new
                                {
                                    reason = "history_missing_input_geometry",
                                    name = history.ScriptName,
                                    entryId = history.Id,
                                    sourcesMissing = missingSourceIds.Count,
                                    geometrySkipped =
                                        missingGeometryParamIds.Count
                                });
                            _webView.ExecuteScriptAsync("window.postMessage({ type: 'RESTORE_HISTORY_PARTIAL', payload: JSON.parse('" + HttpUtility.JavaScriptStringEncode(partialPayload) + "') }, '*');");
                        }
                    }
                    else
                    {
                        PostToWebView(
                            "HISTORY_RESTORE_FAILED",
                            System.Text.Json.JsonSerializer.Serialize(new
                            {
                                reason = history == null
                                    ? "history_script_missing"
                                    : "history_different_script",
                                name = history?.ScriptName
                            }));
                    }
                }
            }
            else if (command == "getpresets" && _engine != null)
            {
                SendPresetSummaries();
            }
            else if (command == "savepreset" && _engine != null)
            {
                var args = HttpUtility.ParseQueryString(new Uri("http://localhost" + query).Query);
                string name = args["name"];
                if (!string.IsNullOrWhiteSpace(name))
                {
                    // Flush pending updates so the saved preset reflects the
                    // current editor values.
                    FlushPendingParameterUpdates();
                    var parameters = CapturePresetParameters();
                    QuickSet.Runtime.PresetManager.SavePreset(
                        _engine.DocumentPath,
                        name,
                        parameters);
                    SendPresetSummaries();
                }
            }
            else if (command == "deletepreset" && _engine != null)
            {
                var args = HttpUtility.ParseQueryString(new Uri("http://localhost" + query).Query);
                string name = args["name"];
                if (!string.IsNullOrWhiteSpace(name))
                {
                    QuickSet.Runtime.PresetManager.DeletePreset(_engine.DocumentPath, name);
                    SendPresetSummaries();
                }
            }
            else if (command == "loadpreset" && _engine != null)
            {
                var args = HttpUtility.ParseQueryString(new Uri("http://localhost" + query).Query);
                string name = args["name"];
                if (!string.IsNullOrWhiteSpace(name))
                {
                    QuickSet.Runtime.PresetRecord preset =
                        QuickSet.Runtime.PresetManager.LoadPreset(
                            _engine.DocumentPath,
                            name);
                    if (preset != null)
                    {
                        // A named preset is applied with no skipped parameters, unlike history and
                        // bake restores.
                        ApplyPreset(preset, null);
                        var payload = System.Text.Json.JsonSerializer.Serialize(BuildPresetUiPayload(preset));
                        string escapedPayload = HttpUtility.JavaScriptStringEncode(payload);
                        _webView.ExecuteScriptAsync($"window.postMessage({{ type: 'PRESET_APPLIED', payload: JSON.parse('{escapedPayload}') }}, '*');");
                    }
                }
            }
            else if (command == "refreshlocal" || command == "getlocalscripts")
            {
                // Both commands rescan and send the script list, then the library metadata and the
                // folder list.
                string json = ScriptParser.GetLocalScriptsJson();
                string escapedJson = HttpUtility.JavaScriptStringEncode(json);
                _webView.ExecuteScriptAsync($"window.postMessage({{ type: 'SET_LOCAL_SCRIPTS', payload: JSON.parse('{escapedJson}') }}, '*');");
                SendLocalLibraryMetadata();
                SendLocalFolders();
            }
            else if (command == "getlocalfolders")
            {
                SendLocalFolders();
            }
            else if (command == "addlocalfolder")
            {
                AddLocalFolder();
            }
            else if (command == "removelocalfolder")
            {
                var args = HttpUtility.ParseQueryString(new Uri("http://localhost" + query).Query);
                string path = args["path"] ?? string.Empty;
                // The folder and script lists are resent even when RemoveFolder returns false.
                // Only a successful removal is logged.
                if (QuickSet.Runtime.LocalLibraryManager.RemoveFolder(path))
                {
                    Logger.Log($"Folder removed from the local library: {path}");
                }
                SendLocalFolders();
                SendLocalScripts();
            }
            else if (command == "getlocalmetadata")
            {
                SendLocalLibraryMetadata();
            }
            else if (command == "togglefavorite")
            {
                var args = HttpUtility.ParseQueryString(new Uri("http://localhost" + query).Query);
                string path = args["path"];
                // A blank path toggles nothing and sends no update.
                if (!string.IsNullOrWhiteSpace(path))
                {
                    QuickSet.Runtime.LocalLibraryManager.ToggleFavorite(path);
                    SendLocalLibraryMetadata();
                }
            }
            else if (command == "clearrecent")
            {
                QuickSet.Runtime.LocalLibraryManager.ClearRecent();
                SendLocalLibraryMetadata();
            }
            else if (command == "getlayers")
            {
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    var doc = RhinoDoc.ActiveDoc;
                    if (doc != null)
                    {
                        // Deleted layers are left out. The rest are ordered by sort index, with
                        // the layer index breaking ties, and parentId is null for top-level
                        // layers.
                        Layer[] allLayers = doc.Layers.Where(l => !l.IsDeleted).OrderBy(l => l.SortIndex).ThenBy(l => l.Index).ToArray();
                        var layerList = allLayers.Select(l => new
                        {
                            id = l.Id.ToString(),
                            name = l.Name,
                            parentId = l.ParentLayerId == Guid.Empty ? null : l.ParentLayerId.ToString(),
                            fullPath = l.FullPath,
                            index = l.Index,
                            sortIndex = l.SortIndex
                        }).ToList();
                        Logger.Log($"getlayers: document='{doc.Name ?? "Untitled"}', serial={doc.RuntimeSerialNumber}, layers={layerList.Count}");

                        string json = System.Text.Json.JsonSerializer.Serialize(layerList);
                        // Base64-encode the JSON so layer names containing
                        // quotes or backslashes survive the trip into the
                        // script literal unchanged.
                        var jsonBytes = System.Text.Encoding.UTF8.GetBytes(json);
                        string b64 = System.Convert.ToBase64String(jsonBytes);
                        // decodeURIComponent(escape(atob(...))) turns the base64 UTF-8 bytes back
                        // into a JavaScript string, so non-ASCII layer names also arrive intact.
                        _webView.ExecuteScriptAsync($@"
                            try {{
                                var decoded = decodeURIComponent(escape(window.atob('{b64}')));
                                window.postMessage({{ type: 'SET_LAYERS', payload: JSON.parse(decoded) }}, '*');
                            }} catch(e) {{ console.error('Error parsing layers', e); }}
                        ");
                    }
                }));
            }

            // A slider request that was not handed to the update queue is
            // completed here if it is still in flight.
            if (waitsForNestedCompletion && bridgeRequest.HasValue
                && !_pendingSliderAcknowledgements.Contains(bridgeRequest.Value))
            {
                // A request already completed on another path is not completed twice. This catches
                // slider requests whose branch never ran, such as updateparam when no script
                // engine is loaded.
                if (_bridgeRequestStates.TryGetValue(bridgeRequest.Value.Key,
                        out BridgeRequestState state)
                    && state == BridgeRequestState.Pending)
                {
                    CompleteBridgeRequest(bridgeRequest.Value);
                }
            }
        }
        #endregion
    }
}
