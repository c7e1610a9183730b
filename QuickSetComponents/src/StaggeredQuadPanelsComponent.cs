using System;
using System.Drawing;
using System.Threading.Tasks;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino;
using Rhino.Geometry;

namespace QuickSet.Components;

/// <summary>
/// Covers a surface with a running-bond grid of quad panels: every other row
/// is slid along by <i>Stagger</i>, so the panels read like bricks rather
/// than a chequerboard. Each panel is its own one-face mesh, so it comes out
/// of the Preview already able to take a sun matte or a colour of its own.
/// </summary>
public sealed class StaggeredQuadPanelsComponent : QuickSetComponent
{
    // A whole curtain wall is a few hundred panels. This keeps somebody who
    // has wandered into a ten-thousand by ten-thousand request away from a
    // coffee-cup's worth of geometry.
    private const long PanelBudget = 8000000;

    public StaggeredQuadPanelsComponent()
        : base("Staggered Quad Panels", "Stagger",
            "A running-bond grid of quad panels over a surface, every other row slid "
            + "along by Stagger, with Gap of air left between panels along each row. "
            + "Panels come out as one-face meshes, or as a single mesh when Join is on.",
            "QuickSet", "Pattern")
    {
    }

    public override Guid ComponentGuid => new("6E0B9457-D2A1-4C38-B5F6-71948C0E3D2A");
    public override GH_Exposure Exposure => GH_Exposure.primary;

    protected override Bitmap? Icon => Icons.Load("StaggeredQuadPanels");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddSurfaceParameter("Surface", "S",
            "Surface to panel.", GH_ParamAccess.item);
        pManager.AddIntegerParameter("U", "U", "Panels across each row.",
            GH_ParamAccess.item, 10);
        pManager.AddIntegerParameter("V", "V", "Rows up the surface.",
            GH_ParamAccess.item, 10);
        pManager.AddNumberParameter("Stagger", "St",
            "How far every other row slides along, as a fraction of one panel.",
            GH_ParamAccess.item, 0.5);
        pManager.AddNumberParameter("Gap", "G",
            "Air left between panels along each row, in model units.",
            GH_ParamAccess.item, 0.0);
        pManager.AddBooleanParameter("CullEnds", "C",
            "Drop the part panels a stagger leaves at each end of an open row.",
            GH_ParamAccess.item, false);
        pManager.AddBooleanParameter("Join", "J",
            "Hand back one mesh rather than a list. Much faster to preview, but the "
            + "panels are no longer separate objects.",
            GH_ParamAccess.item, false);

