/*
 * Reads the trimming loops of a single Brep face in its UV parameter space and moves them so the
 * lower corner of the domain sits at the World XY origin. SolveQuickSetInstance passes the input
 * to RunScript, which fills five ref slots and reports problems through Report. Only the slots
 * that RunScript set are written to the outputs. Any failure inside the try block leaves every
 * slot null, so no output is written at all.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace QuickSet.Components;

public sealed class UvBoundariesComponent : QuickSetComponent
{
    public UvBoundariesComponent()
        : base(
            "UV Boundaries",
            "UVBounds",
            "Extract origin-based World XY UV boundaries from one Brep face. U and V are parameter-domain spans, not measured 3D lengths.",
            "QuickSet",
            "Surface")
    {
    }

    public override Guid ComponentGuid => new Guid("B1F4C0D6-9A27-4E58-9C31-7D6E2F0A4511");
    public override GH_Exposure Exposure => GH_Exposure.primary;
    protected override System.Drawing.Bitmap Icon => Icons.Load("UvBoundaries");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddBrepParameter(
            "Target",
            "T",
            "One surface / Brep face. Preserve trimming; do not extract only its underlying Surface.",
            GH_ParamAccess.item);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddNumberParameter(
            "U",
            "U",
            "U domain span. UV rectangle extends from X=0 to X=U. Parameter units, not physical length.",
            GH_ParamAccess.item);
        pManager.AddNumberParameter(
            "V",
            "V",
            "V domain span. UV rectangle extends from Y=0 to Y=V. Parameter units, not physical length.",
            GH_ParamAccess.item);
        pManager.AddCurveParameter(
            "Outer",
            "O",
            "Closed outer UV boundary curves on World XY, translated by minus the original domain minima.",
            GH_ParamAccess.list);
        pManager.AddCurveParameter(
            "Holes",
            "H",
            "Closed inner UV loops to exclude. Empty for a face with no holes.",
            GH_ParamAccess.list);
        pManager.AddCurveParameter(
            "Border",
            "B",
            "Full underlying UV-domain rectangle on World XY: (0,0) to (U,V). Outer is the actual trimmed outline.",
            GH_ParamAccess.item);
    }

    protected override void SolveQuickSetInstance(IGH_DataAccess DA)
	    {
	        Brep? target = null;
	        DA.GetData(0, ref target);

	        // These slots are loosely typed. Outer and Holes are set to List<Curve>, which is why
	        // they are cast to IEnumerable for SetDataList.
	        object? u = null;
	        object? vLength = null;
	        object? outer = null;
	        object? holes = null;
	        object? border = null;
	        RunScript(target, ref u, ref vLength, ref outer, ref holes, ref border);
	        if (u != null) { DA.SetData(0, u); }
	        if (vLength != null) { DA.SetData(1, vLength); }
	        if (outer != null) { DA.SetDataList(2, (System.Collections.IEnumerable)outer); }
	        if (holes != null) { DA.SetDataList(3, (System.Collections.IEnumerable)holes); }
	        if (border != null) { DA.SetData(4, border); }
	    }

    private void RunScript(Brep? Target, ref object? U, ref object? V,
        ref object? Outer, ref object? Holes, ref object? Border)

    {
        // Every slot is cleared first, so an early return or an error leaves all outputs unset.
        U = null;
        V = null;
        Outer = null;
        Holes = null;
        Border = null;

        if (Target is null)
        {
            Report(GH_RuntimeMessageLevel.Warning, "Connect a surface or a single-face Brep to Target.");
            return;
        }

        // A polysurface is refused rather than reduced to one of its faces.
        if (!Target.IsValid || Target.Faces.Count != 1)
        {
            Report(GH_RuntimeMessageLevel.Error,
                "Target must be a valid single-face Brep. Extract one face from a polysurface.");
            return;
        }

        try
        {
            BrepFace face = Target.Faces[0];
            Interval uDomain = face.Domain(0);
            Interval vDomain = face.Domain(1);
            // Zero, negative and infinite spans are rejected, because U, V and the border
            // rectangle are built from these lengths.
            if (!uDomain.IsValid || !vDomain.IsValid || uDomain.Length <= 0.0 || vDomain.Length <= 0.0 ||
                double.IsInfinity(uDomain.Length) || double.IsInfinity(vDomain.Length))
            {
                throw new InvalidOperationException("Target has an invalid UV domain.");
            }

            var outerOutput = new List<Curve>();
            var holesOutput = new List<Curve>();
            // Shifts by minus the domain minima. With U domain [2,5] and V domain [10,14], the
            // shift is (-2,-10,0), which gives U = 3 and V = 4.
            Transform translate = Transform.Translation(-uDomain.T0, -vDomain.T0, 0.0);

            foreach (BrepLoop loop in face.Loops)
            {
                // Only outer and inner loops are kept; other loop types are skipped without a
                // message.
                if (loop.LoopType != BrepLoopType.Outer && loop.LoopType != BrepLoopType.Inner)
                {
                    continue;
                }

                // To2dCurve gives the loop in parameter space, with X as u and Y as v.
                Curve? curve = loop.To2dCurve();
                if (curve is null || !curve.IsValid || !curve.IsClosed)
                {
                    // One unreadable or open loop aborts the whole face rather than returning only
                    // part of the boundaries.
                    throw new InvalidOperationException("A UV boundary could not be read as a valid closed curve.");
                }

                if (!curve.Transform(translate))
                {
                    throw new InvalidOperationException("A UV boundary could not be moved to the origin.");
                }

                if (loop.LoopType == BrepLoopType.Outer)
                {
                    outerOutput.Add(curve);
                }
                else
                {
                    holesOutput.Add(curve);
                }
            }

            // A face with only inner loops is treated as an error.
            if (outerOutput.Count == 0)
            {
                throw new InvalidOperationException("Target has no usable outer UV loop.");
            }

            // The border spans the full untrimmed domain; for the example above it runs from (0,0)
            // to (3,4), while Outer follows the trim.
            Curve border = new Rectangle3d(
                Plane.WorldXY,
                new Interval(0.0, uDomain.Length),
                new Interval(0.0, vDomain.Length)).ToNurbsCurve();

            U = uDomain.Length;
            V = vDomain.Length;
            Outer = outerOutput;
            Holes = holesOutput;
            Border = border;
        }
        catch (Exception ex)
        {
            // Every thrown message becomes an Error on the component.
            Report(GH_RuntimeMessageLevel.Error, ex.Message);
        }
    }

    /// <summary>
    /// RunScript sends all its messages through this method to AddRuntimeMessage.
    /// </summary>
    private void Report(GH_RuntimeMessageLevel level, string text)
    {
        AddRuntimeMessage(level, text);
    }
}
