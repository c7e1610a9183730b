/*
 * Applies stored presets to the live definition through the engine, turns presets into payloads
 * for the web UI, and posts preset lists, history and input-geometry visibility to the embedded
 * WebView as JSON. ApplyPreset empties the panel's per-slider caches before restoring values, so
 * afterwards those caches hold only what the applied preset supplied, and it refreshes the preview
 * once at the end. The visibility messages share GeometryStatus, which reduces a count of objects
 * and hidden objects to a state string. Small JSON readers turn loosely typed message properties
 * into nullable values and also accept numbers or booleans written as strings. Navigations that
 * use the quickset scheme are intercepted as bridge commands instead of being loaded.
 */
using Eto.Forms;
using QuickSet.Runtime;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Web;
using Rhino;

namespace QuickSet.UI.Panel
{
    public partial class QuickSetWebPanel : Eto.Forms.Panel
    {
        // Apply a stored preset without losing links to surviving objects.
        void ApplyPreset(PresetRecord preset, HashSet<Guid> skipGeometryParamIds = null)
        {
            // Without an engine there is no document to look parameters up in, so nothing is
            // applied and no cache is cleared.
            if(_engine == null)
                return;

            // Queued edits are dropped first so that an update from before the preset cannot land
            // after the values set below and overwrite them.
            ClearPendingParameterUpdates();
            // The slider caches are wiped rather than merged, so a slider that the preset does not
            // cover keeps no cached step, decimals, expression or value afterwards.
            _sliderSteps.Clear();
            _sliderDecimals.Clear();
            _sliderExprs.Clear();
            _sliderUiVals.Clear();
            _sliderMappedVals.Clear();

            foreach(PresetParameterState record in preset.Parameters)
            {
                // Ids that no longer resolve in the engine's document are logged and skipped, so a
                // preset saved before a component was deleted still applies to the remaining
                // parameters.
                if(_engine.Document.FindObject(record.Id, true) == null)
                {
                    Logger.Log($"Preset '{preset.Name}' skipped missing parameter {record.Id}");
                    continue;
                }

                switch(record.Type)
                {
                    case "slider":
                        // A slider record with no numeric value is skipped, so its cached step,
                        // decimals and expression are not restored either.
                        if(!record.NumericValue.HasValue)
                            break;

                        // The applied value wins when present: a UI value of 5 with an applied
                        // value of 12.5 sets the slider to 12.5, while the UI cache below keeps 5
                        // and the mapped cache keeps 12.5.
                        double value = record.AppliedValue ?? record.NumericValue.Value;
                        _engine.SetSliderValue(record.Id, value, record.Minimum, record.Maximum);
                        _sliderUiVals[record.Id] = record.NumericValue.Value;
                        if(record.AppliedValue.HasValue)
                            _sliderMappedVals[record.Id] = record.AppliedValue.Value;
                        // Null or empty text removes the entry instead of storing a blank one.
                        SetOrRemove(_sliderSteps, record.Id, record.Step);
                        SetOrRemove(_sliderDecimals, record.Id, record.Decimals);
                        SetOrRemove(_sliderExprs, record.Id, record.Expression);
                        break;

                    case "toggle":
                        if(record.BooleanValue.HasValue)
                            _engine.SetToggleValue(record.Id, record.BooleanValue.Value);
                        break;

                    case "valuelist":
                        // A multi-selection takes priority and is sent comma-joined, so indices 0
                        // and 2 become "0,2"; the single index is used only when that list is
                        // empty.
                        if(record.SelectedIndices.Count > 0)
                            _engine.SetParamValue(record.Id, record.Type, string.Join(",", record.SelectedIndices));
                        else if(record.SelectedIndex.HasValue)
                            _engine.SetParamValue(record.Id, record.Type, record.SelectedIndex.Value.ToString(CultureInfo.InvariantCulture));
                        break;

                    case "number":
                        if(record.NumericValue.HasValue)
                            _engine.SetParamValue(record.Id, record.Type, record.NumericValue.Value.ToString("R", CultureInfo.InvariantCulture));
                        break;

                    case "integer":
                        if(record.NumericValue.HasValue)
                            _engine.SetParamValue(record.Id, record.Type, Convert.ToInt32(record.NumericValue.Value).ToString(CultureInfo.InvariantCulture));
                        break;

                    case "string":
                    case "color":
                    case "filepath":
                        // Text types are always sent; a missing text value is sent as an empty
                        // string, which clears the parameter.
                        _engine.SetParamValue(record.Id, record.Type, record.TextValue ?? string.Empty);
                        break;

                    case "graphmapper":
                        if(!string.IsNullOrWhiteSpace(record.GraphType))
                            _engine.SetGraphType(record.Id, record.GraphType);
                        // Grips are set by their position in the stored list.
                        for(int c = 0; c < record.Grips.Count; c++)
                            _engine.SetGraphGrip(record.Id, c, record.Grips[c].X, record.Grips[c].Y);
                        break;

                    case "geometry":
                        // Ids passed by the caller leave that geometry parameter unchanged instead
                        // of setting it to the reduced set of survivors.
                        if(skipGeometryParamIds?.Contains(record.Id) == true)
                        {
                            Logger.Log($"Preset '{preset.Name}' skipped geometry parameter {record.Id} because saved source geometry is missing.");
                            break;
                        }

                        // Only source objects still found in the active Rhino document are passed
                        // on; if none survive, the engine receives an empty list.
                        _engine.SetGeometry(
                            record.Id,
                            record.SourceObjectIds
                                .Where(id => RhinoDoc.ActiveDoc?.Objects.FindId(id) != null)
                                .ToList());
                        break;
                }
            }

            // The preview is refreshed once after every parameter has been set, not per parameter.
            UpdatePreview();
            // The count is of stored records, including any that were skipped above.
            Logger.Log($"Preset applied: '{preset.Name}' ({preset.Parameters.Count} stored parameters)");
        }

