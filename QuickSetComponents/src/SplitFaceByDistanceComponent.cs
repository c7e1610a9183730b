/*
 * Splits every face of one input brep along cutter curves spaced by the U and V distances. For
 * each face, the cutters come from Division.FaceCutters using both distances, both strict flags,
 * the align flag and the document tolerance. The face is then split with them and the pieces are
 * added to one shared output list in face order. A face that gets an empty cutter list, or whose
 * split fails, is added whole as a copy. A null cutter list adds nothing for that face and counts
 * only as a failure. Any failure raises one warning after all faces have been processed.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;

namespace QuickSet.Components;

public sealed class SplitFaceByDistanceComponent : QuickSetComponent
{
    public SplitFaceByDistanceComponent()
        : base("Split Face by Distance", "SplitFaceD", "Splits faces along their isocurves at a spacing distance, keeping the trim boundary intact, with an option to send Distance U to whichever direction runs horizontally.", "QuickSet", "Division")
    { }

    public override Guid ComponentGuid => new Guid("1B6D40E8-A27C-4F53-8D19-52C0E7B3846A");

    public override GH_Exposure Exposure => GH_Exposure.primary;

    protected override System.Drawing.Bitmap Icon => Icons.Load("SplitFaceByDistance");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddBrepParameter("Surface", "S", "Surfaces or polysurfaces to split.", GH_ParamAccess.item);
        pManager.AddNumberParameter("DistanceU", "DU", "Spacing across U, in model units.", GH_ParamAccess.item, 1.0);
        pManager.AddNumberParameter("DistanceV", "DV", "Spacing across V, in model units.", GH_ParamAccess.item, 1.0);
        pManager.AddBooleanParameter("StrictU", "SU", "Keep the U spacing exactly, letting the last piece come out short.", GH_ParamAccess.item, true);
        pManager.AddBooleanParameter("StrictV", "SV", "Keep the V spacing exactly, letting the last piece come out short.", GH_ParamAccess.item, true);
        pManager.AddBooleanParameter("Align", "A", "Send Distance U to whichever direction runs horizontally, and divide the vertical one from the bottom.", GH_ParamAccess.item, false);

        for (var i = 1; i <= 5; i++)
        {
            pManager[i].Optional = true;
        }
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddBrepParameter("Surface", "S", "The split faces, one Brep per input face.", GH_ParamAccess.list);
    }

    protected override void SolveQuickSetInstance(IGH_DataAccess DA)
    {
        Brep brep = null;

        if (!DA.GetData(0, ref brep) || brep == null)
        {
            return;
        }

        var distanceU = 1.0;
        var distanceV = 1.0;
        var strictU = true;
        var strictV = true;
        var align = false;

        DA.GetData(1, ref distanceU);
        DA.GetData(2, ref distanceV);
        DA.GetData(3, ref strictU);
        DA.GetData(4, ref strictV);
        DA.GetData(5, ref align);

        // Both spacings are checked before any face is touched, so a bad value produces no output
        // at all.
        if (!Division.IsPositiveFinite(distanceU) || !Division.IsPositiveFinite(distanceV))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Distance U and Distance V must be greater than zero");

            return;
        }

        // The tolerance is 0.001 when there is no active document. It is used both for building
        // the cutters and for splitting.
        var tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
        var results = new List<Brep>();
        var failures = false;

        // A failure on one face does not stop the loop, so later faces are still processed.
        foreach (var face in brep.Faces)
        {
            if (!SplitFace(face, distanceU, distanceV, strictU, strictV, align, tolerance, results))
            {
                failures = true;
            }
        }

        if (failures)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "One or more faces could not be split and were passed through");
        }

        DA.SetDataList(0, results);
    }

    // One face, returned as a fresh Brep. A face the cutters could not split is passed through as a copy, so every face the surface had comes back the same way whether it split or not.
    private static bool SplitFace(BrepFace face, double distanceU, double distanceV, bool strictU, bool strictV, bool align, double tolerance, List<Brep> results)
    {
        var cutters = Division.FaceCutters(face, distanceU, distanceV, strictU, strictV, align, false, tolerance);

        // Returning here adds nothing to results for this face, unlike the fallback paths below.
        if (cutters == null)
        {
            return false;
        }

        // A face with nothing to cut is not a failure: it is simply returned whole.
        if (cutters.Count == 0)
        {
            Add(face.DuplicateFace(false), results);

            return true;
        }

        Brep split;
        try
        {
            split = face.Split(cutters, tolerance);
        }
        catch
        {
            // Rhino refuses a cutter it cannot resolve. Returning the face unsplit keeps the output complete rather than dropping the geometry.
            split = null;
        }

        // A split that returns no faces is treated the same as a failed one: the face is copied
        // through and the call reports a failure.
        if (split == null || split.Faces.Count == 0)
        {
            Add(face.DuplicateFace(false), results);

            return false;
        }

        Add(split, results);

        return true;
    }

    /// <summary>
    /// Silently drops a null brep, such as a DuplicateFace that gave nothing, so results never
    /// holds nulls.
    /// </summary>
    private static void Add(Brep split, List<Brep> results)
    {
        if (split != null)
        {
            results.Add(split);
        }
    }
}
