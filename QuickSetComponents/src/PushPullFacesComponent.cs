/*
 * Moves one face of a Brep by a distance and returns a single edited Brep. A one-face input is
 * replaced by the solid made from offsetting that face. For a multi-face input, a planar face is
 * first tried with PushPullExtend along the face's normal. A non-planar face, or a push-pull that
 * gives nothing, falls back to offsetting the face into a solid. That solid is then joined to the
 * Brep by boolean union for non-negative distances and by difference for negative ones.
 */
using System;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;

namespace QuickSet.Components;

public sealed class PushPullFacesComponent : QuickSetComponent
{
    public PushPullFacesComponent()
        : base(
            "Push Pull Faces",
            "PushPull",
            "Pushes or pulls a selected Brep face by a specified distance.",
            "QuickSet",
            "Thickness")
    {
    }

    public override Guid ComponentGuid => new Guid("B4D827C1-5E36-4A79-93F0-8C2A6D14E7B5");
    public override GH_Exposure Exposure => GH_Exposure.primary;

    protected override System.Drawing.Bitmap Icon => Icons.Load("PushPullFaces");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddBrepParameter("Brep", "B", "Surface or polysurface to edit.", GH_ParamAccess.item);
        pManager.AddIntegerParameter("FaceIndex", "F", "Which face to move.", GH_ParamAccess.item, 0);
        pManager.AddNumberParameter("Distance", "D", "How far to move it. Negative pushes inward.", GH_ParamAccess.item, 1.0);
        pManager[1].Optional = true;
        pManager[2].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddBrepParameter("Brep", "B", "The edited shape.", GH_ParamAccess.item);
    }

    protected override void SolveQuickSetInstance(IGH_DataAccess DA)
    {
        Brep? brep = null;
        if (!DA.GetData(0, ref brep) || brep == null!)
        {
            return;
        }

        int faceIndex = 0;
        double distance = 1.0;
        DA.GetData(1, ref faceIndex);
        DA.GetData(2, ref distance);

        // The index is checked against the actual face count. On a six-face box, index 3 passes,
        // while index 6 warns and gives no output.
        if (faceIndex < 0 || faceIndex >= brep.Faces.Count)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                $"Face index {faceIndex} is out of range; this shape has {brep.Faces.Count} face(s).");
            return;
        }

        BrepFace face = brep.Faces[faceIndex];
        double tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;

        // A one-face input skips push-pull and the booleans; the output is the solid built from
        // the face offset alone.
        if (brep.Faces.Count == 1)
        {
            Brep? replacement = Brep.CreateFromOffsetFace(face, distance, tolerance, false, true);
            if (replacement == null!)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "The face could not be extruded.");
                return;
            }

            DA.SetData(0, replacement);
            return;
        }

        Brep? pushed = null;

        if (face.TryGetPlane(out Plane plane))
        {
            Vector3d normal = plane.Normal;
            // The plane normal is flipped for a reversed face, so it matches the face's own
            // direction. With normal (0,0,1) and distance 2, the face moves by (0,0,2).
            if (face.OrientationIsReversed)
            {
                normal.Reverse();
            }

            pushed = brep.PushPullExtend(faceIndex, Transform.Translation(normal * distance), tolerance);
        }

        if (pushed == null!)
        {
            Brep? extruded = Brep.CreateFromOffsetFace(face, distance, tolerance, false, true);
            if (extruded == null!)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "The face could not be moved: neither push-pull nor extrusion succeeded.");
                return;
            }

            // A zero distance also takes the union branch.
            Brep[] combined = distance >= 0
                ? Brep.CreateBooleanUnion(new[] { brep, extruded }, tolerance)
                : Brep.CreateBooleanDifference(brep, extruded, tolerance);
            // If the boolean gives nothing, the extruded solid is returned alone with a warning.
            // When it gives several pieces, only the first one is output.
            if (combined == null! || combined.Length == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "The boolean failed; returning the extrusion on its own.");
                pushed = extruded;
            }
            else
            {
                pushed = combined[0];
            }
        }

        DA.SetData(0, pushed);
    }
}