        // Build UI payload from preset parameter states
        static List<Dictionary<string, object>> BuildPresetUiPayload(PresetRecord preset)
        {
            // Each entry carries the id as a string and the type; unrecognised types get nothing
            // more, and missing values stay as nulls in the dictionary.
            var uiList = new List<Dictionary<string, object>>();
            foreach(PresetParameterState ps in preset.Parameters)
            {
                var uiEntry = new Dictionary<string, object>
                {
                    ["id"] = ps.Id.ToString(),
                    ["type"] = ps.Type
                };

                switch(ps.Type)
                {
                    case "slider":
                        uiEntry["value"] = ps.NumericValue;
                        uiEntry["mappedValue"] = ps.AppliedValue;
                        uiEntry["min"] = ps.Minimum;
                        uiEntry["max"] = ps.Maximum;
                        uiEntry["step"] = ps.Step;
                        uiEntry["decimals"] = ps.Decimals;
                        uiEntry["expr"] = ps.Expression;
                        break;

                    case "toggle":
                        uiEntry["value"] = ps.BooleanValue;
                        break;

                    case "valuelist":
                        uiEntry["value"] = ps.SelectedIndex;
                        uiEntry["selectedIndices"] = ps.SelectedIndices;
                        break;

                    case "number":
                    case "integer":
                        uiEntry["value"] = ps.NumericValue;
                        break;

                    case "string":
                    case "color":
                    case "filepath":
                        uiEntry["value"] = ps.TextValue;
                        break;

                    case "graphmapper":
                        uiEntry["graphType"] = ps.GraphType;
                        // Grips become objects with lowercase x and y keys.
                        uiEntry["grips"] = ps.Grips.Select(g => new { x = g.X, y = g.Y }).ToList();
                        break;

                    case "geometry":
                        // Only sources still present in the active document count: three stored
                        // ids with one deleted give sourceCount 2 and isSet true.
                        int sourceCount = ps.SourceObjectIds.Count(id => RhinoDoc.ActiveDoc.Objects.Find(id) != null);
                        uiEntry["isSet"] = sourceCount > 0;
                        uiEntry["sourceCount"] = sourceCount;
                        break;
                }

                uiList.Add(uiEntry);
            }

            return uiList;
        }

        object GeometryStatus(Guid parameterId)
        {
            // Without a visibility tracker the counts default to zero, which reports the parameter
            // as empty.
            var counts = _inputGeometryVisibility?.Read(parameterId) ?? (Count: 0, Hidden: 0);
            // For example 0 objects gives empty, 4 with 0 hidden gives visible, 4 with 4 hidden
            // gives hidden, and 4 with 1 hidden gives mixed.
            string state = counts.Count == 0 ? "empty" : counts.Hidden == 0 ? "visible" : counts.Hidden == counts.Count ? "hidden" : "mixed";
            // anyVisible is false for an empty parameter because 0 hidden is not less than 0
            // total.
            return new { id = parameterId.ToString(), hasObjects = counts.Count > 0, total = counts.Count, anyVisible = counts.Hidden < counts.Count, state };
        }

        void SendGeometryStatus(Guid parameterId)
        {
            var json = JsonSerializer.Serialize(GeometryStatus(parameterId));
            PostToWebView("GEOMETRY_STATUS", json);
        }

