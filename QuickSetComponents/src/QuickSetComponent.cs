/*
 * Base class for the plugin's components. It gates every solve behind the release policy and an
 * access check, and it re-solves all live instances when either requirement changes. Instances are
 * tracked through weak references in one shared list. Change events are marshalled onto the UI
 * thread, where every instance placed in a document is expired and one new solution is scheduled
 * per document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino;
using QuickSet.Runtime;

namespace QuickSet.Components;

public abstract class QuickSetComponent : GH_Component
{
    /// <summary>
    /// Held as weak references so the list does not keep removed components alive. Dead entries are
    /// pruned on each invalidation.
    /// </summary>
    private static readonly List<WeakReference<QuickSetComponent>> Instances = new();

    static QuickSetComponent()
    {
        ComponentReleasePolicy.RequirementChanged += InvalidateInstances;
        AccessPass.Changed += InvalidateInstances;
    }

    private static void InvalidateInstances()
    {
        RhinoApp.InvokeOnUiThread(() =>
        {
            var live = new List<QuickSetComponent>();
            lock (Instances)
            {
                Instances.RemoveAll(reference => !reference.TryGetTarget(out _));
                foreach (var reference in Instances)
                    if (reference.TryGetTarget(out var component))
                        live.Add(component);
            }

            foreach (var document in live.Where(c => c.OnPingDocument() is not null).GroupBy(c => c.OnPingDocument()!))
            {
                // Each component is expired without recomputing. The single solution scheduled
                // afterwards then recomputes them all together.
                foreach (var component in document) component.ExpireSolution(false);
                document.Key.ScheduleSolution(1, _ => { });
            }
            RhinoDoc.ActiveDoc?.Views.Redraw();
        });
    }

    protected QuickSetComponent(string name,
        string nickname, string description, string category, string subcategory) :
        base(name, nickname, description, category, subcategory)
    {
        lock (Instances) Instances.Add(new WeakReference<QuickSetComponent>(this));
        // Each new instance may start a background policy fetch, subject to its five-minute
        // throttle.
        ComponentReleasePolicy.RefreshIfNeeded();
    }

    public sealed override void CollectData()
    {
        base.CollectData();
        // The check also runs here, so the error is attached during data collection and not only
        // when an iteration is solved.
        CheckAccess();
    }

    private bool CheckAccess()
    {
        ComponentReleasePolicy.RefreshIfNeeded();
        var required = ComponentReleasePolicy.RequiredUpdate;
        if (required is not null)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                $"Update QuickSet to {required} or newer using Rhino Package Manager. This installed release is no longer supported.");
            return false;
        }

        if (!AccessPass.CanCompute(out var reason))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, reason);
            return false;
        }

        return true;
    }

    protected sealed override void SolveInstance(IGH_DataAccess data)
    {
        if (CheckAccess()) SolveQuickSetInstance(data);
    }

    protected abstract void SolveQuickSetInstance(IGH_DataAccess data);
}
