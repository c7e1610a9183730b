/*
 * Thickens each input Brep into a solid with one of two Rhino offsets, chosen by face count. A
 * one-face Brep goes through Brep.CreateFromOffsetFace with bothSides false and createSolid true.
 * Any other Brep goes through Brep.CreateOffsetBrep, and every non-null piece it returns is passed
 * on. One warning covers every item that yields no solid.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;

namespace QuickSet.Components;

public sealed class OffsetSurfaceSolidComponent : QuickSetComponent
{
    public OffsetSurfaceSolidComponent()
        : base(
            "Offset Surface Solid",
            "OffsetSolid",
            "Uses Rhino's native solid offset for both single surfaces and multi-face Breps.",
            "QuickSet",
            "Thickness")
    {
    }

    public override Guid ComponentGuid => new Guid("8E5F1B67-4A93-42D8-B6C0-3D79E28A5F14");
    public override GH_Exposure Exposure => GH_Exposure.primary;

    protected override System.Drawing.Bitmap Icon => Icons.Load("OffsetSurfaceSolid");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddBrepParameter("Surface", "S", "Surfaces or polysurfaces to thicken.", GH_ParamAccess.list);
        pManager.AddNumberParameter("Distance", "D", "How far to offset. Negative offsets the other way.", GH_ParamAccess.item, 1.0);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddBrepParameter("Brep", "B", "The resulting solids.", GH_ParamAccess.list);
    }

    protected override void SolveQuickSetInstance(IGH_DataAccess DA)
    {
        var surfaces = new List<Brep?>();
        if (!DA.GetDataList(0, surfaces))
        {
            return;
        }

        double distance = 1.0;
        DA.GetData(1, ref distance);
        if (distance == 0.0 || double.IsNaN(distance) || double.IsInfinity(distance))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Distance must be a non-zero number");
            return;
        }

        // Falls back to 0.001 when no Rhino document is open.
        double tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
        var offsets = new List<Brep?>(surfaces.Count);
        bool anyNotSolid = false;

        foreach (Brep? surface in surfaces)
        {
            // A null input adds one null entry, so it still shows in the output list.
            if (surface == null!)
            {
                offsets.Add(null);
                continue;
            }

            if (surface.Faces.Count == 1)
            {
                Brep? offset = Brep.CreateFromOffsetFace(surface.Faces[0], distance, tolerance, false, true);
                offsets.Add(offset);
                // A null offset and an open offset both count as not solid.
                anyNotSolid |= offset == null! || !offset.IsSolid;
                continue;
            }

            // A multi-face Brep may add several entries, so after it the output positions can
            // drift from the input positions.
            Brep[]? solids = Brep.CreateOffsetBrep(surface, distance, true, true, true, tolerance, out Brep[] dimensionBreps, out Brep[] rails);
            bool generatedSolid = false;
            if (solids != null)
            {
                dimensionBreps = solids;
                foreach (Brep result in dimensionBreps)
                {
                    if (result == null!)
                    {
                        continue;
                    }

                    offsets.Add(result);
                    generatedSolid |= result.IsSolid;
                }
            }

            // When the offset returns null or an empty array, one null entry is added in place of
            // results.
            if (solids == null! || solids.Length == 0)
            {
                offsets.Add(null);
            }

            // This Brep counts as not solid only if none of its pieces is solid. For pieces [open,
            // solid], generatedSolid ends true and adds no warning.
            anyNotSolid |= !generatedSolid;
        }

        if (anyNotSolid)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "One or more surfaces failed to create a solid offset");
        }

        DA.SetDataList(0, offsets);
    }
}
