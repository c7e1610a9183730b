/*
 * Loads a Grasshopper definition from a plain archive, or from a protected file that is decrypted
 * in memory, and holds it as a nested document whose inputs can be set and whose outputs can be
 * read back. Setters change sliders, toggles, value lists, panels, swatches, graph mappers and
 * typed parameters, and each expires only the object it touched. Rhino geometry reaches an input
 * through a hidden geometry parameter wired as its source, and SourceObjectsByParam records which
 * Rhino object ids feed which input. An object watch reports changed objects into a stale set, and
 * RefreshStaleGeometry drains that set in one pass. Expiries caused by the engine itself, or
 * raised during Evaluate, are told apart from outside ones by IsEvaluating and an expiry depth
 * counter, and OnExpired fires once per batch until the flag or the stale set is consumed.
 * Evaluate solves, then CollectResults and GetOutputGeometry read the "Outputs" group.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Security.Cryptography;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Components;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using GH_IO.Serialization;
using Rhino;
using QuickSet.Security;
using System.Drawing;

namespace QuickSet.Runtime
{
    /// <summary>
    /// Holds one loaded script document.
    /// </summary>
    public class QuickSetEngine : IDisposable
    {
        /// <summary>
        /// Owned by the engine: it is created in the constructor and disposed in Dispose.
        /// </summary>
        private GH_Document _document;
        private readonly string _path;

        /// <summary>
        /// Static, so it is shared by every engine: while any engine is in Evaluate,
        /// OnObjectSolutionExpired ignores expiries in all of them. It is set and reset only around
        /// NewSolution.
        /// </summary>
        public static volatile bool IsEvaluating;

        public GH_Document Document { get { return _document; } }
        public string DocumentPath { get { return _path; } }

        /// <summary>
        /// Every object id that feeds any input of this engine.
        /// </summary>
        public IEnumerable<Guid> GetAllSourceObjects()
        {
            // Each object id is listed once, even if it feeds several inputs: with A fed by [x, y]
            // and B fed by [y], the result is x, y.
            return SourceObjectsByParam.Values.SelectMany(x => x).Distinct();
        }

        /// <summary>
        /// Filled once by RememberExampleReferences in the constructor, keyed by parameter instance
        /// id, and read only by RestoreExampleReferences. Unlike SourceObjectsByParam, its ids are
        /// not filtered against the active Rhino document when they are recorded.
        /// </summary>
        private readonly Dictionary<Guid, List<Guid>> _exampleReferences = new Dictionary<Guid, List<Guid>>();

        /// <summary>
        /// Library parameter ids map to the geometry feeding this engine.
        /// </summary>
        public Dictionary<Guid, List<Guid>> SourceObjectsByParam { get; } = new Dictionary<Guid, List<Guid>>();

        /// <summary>
        /// Throws when the file cannot be read, decrypted or unpacked, so a constructed engine
        /// always holds a usable document. The later steps run in a set order: example references
        /// are recorded and existing bindings adopted before the object watch starts, because the
        /// watch follows whatever SourceObjectsByParam holds at that point.
        /// </summary>
        public QuickSetEngine(string path)
        {
            QuickSet.Logger.Log("QuickSetEngine init for path: " + path);
            _path = path;
            GH_Archive archive = new GH_Archive();
            bool readResult = false;

            // A path ending in .qsh, in any letter case, is decrypted into a byte array and read
            // as a binary archive. Any other path is read by the archive straight from disk.
            if (path.EndsWith(".qsh", StringComparison.OrdinalIgnoreCase))
            {
                QuickSet.Logger.Log("Loading protected .qsh file...");
                try
                {
                    byte[] decrypted = ScriptProtector.DecryptToMemory(path);
                    readResult = archive.Deserialize_Binary(decrypted);
                }
                catch (Exception ex)
                {
                    QuickSet.Logger.Log("Decryption failed: " + ex.Message);
                    throw new Exception("Decryption failed. Invalid or corrupt file.");
                }
            }
            else
            {
                readResult = archive.ReadFromFile(path);
            }

            if (!readResult)
            {
                QuickSet.Logger.Log("Failed to read GH archive.");
                throw new Exception("Failed to read script.");
            }

            _document = new GH_Document();
            // The definition is pulled out of the archive's "Definition" chunk into a fresh
            // document. A missing or unreadable chunk makes the constructor throw.
            if (!archive.ExtractObject(_document, "Definition"))
            {
                QuickSet.Logger.Log("Failed to extract definition.");
                throw new Exception("Failed to extract definition.");
            }

            // STORE PATH FOR RELATIVE PATH EXPRESSIONS (e.g. =$1/data.3dm)
            _document.FilePath = System.IO.Path.GetFullPath(path);

            // STRIP EMBEDDED INPUT REFERENCES (To give user a clean slate!)
            _document.DestroyProxySources();

            _document.Nested = true;
            _document.Enabled = true;

            // CAPTURE EXAMPLE GEOMETRY
            // Record the referenced geometry the script ships with, per param, so it can be
            // restored when inputs are left unset.
            RememberExampleReferences();

            // ADOPT EXISTING BINDINGS (e.g. on project load)
            AdoptExistingReferences();

            // REACT TO THE DEFINITION EXPIRING OUTSIDE A SOLUTION
            WatchForExpiry();

            // Runs after AdoptExistingReferences, so the watch starts out following the objects
            // adopted from the saved data. Ids bound later are added to it by SetGeometry.
            WatchRhinoObjects();

            QuickSet.Logger.Log($"GH_Document loaded with {_document.ObjectCount} objects.");
        }

        /// <summary>
        /// Raised when the definition or geometry feeding it goes stale outside a solution.
        /// </summary>
        public event Action OnExpired;

        /// <summary>
        /// Set by OnObjectSolutionExpired and cleared only by ConsumeExpiry. While it stays set,
        /// further outside expiries do not raise OnExpired again.
        /// </summary>
        private bool _expiredOutsideSolution;
        /// <summary>
        /// Greater than zero while ExpireFromEngine is running, so expiry events cascading from the
        /// engine's own edits are ignored. It is a counter rather than a flag, so nested calls
        /// unwind correctly.
        /// </summary>
        private int _quickSetExpiryDepth;

        /// <summary>
        /// Whether the definition went stale outside a solution since the last check. Consumed on
        /// read - one expiry, one outcome.
        /// </summary>
        public bool ConsumeExpiry()
        {
            if (!_expiredOutsideSolution) return false;
            _expiredOutsideSolution = false;
            return true;
        }

        private RhinoObjectWatch _watch;

        private void WatchRhinoObjects()
        {
            // The watch is given ParamsFedBy, to look up which inputs an object feeds, and
            // NoteStaleParam, to report an input. Every id already tracked is followed before
            // Start.
            _watch = new RhinoObjectWatch(ParamsFedBy, NoteStaleParam);
            foreach (var sources in SourceObjectsByParam.Values) _watch.Follow(sources);
            _watch.Start();
        }

        /// <summary>
        /// Scans every tracked input. With A fed by [x, y] and B fed by [y], object y maps to [A,
        /// B], and an untracked object maps to an empty list.
        /// </summary>
        private IReadOnlyList<Guid> ParamsFedBy(Guid objectId)
        {
            var ids = new List<Guid>();
            foreach (var entry in SourceObjectsByParam)
            {
                if (entry.Value != null && entry.Value.Contains(objectId)) ids.Add(entry.Key);
            }
            return ids;
        }

        // Stale inputs are collected so that a single refresh handles all of them; only the
        // first one since the last refresh signals.
        private readonly HashSet<Guid> _staleParams = new HashSet<Guid>();
        private readonly object _staleLock = new object();
        /// <summary>
        /// The check for whether the set was empty and the add happen under one lock, so when stale
        /// inputs arrive from several threads only one caller sees the set empty and signals. The
        /// event is raised after the lock is released. If A and B both go stale before a refresh,
        /// OnExpired fires once; a second report for A is absorbed by the set.
        /// </summary>
        private void NoteStaleParam(Guid paramId)
        {
            bool first;
            lock (_staleLock)
            {
                first = _staleParams.Count == 0;
                _staleParams.Add(paramId);
            }
            if (first) OnExpired?.Invoke();
        }

        /// <summary>
        /// True while geometry this engine was given has changed since it was read in, and
        /// RefreshStaleGeometry has not yet brought the document in line with the host.
        /// </summary>
        public bool HasStaleGeometry
        {
            get { lock (_staleLock) { return _staleParams.Count > 0; } }
        }

        /// <summary>
        /// Brings each input whose objects changed back in line with their current geometry.
        /// Returns false when nothing was out of date.
        /// </summary>
        public bool RefreshStaleGeometry()
        {
            List<Guid> stale;
            // The batch is copied and cleared under the lock. An input reported while this refresh
            // runs starts a new batch and signals again.
            lock (_staleLock) { if (_staleParams.Count == 0) return false; stale = _staleParams.ToList(); _staleParams.Clear(); }
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return false;

            bool updated = false;
            foreach (var paramId in stale)
            {
                // An input that is no longer tracked, for example one already emptied by an
                // earlier refresh, is skipped.
                if (!SourceObjectsByParam.TryGetValue(paramId, out var sources) || sources == null) continue;
                var live = sources.Where(id => doc.Objects.FindId(id) != null).ToList();
                // If none of an input's objects still exist, the input is emptied and its tracking
                // entry removed. This counts as an update, so the caller knows to solve again.
                if (live.Count == 0) { ClearGeometry(paramId); SourceObjectsByParam.Remove(paramId); QuickSet.Logger.Log($"Every object feeding {paramId} is gone; the input is empty again."); updated = true; continue; }
                // SetGeometry rereads the current geometry of the surviving objects and replaces
                // the tracked list with them. With [x, y] tracked and y deleted, the input is
                // rebound to [x].
                if (SetGeometry(paramId, live)) updated = true;
            }
            return updated;
        }

        /// <summary>
        /// Empties a geometry input without dropping its graph node.
        /// </summary>
        private void ClearGeometry(Guid paramId)
        {
            // The lookup is a linear search over the top-level objects by instance id. An id that
            // is missing, or that is not a parameter, does nothing.
            var param = _document.Objects.FirstOrDefault(o => o.InstanceGuid == paramId) as IGH_Param;
            if (param == null) return;
            // Only the first hidden feed found is emptied. It stays wired as a source, so a later
            // SetGeometry reuses it instead of creating another.
            foreach (var source in param.Sources)
            {
                if (source.Name != HiddenFeedParamName) continue;
                ClearParamData(source);
                ExpireFromEngine(source);
                break;
            }
            ClearParamData(param);
            ExpireFromEngine(param);
        }

        /// <summary>
        /// Subscribes once, in the constructor, and Dispose unsubscribes the same objects. The
        /// hidden feed parameters that SetGeometry adds later are not subscribed.
        /// </summary>
        private void WatchForExpiry()
        {
            // Only the top-level objects are watched.
            foreach (var obj in _document.Objects) obj.SolutionExpired += OnObjectSolutionExpired;
        }

        private void OnObjectSolutionExpired(IGH_DocumentObject sender, GH_SolutionExpiredEventArgs e)
        {
            // Expiries raised during Evaluate, or while the engine is expiring its own objects,
            // are not outside changes and are ignored.
            if (IsEvaluating || _quickSetExpiryDepth > 0) return;

            // Only the first expiry since the last check signals.
            bool firstSinceConsumed = !_expiredOutsideSolution;
            _expiredOutsideSolution = true;

            if (firstSinceConsumed)
            {
                QuickSet.Logger.Log("Definition expired outside a solution by '" + sender?.NickName + "'.");
                OnExpired?.Invoke();
            }
        }

        // An expiry the engine causes itself is not an outside expiry.
        private void ExpireFromEngine(IGH_DocumentObject obj)
        {
            // ExpireSolution is called with recompute false, so downstream objects are marked
            // expired but nothing solves until Evaluate. Every expiry event raised during the call
            // sees a depth above zero.
            _quickSetExpiryDepth++;
            try { obj.ExpireSolution(recompute: false); }
            finally { _quickSetExpiryDepth--; }
        }

        /// <summary>
        /// Only parameters with no wired sources can carry internalised example geometry.
        /// PersistentData is read by reflection because IGH_Param does not expose it, and
        /// parameters without that property are skipped.
        /// </summary>
        private void RememberExampleReferences()
        {
            foreach (var param in _document.Objects.OfType<IGH_Param>())
            {
                if (param.SourceCount > 0) continue;

                var persistentData = param.GetType().GetProperty("PersistentData")?.GetValue(param) as Grasshopper.Kernel.Data.IGH_Structure;
                if (persistentData == null) continue;

                // Keeps only referenced geometry with a non-empty id, once per id. A parameter
                // holding referenced curve x twice plus one internalised curve records [x].
                var ids = persistentData.AllData(true).OfType<Grasshopper.Kernel.Types.IGH_GeometricGoo>()
                    .Where(goo => goo.IsReferencedGeometry && goo.ReferenceID != Guid.Empty)
                    .Select(goo => goo.ReferenceID)
                    .Distinct()
                    .ToList();

                if (ids.Count > 0) _exampleReferences[param.InstanceGuid] = ids;
            }
        }

        /// <summary>
        /// Points geometry inputs back at the geometry the script shipped with, where that
        /// geometry still exists. Returns the number of inputs restored.
        /// </summary>
        public int RestoreExampleReferences()
        {
            // Without an active Rhino document nothing is restored and 0 is returned.
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return 0;

            int restored = 0;
            foreach (var example in _exampleReferences)
            {
                // An example whose objects are all gone is skipped, and that input keeps its
                // current binding. With [x, y] recorded and y deleted, the input is bound to [x].
                var alive = example.Value.Where(id => doc.Objects.FindId(id) != null).ToList();
                if (alive.Count == 0) continue;
                // SetGeometry also returns true when none of the live objects converts to
                // Grasshopper geometry, so such an input still counts as restored.
                if (SetGeometry(example.Key, alive)) restored++;
            }
            return restored;
        }

        /// <summary>
        /// Adopts geometry inputs that are already referenced (e.g. loading a saved project).
        /// </summary>
        public void AdoptExistingReferences()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            foreach (var obj in _document.Objects)
            {
                if (!(obj is IGH_Param param)) continue;

                // A hidden feed parameter is never tracked as an input in its own right, so any
                // stale entry for it is dropped.
                if (param.Name == HiddenFeedParamName)
                {
                    SourceObjectsByParam.Remove(param.InstanceGuid);
                    continue;
                }

                // An input that already has wired sources is left alone here, and any tracking
                // entry it has stays as it is.
                if (param.SourceCount > 0) continue;

                Grasshopper.Kernel.Data.IGH_Structure persistentData = param.GetType().GetProperty("PersistentData")?.GetValue(param) as Grasshopper.Kernel.Data.IGH_Structure;
                var ids = new List<Guid>();

                if (persistentData != null)
                {
                    // An input with no persistent data is not bound to anything, so its tracking
                    // entry is removed.
                    if (persistentData.DataCount == 0)
                    {
                        SourceObjectsByParam.Remove(param.InstanceGuid);
                        continue;
                    }

                    foreach (var goo in persistentData.AllData(true))
                    {
                        if (goo is Grasshopper.Kernel.Types.IGH_GeometricGoo rhinoGoo && rhinoGoo.IsReferencedGeometry && rhinoGoo.ReferenceID != Guid.Empty)
                        {
                            // An id is adopted only if the object still exists in the active Rhino
                            // document. Referenced geometry pointing at deleted objects is
                            // ignored.
                            if (doc.Objects.FindId(rhinoGoo.ReferenceID) != null) ids.Add(rhinoGoo.ReferenceID);
                        }
                    }
                }

                if (ids.Count > 0)
                {
                    SourceObjectsByParam[param.InstanceGuid] = ids;
                    QuickSet.Logger.Log($"Adopted {ids.Count} referenced object(s) for {param.NickName}.");
                }
                else
                {
                    // No referenced object of the active document is left for this parameter.
                    SourceObjectsByParam.Remove(param.InstanceGuid);
                }
            }
        }

        /// <summary>
        /// Mirrors SetSliderValue's range widening, so it answers whether calling that method with
        /// the same arguments would change nothing. For value 12 with min 0 and max 10, the
        /// expected range widens to 0–12. The result is true only if the slider sits at 12 within
        /// exactly that range. Values that cannot convert to decimal, such as NaN or very large
        /// doubles, throw OverflowException, which is answered with false.
        /// </summary>
        public bool SliderStateMatches(Guid id, double value, double? min = null, double? max = null)
        {
            if (Document == null)
                return false;

            // The id is looked up among top-level objects only. An object that is missing, or that
            // is not a number slider, gives false.
            if (Document.FindObject(id, true) is GH_NumberSlider slider)
            {
                try
                {
                    decimal desiredVal = (decimal)value;
                    decimal desiredMin = min.HasValue ? (decimal)min.Value : slider.Slider.Minimum;
                    decimal desiredMax = max.HasValue ? (decimal)max.Value : slider.Slider.Maximum;

                    if (desiredVal < desiredMin) desiredMin = desiredVal;
                    if (desiredVal > desiredMax) desiredMax = desiredVal;

                    if (slider.Slider.Value != desiredVal) return false;
                    if (slider.Slider.Minimum != desiredMin) return false;
                    if (slider.Slider.Maximum != desiredMax) return false;
                    return true;
                }
                catch (OverflowException)
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Events are switched off while the range and value change, so the intermediate states do
        /// not fire slider events, and the old setting is restored in the finally block. The range
        /// is set first and then widened to include the value, so the value is never clamped. With
        /// a range of 0–10 and value 15, the maximum becomes 15. An OverflowException from a cast
        /// reaches the caller, and the slider is then not expired.
        /// </summary>
        public void SetSliderValue(Guid id, double value, double? min = null, double? max = null)
        {
            if (Document != null && Document.FindObject(id, true) is GH_NumberSlider slider)
            {
                bool wasRaiseEvents = slider.Slider.RaiseEvents;
                slider.Slider.RaiseEvents = false;
                try
                {
                    if (min != null) slider.Slider.Minimum = (decimal)min.Value;
                    if (max != null) slider.Slider.Maximum = (decimal)max.Value;

                    decimal newVal = (decimal)value;
                    if (newVal > slider.Slider.Maximum) slider.Slider.Maximum = newVal;
                    if (newVal < slider.Slider.Minimum) slider.Slider.Minimum = newVal;

                    slider.Slider.Value = newVal;
                }
                finally
                {
                    slider.Slider.RaiseEvents = wasRaiseEvents;
                }
                ExpireFromEngine(slider);
            }
        }

        /// <summary>
        /// Walks the Graph property, its Grips list and each grip's X and Y properties by
        /// reflection. If any step is missing or the index is past the end, it returns without
        /// doing anything. After the grip moves, UpdateEquation is called if the graph has one, and
        /// the component is expired.
        /// </summary>
        public void SetGraphGrip(Guid instanceId, int gripIndex, double x, double y)
        {
            QuickSet.Logger.Log($"SetGraphGrip {instanceId} index {gripIndex} to {x}, {y}");
            var component = _document.FindObject(instanceId, true);
            if (component == null) return;

            var graphProp = component.GetType().GetProperty("Graph", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (graphProp != null)
            {
                var graph = graphProp.GetValue(component);
                if (graph != null)
                {
                    var gripsProp = graph.GetType().GetProperty("Grips", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    if (gripsProp != null)
                    {
                        var grips = gripsProp.GetValue(graph) as System.Collections.IList;
                        if (grips != null && grips.Count > gripIndex)
                        {
                            var grip = grips[gripIndex];
                            var xProp = grip.GetType().GetProperty("X");
                            var yProp = grip.GetType().GetProperty("Y");
                            if (xProp != null && yProp != null)
                            {
                                xProp.SetValue(grip, x);
                                yProp.SetValue(grip, y);

                                var updateMethod = graph.GetType().GetMethod("UpdateEquation", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                                if (updateMethod != null)
                                {
                                    updateMethod.Invoke(graph, null);
                                }

                                ExpireFromEngine(component);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces a graph mapper's graph with a new instance of a type named in the
        /// Grasshopper.Kernel.Graphs namespace of the Grasshopper assembly. For example, "Foo"
        /// resolves "Grasshopper.Kernel.Graphs.Foo, Grasshopper". The new graph gets CreateGrips
        /// and PrepareForUse, where those methods exist, before it is installed. Every failure is
        /// logged rather than thrown.
        /// </summary>
        public void SetGraphType(Guid paramId, string graphType)
        {
            QuickSet.Logger.Log($"SetGraphType called for {paramId} to {graphType}");
            if (_document == null)
            {
                QuickSet.Logger.Log("Document is null");
                return;
            }

            var component = _document.FindObject(paramId, true);
            if (component == null)
            {
                QuickSet.Logger.Log("Object not found");
                return;
            }

            try
            {
                var containerField = component.GetType().GetField("m_container", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (containerField == null)
                {
                    QuickSet.Logger.Log("m_container not found");
                    return;
                }

                // A null container makes the GetType call below throw. The catch at the end of the
                // method logs that.
                var container = containerField.GetValue(component);
                Type graphTypeClass = Type.GetType($"Grasshopper.Kernel.Graphs.{graphType}, Grasshopper");
                if (graphTypeClass != null)
                {
                    QuickSet.Logger.Log("Instantiating " + graphType + "...");
                    // Needs a parameterless constructor on the graph type; otherwise the exception
                    // lands in the catch below.
                    var newGraph = Activator.CreateInstance(graphTypeClass);

                    var createGripsMethod = graphTypeClass.GetMethod("CreateGrips", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                    if (createGripsMethod != null)
                    {
                        QuickSet.Logger.Log("Calling CreateGrips");
                        createGripsMethod.Invoke(newGraph, null);
                    }

                    var prepareMethod = graphTypeClass.GetMethod("PrepareForUse", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                    if (prepareMethod != null)
                    {
                        QuickSet.Logger.Log("Calling PrepareForUse");
                        prepareMethod.Invoke(newGraph, null);
                    }

                    // The graph is installed through a writable Graph property if the container
                    // has one. Otherwise it is written straight into the m_graph field.
                    var graphProp = container.GetType().GetProperty("Graph", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    if (graphProp != null && graphProp.CanWrite)
                    {
                        QuickSet.Logger.Log("Using property setter");
                        graphProp.SetValue(container, newGraph);
                    }
                    else
                    {
                        QuickSet.Logger.Log("Using field injection");
                        var graphField = container.GetType().GetField("m_graph", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        if (graphField != null)
                        {
                            graphField.SetValue(container, newGraph);
                        }
                    }

                    ExpireFromEngine(component);
                    QuickSet.Logger.Log("Graph Type Swap Complete.");
                }
                else
                {
                    QuickSet.Logger.Log($"Type Grasshopper.Kernel.Graphs.{graphType} not found");
                }
            }
            catch (Exception ex)
            {
                QuickSet.Logger.Log("Failed to swap graph type: " + ex.Message);
            }
        }

        /// <summary>
        /// Does nothing when the id is missing or is not a boolean toggle.
        /// </summary>
        public void SetToggleValue(Guid instanceId, bool value)
        {
            QuickSet.Logger.Log($"SetToggleValue {instanceId} to {value}");
            var toggle = _document.FindObject(instanceId, true) as GH_BooleanToggle;
            if (toggle != null)
            {
                toggle.Value = value;
                ExpireFromEngine(toggle);
            }
        }

        /// <summary>
        /// Panels are matched first, whatever the type string says. Value lists and colour swatches
        /// need both the matching type string and the matching object kind. Any other object is
        /// handled by its parameter class. A parameter of a class not listed below keeps its data
        /// and is not expired.
        /// </summary>
        public void SetParamValue(Guid instanceId, string type, string valStr)
        {
            QuickSet.Logger.Log($"SetParamValue {instanceId} type {type} to {valStr}");
            var obj = _document.FindObject(instanceId, true);
            if (obj == null) return;

            if (obj is GH_Panel panel)
            {
                panel.UserText = valStr;
                ExpireFromEngine(panel);
                return;
            }

            if (type == "valuelist" && obj is GH_ValueList vl)
            {
                // Parses comma-separated item indices, dropping entries that are not numbers, are
                // out of range or are repeated. With four items, "2, 0,x,9,2" gives [2, 0].
                var indices = (valStr ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(part => int.TryParse(part.Trim(), out int index) ? index : -1)
                    .Where(index => index >= 0 && index < vl.ListItems.Count)
                    .Distinct()
                    .ToList();
                // Several indices, or a checklist, set the Selected flags directly, so the order
                // in the string does not matter. In a checklist, an empty or invalid string clears
                // every selection.
                if (indices.Count > 1 || vl.ListMode == GH_ValueListMode.CheckList)
                {
                    for (int i = 0; i < vl.ListItems.Count; i++) vl.ListItems[i].Selected = indices.Contains(i);
                    ExpireFromEngine(vl);
                    return;
                }
                // In single-selection modes, a string with no valid index leaves the list
                // unchanged and unexpired.
                if (indices.Count != 1) return;
                vl.SelectItem(indices[0]);
                ExpireFromEngine(vl);
                return;
            }

            if (type == "color" && obj is GH_ColourSwatch swatch)
            {
                try
                {
                    // Any parse error, whether a malformed colour or an out-of-range component, is
                    // swallowed. The swatch keeps its colour and is not expired.
                    swatch.SwatchColour = ParseColor(valStr);
                    ExpireFromEngine(swatch);
                }
                catch { }
                return;
            }

            if (obj is IGH_Param param)
            {
                bool updated = false;

                if (param is Param_Integer pInt)
                {
                    // The data is cleared before parsing, so a value that does not parse, such as
                    // "3.5", leaves the input empty, and the input is still expired. The integer
                    // is parsed with the current culture, while the number branch below uses the
                    // invariant culture, so "2.5" reads as 2.5 on any system.
                    pInt.PersistentData.Clear();
                    if (int.TryParse(valStr, out int intVal))
                    {
                        pInt.PersistentData.Append(new Grasshopper.Kernel.Types.GH_Integer(intVal));
                    }
                    updated = true;
                }
                else if (param is Param_Number pNum)
                {
                    pNum.PersistentData.Clear();
                    if (double.TryParse(valStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double dVal))
                    {
                        pNum.PersistentData.Append(new Grasshopper.Kernel.Types.GH_Number(dVal));
                    }
                    updated = true;
                }
                else if (param is Param_String pStr)
                {
                    pStr.PersistentData.Clear();
                    pStr.PersistentData.Append(new Grasshopper.Kernel.Types.GH_String(valStr));
                    updated = true;
                }
                else if (param is Param_FilePath pPath)
                {
                    pPath.PersistentData.Clear();
                    pPath.PersistentData.Append(new Grasshopper.Kernel.Types.GH_String(valStr));
                    updated = true;
                }
                else if (param is Param_Colour pCol)
                {
                    // The colour is parsed before the old value is cleared, so a failed parse
                    // leaves the previous colour in place and the input unexpired.
                    try
                    {
                        var colour = new Grasshopper.Kernel.Types.GH_Colour(ParseColor(valStr));
                        pCol.PersistentData.Clear();
                        pCol.PersistentData.Append(colour);
                        updated = true;
                    }
                    catch (Exception ex) { QuickSet.Logger.Log($"Colour '{valStr}' not read, kept the current one: {ex.Message}"); }
                }

                if (updated)
                {
                    ExpireFromEngine(param);
                }
            }
        }

        /// <summary>
        /// Accepts "rgba(r, g, b, a)" with alpha as a fraction; anything else goes to
        /// ColorTranslator.FromHtml. For "rgba(255, 0, 0, 0.5)", alpha is (int)(0.5 × 255) = 127,
        /// giving ARGB 127, 255, 0, 0. Components outside 0–255 make FromArgb throw, and so do
        /// strings FromHtml cannot read. Callers catch these exceptions.
        /// </summary>
        private Color ParseColor(string val)
        {
            if (val.StartsWith("rgba(", StringComparison.OrdinalIgnoreCase))
            {
                string[] parts = val.Substring(5).TrimEnd(')').Split(',');
                if (parts.Length == 4 &&
                    int.TryParse(parts[0], out int r) &&
                    int.TryParse(parts[1], out int g) &&
                    int.TryParse(parts[2], out int b) &&
                    double.TryParse(parts[3], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double a))
                {
                    // Convert alpha 0.0-1.0 to 0-255
                    int alpha = (int)(a * 255);
                    return Color.FromArgb(alpha, r, g, b);
                }
            }
            return System.Drawing.ColorTranslator.FromHtml(val);
        }

        /// <summary>
        /// Falls back to "Geometry" when the id is missing or is not a parameter.
        /// </summary>
        public string GetParamTypeName(Guid paramId)
        {
            var param = _document.Objects.FirstOrDefault(o => o.InstanceGuid == paramId) as IGH_Param;
            return param?.TypeName ?? "Geometry";
        }

        /// <summary>
        /// Name of the hidden parameter this engine creates to carry user-bound geometry.
        /// </summary>
        public const string HiddenFeedParamName = "__QuickSetLinkedGeometryFeed";

        /// <summary>
        /// Sets geometry (referenced only) for a parameter.
        /// </summary>
        public bool SetGeometry(Guid paramId, List<Guid> objectIds)
        {
            // Binds an input to Rhino objects through its hidden feed. The input's own data is
            // cleared, so only the feed's data reaches it, and the tracked list is replaced by the
            // ids given. The result is false if the id is not an input parameter, or if the feed
            // cannot take the geometry.
            var param = _document.Objects.FirstOrDefault(o => o.InstanceGuid == paramId) as IGH_Param;
            if (param == null)
            {
                QuickSet.Logger.Log($"Object {paramId} is not a parameter or not found.");
                return false;
            }

            if (param.Name == HiddenFeedParamName)
            {
                // The hidden feed itself is never bound.
                SourceObjectsByParam.Remove(paramId);
                return false;
            }

            var gooList = new List<Grasshopper.Kernel.Types.IGH_GeometricGoo>();
            // Creates the tracking entry on first use, so inputs bound for the first time start
            // being tracked.
            if (!SourceObjectsByParam.ContainsKey(paramId))
                SourceObjectsByParam[paramId] = new List<Guid>();

            // The ids are copied before the tracked list is cleared. A caller that passes the
            // tracked list itself would otherwise see it emptied before the loop reads it.
            var normalized = objectIds.ToList();
            SourceObjectsByParam[paramId].Clear();

            foreach (var objId in normalized)
            {
                // Every requested id is recorded, including ones that are not found or have no
                // Grasshopper equivalent. The tracked list then matches the request until a
                // failure clears it.
                SourceObjectsByParam[paramId].Add(objId);
                var rhinoObj = RhinoDoc.ActiveDoc.Objects.FindId(objId);
                if (rhinoObj != null)
                {
                    var goo = GH_Convert.ToGeometricGoo(rhinoObj.Geometry);
                    if (goo == null)
                    {
                        // Objects without a Grasshopper geometry equivalent are skipped.
                        QuickSet.Logger.Log($"Object {objId} has no Grasshopper equivalent and was skipped.");
                        continue;
                    }
                    // Each goo is tagged with its Rhino object id, so the feed carries referenced
                    // rather than internalised geometry.
                    goo.ReferenceID = objId;
                    gooList.Add(goo);
                }
            }

            // The watch follows all requested ids, so changes to any of them mark this input
            // stale.
            _watch?.Follow(normalized);

            QuickSet.Logger.Log($"SetGeometry for param {paramId} with {gooList.Count} objects");

            IGH_Param feed = null;
            // An input gets at most one hidden feed. An existing one is reused, and a new one is
            // created only when none is wired.
            foreach (var existing in param.Sources)
            {
                if (existing.Name == HiddenFeedParamName) { feed = existing; break; }
            }
            if (feed == null)
            {
                feed = AttachHiddenFeedParam(_document, param);
                QuickSet.Logger.Log("Created new runtime source param.");
            }

            bool success = true;
            if (gooList.Count > 0)
            {
                success = TryAppendGeometry(feed, gooList, out string errorMsg);
                if (!success)
                {
                    QuickSet.Logger.Log("Error setting geometry: " + errorMsg);
                    // On failure the tracking list is emptied, so the watch's callbacks no longer
                    // map these objects to this input.
                    SourceObjectsByParam[paramId].Clear();
                }
                else
                {
                    QuickSet.Logger.Log("Set persistent data on runtime source param successfully.");
                }
            }
            else
            {
                // Nothing to feed: empty the hidden feed as well as the tracking list.
                ClearParamData(feed);
                SourceObjectsByParam[paramId].Clear();
            }

            // The input itself starts empty so that the feed is what reaches it.
            ClearParamData(param);
            // The feed is expired before the input, both through ExpireFromEngine, so the binding
            // raises no OnExpired and nothing solves until Evaluate.
            ExpireFromEngine(feed);
            ExpireFromEngine(param);

            return success;
        }

        /// <summary>
        /// Creates the hidden source parameter that carries bound geometry into the script.
        /// It is added to the document and wired as a source of the input.
        /// </summary>
        private static Param_Geometry AttachHiddenFeedParam(GH_Document document, IGH_Param inputParam)
        {
            // Hidden keeps the feed's geometry out of the preview, and the fixed nickname lets the
            // name checks elsewhere find it again. The feed is added after WatchForExpiry has run,
            // so its own expiries are not watched.
            var feed = new Param_Geometry
            {
                Name = HiddenFeedParamName,
                NickName = HiddenFeedParamName,
                Description = "Internal: carries linked-object geometry snapshots into this script's canvas.",
                MutableNickName = false,
                Hidden = true,
                Optional = false,
            };
            document.AddObject(feed, false, int.MaxValue);
            inputParam.AddSource(feed);
            return feed;
        }

        /// <summary>
        /// Clears the feed and fills its persistent data with the given geometry. Only a
        /// Param_Geometry is accepted. Any other parameter, or an exception while appending, yields
        /// false and an error message instead of throwing.
        /// </summary>
        private static bool TryAppendGeometry(IGH_Param param, IEnumerable<Grasshopper.Kernel.Types.IGH_GeometricGoo> values, out string error)
        {
            error = string.Empty;
            ClearParamData(param);

            try
            {
                if (param is Param_Geometry pGeom)
                {
                    pGeom.PersistentData.Clear();
                    foreach (var val in values) pGeom.PersistentData.Append(val);
                    return true;
                }
                else
                {
                    error = "The geometry feed parameter is missing.";
                    return false;
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Clears volatile data and runtime messages and returns the parameter to the blank phase.
        /// Persistent data is also cleared, through reflection, but only on types that have
        /// Script_ClearPersistentData; other types keep theirs.
        /// </summary>
        private static void ClearParamData(IGH_Param param)
        {
            param.ClearData();
            param.ClearRuntimeMessages();
            param.Phase = GH_SolutionPhase.Blank;

            // Also perform Script_ClearPersistentData if possible via reflection
            var method = param.GetType().GetMethod("Script_ClearPersistentData", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (method is not null) method.Invoke(param, new object[0]);
        }

        /// <summary>
        /// Raised after the definition has finished solving, with the solve time in milliseconds.
        /// </summary>
        public event Action<long> OnSolutionEvaluated;

        /// <summary>
        /// Raised with the output panels serialized as JSON.
        /// </summary>
        public event Action<string> OnOutputPanelsUpdated;

        /// <summary>
        /// Runs a solution inline.
        /// </summary>
        public void Evaluate()
        {
            // Set before the solve, so expiries the solve itself raises are not reported as
            // outside changes. The finally block resets it even if NewSolution throws, and in that
            // case CollectResults does not run.
            IsEvaluating = true;
            try
            {
                QuickSet.Logger.Log("Evaluate called. Running NewSolution...");
                var timer = Stopwatch.StartNew();
                
                // Passing false does not expire every object first, so only the objects already
                // expired by the setters are recomputed.
                _document.NewSolution(false, GH_SolutionMode.Silent);
                
                timer.Stop();
                QuickSet.Logger.Log($"Solution completed in {timer.ElapsedMilliseconds} ms.");
                // Raised while IsEvaluating is still true, so expiries caused by handlers are
                // ignored too.
                OnSolutionEvaluated?.Invoke(timer.ElapsedMilliseconds);
            }
            finally
            {
                IsEvaluating = false;
            }
        
            CollectResults();
        }

        /// <summary>
        /// Prepares the outputs from the parsed script.
        /// </summary>
        public void CollectResults()
        {
            // Collect output panels
            var panelsList = new List<object>();
            // Only panels from the objects returned for the "Outputs" group are collected. Other
            // object kinds in the group are passed over.
            var outputPanels = ScriptParser.GetSortedGroupObjects(_document, "Outputs");
            
            if (outputPanels.Count > 0)
            {
                QuickSet.Logger.Verbose($"Outputs groups found with {outputPanels.Count} objects.");
                foreach (var obj in outputPanels)
                {
                    QuickSet.Logger.Verbose("Outputs group object: " + obj.GetType().FullName + " | NickName: " + obj.NickName);
                    if (obj is GH_Panel panel)
                    {
                        // Merge all data branches into a single lines list
                        var lines = new List<string>();
                        // Text typed into the panel wins unless it is empty or the placeholder.
                        // Otherwise each item of the panel's incoming data becomes one line, so a
                        // wired panel reports what it receives.
                        if (!string.IsNullOrEmpty(panel.UserText) && panel.UserText != "Double click to edit panel content…")
                        {
                            lines.Add(panel.UserText);
                        }
                        else
                        {
                            foreach (var goo in panel.VolatileData.AllData(true))
                            {
                                if (goo != null) lines.Add(goo.ToString());
                            }
                        }

                        int? index;
                        bool isNumbered, hasTitleControl;
                        // Only the cleaned name is used here. An empty result falls back to
                        // "Panel".
                        string cleanName = ScriptParser.CleanNickName(panel.NickName, out index, out isNumbered, out hasTitleControl);
                        if (string.IsNullOrEmpty(cleanName)) cleanName = "Panel";

                        // Serialized with property names id, name and lines, for example
                        // [{"id":"…","name":"Area","lines":["12.5"]}].
                        panelsList.Add(new { 
                            id = panel.InstanceGuid.ToString(),
                            name = cleanName,
                            lines 
                        });
                    }
                }
            }

            // When the group holds no panels, or nobody listens, no event is raised and listeners
            // keep their previous output. Serialization errors are logged, not thrown.
            if (panelsList.Count > 0 && OnOutputPanelsUpdated != null)
            {
                try
                {
                    string json = JsonSerializer.Serialize(panelsList);
                    OnOutputPanelsUpdated.Invoke(json);
                }
                catch (Exception ex)
                {
                    QuickSet.Logger.Log("Error serializing panels: " + ex.Message);
                }
            }

            foreach (var obj in _document.Objects)
            {
                if (obj is IGH_ActiveObject activeObj)
                {
                    // Errors go to the normal log and warnings only to the verbose log. An object
                    // at error level has its warnings logged as well.
                    if (activeObj.RuntimeMessageLevel == GH_RuntimeMessageLevel.Error || activeObj.RuntimeMessageLevel == GH_RuntimeMessageLevel.Warning)
                    {
                        var errors = activeObj.RuntimeMessages(GH_RuntimeMessageLevel.Error);
                        foreach (var e in errors) QuickSet.Logger.Log("[Error] " + activeObj.NickName + ": " + e);
                        
                        var warnings = activeObj.RuntimeMessages(GH_RuntimeMessageLevel.Warning);
                        foreach (var w in warnings) QuickSet.Logger.Verbose("[Warning] " + activeObj.NickName + ": " + w);
                    }
                }
            }
        }

        /// <summary>
        /// Gets Rhino GeometryBase outputs.
        /// </summary>
        public List<(Rhino.Geometry.GeometryBase geometry, string name, Rhino.Display.DisplayMaterial material, Guid instanceId)> GetOutputGeometry()
        {
            QuickSet.Logger.Verbose("GetOutputGeometry called.");
            // Each entry carries the geometry, a display name, an optional material and the
            // instance id of the object that produced it.
            var results = new List<(Rhino.Geometry.GeometryBase geometry, string name, Rhino.Display.DisplayMaterial material, Guid instanceId)>();
            
            var outputParams = new List<IGH_Param>();
            var previewComponents = new List<GH_CustomPreviewComponent>();
            // Output parameters and custom preview components are taken from the "Outputs" group.
            // Other objects in the group are ignored.
            foreach (var obj in ScriptParser.GetSortedGroupObjects(_document, "Outputs"))
            {
                if (obj is IGH_Param param)
                {
                    outputParams.Add(param);
                }
                else if (obj is GH_CustomPreviewComponent preview)
                {
                    previewComponents.Add(preview);
                }
            }

            // Fallback: Look for components named GeomOut or GeoOut if not in Outputs group
            foreach (var outParam in _document.Objects.OfType<IGH_Param>().Where(p => 
                string.Equals(p.NickName, "GeomOut", StringComparison.OrdinalIgnoreCase) || 
                string.Equals(p.NickName, "GeoOut", StringComparison.OrdinalIgnoreCase)))
            {
                // The nickname match ignores case, so "geomout" qualifies too. A parameter already
                // taken from the group is not listed twice.
                if (!outputParams.Contains(outParam))
                    outputParams.Add(outParam);
            }

            QuickSet.Logger.Verbose($"Found {outputParams.Count} output parameters and {previewComponents.Count} custom previews.");

            foreach (var param in outputParams)
            {
                int i = 0;
                string paramName = string.IsNullOrWhiteSpace(param.NickName) ? "Geometry" : param.NickName;
                foreach (var goo in param.VolatileData.AllData(true))
                {
                    // Items that do not cast to GeometryBase are skipped silently. Plain
                    // parameters carry no material, so the entry's material is null.
                    if (goo != null && goo.CastTo<Rhino.Geometry.GeometryBase>(out Rhino.Geometry.GeometryBase geom) && geom != null)
                    {
                        results.Add((PreparePreviewGeometry(geom), paramName, null, param.InstanceGuid));
                        i++;
                    }
                }
                QuickSet.Logger.Verbose($"Param {paramName} output {i} geometries.");
            }

            foreach (var preview in previewComponents)
            {
                // A hidden preview component, or one with no display items, contributes nothing.
                if (preview.Hidden || preview.DisplayItems == null) continue;

                string paramName = string.IsNullOrWhiteSpace(preview.NickName) ? "CustomPreview" : preview.NickName;
                int i = 0;
                foreach (var item in preview.DisplayItems)
                {
                    if (item.Geometry is IGH_Goo goo
                        && goo.CastTo<Rhino.Geometry.GeometryBase>(out Rhino.Geometry.GeometryBase geom)
                        && geom != null)
                    {
                        // The material comes from the item's shader, so the authored preview
                        // colour travels with the geometry.
                        var material = new Rhino.Display.DisplayMaterial(item.Shader);
                        results.Add((PreparePreviewGeometry(geom), paramName, material, preview.InstanceGuid));
                        i++;
                    }
                }
                QuickSet.Logger.Verbose($"Custom Preview {paramName} output {i} authored preview items.");
            }

            return results;
        }

        /// <summary>
        /// Returns a duplicate, so the caller can change it without touching the solution's data. A
        /// mesh gets its face and vertex normals computed when their counts do not match its faces
        /// and vertices; a mesh with 8 vertices and no normals gets 8 new ones. The mesh is then
        /// compacted.
        /// </summary>
        private static Rhino.Geometry.GeometryBase PreparePreviewGeometry(Rhino.Geometry.GeometryBase geometry)
        {
            var preview = geometry.Duplicate();
            if (preview is Rhino.Geometry.Mesh mesh)
            {
                if (mesh.FaceNormals.Count != mesh.Faces.Count) mesh.FaceNormals.ComputeFaceNormals();
                if (mesh.Normals.Count != mesh.Vertices.Count) mesh.Normals.ComputeNormals();
                mesh.Compact();
            }
            return preview;
        }

        /// <summary>
        /// Unsubscribes the same objects WatchForExpiry subscribed before the document is disposed,
        /// then stops and releases the object watch.
        /// </summary>
        public void Dispose()
        {
            if (_document != null)
            {
                foreach (var obj in _document.Objects) obj.SolutionExpired -= OnObjectSolutionExpired;
            }
            _watch?.Dispose();
            _watch = null;
            _document?.Dispose();
        }
    }
}
