/*
 * Offsets a list of Breps in parallel and gathers every piece into one flat output list.
 * SolveQuickSetInstance reads and checks the inputs, then Parallel.For runs OffsetItem on each
 * item. Each worker writes only its own slot of the offsetResults and status arrays, so no locking
 * is needed. OffsetItem first passes the Brep through Normalize, then calls Brep.CreateOffsetBrep
 * and turns the shape of the result into an OffsetStatus. After the loop, the statuses become at
 * most three warnings, and AddRange drops null pieces while flattening.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Rhino;
using Rhino.Geometry;

namespace QuickSet.Components;

public sealed class OffsetSurfaceComponent : QuickSetComponent
{
    public OffsetSurfaceComponent()
        : base(
            "Offset Surface",
            "Offset",
            "Offsets surfaces or polysurfaces with Rhino's native offset, spread over workers.",
            "QuickSet",
            "Thickness")
    {
    }

    public override Guid ComponentGuid => new Guid("E6C3187A-49B5-4F2D-A071-8B5D3E02C96F");
    public override GH_Exposure Exposure => GH_Exposure.primary;

    protected override System.Drawing.Bitmap Icon => Icons.Load("OffsetSurface");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddBrepParameter("Surface", "S", "Surfaces or polysurfaces to offset.", GH_ParamAccess.list);
        pManager.AddNumberParameter("Distance", "D", "How far to offset. Negative offsets the other way.", GH_ParamAccess.item, 1.0);
        pManager.AddBooleanParameter("Solid", "So", "Close the offset into a solid.", GH_ParamAccess.item, false);
        pManager.AddBooleanParameter("SharpCorners", "C", "Keep corners sharp rather than rounding them.", GH_ParamAccess.item, true);
        pManager.AddIntegerParameter("Workers", "W", "How many to offset at once. Zero chooses for you.", GH_ParamAccess.item, 0);
        // Inputs 1 to 4 are optional, so only the Surface list must be connected.
        for (int i = 1; i <= 4; i++)
        {
            pManager[i].Optional = true;
        }
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddBrepParameter("Offset", "O", "The offset surfaces.", GH_ParamAccess.list);
    }

    protected override void SolveQuickSetInstance(IGH_DataAccess DA)
    {
        var surfaces = new List<Brep?>();
        if (!DA.GetDataList(0, surfaces))
        {
            return;
        }

        double distance = 1.0;
        bool solid = false;
        bool sharpCorners = true;
        int requestedWorkers = 0;
        DA.GetData(1, ref distance);
        DA.GetData(2, ref solid);
        DA.GetData(3, ref sharpCorners);
        DA.GetData(4, ref requestedWorkers);

        // Zero, NaN and infinite distances end the solve before any offset is tried, which leaves
        // the output unset.
        if (distance == 0.0 || double.IsNaN(distance) || double.IsInfinity(distance))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Distance must be a non-zero number");
            return;
        }

        // Falls back to 0.001 when no Rhino document is open.
        double tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
        // Zero or a negative value gives min(4, cores), and a positive request is capped at the
        // core count. With 8 cores, 0 gives 4, 2 gives 2 and 16 gives 8.
        int workerCount = requestedWorkers <= 0
            ? Math.Min(4, Environment.ProcessorCount)
            : Math.Min(requestedWorkers, Environment.ProcessorCount);
        int count = surfaces.Count;
        var offsetResults = new Brep[count][];
        var status = new OffsetStatus[count];

        Parallel.For(
            0,
            count,
            new ParallelOptions { MaxDegreeOfParallelism = workerCount },
            i =>
            {
                // An exception from one item marks only that slot Failed, so the other items still
                // finish.
                try
                {
                    offsetResults[i] = OffsetItem(surfaces[i], distance, solid, sharpCorners, tolerance, out status[i])!;
                }
                catch
                {
                    offsetResults[i] = null!;
                    status[i] = OffsetStatus.Failed;
                }
            });

        var results = new List<Brep>();
        bool anyFailed = false;
        bool anyNotSolid = false;
        bool anyNotJoined = false;
        for (int i = 0; i < count; i++)
        {
            // A null input came back as null with status Ok, so it is skipped without a warning.
            // The output therefore does not line up index for index with the input.
            if (surfaces[i] == null)
            {
                continue;
            }

            switch (status[i])
            {
                case OffsetStatus.Failed:
                    anyFailed = true;
                    break;
                case OffsetStatus.NotSolid:
                    anyNotSolid = true;
                    break;
                case OffsetStatus.NotJoined:
                    anyNotJoined = true;
                    break;
            }

            // Failed items add nothing here because their result is null. NotSolid and NotJoined
            // items still add their pieces.
            AddRange(results, offsetResults[i]);
        }

        if (anyFailed)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "One or more surfaces could not be offset at this distance");
        }
        if (anyNotSolid)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "One or more offsets did not close into a solid");
        }
        if (anyNotJoined)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "One or more offsets could not be joined into one Brep");
        }

        DA.SetDataList(0, results);
    }

    /// <summary>
    /// Returns null with status Ok for a null source, and null with status Failed when the offset
    /// gives nothing. A single result is returned as is, marked NotSolid if a solid was asked for
    /// and not made. Several results are flattened together with the dimensionBreps and rails
    /// outputs and marked NotJoined.
    /// </summary>
    private static Brep[]? OffsetItem(Brep? source, double distance, bool solid, bool sharpCorners, double tolerance, out OffsetStatus status)
    {
        status = OffsetStatus.Ok;
        if (source is null)
        {
            return null;
        }
        source = Normalize(source);

        Brep[] offsets = Brep.CreateOffsetBrep(source, distance, solid, sharpCorners, tolerance, out Brep[] dimensionBreps, out Brep[] rails)!;
        if (offsets == null! || offsets.Length == 0)
        {
            status = OffsetStatus.Failed;
            return null;
        }

        if (offsets.Length == 1 && offsets[0] != null!)
        {
            if (solid && !offsets[0].IsSolid)
            {
                status = OffsetStatus.NotSolid;
            }

            return offsets;
        }

        var compacted = new List<Brep>();
        AddRange(compacted, offsets);
        AddRange(compacted, dimensionBreps);
        AddRange(compacted, rails);
        status = OffsetStatus.NotJoined;
        return compacted.ToArray();
    }

    /// <summary>
    /// A one-face Brep whose face reports IsSurface is rebuilt from a copy of its underlying
    /// surface. Any other shape, or a copy or rebuild that comes back null or invalid, returns the
    /// input unchanged.
    /// </summary>
    private static Brep Normalize(Brep source)
    {
        if (source.Faces.Count != 1 || !source.Faces[0].IsSurface)
        {
            return source;
        }

        Surface? underlying = source.Faces[0].DuplicateSurface();
        if (underlying == null!)
        {
            return source;
        }

        Brep normalized = Brep.CreateFromSurface(underlying);
        return normalized != null! && normalized.IsValid ? normalized : source;
    }

    /// <summary>
    /// Appends the non-null entries of items; a null array adds nothing.
    /// </summary>
    private static void AddRange(List<Brep> into, Brep[]? items)
    {
        if (items is null)
        {
            return;
        }

        foreach (Brep item in items)
        {
            if (item != null!)
            {
                into.Add(item);
            }
        }
    }

    /// <summary>
    /// Outcome for each item. Only Failed, NotSolid and NotJoined raise warnings, and each one at
    /// most once per solve.
    /// </summary>
    private enum OffsetStatus
    {
        Ok,
        Failed,
        NotSolid,
        NotJoined
    }
}
