/*
 * Decides which input-tagged objects of the active Grasshopper document the panel should show and
 * posts that list to the web view. ComputeInputVisibilityStates gathers objects in the "Outputs",
 * "Inputs" and "Settings" groups. It hides an input in two cases. The first is when a
 * breadth-first walk (CanReachAny) from it reaches no live output. The second is when every such
 * route passes through objects that BuildEmptyCuts found blocked by empty data. Both walks expand
 * through GetReachableOutputParams, so a stream gate forwards only through the output its selector
 * picks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
    /// For a stream gate, only the output chosen by the second input is followed. With three
    /// outputs and a selected index of 1, just Output[1] is returned. An index of -1 or 3 yields
    /// nothing, so any walk stops at the gate. Non-components and other components return every
    /// output from GetOutputParams.
    /// </summary>
    private static IEnumerable<IGH_Param> GetReachableOutputParams(IGH_DocumentObject obj)
    {
        if (obj is not IGH_Component component)
            return GetOutputParams(obj);

        if (IsStreamGate(obj))
        {
            // A gate without its selector input has no defined route, so it passes nothing on.
            if (component.Params.Input.Count < 2)
                return Enumerable.Empty<IGH_Param>();

            var selected = GetSelectedGateIndex(component.Params.Input[1]);
            return selected < 0 || selected >= component.Params.Output.Count
                ? Enumerable.Empty<IGH_Param>()
                : new[] { component.Params.Output[selected] };
        }

        return GetOutputParams(obj);
    }

    /// <summary>
    /// Breadth-first search along wires that returns true on reaching any object in targetIds other
    /// than start. Objects in blockedIds are never entered, so passing them asks whether a route
    /// exists that avoids them. The visited set, keyed by InstanceGuid, stops cycles and converging
    /// wires from being walked twice.
    /// </summary>
    private static bool CanReachAny(
        IGH_DocumentObject start,
        HashSet<Guid> targetIds,
        HashSet<Guid>? blockedIds = null)
    {
        var queue = new Queue<IGH_DocumentObject>();
        var visited = new HashSet<Guid>();
        queue.Enqueue(start);
        visited.Add(start.InstanceGuid);

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            // start is marked visited before the loop and is never enqueued again, so an input
            // that is itself a target never counts as reaching one.
            if (!ReferenceEquals(current, start) && targetIds.Contains(current.InstanceGuid))
                return true;

            foreach (var output in GetReachableOutputParams(current))
            {
                foreach (var recipient in output.Recipients)
                {
                    var next = GetParamOwner(recipient);
                    // Recipients without an owning document object, or ones the router check
                    // rejects, end that branch.
                    if (next == null || !CanEnterStreamRouter(next, recipient))
                        continue;
                    if (blockedIds?.Contains(next.InstanceGuid) == true)
                        continue;
                    if (visited.Add(next.InstanceGuid))
                        queue.Enqueue(next);
                }
            }
        }

        return false;
    }

    /// <summary>
    /// For each output parameter holding empty data, walks downstream to collect objects that would
    /// also produce nothing. The walk stops at output-tagged objects, at objects that still have
    /// some non-empty output, and at routers the recipient cannot enter. Each source yields one
    /// EmptyCut holding its owner and the blocked objects, and cuts that block nothing are dropped.
    /// </summary>
    private static List<EmptyCut> BuildEmptyCuts(
        GH_Document document,
        HashSet<Guid> outputObjectIds)
    {
        var cuts = new List<EmptyCut>();

        foreach (var source in document.Objects)
        foreach (var output in GetOutputParams(source))
        {
            if (!IsEmptyData(output))
                continue;
            // An unwired empty output can block nothing downstream, so it is skipped unless its
            // owner is output-tagged.
            if (output.Recipients.Count == 0 && !outputObjectIds.Contains(source.InstanceGuid))
                continue;

            var cut = new EmptyCut { Owner = source };
            var queue = new Queue<IGH_Param>();
            queue.Enqueue(output);

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                foreach (var recipient in current.Recipients)
                {
                    var downstream = GetParamOwner(recipient);
                    if (downstream == null || outputObjectIds.Contains(downstream.InstanceGuid))
                        continue;
                    // Stream Filter passes through only its selected branch. Fixed-arity
                    // components still behave conservatively as one cut.
                    if (!CanEnterStreamRouter(downstream, recipient))
                        continue;
                    if (HasNonEmptyOutput(downstream))
                        continue;
                    // Add returns false when another path already blocked this object, so its
                    // outputs are not queued again; this also ends cycles.
                    if (!cut.BlockedObjectIds.Add(downstream.InstanceGuid))
                        continue;

                    foreach (var downstreamOutput in GetReachableOutputParams(downstream))
                        queue.Enqueue(downstreamOutput);
                }
            }

            if (cut.BlockedObjectIds.Count > 0)
                cuts.Add(cut);
        }

        return cuts;
    }

    /// <summary>
    /// Returns one state per input- or settings-tagged object that still resolves. The list is
    /// empty when there is no engine or either tag group is empty. Objects that fail
    /// IsAutoHideCandidate always stay visible.
    /// </summary>
    private List<InputVisibilityState> ComputeInputVisibilityStates()
    {
        var states = new List<InputVisibilityState>();
        if (_engine == null)
            return states;

        var document = _engine.Document;
        var outputTaggedIds = ScriptParser.GetGroupObjectIds(document, "Outputs");
        var inputTaggedIds = ScriptParser.GetGroupObjectIds(document, "Inputs");
        inputTaggedIds.UnionWith(ScriptParser.GetGroupObjectIds(document, "Settings"));
        if (outputTaggedIds.Count == 0 || inputTaggedIds.Count == 0)
            return states;

        // Only output-tagged objects that resolve and pass IsLiveOutputTarget count as
        // destinations. BuildEmptyCuts instead receives every output-tagged id, so its walk stops
        // at all of them.
        var liveOutputIds = outputTaggedIds
            .Select(id => document.FindObject(id, true))
            .Where(obj => obj != null && IsLiveOutputTarget(obj!))
            .Select(obj => obj!.InstanceGuid)
            .ToHashSet();

        // A Filter/Gate contributes live objects. Empty subtrees only block objects
        // that have no other route to an output, so inactive alternatives disappear
        // while inputs still feeding nonempty data stay visible.
        var emptyCuts = BuildEmptyCuts(document, outputTaggedIds);
        var blockedIds = emptyCuts.SelectMany(cut => cut.BlockedObjectIds).ToHashSet();

        foreach (var inputId in inputTaggedIds)
        {
            var obj = document.FindObject(inputId, true);
            if (obj == null)
                continue;

            var isVisible = true;
            var reason = "visible";

            if (IsAutoHideCandidate(obj))
            {
                // The second rule hides an input when no route to a live output avoids blocked
                // objects, unless every cut whose blocked set it can reach is owned by the input
                // itself or by an object it reaches. Example: input A reaches output O only
                // through B, and B is blocked by a cut owned by C. If A cannot reach C, A is
                // hidden as "blocked_by_empty_data". If A feeds C, A stays visible.
                if (!CanReachAny(obj, liveOutputIds))
                {
                    isVisible = false;
                    reason = "does_not_reach_live_outputs";
                }
                else if (!CanReachAny(obj, liveOutputIds, blockedIds) &&
                         !emptyCuts.Where(cut => cut.BlockedObjectIds.Any(blockedId =>
                             CanReachAny(obj, new HashSet<Guid> { blockedId })))
                             .All(cut => cut.Owner.InstanceGuid == obj.InstanceGuid || CanReachAny(
                                 obj,
                                 new HashSet<Guid> { cut.Owner.InstanceGuid })))
                {
                    isVisible = false;
                    reason = "blocked_by_empty_data";
                }
            }

            states.Add(new InputVisibilityState
            {
                Id = obj.InstanceGuid.ToString(),
                IsVisible = isVisible,
                Reason = reason,
            });
        }

        return states;
    }

    /// <summary>
    /// JavaScriptStringEncode escapes the JSON so it fits inside the single-quoted literal given to
    /// JSON.parse. Any exception while computing or posting is logged, not thrown.
    /// </summary>
    private void SendInputVisibilityState()
    {
        if (_engine == null)
            return;

        try
        {
            var payload = JsonSerializer.Serialize(ComputeInputVisibilityStates());
            _webView.ExecuteScriptAsync(
                "window.postMessage({ type: 'INPUT_VISIBILITY_UPDATED', payload: JSON.parse('" +
                System.Web.HttpUtility.JavaScriptStringEncode(payload) +
                "') }, '*');");
        }
        catch (Exception ex)
        {
            Logger.Log($"Input visibility update failed: {ex}");
        }
    }
}