        void SendSourceVisibility()
        {
            // Nothing is posted until the tracker has been initialised.
            if(_engine == null || _inputGeometryVisibility?.IsInitialized != true)
                return;

            // Union removes duplicates, so a parameter that is both a known geometry input and a
            // key with source objects is reported once.
            var ids = _geometryInputIds.Union(_engine.SourceObjectsByParam.Keys);
            var json = JsonSerializer.Serialize(new { autoHide = _inputGeometryVisibility?.AutoHide ?? false, parameters = ids.Select(GeometryStatus).ToArray() });
            PostToWebView("SOURCE_VISIBILITY", json);
        }

        // Send preset list to WebView
        void SendPresetSummaries()
        {
            if(_engine == null)
                return;

            var summaries = PresetManager.GetPresetSummaries(_engine.DocumentPath);
            var json = JsonSerializer.Serialize(summaries);
            // The JSON is escaped so it can sit inside a single-quoted script literal and is
            // parsed back into an object on the page side.
            _webView.ExecuteScriptAsync($"window.postMessage({{ type: 'PRESETS_LOADED', payload: JSON.parse('{HttpUtility.JavaScriptStringEncode(json)}') }}, '*');");
        }

        void SendHistory()
        {
            // History records are flattened into camelCase anonymous objects for the page.
            var history = HistoryManager.GetAll()
                .Select(record => new
                {
                    id = record.Id,
                    createdUtc = record.CreatedUtc,
                    scriptPath = record.ScriptPath,
                    scriptName = record.ScriptName,
                    bakeSettings = new
                    {
                        layer = record.BakeSettings.Layer,
                        groupAll = record.BakeSettings.GroupAll,
                        groupSub = record.BakeSettings.GroupSub,
                        overwrite = record.BakeSettings.Overwrite,
                        meshQuality = record.BakeSettings.MeshQuality
                    }
                })
                .ToList();

            string json = JsonSerializer.Serialize(history);
            _webView.ExecuteScriptAsync($"window.postMessage({{ type: 'HISTORY_LOADED', payload: JSON.parse('{HttpUtility.JavaScriptStringEncode(json)}') }}, '*');");
        }

        static bool PathsMatch(string first, string second)
        {
            try
            {
                // Full paths are compared ignoring case, so relative and absolute forms of one
                // file match; when GetFullPath throws, the raw strings are compared instead.
                return string.Equals(Path.GetFullPath(first), Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
            }
        }

        static void SetOrRemove(Dictionary<Guid, string> dictionary, Guid id, string value)
        {
            if(string.IsNullOrEmpty(value))
                dictionary.Remove(id);
            else
                dictionary[id] = value;
        }

        static double? ReadDouble(JsonElement element, string propertyName)
        {
            if(!element.TryGetProperty(propertyName, out JsonElement value))
                return null;

            // Native JSON numbers are read directly; anything else is parsed from its text, so the
            // string "3.5" also yields 3.5.
            if(value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out double number))
                return number;

            return double.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out number)
                ? number
                : null;
        }

        static int? ReadInteger(JsonElement element, string propertyName)
        {
            double? value = ReadDouble(element, propertyName);
            // The same rounding as Convert.ToInt32 applies, so 2.5 gives 2, and a value beyond the
            // int range throws.
            return value.HasValue ? Convert.ToInt32(value.Value) : null;
        }

        static bool? ReadBoolean(JsonElement element, string propertyName)
        {
            if(!element.TryGetProperty(propertyName, out JsonElement value))
                return null;

            if(value.ValueKind == JsonValueKind.True)
                return true;
            if(value.ValueKind == JsonValueKind.False)
                return false;

            // Strings such as "true" or "False" parse case-insensitively; other kinds, such as the
            // number 1, give null.
            return bool.TryParse(value.ToString(), out bool parsed) ? parsed : null;
        }

        static string ReadText(JsonElement element, string propertyName)
        {
            if(!element.TryGetProperty(propertyName, out JsonElement value) || value.ValueKind == JsonValueKind.Null)
                return null;

            // Non-string values come back as raw JSON text, so the number 42 becomes "42".
            return value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString();
        }

        private void OnDocumentLoading(object sender, WebViewLoadingEventArgs e)
        {
            // Cancelling the navigation keeps the page loaded while the command is handled
            // natively.
            if(e.Uri != null && e.Uri.Scheme == "quickset")
            {
                e.Cancel = true;
                HandleBridgeCommand(e.Uri);
                return;
            }

            // Any other navigation loads a new page, so the listening flag is reset and the
            // message channel is attached again.
            _channelListening = false;
            AttachMessageChannel();
        }
    }
}