        for (int i = 1; i < pManager.ParamCount; i++)
            pManager[i].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddMeshParameter("Panels", "P", "The panels.", GH_ParamAccess.list);
    }

    protected override void SolveQuickSetInstance(IGH_DataAccess DA)
    {
        Surface surface = null;
        if (!DA.GetData(0, ref surface) || surface == null)
            return;

        // These fallbacks match the registered defaults of the optional inputs.
        int columns = 10;
        int rows = 10;
        double stagger = 0.5;
        double gap = 0;
        bool cullEnds = false;
        bool join = false;

        DA.GetData(1, ref columns);
        DA.GetData(2, ref rows);
        DA.GetData(3, ref stagger);
        DA.GetData(4, ref gap);
        DA.GetData(5, ref cullEnds);
        DA.GetData(6, ref join);

        if (columns < 1 || rows < 1)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                "U and V both have to be at least 1.");
            return;
        }

        // A whole-number stagger is a plain grid with extra steps. Taken as a
        // fraction, which is how somebody means "half a brick".
        double partial = stagger - System.Math.Floor(stagger);
        // Only the fractional part counts: 1.5 acts as 0.5 and -0.25 as 0.75. Anything within 1e-9
        // of a whole number gives unshifted rows.
        if (partial < 1e-9 || partial > 1 - 1e-9)
            partial = 0;

        bool closedU = surface.IsClosed(0);

        // A slid row needs one panel more to span its width, or a filled plan
        // cheats and values a corner it could never actually tile.
        long perRow = partial == 0 || closedU ? columns : columns + 1;
        // perRow is a long, so the product is taken in 64 bits and cannot wrap before the budget
        // check.
        long total = rows * perRow;
        if (total > PanelBudget)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                $"That is {total} panels. Lower U or V.");
            return;
        }

        // A negative Gap is treated as no gap.
        double air = gap > 0 ? gap : 0;

        Interval du = surface.Domain(0);
        Interval dv = surface.Domain(1);

        // Exactly one of these two is allocated, depending on Join.
        var rowsOut = join ? null : new Mesh[rows][];
        var joined = join ? new Mesh[rows] : null;
        var pinched = new bool[rows];

        // Each worker evaluates its own copy of the surface and disposes of it when it finishes.
        // Row j writes only to index j of the shared arrays, so no locking is needed.
        Parallel.For(0, rows, () => SurfaceCopy.Of(surface)
                ?? throw new System.InvalidOperationException("Could not copy the input surface."),
            (j, _, local) =>
            {
                BuildRow(local, j, columns, rows, partial, air, closedU,
                    cullEnds, join, du, dv, rowsOut, joined, pinched);
                return local;
            },
            (local) => local.Dispose());

        // Only one warning is raised, however many rows were pinched.
        foreach (bool p in pinched)
        {
            if (!p)
                continue;
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                "Gap is wider than some panels are. Those have been left a tenth of "
                + "their width rather than turned inside out.");
            break;
        }

        if (join && joined != null)
        {
            var kept = new System.Collections.Generic.List<Mesh>(rows);
            foreach (Mesh m in joined)
                if (m != null) kept.Add(m);
            var one = new Mesh();
            one.Append(kept);
            DA.SetDataList(0, new[] { one });
            return;
        }

        // total is already within PanelBudget here, so the cast to int cannot overflow.
        var all = new System.Collections.Generic.List<Mesh>((int)System.Math.Min(total, PanelBudget));
        if (rowsOut != null)
        {
            foreach (Mesh[] row in rowsOut)
            {
                if (row == null)
                    continue;
                all.AddRange(row);
            }
        }
        DA.SetDataList(0, all);
    }

    /// <summary>
    /// One row's panels over its strip of parameter space. Rows never share a
    /// vertex, so each one can be built from its own copy of the surface and
    /// written into its own slot.
    /// </summary>
    private static void BuildRow(Surface surface, int j, int columns, int rows,
        double stagger, double gap, bool closedU, bool cullEnds, bool join,
        Interval domainU, Interval domainV, Mesh[][] rowsOut, Mesh[] joinedOut, bool[] pinched)
    {
        // Row j covers the fraction j/rows to (j+1)/rows of V. With 4 rows, row 1 spans 0.25 to
        // 0.5.
        double v0 = domainV.ParameterAt(j / (double)rows);
        double v1 = domainV.ParameterAt((j + 1) / (double)rows);

        // Positive stagger slides odd rows left, so their columns run off the
        // near end instead of the far one.
        double shift = (j & 1) == 1 ? stagger : 0.0;

        // One boundary per panel edge over the whole surface width.
        double[] fractions;
        bool wrap = false;
        int first = 0;
        int count;

        if (shift == 0)
        {
            fractions = new double[columns + 1];
            for (int i = 0; i <= columns; i++)
                fractions[i] = i / (double)columns;
            count = columns;
        }
        else if (closedU)
        {
            // A closed direction has no beginning or end to shorten, so a
            // stagger turns into a rotation of the seam.
            fractions = new double[columns];
            // Fractions wrap into [0,1) and are no longer sorted. With 4 columns and shift 0.5
            // they are 0.875, 0.125, 0.375, 0.625, so the first panel is the one that straddles
            // the seam.
            for (int i = 0; i < columns; i++)
            {
                double f = (i - shift) / columns;
                fractions[i] = f - System.Math.Floor(f);
            }
            wrap = true;
            count = columns;
        }
        else
        {
            // On an open slid row the boundaries are 0, (1-s)/c, ..., (c-s)/c, 1. The first panel
            // is (1-s)/c wide, the last is s/c wide, and there are columns+1 panels in all.
            fractions = new double[columns + 2];
            fractions[0] = 0;
            for (int i = 1; i <= columns; i++)
                fractions[i] = (i - shift) / columns;
            fractions[columns + 1] = 1;
            count = columns + 1;

            if (cullEnds)
            {
                // Skipping the first boundary and dropping one panel at each end keeps only the
                // full-width panels. With 4 columns at 0.5, that keeps the three panels between
                // 0.125 and 0.875.
                first = 1;
                count = columns - 1;
            }
        }

        // One column with CullEnds leaves no panel, so this row's slot stays null and is skipped
        // when the output is collected.
        if (count < 1)
            return;

        int boundaries = fractions.Length;
        var bottom = new Point3d[boundaries];
        var top = new Point3d[boundaries];

        for (int b = 0; b < boundaries; b++)
        {
            double u = domainU.ParameterAt(fractions[b]);
            bottom[b] = surface.PointAt(u, v0);
            top[b] = surface.PointAt(u, v1);
        }

        var joint = join ? new Mesh() : null;
        var panels = join ? null : new Mesh[count];

        for (int k = 0; k < count; k++)
        {
            int i0 = first + k;
            // On a closed row the last panel runs from the final boundary back to the first. That
            // gives exactly columns panels and leaves no hole at the seam.
            int i1 = wrap ? (i0 + 1) % boundaries : i0 + 1;

            Point3d a = bottom[i0];
            Point3d b = bottom[i1];
            Point3d c = top[i0];
            Point3d d = top[i1];

            // Only the edges that run along the row shrink, so neighbouring rows still meet top to
            // bottom.
            if (gap > 0)
            {
                // Neither edge of a panel is shared with anything else, so
                // each one shrinks independently.
                bool pinchA = Shrink(ref a, ref b, gap);
                bool pinchC = Shrink(ref c, ref d, gap);
                if (pinchA || pinchC)
                    pinched[j] = true;
            }

            if (joint != null)
            {
                // The order a, b, d, c goes round the quad rather than across its diagonal.
                AddQuad(joint, a, b, d, c);
                continue;
            }

            var one = new Mesh();
            AddQuad(one, a, b, d, c);
            one.Normals.ComputeNormals();
            panels[k] = one;
        }

        if (joint != null)
        {
            // No per-face normals, so the seam between neighbours looks sharp
            // rather than like ten thousand unrelated corners.
            joint.Normals.ComputeNormals();
            joinedOut[j] = joint;
            return;
        }

        rowsOut[j] = panels;
    }

    /// <summary>
    /// Pulls both ends in by half of <paramref name="gap"/>. A panel that
    /// would end up back to front, or length-less, is left a tenth of its
    /// width instead, because a mesh with a flipped face quad renders as
    /// nothing on one side and somebody raises a ticket about quads appearing
    /// and disappearing as they turn it.
    /// </summary>
    private static bool Shrink(ref Point3d from, ref Point3d to, double gap)
    {
        Vector3d along = to - from;
        double length = along.Length;

        // A zero-length edge stays where it is but is still reported as pinched.
        if (length < RhinoMath.ZeroTolerance)
            return true;

        double want = gap * 0.5;
        bool pinched = false;
        // Each end moves at most 0.45 of the edge, so at least a tenth of it is left. A 2-unit
        // edge with Gap 3 moves 0.9 in from each end and keeps 0.2.
        double fit = length * 0.45;

        if (want > fit)
        {
            want = fit;
            pinched = true;
        }

        along *= want / length;
        from += along;
        to -= along;

        return pinched;
    }

    private static void AddQuad(Mesh mesh, Point3d a, Point3d b, Point3d c, Point3d d)
    {
        // The count is read before adding, so the face indexes this quad's four new vertices.
        // Quads never share vertices.
        int i = mesh.Vertices.Count;
        mesh.Vertices.Add(a);
        mesh.Vertices.Add(b);
        mesh.Vertices.Add(c);
        mesh.Vertices.Add(d);
        mesh.Faces.AddFace(i, i + 1, i + 2, i + 3);
    }
}
