/*
 * Cuts one surface into an inset interior and up to eight border patches around it. The U and V
 * reductions are lengths measured along the isocurves that run along the U-start and V-start
 * edges. These lengths are turned into parameters on those curves, and the parameters are then
 * used directly as surface parameter intervals. The interior and each patch are separate trims of
 * the original surface. When asked, the patches are joined into one Brep.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;

namespace QuickSet.Components;

public sealed class ReduceSurfaceByDistanceComponent : QuickSetComponent
{
    public ReduceSurfaceByDistanceComponent()
        : base("Reduce Surface by Distance", "ReduceD", "Returns a reduced interior and eight rectangular frame patches, with optional Brep joining.", "QuickSet", "Division")
    {
    }

    public override Guid ComponentGuid => new Guid("D51A9B34-7E68-4C02-88F5-3A0E6C97D42B");

    public override GH_Exposure Exposure => GH_Exposure.primary;

    protected override System.Drawing.Bitmap Icon => Icons.Load("ReduceSurfaceByDistance");

    protected override void RegisterInputParams(GH_InputParamManager manager)
    {
        manager.AddSurfaceParameter("Surface", "S", "Surface to inset.", GH_ParamAccess.item);
        manager.AddNumberParameter("ReductionU", "RU", "How far to come in from each U edge.", GH_ParamAccess.item, 0.0);
        manager.AddNumberParameter("ReductionV", "RV", "How far to come in from each V edge.", GH_ParamAccess.item, 0.0);
        manager.AddBooleanParameter("CreateBrep", "J", "Join the eight frame patches into one Brep.", GH_ParamAccess.item, false);
        // Reductions default to zero and joining defaults to off, so only the surface must be
        // supplied.
        manager[1].Optional = true;
        manager[2].Optional = true;
        manager[3].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager manager)
    {
        manager.AddSurfaceParameter("Surface", "S", "The inset interior.", GH_ParamAccess.item);
        manager.AddSurfaceParameter("Frame", "F", "The eight border patches: four sides, then four corners.", GH_ParamAccess.list);
        manager.AddBrepParameter("FrameBrep", "B", "The border joined into one Brep, when asked for.", GH_ParamAccess.item);
    }

    protected override void SolveQuickSetInstance(IGH_DataAccess DA)
    {
        Surface surface = null;
        if (!DA.GetData(0, ref surface) || surface == null)
        {
            return;
        }

        var reductionU = 0.0;
        var reductionV = 0.0;
        var createBrep = false;
        DA.GetData(1, ref reductionU);
        DA.GetData(2, ref reductionV);
        DA.GetData(3, ref createBrep);

        // Unlike the other components, zero is accepted here: a zero reduction leaves that
        // direction at its full domain.
        if (!IsNonNegativeFinite(reductionU) || !IsNonNegativeFinite(reductionV))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Reduction U and Reduction V must be zero or greater");

            return;
        }

        var domainU = surface.Domain(0);
        var domainV = surface.Domain(1);
        // uIso runs in the U direction along the V-start edge, and vIso runs in the V direction
        // along the U-start edge. Each reduction is measured on its curve only.
        var uIso = surface.IsoCurve(0, domainV.T0);
        var vIso = surface.IsoCurve(1, domainU.T0);

        // For example, a U isocurve 10 long with a reduction of 2 gives the parameters at arc
        // lengths 2 and 8. A reduction of 5 fails, because 10 <= 2 * 5.
        if (!TryReduce(uIso, domainU, reductionU, out var reducedU)
         || !TryReduce(vIso, domainV, reductionV, out var reducedV))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Reduction exceeds the surface dimensions");

            return;
        }

        var reduced = surface.Trim(reducedU, reducedV);
        if (reduced == null)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to create the reduced surface");

            return;
        }

        // The order is: the U-start and U-end sides, then the V-end and V-start sides, then the
        // corners (U-start/V-end, U-end/V-end, U-start/V-start, U-end/V-start). Zero-width strips
        // are skipped, so with RU = 0 only the two V sides remain.
        var frame = new List<Surface>(8);
        AddFrame(frame, surface, new Interval(domainU.T0, reducedU.T0), reducedV);
        AddFrame(frame, surface, new Interval(reducedU.T1, domainU.T1), reducedV);
        AddFrame(frame, surface, reducedU, new Interval(reducedV.T1, domainV.T1));
        AddFrame(frame, surface, reducedU, new Interval(domainV.T0, reducedV.T0));
        AddFrame(frame, surface, new Interval(domainU.T0, reducedU.T0), new Interval(reducedV.T1, domainV.T1));
        AddFrame(frame, surface, new Interval(reducedU.T1, domainU.T1), new Interval(reducedV.T1, domainV.T1));
        AddFrame(frame, surface, new Interval(domainU.T0, reducedU.T0), new Interval(domainV.T0, reducedV.T0));
        AddFrame(frame, surface, new Interval(reducedU.T1, domainU.T1), new Interval(domainV.T0, reducedV.T0));

        DA.SetData(0, reduced);
        DA.SetDataList(1, frame);
        if (createBrep)
        {
            // FrameBrep is set to null when joining does not give exactly one piece.
            DA.SetData(2, JoinFrames(frame));
        }
    }

    private static Brep JoinFrames(List<Surface> frames)
    {
        // The list is empty when both reductions are zero, since every strip then has zero width.
        if (frames.Count == 0)
        {
            return null;
        }

        var pieces = new List<Brep>(frames.Count);

        foreach (var frame in frames)
        {
            var piece = Brep.CreateFromSurface(frame);

            if (piece != null)
            {
                pieces.Add(piece);
            }
        }

        if (pieces.Count == 0)
        {
            return null;
        }

        var tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
        var joined = Brep.JoinBreps(pieces, tolerance);

        // Several disjoint joined pieces are reported as null rather than as a partial result.
        return joined != null && joined.Length == 1 ? joined[0] : null;
    }

    private static void AddFrame(List<Surface> frames, Surface source, Interval domainU, Interval domainV)
    {
        // Coincident isocurves can reduce to a degenerate interval. Skip those patches rather than asking Rhino to manufacture a singular Brep.
        if (!domainU.IsIncreasing || !domainV.IsIncreasing)
        {
            return;
        }

        var frame = source.Trim(domainU, domainV);

        if (frame != null)
        {
            frames.Add(frame);
        }
    }

    private static bool TryReduce(Curve curve, Interval domain, double reduction, out Interval reduced)
    {
        // reduced stays Unset whenever the method returns false.
        reduced = Interval.Unset;

        if (curve == null)
        {
            return false;
        }

        var length = curve.GetLength();

        if (length <= 2.0 * reduction)
        {
            return false;
        }

        // A zero reduction returns the given domain as is, with no length-to-parameter conversion.
        if (reduction == 0.0)
        {
            reduced = domain;

            return true;
        }

        // LengthParameter maps an arc length from the start of the curve domain to a parameter.
        // The two calls give the cut points at `reduction` and at `length - reduction`.
        if (!curve.LengthParameter(reduction, out var start, curve.Domain)
         || !curve.LengthParameter(length - reduction, out var end, curve.Domain))
        {
            return false;
        }

        reduced = new Interval(start, end);

        // Orientation or periodic wrap-around can put the end before the start, which is not a valid reduced parameter interval.
        return reduced.IsIncreasing;
    }

    /// <summary>
    /// NaN already fails `&gt;= 0.0`, so the extra checks mainly reject positive infinity.
    /// </summary>
    private static bool IsNonNegativeFinite(double value)
    {
        return value >= 0.0 && !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
