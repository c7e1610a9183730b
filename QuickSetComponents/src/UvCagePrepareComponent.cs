/*
 * A Grasshopper component that evens out the 3D spacing of a flat pattern mesh laid over a
 * single-face surface's UV rectangle, by moving its vertices through a fitted cubic cage.
 * RunScript validates the inputs, builds or reuses a CageFit keyed on the target and the fit
 * settings, and caches per-pattern vertex and corner data. It solves the cage once, then halves
 * the blend strength until the dense cage and every mesh face keep their orientation. CageFit
 * samples the surface on a grid, scores spring, bending and spacing-barrier energy, and minimizes
 * it with a limited-memory quasi-Newton loop. WritePoints copies the final positions into a
 * duplicate mesh.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Drawing;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Grasshopper.Kernel;
using Rhino.Geometry;
namespace QuickSet.Components
{
    /// <summary>
    /// Holds two caches across solves: a fit that depends only on the target and the fit settings,
    /// and pattern data that depends on that fit and on the mesh. The pattern cache is dropped
    /// whenever the fit is rebuilt.
    /// </summary>
    public sealed class UvCagePrepareComponent : QuickSetComponent
    {
        /// <summary>
        /// Solved cage for one target snapshot. CRC, Resolution and Iterations form its key, State
        /// is the control vector that Solve moves in place, Solved marks that the solve has run,
        /// and Safety memoizes the dense orientation check per blend strength.
        /// </summary>
        private sealed class FitCache
        {
            public Brep Target; public uint CRC; public int Resolution, Iterations, Steps; public CageFit Fit;
            public double[] State; public double Initial; public string Before; public bool Solved;
            public Dictionary<double, bool> Safety = new Dictionary<double, bool>();
            public Dictionary<double, string> Spacing = new Dictionary<double, string>();
            public Dictionary<double, double> Energy = new Dictionary<double, double>();
        }
        /// <summary>
        /// Per-mesh data. Original holds the input vertices, Full their positions at strength 1,
        /// Faces four indices per face and Corners the signed corner areas of the input.
        /// LastPoints, LastRequested and LastApplied let an unchanged Strength reuse the previous
        /// result.
        /// </summary>
        private sealed class PatternCache
        {
            public Mesh Snapshot; public uint CRC; public FitCache Fit;
            public Point3d[] Original, Full; public int[] Faces; public double[] Corners;
            public Point3d[] LastPoints; public double LastRequested, LastApplied;
            public bool AllStrengthsSafe; public double[] Packed;
        }
        /// <summary>
        /// Returns the address of a locked mesh's vertex buffer together with its vertex count.
        /// </summary>
        private delegate IntPtr VertexAddress(MeshUnsafeLock handle, out int count);
        /// <summary>
        /// Built once when the class is initialized; it is null if emitting fails, and WritePoints
        /// then falls back to re-adding vertices.
        /// </summary>
        private static readonly VertexAddress address = MakeAddress();
        private FitCache cachedFit; private PatternCache cachedPattern;
        private const bool DisableFitCache = false;
        private const bool ManagedTransfer = true;
        private const bool ReuseOutput = true;

        public UvCagePrepareComponent()
            : base(
                "UV Cage Prepare", "UVCage",
                "Compensate UV stretching with a smooth two-direction flat NURBS cage. " +
                "No rebuilding, clipping or final 3D morphing.",
                "QuickSet", "Mesh")
        {
        }

        public override Guid ComponentGuid => new Guid("C2A75E38-4B16-4D90-8F52-3E9B1C07A622");
        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override Bitmap Icon => Icons.Load("UvCagePrepare");

        /// <summary>
        /// Target and Pattern are required; the other three inputs use their stated defaults when
        /// unconnected.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Target", "T",
                "Original single-face surface/Brep with unchanged UV domains. Trims are preserved but not used in the cage fit.",
                GH_ParamAccess.item);
            pManager.AddMeshParameter("Pattern", "P",
                "Flat unthickened mesh in World XY, fitted to (0,0)-(U span,V span). Item access preserves Grasshopper branches.",
                GH_ParamAccess.item);
            pManager.AddNumberParameter("Strength", "S", "0 = unchanged; 1 = fitted cage. May be reduced if the coarse mesh would invert.",
                GH_ParamAccess.item, 1.0);
            pManager.AddIntegerParameter("Resolution", "R",
                "Cubic NURBS control count in each direction, 4-16. Default 12.", GH_ParamAccess.item, 12);
            pManager.AddIntegerParameter("Iterations", "I", "Maximum fitting steps, 0-500. Default 120.",
                GH_ParamAccess.item, 120);
            // Indices 2 to 4 are Strength, Resolution and Iterations.
            for (int i = 2; i <= 4; i++)
                pManager[i].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter("Corrected", "C",
                "Prepared flat mesh. Same vertex order and face indices; Z preserved.", GH_ParamAccess.item);
            pManager.AddCurveParameter("Grid", "G", "Cage isocurves for inspection. Not trimming curves.",
                GH_ParamAccess.list);
        }

        /// <summary>
        /// Unconnected optional inputs keep the defaults set here; a missing Target or Pattern
        /// stays null, and RunScript only warns.
        /// </summary>
        protected override void SolveQuickSetInstance(IGH_DataAccess DA)
        {
            Brep Target = null;
            Mesh Pattern = null;
            double Strength = 1.0;
            int Resolution = 12;
            int Iterations = 120;
            DA.GetData(0, ref Target);
            DA.GetData(1, ref Pattern);
            DA.GetData(2, ref Strength);
            DA.GetData(3, ref Resolution);
            DA.GetData(4, ref Iterations);

            object Corrected = null;
            object Grid = null;
            RunScript(Target, Pattern, Strength, Resolution, Iterations,
                ref Corrected, ref Grid);

            // Outputs are set only when RunScript filled them, so an error or a missing input
            // leaves both empty.
            if (Corrected != null) DA.SetData(0, Corrected);
            // Grid holds a List of Curve built in RunScript.
            if (Grid != null) DA.SetDataList(1, (System.Collections.IEnumerable)Grid);
        }

        /// <summary>
        /// Validates the inputs, refreshes the caches, solves lazily and keeps the largest tried
        /// strength that preserves orientation. Any exception inside the try becomes an error
        /// message and leaves both outputs null.
        /// </summary>
        private void RunScript(Brep Target, Mesh Pattern, double Strength, int Resolution, int Iterations, ref object Corrected, ref object Grid)
        {
        Stopwatch stopwatch = Stopwatch.StartNew();
        // Cleared first so that any early exit or exception returns no output.
        Corrected = Grid = null;
        if (Target == null || Pattern == null) { Report(GH_RuntimeMessageLevel.Warning, "Connect Target and a flat Pattern mesh."); return; }
        try
        {
            // NaN is tested separately because every comparison with NaN is false, so it would
            // otherwise pass the range test.
            if (double.IsNaN(Strength) || double.IsInfinity(Strength) || Strength < 0 || Strength > 1) throw new Exception("Strength must be between 0 and 1.");
            if (Resolution < 4 || Resolution > 16 || Iterations < 0 || Iterations > 500) throw new Exception("Resolution must be 4–16 controls per direction; Iterations must be 0–500.");
            uint TargetCRC = Target.DataCRC(0);
            // The fit is rebuilt when the checksum, resolution or iteration limit changes, or when
            // the geometry comparison with the cached snapshot fails. A target that merely matches
            // the checksum therefore does not reuse a stale fit.
            if (cachedFit == null || cachedFit.CRC != TargetCRC || cachedFit.Resolution != Resolution || cachedFit.Iterations != Iterations || !GeometryBase.GeometryEquals(Target, cachedFit.Target))
            {
                if (!Target.IsValid || Target.Faces.Count != 1) throw new Exception("Target must be one valid Brep face, retaining its original UV domains.");
                BrepFace face = Target.Faces[0];
                // The cage maps the unit square onto the whole domain, so a face whose sides meet
                // each other or shrink to a point has no such one-to-one chart.
                if (face.IsClosed(0) || face.IsClosed(1) || face.IsSingular(0) || face.IsSingular(1) || face.IsSingular(2) || face.IsSingular(3)) throw new Exception("Closed seams and collapsed surface sides require a separate chart. Use an open, nonsingular surface patch.");
                double spanU = face.Domain(0).Length, spanV = face.Domain(1).Length;
                if (!(spanU > 0 && spanV > 0) || double.IsInfinity(spanU + spanV)) throw new Exception("Invalid surface domains.");
                // The fit works on a private duplicate, so later changes to the input Brep cannot
                // alter a cached fit; the snapshot is disposed when it is replaced.
                Brep snapshot = Target.DuplicateBrep();
                // The sampling grid has at least 24 divisions and four per control: Resolution 12
                // gives 48 divisions, that is 49 by 49 samples.
                CageFit fit = new CageFit(snapshot.Faces[0], Resolution, Math.Max(24, Resolution * 4));
                FitCache old = cachedFit;
                // State is a copy of Start because Start must stay the identity cage used by Blend
                // and by the bending and gap terms.
                cachedFit = new FitCache { Target = snapshot, CRC = TargetCRC, Resolution = Resolution, Iterations = Iterations,
                    Fit = fit, State = (double[])fit.Start.Clone(), Initial = fit.Energy(fit.Start, null), Before = fit.Spacing(fit.Start) };
                // The pattern cache belongs to the old fit, so its mesh snapshot is disposed and
                // the cache is dropped.
                if (cachedPattern != null) cachedPattern.Snapshot.Dispose();
                if (old != null) old.Target.Dispose();
                cachedPattern = null;
            }
            var fitCache = cachedFit; double spanU1 = cachedFit.Target.Faces[0].Domain(0).Length, spanV1 = cachedFit.Target.Faces[0].Domain(1).Length;
            if (!Pattern.IsValid || Pattern.Faces.Count == 0) throw new Exception("Pattern must be a valid mesh with faces.");
            uint PatternCRC = 0;
            // Pattern data is rebuilt when there is none, when it was made for another fit, or
            // when the mesh differs from the cached snapshot.
            if (cachedPattern == null || !ReferenceEquals(cachedPattern.Fit, fitCache) || cachedPattern.CRC != PatternCRC || !GeometryBase.GeometryEquals(Pattern, cachedPattern.Snapshot))
            {
                // The tolerance scales with the larger span: a 10 by 5 domain gives 1e-5.
                double xyTol = Math.Max(spanU1, spanV1) * 1e-6;
                BoundingBox bb = Pattern.GetBoundingBox(true);
                if (Math.Abs(bb.Min.Z) > xyTol || Math.Abs(bb.Max.Z) > xyTol)
                    throw new Exception("Pattern must be the unthickened World XY mesh at Z=0.");
                // Mesh coordinates are read as offsets from the domain start, so they must lie
                // between 0 and the span in X and in Y.
                if (bb.Min.X < -xyTol || bb.Min.Y < -xyTol || bb.Max.X > spanU1 + xyTol || bb.Max.Y > spanV1 + xyTol)
                    throw new Exception("Pattern lies outside the origin-based UV rectangle. Fit it to (0,0)–(U span,V span); do not use its bounding box as a new domain.");
                Point3d[] original = Pattern.Vertices.ToPoint3dArray();
                // ToIntArray(false) gives four indices per face, and a triangle repeats its third
                // index as the fourth, so n is 3 or 4. Each corner stores the signed XY cross
                // product of its two edges in the input mesh; later checks compare new corners
                // against these signs and sizes.
                int[] faces = Pattern.Faces.ToIntArray(false); double[] corners = new double[faces.Length];
                for (int i = 0; i < faces.Length; i += 4) { int n = faces[i + 2] == faces[i + 3] ? 3 : 4;
                    for (int j = 0; j < n; j++) corners[i + j] = Cross(original[faces[i + j]], original[faces[i + (j + 1) % n]], original[faces[i + (j + 2) % n]]); }
                PatternCache old = cachedPattern;
                // The snapshot is a duplicate, so GeometryEquals compares against the mesh as it
                // was when cached.
                cachedPattern = new PatternCache { Snapshot = Pattern.DuplicateMesh(), CRC = PatternCRC, Fit = fitCache, Original = original, Faces = faces, Corners = corners };
                if (old != null) old.Snapshot.Dispose();
            }
            var patternCache = cachedPattern;
            // The cage is solved at most once per fit, and only when a nonzero Strength is asked
            // for. Solve changes State, so the memoized safety results and the pattern's full and
            // last positions are cleared.
            if (Strength > 0 && !fitCache.Solved) { fitCache.Steps = Iterations > 0 ? fitCache.Fit.Solve(fitCache.State, Iterations) : 0;
                fitCache.Solved = true; fitCache.Safety.Clear(); fitCache.Spacing.Clear(); fitCache.Energy.Clear(); patternCache.Full = null; patternCache.LastPoints = null; }
            Mesh mesh = null; double strength = Strength;
            // An unchanged Strength reuses the positions and the applied strength of the previous
            // solve. A new duplicate is still made because each solve outputs its own mesh.
            if (patternCache.LastPoints != null && patternCache.LastRequested == Strength) { strength = patternCache.LastApplied;
                mesh = Pattern.DuplicateMesh(); 
// At strength 0 the duplicate already holds the input positions, so nothing is written.
if (strength != 0) { if (patternCache.Packed == null) patternCache.Packed = new double[patternCache.LastPoints.Length * 3]; WritePoints(mesh, patternCache.LastPoints, patternCache.Packed); } mesh.Normals.ComputeNormals(); }
            else
            {
                double spanU = spanU1, spanV = spanV1;
                if (Strength > 0 && patternCache.Full == null)
                { patternCache.Full = new Point3d[patternCache.Original.Length];
                    for (int i = 0; i < patternCache.Full.Length; i++) { Point3d p = patternCache.Original[i];
                        // Vertex X and Y become normalized cage coordinates clamped to the unit
                        // square: with spans 10 and 5, vertex (5, 2.5) gives u = v = 0.5. The cage
                        // result is scaled back to span units and the input Z is kept.
                        double u = Math.Max(0, Math.Min(1, p.X / spanU)), v = Math.Max(0, Math.Min(1, p.Y / spanV));
                        Point3d q = fitCache.Fit.FastPoint(fitCache.State, u, v, spanU, spanV);
                        patternCache.Full[i] = new Point3d(q.X, q.Y, p.Z); } }
                // CertifyFaces proves orientation for every strength from 0 to 1 at once; when it
                // succeeds, the per-strength FacesSafe test is skipped.
                if (patternCache.Full != null && !patternCache.AllStrengthsSafe) patternCache.AllStrengthsSafe = CertifyFaces(patternCache, spanU * spanV * 1e-16);
                // Up to 20 tries, halving strength each time; starting from 1, the last try is
                // 2^-19, about 1.9e-6.
                for (int attempt = 0; attempt < 20; attempt++) {
                    // Whether the blended cage stays positively oriented on the dense grid is
                    // cached per strength; the dictionary is cleared once it passes 64 entries.
                    bool safe; if (!fitCache.Safety.TryGetValue(strength, out safe)) { using (NurbsSurface surf = fitCache.Fit.Surface(Blend(fitCache.Fit.Start, fitCache.State, strength), spanU, spanV)) safe = fitCache.Fit.SafeDense(surf, spanU, spanV); if (fitCache.Safety.Count > 64) fitCache.Safety.Clear(); fitCache.Safety[strength] = safe; }
                    if (safe) { Point3d[] points = new Point3d[patternCache.Original.Length];
                        // FastPoint is linear in the control vector and Start reproduces the
                        // identity. Interpolating between input and full positions therefore
                        // matches evaluating the blended cage, apart from clamped vertices, and
                        // the 0 and 1 cases copy directly.
                        if (strength == 0) Array.Copy(patternCache.Original, points, points.Length);
                        else if (strength == 1) Array.Copy(patternCache.Full, points, points.Length);
                        else for (int i = 0; i < points.Length; i++) { Point3d p = patternCache.Original[i], q = patternCache.Full[i]; points[i] = new Point3d(p.X + strength * (q.X - p.X), p.Y + strength * (q.Y - p.Y), p.Z); }
                    // A candidate is built only when the cage is safe and every input corner keeps
                    // its sign with at least 0.5% of its size; otherwise strength halves.
                    if (patternCache.AllStrengthsSafe || FacesSafe(patternCache, points, spanU * spanV * 1e-16)) { Mesh candidate = Pattern.DuplicateMesh();
if (strength != 0) { if (patternCache.Packed == null) patternCache.Packed = new double[points.Length * 3]; WritePoints(candidate, points, patternCache.Packed); }
                        // An invalid candidate is disposed, and the loop then halves strength as
                        // well.
                        if (candidate.IsValid) { candidate.Normals.ComputeNormals(); mesh = candidate; patternCache.LastPoints = points; break; } candidate.Dispose(); } }
                    strength *= 0.5; }
                // Reached when all 20 strengths fail, so no mesh is returned.
                if (mesh == null) throw new Exception("No safe correction found for this mesh. No partial output was returned.");
                // Stored so that the next solve with the same Strength takes the reuse branch.
                patternCache.LastRequested = Strength;
                patternCache.LastApplied = strength;
            }
            // The small tolerance keeps rounding of an unreduced strength from raising the
            // warning.
            if (strength < Strength - 1e-8) Report(GH_RuntimeMessageLevel.Warning, "Correction reduced to protect cage orientation and the existing mesh faces.");
            // Grid shows the cage at the applied strength: 13 isocurves per direction at
            // parameters 0, 1/12, up to 1 over the cage's unit domain, 26 curves in all.
            double[] state = Blend(fitCache.Fit.Start, fitCache.State, strength); using (NurbsSurface surface = fitCache.Fit.Surface(state, spanU1, spanV1))
            { List<Curve> isos = new List<Curve>(); for (int i = 0; i <= 12; i++) { isos.Add(surface.IsoCurve(0, i / 12.0)); isos.Add(surface.IsoCurve(1, i / 12.0)); }
                Corrected = mesh; Grid = isos; }
        }
        catch (Exception ex) { Report(GH_RuntimeMessageLevel.Error, ex.Message); }
        }

        /// <summary>
        /// Elementwise linear interpolation: from 0.2 to 0.6 at t = 0.25 gives 0.3; t = 0 returns a
        /// copy of from.
        /// </summary>
        private static double[] Blend(double[] from, double[] to, double t)
        {
            double[] result = new double[from.Length];
            for (int i = 0; i < result.Length; i++) result[i] = from[i] + t * (to[i] - from[i]);
            return result;
        }

        /// <summary>
        /// Id lists the control indices whose tensor-product basis is nonzero at one grid sample,
        /// and B holds the matching weights.
        /// </summary>
        private sealed class Sample { public int[] Id; public double[] B; }
        /// <summary>
        /// A spring between two grid samples. Kind 0 joins neighbours along U, 1 along V and 2 the
        /// cell diagonals; Rest is the target 3D length and Weight scales its energy.
        /// </summary>
        private sealed class Edge { public int A, B, Kind; public double Rest, Weight; }

        /// <summary>
        /// Fits a cubic cage whose control points are normalized UV positions, chosen so that
        /// evenly spaced cage samples land on evenly spaced surface points. Energy scores a state,
        /// Solve minimizes it in place, and FastPoint, Surface and SafeDense evaluate a state.
        /// </summary>
        private sealed class CageFit
        {
            private BrepFace face;
            /// <summary>
            /// n is the number of controls per direction, g the number of grid divisions and count
            /// = n*n control points; a state has 2*count entries, with u and v interleaved.
            /// </summary>
            private int n, g, count;
            private double[] knots, greville;
            private List<Edge> edges = new List<Edge>();
            private Sample[] samples;
            /// <summary>
            /// Start and length of the face's U and V domains, used to map normalized values into
            /// the face.
            /// </summary>
            private double u0, v0, us, vs;
            /// <summary>
            /// Scratch buffers reused by each Energy and UV call, so an array one call returns is
            /// overwritten by the next.
            /// </summary>
            private Point2d[] workUV;
            private Point3d[] workP;
            private Vector3d[] workDU, workDV, workGP;
            /// <summary>
            /// Identity cage: control (i, j) sits at the Greville points (greville[i],
            /// greville[j]), which maps each normalized point to itself.
            /// </summary>
            public double[] Start;

            public CageFit(BrepFace f, int controls, int divisions)
            {
                face = f; n = controls; g = divisions; count = n * n;
                u0 = f.Domain(0).T0; v0 = f.Domain(1).T0; us = f.Domain(0).Length; vs = f.Domain(1).Length;
                knots = new double[n + 4];
                // Clamped uniform knot vector of length n+4 on [0,1]: n = 12 gives four zeros,
                // then 1/9 to 8/9, then four ones.
                for (int i = 0; i < knots.Length; i++) knots[i] = i <= 3 ? 0 : i >= n ? 1 : (i - 3.0) / (n - 3);
                // Greville abscissae average three consecutive knots; for n = 12 they run 0, 1/27,
                // 1/9 and so on up to 1.
                greville = new double[n]; for (int i = 0; i < n; i++) greville[i] = (knots[i + 1] + knots[i + 2] + knots[i + 3]) / 3;
                Start = new double[2 * count]; for (int i = 0; i < n; i++) for (int j = 0; j < n; j++) { int k = 2 * (i * n + j); Start[k] = greville[i]; Start[k + 1] = greville[j]; }
                samples = new Sample[(g + 1) * (g + 1)]; workUV = new Point2d[samples.Length]; workP = new Point3d[samples.Length]; workDU = new Vector3d[samples.Length]; workDV = new Vector3d[samples.Length]; workGP = new Vector3d[samples.Length];
                // Basis weights are computed once per sample. Near-zero products are dropped, so
                // each sample keeps at most 16 controls.
                for (int i = 0; i <= g; i++) for (int j = 0; j <= g; j++)
                {
                    double tu = (double)i / g, tv = (double)j / g;
                    double[] bu = Basis(tu), bv = Basis(tv);
                    var id = new List<int>(); var b = new List<double>();
                    for (int a = 0; a < n; a++) for (int c = 0; c < n; c++)
                        if (bu[a] * bv[c] > 1e-15) { id.Add(a * n + c); b.Add(bu[a] * bv[c]); }
                    samples[i * (g + 1) + j] = new Sample { Id = id.ToArray(), B = b.ToArray() };
                }
                var q = new Point3d[samples.Length];
                // Surface points on a uniform grid over the original domain.
                for (int i = 0; i <= g; i++) for (int j = 0; j <= g; j++) q[i * (g + 1) + j] = face.PointAt(u0 + us * i / g, v0 + vs * j / g);
                double dU = 0, dV = 0;
                // Mean 3D step length in each direction over its g*(g+1) steps. These means become
                // rest lengths, so the fit pulls every step toward the average spacing.
                for (int i = 0; i < g; i++) for (int j = 0; j <= g; j++) dU += q[i * (g + 1) + j].DistanceTo(q[(i + 1) * (g + 1) + j]);
                for (int i = 0; i <= g; i++) for (int j = 0; j < g; j++) dV += q[i * (g + 1) + j].DistanceTo(q[i * (g + 1) + j + 1]);
                dU /= g * (g + 1); dV /= g * (g + 1);
                // The negated comparison also rejects NaN.
                if (!(dU > 1e-12 && dV > 1e-12)) throw new Exception("Target has a collapsed sampling direction.");
                for (int i = 0; i <= g; i++) for (int j = 0; j <= g; j++)
                {
                    int id = i * (g + 1) + j;
                    // The neighbour along U is one row on, at index + g + 1; along V it is the
                    // next index.
                    if (i < g) edges.Add(new Edge { A = id, B = id + g + 1, Rest = dU, Weight = 1, Kind = 0 });
                    if (j < g) edges.Add(new Edge { A = id, B = id + 1, Rest = dV, Weight = 1, Kind = 1 });
                    if (i < g && j < g)
                    {
                        // Diagonals at a quarter weight resist shear; their rest length is what a
                        // right-angled cell with sides dU and dV would have.
                        double diag = Math.Sqrt(dU * dU + dV * dV);
                        edges.Add(new Edge { A = id, B = id + g + 2, Rest = diag, Weight = .25, Kind = 2 });
                        edges.Add(new Edge { A = id + 1, B = id + g + 1, Rest = diag, Weight = .25, Kind = 2 });
                    }
                }
            }

            /// <summary>
            /// Evaluates the cage at normalized (u, v) from the four nonzero basis functions per
            /// direction, then scales the result to span units w by h; Z is 0.
            /// </summary>
            public Point3d FastPoint(double[] state, double u, double v, double w, double h)
            {
                Span<double> bu = stackalloc double[4], bv = stackalloc double[4]; int iu = LocalBasis(u, bu), iv = LocalBasis(v, bv); double x = 0, y = 0;
                for (int a = 0; a < 4; a++) for (int b = 0; b < 4; b++) { double w4 = bu[a] * bv[b]; int id = 2 * ((iu + a) * n + iv + b); x += w4 * state[id]; y += w4 * state[id + 1]; }
                return new Point3d(x * w, y * h, 0);
            }
            private int LocalBasis(double t, Span<double> b)
            {
                // Span index for uniform interior knots: with n = 12 and t = 0.5, 3 + floor(4.5) =
                // 7, since knots[7] = 4/9 <= t < knots[8] = 5/9. A t of 1 or more uses the last
                // span, so the end basis function becomes 1.
                int span = t >= 1 ? n - 1 : Math.Min(n - 1, 3 + (int)(t * (n - 3)));
                Span<double> left = stackalloc double[4], right = stackalloc double[4]; b[0] = 1;
                // The triangular recurrence builds the four nonzero cubic basis values in b from
                // the left and right knot distances.
                for (int j = 1; j <= 3; j++) { left[j] = t - knots[span + 1 - j]; right[j] = knots[span + j] - t; double saved = 0;
                    for (int r = 0; r < j; r++) { double rr = b[r] / (right[r + 1] + left[j - r]); b[r] = saved + right[r + 1] * rr; saved = left[j - r] * rr; }
                    b[j] = saved; }
                // Index of the first of the four controls that these values apply to.
                return span - 3;
            }

            /// <summary>
            /// Full basis vector of length n at t via the degree-by-degree recurrence, used once
            /// per sample at construction.
            /// </summary>
            private double[] Basis(double t)
            {
                var a = new double[n + 3];
                // Half-open intervals would give all zeros at t = 1, so this case returns only the
                // last function, set to 1.
                if (t >= 1) { var b = new double[n]; b[n - 1] = 1; return b; }
                for (int i = 0; i < a.Length; i++) if (t >= knots[i] && t < knots[i + 1]) a[i] = 1;
                for (int d = 1; d <= 3; d++)
                {
                    var next = new double[n + 3];
                    for (int i = 0; i < n + 3 - d; i++)
                    {
                        double den1 = knots[i + d] - knots[i], den2 = knots[i + d + 1] - knots[i + 1];
                        // Zero denominators come from repeated knots, and those terms are skipped.
                        if (den1 > 0) next[i] += (t - knots[i]) / den1 * a[i];
                        if (den2 > 0) next[i] += (knots[i + d + 1] - t) / den2 * a[i + 1];
                    }
                    a = next;
                }
                var r = new double[n]; Array.Copy(a, r, n); return r;
            }

            /// <summary>
            /// Normalized UV of every grid sample under state x, written into the shared workUV
            /// buffer.
            /// </summary>
            private Point2d[] UV(double[] x)
            {
                var p = workUV;
                for (int s = 0; s < samples.Length; s++)
                {
                    var sample = samples[s];
                    double u = 0, v = 0;
                    for (int k = 0; k < sample.Id.Length; k++) { int id = 2 * sample.Id[k]; u += sample.B[k] * x[id]; v += sample.B[k] * x[id + 1]; }
                    p[s] = new Point2d(u, v);
                }
                return p;
            }

            /// <summary>
            /// A state is accepted only when every sample stays inside the unit square and every
            /// grid cell stays a counterclockwise convex quad.
            /// </summary>
            private bool Safe(Point2d[] p)
            {
                // The threshold is 1e-4 of an identity cell's corner cross product (1/g)^2; g = 48
                // gives about 4.3e-8.
                double eps = 1e-4 / (g * g);
                foreach (var q in p) if (q.X < -1e-10 || q.Y < -1e-10 || q.X > 1 + 1e-10 || q.Y > 1 + 1e-10 || !q.IsValid) return false;
                for (int i = 0; i < g; i++) for (int j = 0; j < g; j++)
                {
                    int id = i * (g + 1) + j;
                    // Cell corners in the order (i,j), (i+1,j), (i+1,j+1), (i,j+1); each
                    // consecutive triple must turn left.
                    Point2d a = p[id], b = p[id + g + 1], cPt = p[id + g + 2], d = p[id + 1];
                    if (!Turn(a, b, cPt, eps) || !Turn(b, cPt, d, eps) || !Turn(cPt, d, a, eps) || !Turn(d, a, b, eps)) return false;
                }
                return true;
            }
            /// <summary>
            /// True when the turn a-b-c is counterclockwise by more than eps, measured as the 2D
            /// cross product of the two edges.
            /// </summary>
            private static bool Turn(Point2d a, Point2d b, Point2d c, double eps)
            { return (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X) > eps; }

            /// <summary>
            /// Total energy of state x. It is infinite for states that fold, leave the square or
            /// collapse an edge, so the line search rejects them. When grad is given, it is filled
            /// with the projected derivative.
            /// </summary>
            public double Energy(double[] x, double[] grad)
            {
                var p = UV(x);
                if (!Safe(p)) return double.PositiveInfinity;
                var surfaceP = workP; var du = workDU; var dv = workDV;
                for (int s = 0; s < p.Length; s++)
                {
                    if (grad != null)
                    {
                        // Derivatives are scaled by the domain lengths because the face parameter
                        // is u0 + u*us.
                        if (!face.Evaluate(u0 + p[s].X * us, v0 + p[s].Y * vs, 1, out surfaceP[s], out var d)) return double.PositiveInfinity;
                        du[s] = d[0] * us; dv[s] = d[1] * vs;
                    }
                    else surfaceP[s] = face.PointAt(u0 + p[s].X * us, v0 + p[s].Y * vs);
                }

                // Spring term: 0.5*Weight*(len/Rest - 1)^2, averaged over all edges. A unit edge
                // stretched to 1.1 gives err 0.1 and adds 0.005 times Weight divided by the edge
                // count.
                double e = 0, sEdge = 1.0 / edges.Count;
                var gp = grad == null ? null : workGP;
                if (gp != null) Array.Clear(gp, 0, gp.Length);
                foreach (var edge in edges)
                {
                    Vector3d v = surfaceP[edge.A] - surfaceP[edge.B];
                    double len = v.Length;
                    if (len < edge.Rest * 1e-8) return double.PositiveInfinity;
                    double err = len / edge.Rest - 1;
                    e += .5 * edge.Weight * err * err * sEdge;
                    // Derivative of that term with respect to each endpoint, directed along the
                    // edge vector.
                    if (gp != null) { Vector3d add = v * (edge.Weight * err / (edge.Rest * len) * sEdge); gp[edge.A] += add; gp[edge.B] -= add; }
                }

                if (grad != null)
                {
                    Array.Clear(grad, 0, grad.Length);
                    for (int i = 0; i < samples.Length; i++)
                    {
                        // Chain rule: the surface-point gradient is dotted with the UV
                        // derivatives, then spread to the controls through the stored basis
                        // weights.
                        var s = samples[i]; double gu = gp[i] * du[i], gv = gp[i] * dv[i];
                        for (int k = 0; k < s.Id.Length; k++) { int id = 2 * s.Id[k]; grad[id] += s.B[k] * gu; grad[id + 1] += s.B[k] * gv; }
                    }
                }

                // The bending term penalizes second differences of the displacement from Start
                // along rows and columns, so a linear shift of the controls costs nothing.
                double wb = .01 / count;
                for (int i = 0; i < n; i++) for (int j = 0; j < n; j++) for (int axis = 0; axis < 2; axis++)
                {
                    int a = i * n + j;
                    if (i > 0 && i < n - 1) e += Bend(x, grad, a - n, a, a + n, axis, wb);
                    if (j > 0 && j < n - 1) e += Bend(x, grad, a - 1, a, a + 1, axis, wb);
                }
                // Gap barrier on consecutive control spacing, in u along i and in v along j,
                // keeping the controls ordered.
                double wg = .0002 / count;
                for (int i = 0; i < n; i++) for (int j = 0; j < n; j++)
                {
                    int a = i * n + j;
                    if (i < n - 1) e += Gap(x, grad, 2 * a, 2 * (a + n), wg);
                    if (j < n - 1) e += Gap(x, grad, 2 * a + 1, 2 * (a + 1) + 1, wg);
                }
                // Border controls may not leave their border.
                if (grad != null) ProjectGradient(grad);
                return e;
            }

            private double Gap(double[] x, double[] grad, int a, int b, double k)
            {
                // ratio is current spacing over start spacing. k*(r - 1 - ln r) is 0 at r = 1,
                // about 0.307k at r = 2, and grows without bound as r nears 0; below 0.001 the
                // state counts as infinite.
                double rest = Start[b] - Start[a], ratio = (x[b] - x[a]) / rest;
                if (!(ratio > .001)) return double.PositiveInfinity;
                if (grad != null) { double d = k * (1 - 1 / ratio) / rest; grad[a] -= d; grad[b] += d; }
                return k * (ratio - 1 - Math.Log(ratio));
            }
            private double Bend(double[] x, double[] grad, int a, int b, int c, int axis, double k)
            {
                a = 2 * a + axis; b = 2 * b + axis; c = 2 * c + axis;
                // Second difference of the displacement, zero when three consecutive displacements
                // lie on a line.
                double d = x[a] - Start[a] - 2 * (x[b] - Start[b]) + (x[c] - Start[c]);
                if (grad != null) { grad[a] += k * d; grad[b] -= 2 * k * d; grad[c] += k * d; }
                return .5 * k * d * d;
            }
            /// <summary>
            /// Zeroes the u entry of controls in the first and last i rows and the v entry in the
            /// first and last j columns. Those controls then slide only along the edge they lie on,
            /// and the cage keeps covering the unit square.
            /// </summary>
            private void ProjectGradient(double[] x)
            {
                for (int i = 0; i < n; i++) for (int j = 0; j < n; j++)
                {
                    int id = 2 * (i * n + j);
                    if (i == 0 || i == n - 1) x[id] = 0;
                    if (j == 0 || j == n - 1) x[id + 1] = 0;
                }
            }

            /// <summary>
            /// Limited-memory quasi-Newton minimization of Energy that updates x in place and
            /// returns the number of accepted steps. It stops when the gradient norm falls below
            /// 1e-7, the line search fails, the energy drop falls below 1e-12, or the limit is
            /// reached.
            /// </summary>
            public int Solve(double[] x, int limit)
            {
                var sHist = new List<double[]>(); var yHist = new List<double[]>(); var rho = new List<double>();
                var grad = new double[x.Length]; double f = Energy(x, grad); int k = 0;
                for (; k < limit; k++)
                {
                    if (Math.Sqrt(Dot(grad, grad)) < 1e-7) break;
                    var q = (double[])grad.Clone(); var a = new double[sHist.Count];
                    // Two-loop recursion applies the inverse Hessian estimate from up to 8 stored
                    // pairs.
                    for (int i = sHist.Count - 1; i >= 0; i--) { a[i] = rho[i] * Dot(sHist[i], q); Add(q, yHist[i], -a[i]); }
                    // Initial scale is s·y / y·y from the newest pair, or 1 with no history.
                    double gamma = sHist.Count == 0 ? 1 : Dot(sHist[sHist.Count - 1], yHist[yHist.Count - 1]) / Dot(yHist[yHist.Count - 1], yHist[yHist.Count - 1]);
                    for (int i = 0; i < q.Length; i++) q[i] *= gamma;
                    for (int i = 0; i < sHist.Count; i++) { double b = rho[i] * Dot(yHist[i], q); Add(q, sHist[i], a[i] - b); }
                    for (int i = 0; i < q.Length; i++) q[i] = -q[i];
                    ProjectGradient(q);
                    double dg = Dot(q, grad);
                    // If the direction is not downhill, the loop falls back to steepest descent
                    // and drops the history.
                    if (!(dg < 0)) { q = (double[])grad.Clone(); for (int i = 0; i < q.Length; i++) q[i] = -q[i]; dg = -Dot(grad, grad); sHist.Clear(); yHist.Clear(); rho.Clear(); }
                    double maxStep = 0; foreach (var d in q) maxStep = Math.Max(maxStep, Math.Abs(d));
                    // The step starts at 1 but is capped so that no coordinate moves more than
                    // 0.12 on the first trial.
                    double step = Math.Min(1, .12 / Math.Max(maxStep, 1e-20)), nf = double.PositiveInfinity;
                    double[] next = null; double[] ng = new double[x.Length];
                    // Backtracking runs up to 24 halvings until the sufficient-decrease test with
                    // constant 1e-4 holds; states outside [0,1] count as infinite energy.
                    for (int ls = 0; ls < 24; ls++)
                    {
                        next = (double[])x.Clone(); Add(next, q, step);
                        bool inside = true; foreach (var w in next) if (w < -1e-12 || w > 1 + 1e-12) { inside = false; break; }
                        nf = inside ? Energy(next, ng) : double.PositiveInfinity;
                        if (nf <= f + 1e-4 * step * dg) break;
                        step *= .5;
                    }
                    if (double.IsInfinity(nf) || nf > f + 1e-4 * step * dg) break;
                    var s = new double[x.Length]; var yv = new double[x.Length];
                    for (int i = 0; i < x.Length; i++) { s[i] = next[i] - x[i]; yv[i] = ng[i] - grad[i]; }
                    double ys = Dot(s, yv);
                    // Pairs with nonpositive curvature are skipped so the estimate stays positive
                    // definite; the oldest pair is removed when 8 are held.
                    if (ys > 1e-14) { if (sHist.Count == 8) { sHist.RemoveAt(0); yHist.RemoveAt(0); rho.RemoveAt(0); } sHist.Add(s); yHist.Add(yv); rho.Add(1 / ys); }
                    double df = f - nf;
                    Array.Copy(next, x, x.Length); grad = ng; f = nf;
                    // Counts the step just taken before stopping.
                    if (df < 1e-12) { k++; break; }
                }
                return k;
            }

            private static double Dot(double[] a, double[] b)
            { double z = 0; for (int i = 0; i < a.Length; i++) z += a[i] * b[i]; return z; }
            private static void Add(double[] a, double[] b, double t)
            { for (int i = 0; i < a.Length; i++) a[i] += t * b[i]; }

            /// <summary>
            /// Builds the cage as a degree-3 nonrational surface on the unit square, with control
            /// points scaled to w by h at Z = 0. The caller owns and disposes it.
            /// </summary>
            public NurbsSurface Surface(double[] x, double w, double h)
            {
                var s = NurbsSurface.Create(3, false, 4, 4, n, n);
                // Rhino knot vectors have n + 2 entries, leaving out the first and last of the
                // usual clamped list, hence the offset.
                for (int i = 0; i < s.KnotsU.Count; i++) { s.KnotsU[i] = knots[i + 1]; s.KnotsV[i] = knots[i + 1]; }
                for (int i = 0; i < n; i++) for (int j = 0; j < n; j++)
                { int k = 2 * (i * n + j); s.Points.SetPoint(i, j, new Point3d(w * x[k], h * x[k + 1], 0)); }
                return s;
            }
            /// <summary>
            /// Checks orientation between the grid samples too: on an 81 by 81 grid, the cage's
            /// Jacobian determinant divided by w*h must exceed 1e-5. The identity cage gives
            /// exactly 1.
            /// </summary>
            public bool SafeDense(NurbsSurface s, double w, double h)
            {
                const int m = 80;
                for (int i = 0; i <= m; i++) for (int v = 0; v <= m; v++)
                {
                    if (!s.Evaluate(i / (double)m, v / (double)m, 1, out Point3d pt, out var d)) return false;
                    double det = (d[0].X * d[1].Y - d[0].Y * d[1].X) / (w * h); if (!(det > 1e-5)) return false;
                }
                return true;
            }

            /// <summary>
            /// Spread of the U and V step lengths on the surface under state x, as standard
            /// deviation over mean in percent: a mean of 2 with deviation 0.1 prints 5.0%.
            /// </summary>
            public string Spacing(double[] x)
            {
                Point2d[] p = UV(x); Point3d[] q = new Point3d[p.Length];
                for (int i = 0; i < q.Length; i++) q[i] = face.PointAt(u0 + p[i].X * us, v0 + p[i].Y * vs);
                double[] sum = new double[2], sumSq = new double[2], cnt = new double[2];
                foreach (var edge in edges) if (edge.Kind < 2) { double len = q[edge.A].DistanceTo(q[edge.B]); sum[edge.Kind] += len; sumSq[edge.Kind] += len * len; cnt[edge.Kind]++; }
                double spreadU = Math.Sqrt(Math.Max(0, sumSq[0] / cnt[0] - Math.Pow(sum[0] / cnt[0], 2))) / (sum[0] / cnt[0]);
                double spreadV = Math.Sqrt(Math.Max(0, sumSq[1] / cnt[1] - Math.Pow(sum[1] / cnt[1], 2))) / (sum[1] / cnt[1]);
                return $"U {100 * spreadU:0.0}% | V {100 * spreadV:0.0}%";
            }
        }
        /// <summary>
        /// Emits a method that calls VertexPoint3dArray on the lock and converts the returned
        /// pointer to IntPtr; any failure yields null.
        /// </summary>
        private static VertexAddress MakeAddress()
        {
            try
            {
                var vertexInfo = typeof(MeshUnsafeLock).GetMethod("VertexPoint3dArray");
                var method = new DynamicMethod("CageVertexAddress", typeof(IntPtr),
                    new[] { typeof(MeshUnsafeLock), typeof(int).MakeByRefType() }, typeof(UvCagePrepareComponent), true);
                var il = method.GetILGenerator();
                il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldarg_1); il.Emit(OpCodes.Call, vertexInfo);
                il.Emit(OpCodes.Conv_I); il.Emit(OpCodes.Ret);
                return (VertexAddress)method.CreateDelegate(typeof(VertexAddress));
            }
            catch { return null; }
        }

        /// <summary>
        /// Z of the 2D cross product of edges a-b and b-c, which is twice the signed area of
        /// triangle abc in XY.
        /// </summary>
        private static double Cross(Point3d a, Point3d b, Point3d c)
        { return (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X); }
        /// <summary>
        /// Each corner whose input cross product exceeds eps must keep its sign and at least 0.5%
        /// of its size at the new positions. For example, an input of 2.0 and a new value of 0.008
        /// give a ratio of 0.004, which fails; NaN fails too.
        /// </summary>
        private static bool FacesSafe(PatternCache m, Point3d[] p, double eps)
        {
            int[] f = m.Faces; double[] c = m.Corners;
            for (int i = 0; i < f.Length; i += 4)
            { int n = f[i + 2] == f[i + 3] ? 3 : 4;
                for (int j = 0; j < n; j++) if (Math.Abs(c[i + j]) > eps) { double cross = Cross(p[f[i + j]], p[f[i + (j + 1) % n]], p[f[i + (j + 2) % n]]);
                    if (cross / c[i + j] < .005 || double.IsNaN(cross)) return false; } }
            return true;
        }
        /// <summary>
        /// Tests all strengths at once. Moving each vertex as o + t*d makes a corner's cross
        /// product co*(1 + t1*t + t2*t^2), so its minimum over t in [0,1] lies at an end or, for t2
        /// &gt; 0, at the vertex -t1/(2*t2). Passing here means FacesSafe passes for any strength.
        /// </summary>
        private static bool CertifyFaces(PatternCache m, double eps)
        {
            for (int i = 0; i < m.Faces.Length; i += 4)
            { int n = m.Faces[i + 2] == m.Faces[i + 3] ? 3 : 4;
                for (int j = 0; j < n; j++) { double co = m.Corners[i + j]; if (Math.Abs(co) <= eps) continue;
                    int a = m.Faces[i + j], b = m.Faces[i + (j + 1) % n], c = m.Faces[i + (j + 2) % n];
                    Point3d o0 = m.Original[a], o1 = m.Original[b], o2 = m.Original[c];
                    Vector3d d0 = m.Full[a] - o0, d1 = m.Full[b] - o1, d2 = m.Full[c] - o2;
                    double e1 = o1.X - o0.X, n1 = o1.Y - o0.Y, e2 = o2.X - o1.X, n2 = o2.Y - o1.Y;
                    double u = d1.X - d0.X, v = d1.Y - d0.Y, w = d2.X - d1.X, z = d2.Y - d1.Y;
                    double t1 = (u * n2 + e1 * z - v * e2 - n1 * w) / co, t2 = (u * z - v * w) / co;
                    double infimum = Math.Min(1, 1 + t1 + t2);
                    if (t2 > 0) { double vertex = -t1 / (2 * t2); if (vertex > 0 && vertex < 1) infimum = Math.Min(infimum, 1 + t1 * vertex + t2 * vertex * vertex); }
                    // The small margin above FacesSafe's 0.005 absorbs rounding.
                    if (!(infimum > .005 + 1.0e-8)) return false; } }
            return true;
        }
        /// <summary>
        /// Writes positions as double-precision vertices, either by re-adding them or by copying a
        /// packed x, y, z buffer straight into the locked vertex array.
        /// </summary>
        private static void WritePoints(Mesh mesh, Point3d[] points, double[] packed)
        {
            mesh.Vertices.UseDoublePrecisionVertices = true;
            if (address == null) { mesh.Vertices.Clear(); mesh.Vertices.AddVertices(points); return; }
            int k = 0;
            for (int i = 0; i < points.Length; i++) { packed[k++] = points[i].X; packed[k++] = points[i].Y; packed[k++] = points[i].Z; }
            var handle = mesh.GetUnsafeLock(true);
            try { int count; IntPtr host = address(handle, out count);
            // The copy needs the buffer to hold exactly as many points as are being written.
            if (host == IntPtr.Zero || count != points.Length) throw new Exception("Mesh vertex buffer size mismatch.");
                Marshal.Copy(packed, 0, host, packed.Length); }
            finally { handle.Release(); }
        }

        private void Report(GH_RuntimeMessageLevel level, string text) { AddRuntimeMessage(level, text); }
}
}
