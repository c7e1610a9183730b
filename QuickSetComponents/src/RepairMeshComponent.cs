/*
 * Outputs the input mesh or a repaired copy together with a validity flag, using RhinoCommon
 * validation, degenerate-face culling and solid orientation. A valid mesh passes through unless it
 * is closed and inward-facing, in which case a flipped copy goes out instead. An invalid mesh is
 * copied, culled and rechecked, and is turned outward only if it then validates. All edits are
 * made on DuplicateMesh copies.
 */
using System;
using System.Diagnostics;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace QuickSet.Components
{
    public sealed class RepairMeshComponent : QuickSetComponent
    {
        public RepairMeshComponent()
            : base("Repair Mesh", "Repair Mesh", "Repair degenerate faces and turn inward-facing solid meshes outward on a copy. Open or indeterminate meshes keep their direction. Always check Valid.", "QuickSet", "Mesh") { }
        public override Guid ComponentGuid => new Guid("C4091074-5B74-466A-AB3A-5284B40A5A31");
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override System.Drawing.Bitmap Icon => Icons.Load("RepairMesh");

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "M", "Mesh to validate. The original geometry is never modified.", GH_ParamAccess.item);
            pManager[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter("Result", "R", "Original mesh or repaired, outward-oriented copy. Open or indeterminate meshes keep their direction. Check Valid.", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Valid", "V", "True only when the output passes Rhino mesh validation.", GH_ParamAccess.item);
        }

        protected override void SolveQuickSetInstance(IGH_DataAccess DA)
        {
            Mesh M = null;
            if (!DA.GetData(0, ref M) || M == null) return;

            object Result = null;
            object Valid = null;
            // RunScript reports through its ref arguments; a null Result or Valid leaves that
            // output unset.
            RunScript(M, ref Result, ref Valid);
            if (Result != null) DA.SetData(0, Result);
            if (Valid != null) DA.SetData(1, Valid);
        }

        private void RunScript(Mesh M, ref object Result, ref object Valid)
        {
            Result = null;
            Valid = null;
            if (M == null) return;

            // Valid is false from here on, so an empty mesh or a caught exception still outputs
            // false.
            Valid = false;
            var log = "";

            if (M.Vertices.Count == 0 || M.Faces.Count == 0)
            {
                log = "The mesh has no vertices or faces.";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, log);
                return;
            }

            Mesh repaired = null;
            try
            {
                var watch = Stopwatch.StartNew();
                if (M.IsValidWithLog(out var validationLog))
                {
                    // The copy exists because TurnOutward may flip it; when no flip happens the
                    // copy is disposed and the original passes through.
                    if (M.IsClosed)
                    {
                        repaired = M.DuplicateMesh();
                        if (repaired == null) throw new InvalidOperationException("Could not copy the input mesh.");
                        if (TurnOutward(repaired))
                        {
                            Result = repaired;
                            // Clearing repaired hands the copy over to Result, so the catch block
                            // will not dispose it.
                            repaired = null;
                            Valid = true;
                            return;
                        }

                        repaired.Dispose();
                        repaired = null;
                    }

                    Result = M;
                    Valid = true;
                    log = "Already valid - passed through unchanged.";
                    return;
                }

                repaired = M.DuplicateMesh();
                if (repaired == null) throw new InvalidOperationException("Could not copy the input mesh.");

                // CullDegenerateFaces returns how many faces it removed; that count goes into the
                // log.
                var removedFaces = repaired.Faces.CullDegenerateFaces();
                var afterCulling = repaired.IsValidWithLog(out var afterLog);
                // Orientation is changed only for a mesh that validates after culling; whether a
                // flip happened is not used.
                if (afterCulling) TurnOutward(repaired);

                log = (afterCulling ? "Repaired" : "Still invalid") + "; removed faces: " + removedFaces +
                      "; " + watch.ElapsedMilliseconds + " ms." + (afterCulling ? "" : "\n" + afterLog);

                if (!afterCulling)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        "Native cleanup could not fully repair this mesh. Check Valid before using Result. " + afterLog);
                }

                // The copy is output even when it is still invalid; Valid tells the two cases
                // apart.
                Result = repaired;
                Valid = afterCulling;
                repaired = null;
            }
            catch (Exception ex)
            {
                // Only a copy not yet handed to Result is disposed here.
                repaired?.Dispose();
                log = "Mesh repair failed: " + ex.Message;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, log);
            }
        }

        // Open and indeterminate solids keep their original direction; inward-facing closed meshes become outward-facing.
        private static bool TurnOutward(Mesh mesh)
        {
            // Returns true only when it flipped the mesh; open meshes are left alone.
            if (!mesh.IsClosed) return false;
            mesh.Faces.SetFace(0, mesh.Faces[0]);
            var orientation = mesh.SolidOrientation();
            // SolidOrientation gives -1 for an inward-facing solid, +1 for outward and 0 when
            // undetermined, so only -1 leads to a flip.
            if (orientation != -1) return false;
            // The four flags flip vertex normals, face normals, face orientation and n-gons
            // together.
            mesh.Flip(true, true, true, true);
            mesh.Faces.SetFace(0, mesh.Faces[0]);
            return true;
        }
    }
}
