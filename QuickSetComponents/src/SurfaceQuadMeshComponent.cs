/*
 * Builds a quad mesh on a Grasshopper surface whose density follows how far the surface normal
 * turns, with the turn limit given as an angle. Both modes share one cached NormalSampler and pass
 * a test when every pair of sampled unit normals has a dot product at or above the cosine of that
 * angle. Row mode makes one sorted u list and one v list by bisecting knot spans and then pruning,
 * and lays a structured grid that wraps across closed seams. Optimize mode splits parameter cells
 * on their own and balances them so an edge holds at most one extra point. It then turns the cells
 * into quads and splits every cell around its center once any extra point exists, so neighbouring
 * cells share vertices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;

namespace QuickSet.Components;

/// <summary>
/// Grasshopper component with one surface input, an optional angle, an optional optimize flag and a
/// single mesh output. All geometry work is static; per-solve state lives only in the NormalSampler
/// and TransitionMeshBuilder instances created inside one solve.
/// </summary>
public sealed class SurfaceQuadMeshComponent : QuickSetComponent
{
    /// <summary>
    /// Bisection limit per direction. An interval or cell side can be halved at most 14 times, so
    /// it is never finer than 1/16384 of its starting size. Closed directions in optimize mode
    /// start at level 2, so their finest cells are also 1/16384 of the whole domain.
    /// </summary>
    private const int MaximumDepth = 14;
    /// <summary>
    /// Cap on the number of cells in optimize mode. When a split would push the count past it, the
    /// cell is kept whole, both while refining and while balancing.
    /// </summary>
    private const int MaximumAdaptiveCells = 250000;

    public SurfaceQuadMeshComponent()
        : base(
            "Surface Quad Mesh",
            "QuadMesh",
            "Creates an angle-controlled quad mesh with optional local topology optimization.",
            "QuickSet",
            "Surface")
    {
    }

    public override Guid ComponentGuid =>
        new("5C21E7B9-04A3-4D68-9F5E-3B8760C1A42D");

    public override GH_Exposure Exposure => GH_Exposure.primary;

    protected override System.Drawing.Bitmap Icon => Icons.Load("SurfaceQuadMesh");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddSurfaceParameter(
            "Surface",
            "S",
            "Surface to mesh.",
            GH_ParamAccess.item);

        // The default of 0 falls through to the document angle tolerance in SolveQuickSetInstance,
        // and so do negative, NaN and infinite values.
        pManager.AddNumberParameter(
            "Angle",
            "A",
            "How far the surface may turn between rows, in degrees. Zero takes the document tolerance.",
            GH_ParamAccess.item,
            0.0);

        pManager.AddBooleanParameter(
            "Optimize",
            "O",
            "Refine each patch on its own rather than in whole rows, and stitch the densities together.",
            GH_ParamAccess.item,
            false);

        // Marking indices 1 and 2 optional lets the component solve with only a surface, using the
        // registered defaults of 0 degrees and row mode.
        pManager[1].Optional = true;
        pManager[2].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddMeshParameter(
            "Mesh",
            "M",
            "The quad mesh.",
            GH_ParamAccess.item);
    }

    /// <summary>
    /// Reads the inputs and turns the angle into a cosine threshold. It then runs either the row
    /// path (probe lines, refined parameter lists, closed-seam preparation, grid mesh) or the
    /// adaptive-cell path, and outputs the mesh or a warning.
    /// </summary>
    protected override void SolveQuickSetInstance(IGH_DataAccess DA)
    {
        Surface? surface = null;

        // A missing or null surface ends the solve with neither output nor message.
        if (!DA.GetData(0, ref surface) || surface is null)
            return;

        var angleDegrees = 0.0;
        var optimize = false;

        DA.GetData(1, ref angleDegrees);
        DA.GetData(2, ref optimize);

        if (!surface.IsValid)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                "Surface is invalid");
            return;
        }

        // Shows the chosen mode on the component face.
        Message = optimize ? "Adaptive Quad Mesh" : "Quad Mesh";

        // Falls back to 1 degree when there is no active Rhino document.
        var documentAngle =
            RhinoDoc.ActiveDoc?.ModelAngleToleranceRadians ??
            RhinoMath.ToRadians(1.0);

        // Only a positive, finite angle is used as given; anything else takes the document
        // tolerance.
        var toleranceRadians =
            angleDegrees > 0.0 &&
            !double.IsNaN(angleDegrees) &&
            !double.IsInfinity(angleDegrees)
                ? RhinoMath.ToRadians(angleDegrees)
                : documentAngle;

        // Clamps to a tiny positive floor and to pi. At pi the cosine is -1, the loosest possible
        // test.
        toleranceRadians =
            Math.Max(2.3283064365386963e-10,
                Math.Min(Math.PI, toleranceRadians));

        // Tests compare dot products of unit normals against this cosine instead of computing
        // angles. For 10 degrees it is about 0.985, so a pair with dot 0.98 (about 11.5 degrees
        // apart) fails.
        var cosineTolerance =
            Math.Cos(toleranceRadians);

        // Direction 0 is U and 1 is V throughout this class.
        var closedU = surface.IsClosed(0);
        var closedV = surface.IsClosed(1);

        // Only a BrepFace can report reversed orientation; a plain surface keeps the natural
        // winding. Both mesh builders flip the face vertex order when this is set.
        var reverseWinding =
            (surface as BrepFace)?.OrientationIsReversed == true;

        // One sampler serves every angle test in this solve, so a (u, v) point that several probes
        // hit is evaluated once.
        var normals =
            new NormalSampler(surface);

        Mesh? mesh;

        if (optimize)
        {
            mesh = BuildOptimizedMesh(
                surface,
                cosineTolerance,
                normals,
                closedU,
                closedV,
                reverseWinding);
        }
        else
        {
            // U parameters are refined along row-aligned probes; V parameters are
            // refined along column-aligned probes.
            var verticalProbes =
                BuildProbeParameters(surface, 1);

            var horizontalProbes =
                BuildProbeParameters(surface, 0);

            // Each list is sorted and runs from domain start to domain end. Every u is paired with
            // every v, so a curved region anywhere along a column densifies that whole column.
            var uParameters =
                BuildParameters(
                    surface,
                    direction: 0,
                    verticalProbes,
                    cosineTolerance,
                    normals);

            var vParameters =
                BuildParameters(
                    surface,
                    direction: 1,
                    horizontalProbes,
                    cosineTolerance,
                    normals);

            // Closed directions lose their last parameter so the grid wraps back to the first row
            // or column instead of duplicating the seam.
            PrepareClosedDirection(uParameters, closedU);
            PrepareClosedDirection(vParameters, closedV);

            mesh = BuildMesh(
                surface,
                uParameters,
                vParameters,
                closedU,
                closedV,
                reverseWinding);
        }

        // BuildMesh returns null when a direction has too few parameters; either case gives a
        // warning and no output.
        if (mesh is null || mesh.Faces.Count == 0)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                "Failed to create the quad mesh");
            return;
        }

        DA.SetData(0, mesh);
    }

    /// <summary>
    /// Starts from the span breaks so no row straddles a knot, bisects each span until its probes
    /// pass, then prunes. RefineInterval appends only interval ends, so the first break is seeded
    /// by hand, and the list stays sorted because spans are visited left to right.
    /// </summary>
    private static List<double> BuildParameters(
        Surface surface,
        int direction,
        List<double> transverseParameters,
        double cosineTolerance,
        NormalSampler normals)
    {
        var parameters = BuildSpanBreaks(surface, direction);
        var refined = new List<double>(parameters.Count) { parameters[0] };

        // Scratch buffer of five normals shared by every WithinAngle call in this list; each call
        // overwrites it.
        var samples = new Vector3d[5];

        for (var i = 0; i < parameters.Count - 1; i++)
        {
            RefineInterval(
                direction,
                parameters[i],
                parameters[i + 1],
                transverseParameters,
                cosineTolerance,
                normals,
                depth: 0,
                refined,
                samples);
        }

        // Pruning runs after all spans are refined, so it can merge intervals across span breaks
        // that turned out flat.
        SimplifyParameters(
            direction,
            refined,
            transverseParameters,
            cosineTolerance,
            normals,
            samples);

        return refined;
    }

    /// <summary>
    /// Depth-first bisection: the left half is fully refined before the right, so ends are appended
    /// in increasing order. At MaximumDepth the interval is accepted even if it fails. Example:
    /// span [0,1] failing once, with both halves passing, appends 0.5 then 1.
    /// </summary>
    private static void RefineInterval(
        int direction,
        double start,
        double end,
        List<double> transverseParameters,
        double cosineTolerance,
        NormalSampler normals,
        int depth,
        List<double> parameters,
        Vector3d[] samples)
    {
        if (depth < MaximumDepth &&
            !WithinAngle(
                direction,
                start,
                end,
                transverseParameters,
                cosineTolerance,
                normals,
                samples))
        {
            var middle =
                0.5 * (start + end);

            RefineInterval(
                direction,
                start,
                middle,
                transverseParameters,
                cosineTolerance,
                normals,
                depth + 1,
                parameters,
                samples);

            RefineInterval(
                direction,
                middle,
                end,
                transverseParameters,
                cosineTolerance,
                normals,
                depth + 1,
                parameters,
                samples);
            return;
        }

        // Only the end is appended; the start was appended by the previous interval or seeded by
        // BuildParameters.
        parameters.Add(end);
    }

    /// <summary>
    /// Greedy left-to-right pass that removes an interior parameter when the interval from its left
    /// to its right neighbour passes. The index stays, so the widened interval is tested against
    /// the next neighbour. The two end parameters are never removed. Example: [0, 0.25, 0.5, 1]
    /// where 0..0.5 and 0..1 pass drops 0.25, then 0.5, leaving [0, 1].
    /// </summary>
    private static void SimplifyParameters(
        int direction,
        List<double> parameters,
        List<double> transverseParameters,
        double cosineTolerance,
        NormalSampler normals,
        Vector3d[] samples)
    {
        for (var i = 1; i < parameters.Count - 1;)
        {
            if (WithinAngle(
                    direction,
                    parameters[i - 1],
                    parameters[i + 1],
                    transverseParameters,
                    cosineTolerance,
                    normals,
                    samples))
            {
                parameters.RemoveAt(i);
                continue;
            }

            i++;
        }
    }

    /// <summary>
    /// Passes when, on every transverse line, all pairs among five normals at the quarter points
    /// from start to end (ends included) are within the angle. Comparing all pairs rather than
    /// neighbours only catches a steady turn across the interval. Points whose normal cannot be
    /// found are skipped, and a line with fewer than two valid normals passes.
    /// </summary>
    private static bool WithinAngle(
        int direction,
        double start,
        double end,
        List<double> transverseParameters,
        double cosineTolerance,
        NormalSampler normals,
        Vector3d[] samples)
    {
        var delta = (end - start) * 0.25;

        // The count resets per line, so only normals from the same line are compared with each
        // other.
        foreach (var transverse in transverseParameters)
        {
            var count = 0;

            for (var i = 0; i < 5; i++)
            {
                var p = start + (i * delta);

                var ok = direction == 0
                    ? normals.TryGet(p, transverse, out var normal)
                    : normals.TryGet(transverse, p, out normal);

                if (ok)
                    samples[count++] = normal;
            }

            for (var i = 0; i < count - 1; i++)
            {
                for (var j = i + 1; j < count; j++)
                {
                    // Multiply of two vectors is their dot product, which for unit normals is the
                    // cosine of the angle between them; a smaller value means a larger turn.
                    if (Vector3d.Multiply(samples[i], samples[j]) <
                        cosineTolerance)
                        return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Span breaks plus both domain ends, sorted and with near-duplicates dropped. The ends are
    /// added explicitly so the list is usable even when the span vector is null.
    /// </summary>
    private static List<double> BuildSpanBreaks(
        Surface surface,
        int direction)
    {
        var domain = surface.Domain(direction);

        var spanBreaks =
            surface.GetSpanVector(direction);

        var parameters =
            spanBreaks != null
                ? new List<double>(spanBreaks)
                : new List<double>();

        parameters.Add(domain.T0);
        parameters.Add(domain.T1);

        SortAndCull(parameters, domain);
        return parameters;
    }

    /// <summary>
    /// Transverse lines for the row path: the domain ends and quarter points, every span break, and
    /// every mid-span point, sorted and culled. Example: domain [0,1] with breaks 0, 0.5, 1 yields
    /// 0, 0.25, 0.5, 0.75, 1.
    /// </summary>
    private static List<double> BuildProbeParameters(
        Surface surface,
        int direction)
    {
        var domain = surface.Domain(direction);

        var spanBreaks =
            surface.GetSpanVector(direction);

        // spanCount only sizes the initial capacity.
        var spanCount =
            spanBreaks == null ? 0 : spanBreaks.Length - 1;

        var parameters = new List<double>(2 * spanCount + 5)
        {
            domain.T0,
            domain.ParameterAt(0.25),
            domain.Mid,
            domain.ParameterAt(0.75),
            domain.T1
        };

        if (spanBreaks != null)
        {
            parameters.AddRange(spanBreaks);

            for (var i = 0; i < spanBreaks.Length - 1; i++)
            {
                parameters.Add(
                    0.5 * (spanBreaks[i] + spanBreaks[i + 1]));
            }
        }

        SortAndCull(parameters, domain);
        return parameters;
    }

    /// <summary>
    /// For a closed direction, guarantees at least four distinct parameters and drops the end value
    /// that coincides with the start across the seam. Example: [0, 1] becomes [0, 0.25, 0.5, 0.75];
    /// a list with five or more entries only loses its last value.
    /// </summary>
    private static void PrepareClosedDirection(
        List<double> parameters,
        bool closed)
    {
        if (!closed)
            return;

        var start = parameters[0];
        var end = parameters[^1];

        if (parameters.Count < 5)
        {
            parameters.Clear();
            parameters.Add(start);
            parameters.Add(start + (0.25 * (end - start)));
            parameters.Add(start + (0.5 * (end - start)));
            parameters.Add(start + (0.75 * (end - start)));
            parameters.Add(end);
        }

        parameters.RemoveAt(parameters.Count - 1);
    }

    /// <summary>
    /// Lays out vertices row by row with u varying fastest, so vertex (uIndex, vIndex) sits at
    /// vIndex * uCount + uIndex. Each face joins two neighbouring parameters in each direction,
    /// wrapping to index 0 in closed directions.
    /// </summary>
    private static Mesh? BuildMesh(
        Surface surface,
        List<double> uParameters,
        List<double> vParameters,
        bool closedU,
        bool closedV,
        bool reverseWinding)
    {
        var uCount = uParameters.Count;
        var vCount = vParameters.Count;

        // A closed direction has as many faces as parameters because the last face wraps to index
        // 0; an open one has one fewer.
        var faceU = closedU ? uCount : uCount - 1;
        var faceV = closedV ? vCount : vCount - 1;

        // Guards both a direction with fewer than two parameters and one that would give no faces.
        if (uCount < 2 || vCount < 2 || faceU < 1 || faceV < 1)
            return null;

        var mesh = new Mesh();
        mesh.Vertices.Capacity = uCount * vCount;
        mesh.Faces.Capacity = faceU * faceV;

        for (var vIndex = 0; vIndex < vCount; vIndex++)
        {
            for (var uIndex = 0; uIndex < uCount; uIndex++)
            {
                mesh.Vertices.Add(
                    surface.PointAt(
                        uParameters[uIndex],
                        vParameters[vIndex]));
            }
        }

        for (var v = 0; v < faceV; v++)
        {
            // The modulo makes the last row connect back to row 0 when V is closed; the same
            // applies to nextU below.
            var nextV =
                closedV ? (v + 1) % vCount : v + 1;

            var row = v * uCount;
            var nextRow = nextV * uCount;

            for (var u = 0; u < faceU; u++)
            {
                var nextU =
                    closedU ? (u + 1) % uCount : u + 1;

                // The normal order runs (u,v), (u+1,v), (u+1,v+1), (u,v+1), counterclockwise in
                // parameter space. The reversed order walks the same quad the other way to follow
                // a reversed BrepFace.
                if (reverseWinding)
                {
                    mesh.Faces.AddFace(
                        row + u,
                        nextRow + u,
                        nextRow + nextU,
                        row + nextU);
                }
                else
                {
                    mesh.Faces.AddFace(
                        row + u,
                        row + nextU,
                        nextRow + nextU,
                        nextRow + u);
                }
            }
        }

        // Vertex normals come from the mesh faces, not from the surface.
        mesh.Normals.ComputeNormals();
        return mesh;
    }

    /// <summary>
    /// Refines cells, balances them so neighbouring edges differ by at most one extra point, then
    /// meshes them. Balancing must come before meshing because the mesher relies on matching points
    /// along shared edges.
    /// </summary>
    private static Mesh? BuildOptimizedMesh(
        Surface surface,
        double cosineTolerance,
        NormalSampler normals,
        bool closedU,
        bool closedV,
        bool reverseWinding)
    {
        var cells = BuildAdaptiveCells(
            surface,
            cosineTolerance,
            normals,
            closedU,
            closedV);

        cells = BalanceCells(surface, cells, closedU, closedV);

        return BuildTransitionMesh(
            surface,
            cells,
            closedU,
            closedV,
            reverseWinding);
    }

    /// <summary>
    /// Refines parameter-space rectangles with an explicit stack until each passes the angle test
    /// in the directions it is tested in, reaches MaximumDepth there, or hits the cell cap. Returns
    /// the unsplit leaves.
    /// </summary>
    private static List<AdaptiveCell> BuildAdaptiveCells(
        Surface surface,
        double cosineTolerance,
        NormalSampler normals,
        bool closedU,
        bool closedV)
    {
        var domainU = surface.Domain(0);
        var domainV = surface.Domain(1);

        // A closed direction starts pre-split into four equal strips at level 2, counting as two
        // halvings already made. With both directions closed that is 16 starting cells.
        var columns =
            closedU ? 4 : 1;

        var rows =
            closedV ? 4 : 1;

        var initialLevelU =
            closedU ? 2 : 0;

        var initialLevelV =
            closedV ? 2 : 0;

        var stack = new Stack<AdaptiveCell>();

        for (var row = 0; row < rows; row++)
        {
            for (var column = 0; column < columns; column++)
            {
                stack.Push(
                    new AdaptiveCell(
                        domainU.ParameterAt(
                            (double)column / columns),
                        domainU.ParameterAt(
                            (double)(column + 1) / columns),
                        domainV.ParameterAt(
                            (double)row / rows),
                        domainV.ParameterAt(
                            (double)(row + 1) / rows),
                        initialLevelU,
                        initialLevelV));
            }
        }

        var result = new List<AdaptiveCell>();
        var samples = new Vector3d[5];

        // The stack pops the last pushed child first, so refinement is depth-first. The order of
        // result does not match the layout; later steps read cells only through the edge maps and
        // do not depend on it.
        while (stack.Count > 0)
        {
            var cell = stack.Pop();

            // Each direction is tested on its own, so a cell curving only along u splits into two
            // u halves rather than four quarters.
            var splitU =
                cell.LevelU < MaximumDepth &&
                !CellWithinAngle(
                    cell,
                    0,
                    cosineTolerance,
                    normals,
                    samples);

            var splitV =
                cell.LevelV < MaximumDepth &&
                !CellWithinAngle(
                    cell,
                    1,
                    cosineTolerance,
                    normals,
                    samples);

            var childCount =
                splitU && splitV ? 4
                : splitU || splitV ? 2
                : 0;

            // The cap counts finished cells, cells still waiting and the would-be children. Once
            // that sum exceeds MaximumAdaptiveCells, the cell becomes a leaf as it is.
            if (childCount == 0 ||
                result.Count + stack.Count + childCount >
                    MaximumAdaptiveCells)
            {
                result.Add(cell);
                continue;
            }

            AddChildren(
                cell,
                splitU,
                splitV,
                stack);
        }

        return result;
    }

    /// <summary>
    /// Same pairwise test as WithinAngle, but the transverse lines are the cell's own two sides and
    /// its middle line, so only normals within the cell's span count.
    /// </summary>
    private static bool CellWithinAngle(
        AdaptiveCell cell,
        int direction,
        double cosineTolerance,
        NormalSampler normals,
        Vector3d[] samples)
    {
        var parameterStart =
            direction == 0 ? cell.U0 : cell.V0;

        var parameterEnd =
            direction == 0 ? cell.U1 : cell.V1;

        var transverseStart =
            direction == 0 ? cell.V0 : cell.U0;

        var transverseEnd =
            direction == 0 ? cell.V1 : cell.U1;

        var delta =
            0.25 * (parameterEnd - parameterStart);

        // End probes are shared with neighboring cells.
        for (var transverseSample = 0;
             transverseSample < 3;
             transverseSample++)
        {
            var transverse =
                transverseStart +
                (0.5 * transverseSample *
                    (transverseEnd - transverseStart));

            var count = 0;

            for (var i = 0; i < 5; i++)
            {
                var parameter =
                    parameterStart + (i * delta);

                var ok = direction == 0
                    ? normals.TryGet(
                        parameter,
                        transverse,
                        out var normal)
                    : normals.TryGet(
                        transverse,
                        parameter,
                        out normal);

                if (ok)
                    samples[count++] = normal;
            }

            for (var i = 0; i < count - 1; i++)
            {
                for (var j = i + 1; j < count; j++)
                {
                    if (Vector3d.Multiply(samples[i], samples[j]) <
                        cosineTolerance)
                        return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Stack overload used while refining; children go back on the stack to be tested in turn.
    /// </summary>
    private static void AddChildren(
        AdaptiveCell cell,
        bool splitU,
        bool splitV,
        Stack<AdaptiveCell> target)
    {
        foreach (var child in Children(cell, splitU, splitV))
            target.Push(child);
    }

    /// <summary>
    /// List overload used while balancing; children are appended and examined only on the next
    /// pass.
    /// </summary>
    private static void AddChildren(
        AdaptiveCell cell,
        bool splitU,
        bool splitV,
        List<AdaptiveCell> target)
    {
        foreach (var child in Children(cell, splitU, splitV))
            target.Add(child);
    }

    /// <summary>
    /// Halves the cell at its parameter midpoints and raises the level only in a split direction.
    /// Each midpoint is computed once and copied into both children, so their shared edge carries
    /// an identical double. Quarter order is lower-left, lower-right, upper-left, upper-right.
    /// </summary>
    private static IEnumerable<AdaptiveCell> Children(
        AdaptiveCell cell,
        bool splitU,
        bool splitV)
    {
        var middleU =
            0.5 * (cell.U0 + cell.U1);

        var middleV =
            0.5 * (cell.V0 + cell.V1);

        var levelU =
            cell.LevelU + (splitU ? 1 : 0);

        var levelV =
            cell.LevelV + (splitV ? 1 : 0);

        if (splitU && splitV)
        {
            yield return new AdaptiveCell(
                cell.U0,
                middleU,
                cell.V0,
                middleV,
                levelU,
                levelV);

            yield return new AdaptiveCell(
                middleU,
                cell.U1,
                cell.V0,
                middleV,
                levelU,
                levelV);

            yield return new AdaptiveCell(
                cell.U0,
                middleU,
                middleV,
                cell.V1,
                levelU,
                levelV);

            yield return new AdaptiveCell(
                middleU,
                cell.U1,
                middleV,
                cell.V1,
                levelU,
                levelV);

            yield break;
        }

        if (splitU)
        {
            yield return new AdaptiveCell(
                cell.U0,
                middleU,
                cell.V0,
                cell.V1,
                levelU,
                levelV);

            yield return new AdaptiveCell(
                middleU,
                cell.U1,
                cell.V0,
                cell.V1,
                levelU,
                levelV);

            yield break;
        }

        // Reached with splitV alone, since both callers pass at least one true flag.
        yield return new AdaptiveCell(
            cell.U0,
            cell.U1,
            cell.V0,
            middleV,
            levelU,
            levelV);

        yield return new AdaptiveCell(
            cell.U0,
            cell.U1,
            middleV,
            cell.V1,
            levelU,
            levelV);
    }

    /// <summary>
    /// Splitting a cell adds points to its neighbours' edges, which can call for more splits on the
    /// next pass. Passes repeat until one changes nothing, up to 28 passes. The result keeps every
    /// cell edge to at most one point besides its own corners, unless the pass limit or the cell
    /// cap stops it first.
    /// </summary>
    private static List<AdaptiveCell> BalanceCells(
        Surface surface,
        List<AdaptiveCell> cells,
        bool closedU,
        bool closedV)
    {
        for (var pass = 0; pass < 28; pass++)
        {
            var maps = BuildEdgeMaps(
                surface,
                cells,
                closedU,
                closedV);

            var next = new List<AdaptiveCell>(cells.Count);
            var changed = false;

            for (var i = 0; i < cells.Count; i++)
            {
                var cell = cells[i];

                // The lookup key always exists because each cell registered its own edges in the
                // maps. A count above 3 means at least two points inside the edge. Example: a
                // bottom edge U0..U1 under neighbours with points at quarter spacing holds five
                // points, so the cell splits in U.
                var splitU =
                    EdgePointCount(
                        maps.Horizontal[Bits(cell.V0)],
                        cell.U0,
                        cell.U1) > 3 ||
                    EdgePointCount(
                        maps.Horizontal[Bits(cell.V1)],
                        cell.U0,
                        cell.U1) > 3;

                var splitV =
                    EdgePointCount(
                        maps.Vertical[Bits(cell.U0)],
                        cell.V0,
                        cell.V1) > 3 ||
                    EdgePointCount(
                        maps.Vertical[Bits(cell.U1)],
                        cell.V0,
                        cell.V1) > 3;

                var childCount =
                    splitU && splitV ? 4
                    : splitU || splitV ? 2
                    : 1;

                // Remaining unprocessed cells are counted as kept whole, so the cap holds for the
                // whole next list.
                if (!splitU && !splitV ||
                    next.Count + childCount + (cells.Count - i - 1) >
                        MaximumAdaptiveCells)
                {
                    next.Add(cell);
                    continue;
                }

                AddChildren(cell, splitU, splitV, next);
                changed = true;
            }

            cells = next;

            if (!changed)
                break;
        }

        return cells;
    }

    /// <summary>
    /// Registers every cell edge on the grid line it lies on: Horizontal maps a v value to the u
    /// endpoints of edges along that v, and Vertical maps a u value to v endpoints. Closed seams
    /// are then merged, and each list is sorted and deduplicated for range queries.
    /// </summary>
    private static EdgeMaps BuildEdgeMaps(
        Surface surface,
        List<AdaptiveCell> cells,
        bool closedU,
        bool closedV)
    {
        var maps = new EdgeMaps();

        foreach (var cell in cells)
        {
            AddEdge(maps.Horizontal, cell.V0, cell.U0, cell.U1);
            AddEdge(maps.Horizontal, cell.V1, cell.U0, cell.U1);
            AddEdge(maps.Vertical, cell.U0, cell.V0, cell.V1);
            AddEdge(maps.Vertical, cell.U1, cell.V0, cell.V1);
        }

        var domainU = surface.Domain(0);
        var domainV = surface.Domain(1);

        // On a closed direction, the lines at domain start and end are one seam, so their point
        // lists are joined.
        if (closedU)
            MergeSeam(maps.Vertical, domainU.T0, domainU.T1);

        if (closedV)
            MergeSeam(maps.Horizontal, domainV.T0, domainV.T1);

        // Horizontal lists hold u values, so their tolerance comes from the u domain, and the
        // Vertical lists from the v domain.
        SortEdgeMaps(maps.Horizontal, domainU);
        SortEdgeMaps(maps.Vertical, domainV);

        return maps;
    }

    /// <summary>
    /// Keys are exact bit patterns, so only edges with identical coordinates share a list. Lists
    /// hold unsorted duplicates until SortEdgeMaps runs.
    /// </summary>
    private static void AddEdge(
        Dictionary<long, List<double>> map,
        double keyValue,
        double start,
        double end)
    {
        var key = Bits(keyValue);
        if (!map.TryGetValue(key, out var values))
        {
            values = new List<double>();
            map.Add(key, values);
        }

        values.Add(start);
        values.Add(end);
    }

    /// <summary>
    /// Afterwards both keys point to one list, so a cell on either side of the seam sees the other
    /// side's points. This is skipped when either line has no edges or both keys already share a
    /// list.
    /// </summary>
    private static void MergeSeam(
        Dictionary<long, List<double>> map,
        double start,
        double end)
    {
        var startKey = Bits(start);
        var endKey = Bits(end);

        if (!map.TryGetValue(startKey, out var first) ||
            !map.TryGetValue(endKey, out var second) ||
            ReferenceEquals(first, second))
            return;

        var merged = new List<double>(first.Count + second.Count);
        merged.AddRange(first);
        merged.AddRange(second);
        map[startKey] = merged;
        map[endKey] = merged;
    }

    /// <summary>
    /// Distinct compares lists by reference, so a merged seam list is processed once. Dedup walks
    /// backwards so removals never shift entries not yet visited.
    /// </summary>
    private static void SortEdgeMaps(
        Dictionary<long, List<double>> map,
        Interval domain)
    {
        foreach (var values in map.Values.Distinct())
        {
            values.Sort();

            var tolerance =
                Math.Max(
                    Math.Abs(domain.Length) * 1e-12,
                    1e-14);

            for (var i = values.Count - 1; i > 0; i--)
            {
                if (Math.Abs(values[i] - values[i - 1]) <= tolerance)
                    values.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Counts sorted values lying within [start, end], with both bounds widened by a tolerance
    /// relative to the edge length. A lone edge with only its corners gives 2.
    /// </summary>
    private static int EdgePointCount(
        List<double> values,
        double start,
        double end)
    {
        var tolerance =
            Math.Max(Math.Abs(end - start) * 1e-12, 1e-14);

        var lower =
            LowerBound(values, start - tolerance);

        var upper =
            UpperBound(values, end + tolerance);

        return Math.Max(0, upper - lower);
    }

    /// <summary>
    /// Binary search for the first index whose value is at least value, or Count if there is none.
    /// The list must be sorted.
    /// </summary>
    private static int LowerBound(
        List<double> values,
        double value)
    {
        int left = 0, right = values.Count;

        while (left < right)
        {
            var middle =
                left + ((right - left) >> 1);

            if (values[middle] < value)
                left = middle + 1;
            else
                right = middle;
        }

        return left;
    }

    /// <summary>
    /// Binary search for the first index whose value is greater than value. The difference from
    /// LowerBound is the number of values in the closed range.
    /// </summary>
    private static int UpperBound(
        List<double> values,
        double value)
    {
        int left = 0, right = values.Count;

        while (left < right)
        {
            var middle =
                left + ((right - left) >> 1);

            if (values[middle] <= value)
                left = middle + 1;
            else
                right = middle;
        }

        return left;
    }

    /// <summary>
    /// Each cell's outline collects every grid point on its edges. If any outline has more than
    /// four points, every cell is split around its center. Each outline segment is then split at
    /// its midpoint on both sides of an edge, so coarse and fine neighbours share the same
    /// vertices.
    /// </summary>
    private static Mesh? BuildTransitionMesh(
        Surface surface,
        List<AdaptiveCell> cells,
        bool closedU,
        bool closedV,
        bool reverseWinding)
    {
        var maps = BuildEdgeMaps(
            surface,
            cells,
            closedU,
            closedV);

        var polygons =
            new List<CellPolygon>(cells.Count);

        var hasTransitions = false;

        foreach (var cell in cells)
        {
            var boundary =
                BuildCellBoundary(cell, maps);

            // An outline with fewer than four points cannot form a quad and is left out.
            if (boundary.Count < 4)
                continue;

            // One hanging point anywhere switches every cell to the split form.
            hasTransitions |= boundary.Count != 4;

            polygons.Add(
                new CellPolygon(cell, boundary));
        }

        var builder =
            new TransitionMeshBuilder(
                surface,
                closedU,
                closedV,
                reverseWinding);

        foreach (var polygon in polygons)
        {
            if (!hasTransitions)
                builder.AddRegularPolygon(polygon);
            else
                builder.AddTransitionPolygon(polygon);
        }

        return builder.Complete();
    }

    /// <summary>
    /// Walks the cell counterclockwise in parameter space: bottom left to right, right side upward,
    /// top right to left, left side downward. The skip flags drop corners already added. Example: a
    /// bottom edge with a hanging midpoint gives (U0,V0), (mid,V0), (U1,V0), (U1,V1), (U0,V1).
    /// </summary>
    private static List<UvPoint> BuildCellBoundary(
        AdaptiveCell cell,
        EdgeMaps maps)
    {
        var boundary = new List<UvPoint>(8);

        AppendEdgePoints(
            boundary,
            maps.Horizontal[Bits(cell.V0)],
            cell.U0,
            cell.U1,
            cell.V0,
            horizontal: true,
            reverse: false,
            skipFirst: false,
            skipLast: false);

        AppendEdgePoints(
            boundary,
            maps.Vertical[Bits(cell.U1)],
            cell.V0,
            cell.V1,
            cell.U1,
            horizontal: false,
            reverse: false,
            skipFirst: true,
            skipLast: false);

        AppendEdgePoints(
            boundary,
            maps.Horizontal[Bits(cell.V1)],
            cell.U0,
            cell.U1,
            cell.V1,
            horizontal: true,
            reverse: true,
            skipFirst: true,
            skipLast: false);

        AppendEdgePoints(
            boundary,
            maps.Vertical[Bits(cell.U0)],
            cell.V0,
            cell.V1,
            cell.U0,
            horizontal: false,
            reverse: true,
            skipFirst: true,
            skipLast: true);

        return boundary;
    }

    /// <summary>
    /// Appends the sorted values lying within [start, end], in ascending or descending order. Each
    /// value is paired with the fixed coordinate of that edge. skipFirst and skipLast drop the
    /// first or last index in walking order.
    /// </summary>
    private static void AppendEdgePoints(
        List<UvPoint> target,
        List<double> values,
        double start,
        double end,
        double constant,
        bool horizontal,
        bool reverse,
        bool skipFirst,
        bool skipLast)
    {
        var tolerance =
            Math.Max(Math.Abs(end - start) * 1e-12, 1e-14);

        var lower =
            LowerBound(values, start - tolerance);

        var upper =
            UpperBound(values, end + tolerance) - 1;

        var first = reverse ? upper : lower;
        var last = reverse ? lower : upper;
        var step = reverse ? -1 : 1;

        if (skipFirst)
            first += step;

        if (skipLast)
            last -= step;

        for (var i = first;
             reverse ? i >= last : i <= last;
             i += step)
        {
            target.Add(
                horizontal
                    ? new UvPoint(values[i], constant)
                    : new UvPoint(constant, values[i]));
        }
    }

    /// <summary>
    /// Exact bit pattern used as a dictionary key. Matching works because neighbouring cells copy
    /// the same doubles from common parents. Values that compare equal but differ in bits, such as
    /// 0.0 and -0.0, get different keys.
    /// </summary>
    private static long Bits(double value) =>
        BitConverter.DoubleToInt64Bits(value);

    /// <summary>
    /// Sorts, then drops any value within a tolerance of its predecessor, walking backwards so
    /// removals never shift unvisited entries. The tolerance is 1e-12 of the domain length, floored
    /// at 1e-14; for a domain of length 10 it is 1e-11.
    /// </summary>
    private static void SortAndCull(
        List<double> parameters,
        Interval domain)
    {
        parameters.Sort();

        var tolerance =
            Math.Max(Math.Abs(domain.Length) * 1e-12, 1e-14);

        for (var i = parameters.Count - 1; i > 0; i--)
        {
            if (Math.Abs(parameters[i] - parameters[i - 1]) <=
                tolerance)
            {
                parameters.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Immutable parameter rectangle [U0,U1] by [V0,V1], with LevelU and LevelV counting the
    /// halvings made in each direction.
    /// </summary>
    private sealed class AdaptiveCell
    {
        public readonly double U0;
        public readonly double U1;
        public readonly double V0;
        public readonly double V1;
        public readonly int LevelU;
        public readonly int LevelV;

        public AdaptiveCell(
            double u0,
            double u1,
            double v0,
            double v1,
            int levelU,
            int levelV)
        {
            U0 = u0;
            U1 = u1;
            V0 = v0;
            V1 = v1;
            LevelU = levelU;
            LevelV = levelV;
        }
    }

    /// <summary>
    /// Horizontal is keyed by the bits of a constant v and holds u values; Vertical is keyed by a
    /// constant u and holds v values.
    /// </summary>
    private sealed class EdgeMaps
    {
        public readonly Dictionary<long, List<double>> Horizontal = new();
        public readonly Dictionary<long, List<double>> Vertical = new();
    }

    private readonly struct UvPoint
    {
        public readonly double U;
        public readonly double V;

        public UvPoint(double u, double v)
        {
            U = u;
            V = v;
        }
    }

    /// <summary>
    /// Pairs a cell with its outline so the split form can use the cell bounds for its center.
    /// </summary>
    private sealed class CellPolygon
    {
        public readonly AdaptiveCell Cell;
        public readonly List<UvPoint> Boundary;

        public CellPolygon(
            AdaptiveCell cell,
            List<UvPoint> boundary)
        {
            Cell = cell;
            Boundary = boundary;
        }
    }

    /// <summary>
    /// Accumulates one mesh, adding each surface point once per exact (u, v) after folding closed
    /// seams onto the domain start.
    /// </summary>
    private sealed class TransitionMeshBuilder
    {
        private readonly Surface _surface;
        private readonly bool _closedU;
        private readonly bool _closedV;
        private readonly bool _reverseWinding;
        private readonly Interval _domainU;
        private readonly Interval _domainV;
        /// <summary>
        /// Seam tolerances of 1e-12 of each domain length, floored at 1e-14.
        /// </summary>
        private readonly double _epsilonU;
        private readonly double _epsilonV;
        private readonly Mesh _mesh = new();

        private readonly Dictionary<ParameterPair, int> _vertices =
            new();

        public TransitionMeshBuilder(
            Surface surface,
            bool closedU,
            bool closedV,
            bool reverseWinding)
        {
            _surface = surface;
            _closedU = closedU;
            _closedV = closedV;
            _reverseWinding = reverseWinding;
            _domainU = surface.Domain(0);
            _domainV = surface.Domain(1);

            _epsilonU =
                Math.Max(Math.Abs(_domainU.Length) * 1e-12, 1e-14);

            _epsilonV =
                Math.Max(Math.Abs(_domainV.Length) * 1e-12, 1e-14);
        }

        /// <summary>
        /// The outline order from BuildCellBoundary matches BuildMesh's counterclockwise corner
        /// order, so windings agree between the two paths.
        /// </summary>
        public void AddRegularPolygon(CellPolygon polygon)
        {
            var boundary = polygon.Boundary;

            if (boundary.Count != 4)
                return;

            var v0 = AddVertex(boundary[0]);
            var v1 = AddVertex(boundary[1]);
            var v2 = AddVertex(boundary[2]);
            var v3 = AddVertex(boundary[3]);

            if (_reverseWinding)
                _mesh.Faces.AddFace(v0, v3, v2, v1);
            else
                _mesh.Faces.AddFace(v0, v1, v2, v3);
        }

        /// <summary>
        /// An outline of n points becomes n quads, each made of a corner, the midpoints of its two
        /// adjacent segments and the cell center. Example: a plain cell gives four quads; a cell
        /// with one hanging point gives five.
        /// </summary>
        public void AddTransitionPolygon(CellPolygon polygon)
        {
            var boundary = polygon.Boundary;
            var corners = boundary.Count;
            var cornerIndices = new int[corners];
            var midpointIndices = new int[corners];

            for (var i = 0; i < corners; i++)
            {
                var start = boundary[i];
                var end = boundary[(i + 1) % corners];

                cornerIndices[i] =
                    AddVertex(start);

                midpointIndices[i] =
                    AddVertex(
                        new UvPoint(
                            0.5 * (start.U + end.U),
                            0.5 * (start.V + end.V)));
            }

            var cell = polygon.Cell;

            // The center comes from the cell bounds, not the average of the outline points, so
            // hanging points do not shift it.
            var center =
                AddVertex(
                    new UvPoint(
                        0.5 * (cell.U0 + cell.U1),
                        0.5 * (cell.V0 + cell.V1)));

            // Face i runs corner i, the midpoint toward the next corner, the center, then the
            // midpoint toward the previous corner; the reversed order swaps the two midpoints.
            for (var i = 0; i < corners; i++)
            {
                var previous =
                    (i + corners - 1) % corners;

                if (_reverseWinding)
                {
                    _mesh.Faces.AddFace(
                        cornerIndices[i],
                        midpointIndices[previous],
                        center,
                        midpointIndices[i]);
                }
                else
                {
                    _mesh.Faces.AddFace(
                        cornerIndices[i],
                        midpointIndices[i],
                        center,
                        midpointIndices[previous]);
                }
            }
        }

        /// <summary>
        /// Call once after all polygons are added; vertex normals come from the faces.
        /// </summary>
        public Mesh Complete()
        {
            _mesh.Normals.ComputeNormals();
            return _mesh;
        }

        /// <summary>
        /// Returns the index of the mesh vertex for this parameter pair, creating it on first use.
        /// </summary>
        private int AddVertex(UvPoint parameter)
        {
            var u = parameter.U;
            var v = parameter.V;

            // Shared edge parameters make shared seam vertices line up. Remap
            // only exact/tolerant closure duplicates to the original start end.
            if (_closedU &&
                Math.Abs(u - _domainU.T1) <= _epsilonU)
            {
                u = _domainU.T0;
            }

            if (_closedV &&
                Math.Abs(v - _domainV.T1) <= _epsilonV)
            {
                v = _domainV.T0;
            }

            // Keying after the seam remap makes points at the domain end and start on a closed
            // direction resolve to one vertex.
            var key = new ParameterPair(u, v);

            if (_vertices.TryGetValue(key, out var index))
                return index;

            index = _mesh.Vertices.Add(
                _surface.PointAt(u, v));

            _vertices.Add(key, index);
            return index;
        }
    }

    /// <summary>
    /// Caches normals by the exact bits of (u, v), including failures, so repeated probes never
    /// evaluate the surface twice.
    /// </summary>
    private sealed class NormalSampler
    {
        private readonly Surface _surface;

        private readonly Dictionary<ParameterPair, NormalSample> _cache =
            new();

        public NormalSampler(Surface surface)
        {
            _surface = surface;
        }

        public bool TryGet(double u, double v, out Vector3d normal)
        {
            var key = new ParameterPair(u, v);

            // A cached failure still returns false, along with whatever vector was stored.
            if (_cache.TryGetValue(key, out var sample))
            {
                normal = sample.Normal;
                return sample.Valid;
            }

            normal = _surface.NormalAt(u, v);
            var valid =
                normal.IsValid && normal.Unitize();

            // NormalAt works for surfaces and BrepFaces. On surface boundaries
            // or seams, derivative orientation can still determine the cone.
            if (!valid &&
                _surface.Evaluate(u, v, 1, out _, out var derivatives) &&
                derivatives != null &&
                derivatives.Length >= 2)
            {
                // First derivatives at order 1 are the u and v tangents, and their cross product
                // gives the normal direction.
                normal = Vector3d.CrossProduct(
                    derivatives[0],
                    derivatives[1]);

                valid =
                    normal.IsValid && normal.Unitize();
            }

            // Stored whether valid or not, so a point that failed once is not retried.
            _cache.Add(key, new NormalSample(normal, valid));
            return valid;
        }
    }

    private readonly struct NormalSample
    {
        public readonly Vector3d Normal;
        public readonly bool Valid;

        public NormalSample(Vector3d normal, bool valid)
        {
            Normal = normal;
            Valid = valid;
        }
    }

    /// <summary>
    /// Key that treats two parameter pairs as equal only when both doubles match bit for bit. The
    /// hash folds each 64-bit pattern to 32 bits and mixes the pair.
    /// </summary>
    private readonly struct ParameterPair : IEquatable<ParameterPair>
    {
        private readonly long _u;
        private readonly long _v;

        public ParameterPair(double u, double v)
        {
            _u = BitConverter.DoubleToInt64Bits(u);
            _v = BitConverter.DoubleToInt64Bits(v);
        }

        public bool Equals(ParameterPair other) =>
            _u == other._u && _v == other._v;

        public override bool Equals(object? value) =>
            value is ParameterPair other && Equals(other);

        public override int GetHashCode() =>
            unchecked((int)(_u ^ (_u >> 32)) * 397 ^
                (int)(_v ^ (_v >> 32)));
    }
}
