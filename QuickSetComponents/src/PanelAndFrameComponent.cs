/*
 * Insets every face of each input brep into a panel and the frame around it. The inset work runs
 * in parallel, one brep per iteration, and each iteration writes only its own slot in two arrays
 * indexed by input position. After all workers finish, a single sequential pass collects the
 * results in input order. Each panel is added together with its frame, so the two output lists
 * stay index-aligned. Inputs or faces that could not be split are skipped and reported with one
 * warning.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using System.Threading.Tasks;

namespace QuickSet.Components;

public sealed class PanelAndFrameComponent : QuickSetComponent
{
    public PanelAndFrameComponent()
        : base("Panel and Frame", "Panel", "Splits each face into an inset panel and its surrounding frame using Rhino's native inset, spread over workers.", "QuickSet", "Division")
    { }

    public override Guid ComponentGuid => new Guid("7C41F9D2-6A38-4B05-9E7C-D3826B41A0F5");

    public override GH_Exposure Exposure => GH_Exposure.primary;

    protected override System.Drawing.Bitmap Icon => Icons.Load("PanelAndFrameParallel");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddBrepParameter("Surface", "S", "Surfaces or polysurfaces to panel.", GH_ParamAccess.list);
        pManager.AddNumberParameter("Distance", "D", "How far in from each edge the panel sits.", GH_ParamAccess.item, 1.0);
        pManager.AddBooleanParameter("Loose", "L", "Inset without holding the result exactly at the distance.", GH_ParamAccess.item, false);
        pManager.AddBooleanParameter("IgnoreSeams", "I", "Inset across seams rather than treating them as edges.", GH_ParamAccess.item, false);
        pManager.AddBooleanParameter("CreaseCorners", "C", "Keep corners sharp rather than rounding them.", GH_ParamAccess.item, false);
        pManager.AddIntegerParameter("Workers", "W", "How many to inset at once. Zero chooses for you.", GH_ParamAccess.item, 0);

        // Inputs 1 to 5 all have defaults, so only the Surface input is required.
        for (var i = 1; i <= 5; i++)
        {
            pManager[i].Optional = true;
        }
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddBrepParameter("Panel", "P", "The inset panels.", GH_ParamAccess.list);
        pManager.AddBrepParameter("Frame", "F", "The frame left around each panel.", GH_ParamAccess.list);
    }

    protected override void SolveQuickSetInstance(IGH_DataAccess DA)
    {
        var surfaces = new List<Brep>();

        if (!DA.GetDataList(0, surfaces))
        {
            return;
        }

        var distance = 1.0;
        var loose = false;
        var ignoreSeams = false;
        var creaseCorners = false;
        var workers = 0;

        DA.GetData(1, ref distance);
        DA.GetData(2, ref loose);
        DA.GetData(3, ref ignoreSeams);
        DA.GetData(4, ref creaseCorners);
        DA.GetData(5, ref workers);

        // A NaN distance fails neither `<= 0.0` nor any other comparison, so it needs its own test
        // here.
        if (distance <= 0.0 || double.IsNaN(distance) || double.IsInfinity(distance))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Distance must be greater than zero");

            return;
        }

        var doc = RhinoDoc.ActiveDoc;
        // With no active document, the tolerances fall back to fixed values: 0.001 units and about
        // one degree in radians.
        var tolerance = doc?.ModelAbsoluteTolerance ?? 0.001;
        var angleTolerance = doc?.ModelAngleToleranceRadians ?? 0.0174532925;
        // Zero or a negative count gives min(4, cores), so 4 on an 8-core machine. An explicit
        // count is capped at the core count, so 16 becomes 8 and 2 stays 2.
        var degree = workers <= 0 ? System.Math.Min(4, System.Environment.ProcessorCount) : System.Math.Min(workers, System.Environment.ProcessorCount);
        // Jagged arrays are indexed by input position, so workers never share a slot and need no
        // lock, and the output order does not depend on thread timing.
        var panelResults = new Brep[surfaces.Count][];
        var frameResults = new Brep[surfaces.Count][];

        // Parallel.For returns only after every iteration has finished, so the gathering loop
        // below sees all the slots filled.
        Parallel.For(0, surfaces.Count, new ParallelOptions { MaxDegreeOfParallelism = degree }, delegate (int index)
        {
            try
            {
                InsetItem(surfaces[index], distance, loose, ignoreSeams, creaseCorners, tolerance, angleTolerance, out panelResults[index], out frameResults[index]);
            }
            catch
            {
                // Leave the slot null: a bad item must not take the rest of the batch down.
                panelResults[index] = null;
                frameResults[index] = null;
            }
        });

        var panels = new List<Brep>();
        var frames = new List<Brep>();
        var failures = false;

        // Because panel and frame are added together, index k of Panels always belongs with index
        // k of Frames.
        for (var i = 0; i < surfaces.Count; i++)
        {
            var panel = panelResults[i];
            var frame = frameResults[i];

            if (panel == null || frame == null)
            {
                // Only an input that was present and came out unusable counts as a failure.
                failures |= surfaces[i] != null;

                continue;
            }

            // Both arrays have one entry per face of the source brep, so panel.Length also bounds
            // frame.
            for (var face = 0; face < panel.Length; face++)
            {
                if (panel[face] == null || frame[face] == null)
                {
                    failures = true;

                    continue;
                }

                panels.Add(panel[face]);
                frames.Add(frame[face]);
            }
        }

        if (failures)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "One or more faces could not be inset at this distance");
        }

        DA.SetDataList(0, panels);
        DA.SetDataList(1, frames);
    }

    // Panel and frame for every face of one brep. The lists are parallel to the faces and null where a face could not be split. Thread-safe: everything here is local.
    private static void InsetItem(Brep source, double distance, bool loose, bool ignoreSeams, bool creaseCorners, double tolerance, double angleTolerance, out Brep[] panels, out Brep[] frames)
    {
        // A null source leaves both outputs null, which the caller treats as a skipped input
        // rather than a failure.
        panels = null;
        frames = null;

        if (source == null)
        {
            return;
        }

        var count = source.Faces.Count;

        panels = new Brep[count];
        frames = new Brep[count];

        // The duplicated single face is always face 0 of its own brep, so this one-element index
        // array is reused on every pass.
        var insetFace = new int[1];

        for (var i = 0; i < count; i++)
        {
            // One face per pass, so each panel comes out without joining the rest back together.
            var face = source.Faces[i].DuplicateFace(false);
            if (face == null)
            {
                continue;
            }

            insetFace[0] = 0;

            var results = face.InsetFaces(insetFace, distance, loose, ignoreSeams, creaseCorners, tolerance, angleTolerance);
            // A result with fewer than two faces has no separate panel and frame, so the slot for
            // that face stays null.
            if (results == null || results.Faces.Count < 2)
            {
                // The corners could not hold the distance, so the face came back as one piece.
                continue;
            }

            var panelIndex = FindInteriorFace(results);
            if (panelIndex < 0)
            {
                continue;
            }

            // ExtractFace removes the panel from results and returns it as its own brep. Compact
            // then drops the unused leftover parts, so results holds only the frame.
            var panel = results.Faces.ExtractFace(panelIndex);
            if (panel == null)
            {
                continue;
            }

            results.Compact();

            panels[i] = panel;
            frames[i] = results;
        }
    }

    // The single inset piece of an inset-face result, found by geometry.
    private static int FindInteriorFace(Brep inset)
    {
        // -1 stands for "no single interior face" and makes the caller leave this face's slot
        // null.
        var interior = -1;

        for (var i = 0; i < inset.Faces.Count; i++)
        {
            // Faces that touch the outer boundary have naked edges. The inset panel is closed in
            // by frame faces on all sides, so none of its edges are naked.
            if (HasNakedEdge(inset.Faces[i]))
            {
                continue;
            }

            if (interior >= 0)
            {
                // Two sealed faces, so there is no single panel to report.
                return -1;
            }

            interior = i;
        }

        return interior;
    }

    /// <summary>
    /// Checks every trim of every loop, including hole loops. Trims with no edge are skipped.
    /// </summary>
    private static bool HasNakedEdge(BrepFace face)
    {
        foreach (var loop in face.Loops)
        {
            foreach (var trim in loop.Trims)
            {
                var edge = trim.Edge;

                if (edge != null && edge.Valence == EdgeAdjacency.Naked)
                {
                    return true;
                }
            }
        }

        return false;
    }
}
