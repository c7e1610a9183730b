/*
 * Runs the preview cycle and reports each step to the web view, and also handles solver locking,
 * script disposal and preset capture. Update requests go through ScheduleUpdate, which hops
 * through the thread pool to queue one UI-thread callback. A generation counter lets
 * CancelScheduledUpdate void callbacks already queued. UpdatePreview evaluates the engine and
 * calls DrawLastSolution, which fills the conduit and refreshes output state and input visibility.
 * The flags _previewInProgress, _updateRequestedAfterSolve, _solverLocked and _solverDirty are
 * shared: requests made during a solve are remembered and rescheduled, and requests made while
 * locked only mark the solver dirty until it is unlocked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json;
using Eto.Forms;
using Grasshopper.Kernel;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Input.Custom;
using QuickSet.Runtime;

namespace QuickSet.UI.Panel;

public partial class QuickSetWebPanel
{
    /// <summary>
    /// SyncReferences runs before both guards. While locked, a call only marks the solver dirty.
    /// During a running preview, it sets _updateRequestedAfterSolve so that the running call's
    /// finally block reschedules.
    /// </summary>
    private void UpdatePreview()
    {
        if (_engine == null) return;
        _inputGeometryVisibility?.SyncReferences();
        if (_solverLocked)
        {
            _solverDirty = true;
            SendSolverState();
            Logger.Log("Preview update deferred because the solver is locked.");
            return;
        }

        if (_previewInProgress)
        {
            _updateRequestedAfterSolve = true;
            return;
        }

        _solverDirty = false;

        Logger.Log("UpdatePreview triggered.");

        // The in-progress flag is set before COMPUTE_STARTED and cleared in finally, so an
        // exception in Evaluate does not leave later calls deferring forever; COMPUTE_ENDED is
        // posted either way.
        _previewInProgress = true;
        _updateRequestedAfterSolve = false;
        PostToWebView("COMPUTE_STARTED", "null");
        try
        {
            _engine.Evaluate();
            _engine.ConsumeExpiry();
            DrawLastSolution();
        }
        finally
        {
            _previewInProgress = false;
            PostToWebView("COMPUTE_ENDED", "null");

            // Requests that arrived during the solve, as the flag or as queued parameter updates,
            // get one more scheduled pass instead of being lost.
            if (_updateRequestedAfterSolve || HasPendingParameterUpdates())
            {
                _updateRequestedAfterSolve = false;
                ScheduleUpdate();
            }

        }
    }

    /// <summary>
    /// Only absolute https addresses whose host is in AllowedBrowserHosts pass. An http address, a
    /// file path or https on another host is logged and refused. Browser launch failures are
    /// logged, not thrown.
    /// </summary>
    private void OpenInDefaultBrowser(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        // Only open the QuickSet website; a crafted panel message must not be able
        // to open an arbitrary file or an unexpected scheme.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed)
            || parsed.Scheme != Uri.UriSchemeHttps
            || !AllowedBrowserHosts.Contains(parsed.Host))
        {
            Logger.Log($"Refused to open an address outside QuickSet: {url}");
            return;
        }

        try
        {
            QuickSet.Auth.SystemBrowser.Open(parsed.ToString());
            Logger.Log("Opened the browser for linking.");
        }
        catch (Exception ex)
        {
            Logger.Log($"Could not open the browser: {ex.Message}");
        }
    }

    private void SendOutputState()
    {
        PostToWebView("OUTPUT_STATE",
            JsonSerializer.Serialize(new
            {
                outputCount = _lastOutputCount,
                path = _engine?.DocumentPath,
            }));
    }

    private void SendComputeState()
    {
        // True when this panel's preview is running or when the engine's static IsEvaluating flag
        // is set by any evaluation.
        var evaluating = _previewInProgress || QuickSetEngine.IsEvaluating;
        PostToWebView("COMPUTE_STATE", JsonSerializer.Serialize(new { evaluating }));
    }

    private void DrawLastSolution()
    {
        if (_engine == null) return;

        // Times collection separately from conduit update and redraw. Only a combined time of 250
        // ms or more is logged at normal level: 180 + 90 = 270 ms is logged, while 100 + 40 ms
        // goes to verbose.
        var sw = Stopwatch.StartNew();
        var outputs = _engine.GetOutputGeometry();
        var collectMs = sw.Elapsed.TotalMilliseconds;
        sw.Restart();

        _lastOutputCount = outputs.Count;
        SendOutputState();
        _conduit.RenderObjects = outputs
            .Select(x => (x.geometry, x.material))
            .ToList();
        // The panel's conduit only draws when no inspected document is open.
        _conduit.Enabled = FindInspectedDocument() == null;
        // Visibility is recomputed after every draw because empty-data cuts depend on the solution
        // just read.
        SendInputVisibilityState();
        Rhino.RhinoDoc.ActiveDoc?.Views.Redraw();

        var drawMs = sw.Elapsed.TotalMilliseconds;
        if (collectMs + drawMs >= 250)
            Logger.Log($"Preview rebuilt: {outputs.Count} object(s), read {collectMs:F0}ms, draw {drawMs:F0}ms.");
        else
            Logger.Verbose($"Preview got {outputs.Count} geometries.");
    }

    /// <summary>
    /// Locking disables the Grasshopper document, and a repeated request only re-sends state. On
    /// unlock, OnIdleUpdate runs while _solverLocked is still true, so any UpdatePreview it reaches
    /// only marks the solver dirty. The deferred solve then runs once, after the document is
    /// re-enabled.
    /// </summary>
    private void SetSolverLocked(bool locked)
    {
        if (_engine == null) return;
        if (locked == _solverLocked)
        {
            SendSolverState();
            return;
        }

        if (locked)
        {
            _solverLocked = true;
            _engine.Document.Enabled = false;
            SendSolverState();
            Logger.Log("Solver locked.");
            return;
        }

        CancelScheduledUpdate();
        OnIdleUpdate(this, EventArgs.Empty);

        _solverLocked = false;
        _engine.Document.Enabled = true;
        var hadDeferredSolution = _solverDirty;
        SendSolverState();
        Logger.Log($"Solver unlocked. Deferred solution required: {hadDeferredSolution}");

        // UpdatePreview clears _solverDirty, so state is sent again to replace the dirty=true sent
        // just above.
        if (hadDeferredSolution)
        {
            _webView.ExecuteScriptAsync(
                "window.postMessage({ type: 'COMPUTE_STARTED' }, '*');");
            UpdatePreview();
            SendSolverState();
        }
    }

    private void SendSolverState()
    {
        // Booleans are spelled as JavaScript literals, because interpolating a C# bool would
        // produce "True" or "False".
        var locked = _solverLocked ? "true" : "false";
        var dirty = _solverDirty ? "true" : "false";
        _webView.ExecuteScriptAsync(
            $"window.postMessage({{ type: 'SOLVER_STATE', payload: {{ locked: {locked}, dirty: {dirty} }} }}, '*');");
    }

    private void SendLastBakeState()
    {
        var doc = Rhino.RhinoDoc.ActiveDoc;
        // Counts only last-baked ids that still resolve in the active document, so objects deleted
        // since the bake are excluded. With no active document, the count is 0 and hasLastBake is
        // false.
        var baked = doc == null
            ? 0
            : _lastBakeObjectIds.Count(id => doc.Objects.FindId(id) != null);
        var available = baked > 0 ? "true" : "false";
        _webView.ExecuteScriptAsync(
            $"window.postMessage({{ type: 'LAST_BAKE_STATE', payload: {{ hasLastBake: {available}, count: {baked} }} }}, '*');");
    }

    private static int AddBakeMaterial(
        Rhino.RhinoDoc doc,
        DisplayMaterial source,
        string materialName)
    {
        // The new material's index is returned even when the commit fails; the failure is only
        // logged.
        var materialIndex = doc.Materials.Add();
        var material = doc.Materials[materialIndex];
        material.Name = materialName;
        PreviewMaterialConversion.CopyTo(source, material);
        if (!material.CommitChanges())
            Logger.Log($"Bake material commit failed: {materialName}");
        else
            Logger.Log($"Bake material '{materialName}': diffuse={source.Diffuse}, transparency={source.Transparency:0.###}, shine={source.Shine:0.###}");
        return materialIndex;
    }

    private void FlushPendingParameterUpdates()
    {
        // A user action needs the resulting geometry now, not after the idle delay.
        CancelScheduledUpdate();
        OnIdleUpdate(this, EventArgs.Empty);
    }

    private void ClearPendingParameterUpdates()
    {
        // Slider commands are acknowledged before their queue is cleared. The rerun flag and any
        // queued callback are then dropped, so nothing reruns from discarded input.
        AcknowledgePendingSliderCommands();
        _pendingSliderUpdates.Clear();
        _pendingToggleUpdates.Clear();
        _pendingStringUpdates.Clear();
        _pendingGraphUpdates.Clear();
        _pendingGraphTypeUpdates.Clear();
        _updateRequestedAfterSolve = false;
        CancelScheduledUpdate();
    }

    private bool HasPendingParameterUpdates()
    {
        return _pendingSliderUpdates.Count > 0
            || _pendingToggleUpdates.Count > 0
            || _pendingStringUpdates.Count > 0
            || _pendingGraphUpdates.Count > 0
            || _pendingGraphTypeUpdates.Count > 0;
    }

    /// <summary>
    /// Coalesces requests. During a solve it only sets the rerun flag, and while a callback is
    /// pending it does nothing. If the counter goes from 4 to 5 here and CancelScheduledUpdate
    /// bumps it to 6 before the callback runs, the callback sees 5 ≠ 6 and exits.
    /// </summary>
    private void ScheduleUpdate()
    {
        if (_engine == null)
            return;

        if (_previewInProgress || QuickSetEngine.IsEvaluating)
        {
            _updateRequestedAfterSolve = true;
            return;
        }

        if (_updateScheduled)
            return;

        _updateScheduled = true;
        var generation = ++_updateScheduleGeneration;
        System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                // Only the newest scheduled generation may evaluate.
                if (!_updateScheduled || generation != _updateScheduleGeneration)
                    return;

                _updateScheduled = false;
                OnIdleUpdate(this, EventArgs.Empty);
            })));
    }

    private void CancelScheduledUpdate()
    {
        _updateScheduled = false;
        _updateScheduleGeneration++;
    }

    private void OnEngineExpired()
    {
        Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
        {
            // Expiry is ignored without an engine or while locked. Otherwise it goes through
            // ScheduleUpdate, so it merges with other pending requests.
            if (_engine == null || _solverLocked) return;

            ScheduleUpdate();
        }));
    }

    private void OnEngineSolutionEnd(object? sender, GH_SolutionEventArgs e)
    {
        if (_engine == null)
            return;

        // Our own Evaluate runs the solution and draws its results itself.
        if (QuickSetEngine.IsEvaluating)
            return;

        // A Grasshopper solution is not itself an idle event. Requeue collection so
        // it follows the document solve that was just scheduled.
        Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
        {
            // Handles solutions not started by Evaluate: results are collected, drawn and geometry
            // status re-sent. Failures are logged so the UI callback does not throw.
            try
            {
                if (_engine == null || _solverLocked)
                    return;

                _engine.CollectResults();
                DrawLastSolution();
                SendAllGeometryStatus();
            }
            catch (Exception ex)
            {
                Logger.Log($"Preview refresh after solution failed: {ex.Message}");
            }
        }));
    }

    private void SendAllGeometryStatus()
    {
        if (_engine == null) return;

        // Union lists each id once, even when an input is both tracked and has recorded source
        // objects.
        var ids = _geometryInputIds.Union(_engine.SourceObjectsByParam.Keys).ToList();
        foreach (var id in ids)
        {
            SendGeometryStatus(id);
        }
    }

    /// <summary>
    /// Tears down the active script and resets every piece of per-script panel state. With
    /// preserveInputVisibility, the input geometry visibility helper survives for reuse.
    /// </summary>
    private void DisposeActiveScript(
        bool notifyFrontend,
        bool preserveInputVisibility = false)
    {
        CancelPendingRestore();

        _lastOutputCount = null;
        if (_engine != null)
        {
            // Handlers are detached before the engine is disposed, so later expiry or solution
            // events do not reach this panel.
            _engine.OnExpired -= OnEngineExpired;
            if (_engine.Document != null)
                _engine.Document.SolutionEnd -= OnEngineSolutionEnd;
        }
        ClearPendingParameterUpdates();
        _sliderSteps.Clear();
        _sliderDecimals.Clear();
        _sliderExprs.Clear();
        _sliderUiVals.Clear();
        _sliderMappedVals.Clear();
        _solverLocked = false;
        _solverDirty = false;
        _conduit.Enabled = false;
        _conduit.RenderObjects.Clear();
        if (!preserveInputVisibility)
        {
            _inputGeometryVisibility?.Dispose();
            _inputGeometryVisibility = null;
        }

        _geometryInputIds.Clear();

        // The conduit's engine reference is cleared before the engine is disposed.
        _conduit.Engine = null;
        _engine?.Dispose();
        _engine = null;

        Rhino.RhinoDoc.ActiveDoc?.Views.Redraw();
        Logger.Log("Active script disposed.");

        if (notifyFrontend)
        {
            // Neutral close notification used by dialog cancellation/failure paths.
            // Do not reuse the normal preserve-mode load-success message here.
            _webView.ExecuteScriptAsync(
                "window.postMessage({ type: 'SCRIPT_CLOSED' }, '*');");
        }
    }

    /// <summary>
    /// Reads the active script's current value from every input parameter.
    /// </summary>
    private List<PresetParameterState> CapturePresetParameters()
    {
        var states = new List<PresetParameterState>();
        if (_engine == null) return states;

        // Reads the same JSON ScriptParser builds for the panel and takes the "controls" array.
        // Entries without a parseable id or a type are skipped.
        using var document = JsonDocument.Parse(ScriptParser.ParseDocument(_engine.Document, _engine.DocumentPath));
        var root = document.RootElement;
        if (!root.TryGetProperty("controls", out var inputs) || inputs.ValueKind != JsonValueKind.Array)
            return states;

        foreach (var definition in inputs.EnumerateArray())
        {
            if (!definition.TryGetProperty("id", out var idElement)) continue;
            if (!Guid.TryParse(idElement.GetString(), out var id)) continue;
            if (!definition.TryGetProperty("type", out var typeElement)) continue;

            var type = typeElement.GetString() ?? string.Empty;
            // Output panels are references to the active script's own outputs.
            if (type == "output_preview" || type == "output_panel")
                continue;

            var state = new PresetParameterState { Id = id, Type = type };

            switch (type)
            {
                case "geometry":
                    // Empty GUIDs are dropped from the stored source list.
                    if (_engine.SourceObjectsByParam.TryGetValue(id, out var sourceIds))
                        state.SourceObjectIds = sourceIds.Where(sourceId => sourceId != Guid.Empty).ToList();
                    break;

                case "slider":
                    // The panel's own slider value takes precedence over the script value. The
                    // mapped value, step, decimals and expression are null when the panel tracks
                    // none.
                    state.NumericValue = _sliderUiVals.TryGetValue(id, out var uiValue)
                        ? uiValue
                        : ReadDouble(definition, "value");
                    state.AppliedValue = _sliderMappedVals.TryGetValue(id, out var mappedValue) ? mappedValue : null;
                    state.Minimum = ReadDouble(definition, "min");
                    state.Maximum = ReadDouble(definition, "max");
                    state.Step = _sliderSteps.TryGetValue(id, out var step) ? step : null;
                    state.Decimals = _sliderDecimals.TryGetValue(id, out var decimals) ? decimals : null;
                    state.Expression = _sliderExprs.TryGetValue(id, out var expr) ? expr : null;
                    break;

                case "toggle":
                    state.BooleanValue = ReadBoolean(definition, "value");
                    break;

                case "valuelist":
                    state.SelectedIndex = ReadInteger(definition, "value");
                    // Multi-selection indices keep only numeric entries.
                    if (definition.TryGetProperty("selected", out var valueIndices)
                        && valueIndices.ValueKind == JsonValueKind.Array)
                    {
                        state.SelectedIndices = valueIndices.EnumerateArray()
                            .Where(value => value.ValueKind == JsonValueKind.Number)
                            .Select(value => value.GetInt32())
                            .ToList();
                    }
                    break;

                case "number":
                case "integer":
                    state.NumericValue = ReadDouble(definition, "value");
                    break;

                case "filepath":
                case "string":
                case "color":
                    state.TextValue = ReadText(definition, "value");
                    break;

                case "graphmapper":
                    state.GraphType = ReadText(definition, "graphType");
                    if (definition.TryGetProperty("grips", out var grips) && grips.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var grip in grips.EnumerateArray())
                        {
                            var x = ReadDouble(grip, "x");
                            var y = ReadDouble(grip, "y");
                            // A grip missing x or y is dropped instead of stored with a default.
                            if (x != null && y != null)
                                state.Grips.Add(new PresetGrip { X = x.Value, Y = y.Value });
                        }
                    }
                    break;

                default:
                    // continue skips states.Add, so unknown control types produce no preset entry.
                    continue;
            }

            states.Add(state);
        }

        return states;
    }

    /// <summary>Geometry inputs whose source document object no longer resolves in the target document.</summary>
    private static List<Guid> GetMissingRestoreSourceIds(PresetRecord preset, Rhino.RhinoDoc doc)
    {
        // Produces a flat, distinct list of source ids across geometry parameters. The type match
        // ignores case, and Guid.Empty entries are never reported.
        return preset.Parameters
            .Where(parameter => string.Equals(parameter.Type, "geometry", StringComparison.OrdinalIgnoreCase))
            .SelectMany(parameter => parameter.SourceObjectIds ?? new List<Guid>())
            .Where(sourceId => sourceId != Guid.Empty && doc.Objects.FindId(sourceId) == null)
            .Distinct()
            .ToList();
    }

    /// <summary>Geometry inputs with at least one source object missing from the document.</summary>
    private static HashSet<Guid> GetGeometryParamsWithMissingSources(PresetRecord preset, Rhino.RhinoDoc doc)
    {
        // Returns parameter ids rather than source ids; a single missing source is enough to
        // include a parameter.
        return preset.Parameters
            .Where(parameter => string.Equals(parameter.Type, "geometry", StringComparison.OrdinalIgnoreCase)
                && (parameter.SourceObjectIds ?? new List<Guid>()).Any(sourceId =>
                    sourceId != Guid.Empty && doc.Objects.FindId(sourceId) == null))
            .Select(parameter => parameter.Id)
            .ToHashSet();
    }
}
