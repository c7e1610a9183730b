/*
 * Makes a copy of each input surface and reorients its parameter directions so that V is the
 * direction that rises most in world Z and points upward, leaving U to run across. For each
 * surface it samples the U and V iso-curves through the middle of the domain and compares how far
 * each one climbs. It transposes the surface when U climbs more, then reverses V if V still
 * descends. Three output lists stay index-aligned with the input: the surface, whether it was
 * transposed, and whether V was reversed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace QuickSet.Components;

public sealed class AlignSurfaceUVComponent : QuickSetComponent
{
    public AlignSurfaceUVComponent() : base(
        "Align Surface UV",
        "AlignUV",
        "Aligns surface directions so U runs across and V runs up.",
        "QuickSet",
        "Surface")
    {
    }

    public override Guid ComponentGuid => new("9F3C5D28-6B47-4E19-8A72-D051C6E43B8F");

    public override GH_Exposure Exposure => GH_Exposure.primary;

    protected override Bitmap? Icon => Icons.Load("AlignSurfaceUV");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddSurfaceParameter("Surface", "S", "Surfaces to align.", GH_ParamAccess.list);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddSurfaceParameter("Surface", "S", "The aligned surfaces.", GH_ParamAccess.list);
        pManager.AddBooleanParameter("SwapUV", "U", "True where U and V were exchanged.", GH_ParamAccess.list);
        pManager.AddBooleanParameter("ReverseV", "V", "True where V was reversed to point up.", GH_ParamAccess.list);
    }

    protected override void SolveQuickSetInstance(IGH_DataAccess DA)
    {
        var surfaces = new List<Surface?>();
        // When no input list arrives, the outputs are left unset.
        if (!DA.GetDataList(0, surfaces))
            return;

        var aligned = new List<Surface?>(surfaces.Count);
        var swapped = new List<bool>(surfaces.Count);
        var reversed = new List<bool>(surfaces.Count);

        foreach (var input in surfaces)
        {
            // The transposes and reversals below act on this copy, not on the incoming geometry.
            var surface = SurfaceCopy.Of(input);
            if (surface is null)
            {
                // A null entry still adds one item to each output, so all three lists stay
                // index-matched with the input.
                aligned.Add(null);
                swapped.Add(false);
                reversed.Add(false);
                continue;
            }

            var swap = false;
            var flip = false;
            // IsoCurve(0, v) runs along U at the middle V parameter, and IsoCurve(1, u) runs along
            // V at the middle U parameter.
            var uIso = surface.IsoCurve(0, surface.Domain(1).Mid);
            var vIso = surface.IsoCurve(1, surface.Domain(0).Mid);
            if (uIso is not null && vIso is not null)
            {
                // A closed iso-curve ends where it starts: its direction is its tangent there.
                var uDirection = uIso.IsClosed ? uIso.TangentAt(uIso.Domain.Min) : uIso.PointAtEnd - uIso.PointAtStart;
                var vDirection = vIso.IsClosed ? vIso.TangentAt(vIso.Domain.Min) : vIso.PointAtEnd - vIso.PointAtStart;
                // A zero-length direction fails Unitize, and the surface then passes through
                // unchanged with both flags false.
                if (uDirection.Unitize() && vDirection.Unitize())
                {
                    // Multiplying two vectors gives their dot product, so for a unit direction
                    // this is its Z component, between -1 and 1. For example, U = (0.6, 0, 0.8)
                    // and V = (1, 0, 0) give 0.8 and 0, so U and V are swapped.
                    var uVertical = Vector3d.Multiply(uDirection, Vector3d.ZAxis);
                    var vVertical = Vector3d.Multiply(vDirection, Vector3d.ZAxis);
                    swap = Math.Abs(uVertical) > Math.Abs(vVertical);

                    surface = swap ? surface.Transpose() ?? surface : surface;
                    // After a transpose the old U is the new V, so the old U's vertical component
                    // decides whether the new V points down and must be reversed.
                    flip = (swap ? uVertical : vVertical) < 0;
                    surface = flip ? surface.Reverse(1) ?? surface : surface;
                }
            }

            aligned.Add(surface);
            swapped.Add(swap);
            reversed.Add(flip);
        }

        DA.SetDataList(0, aligned);
        DA.SetDataList(1, swapped);
        DA.SetDataList(2, reversed);
    }
}
