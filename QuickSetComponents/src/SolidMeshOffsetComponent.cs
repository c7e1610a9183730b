/*
 * Builds a closed, thickened solid from a mesh and an offset distance, and returns it wrapped so
 * that shading normals are rebuilt whenever the mesh is later transformed or morphed. Closed
 * meshes are offset with Rhino's Mesh.Offset. An open mesh gets two copies of its vertices, top
 * and bottom faces of opposite winding, and a quad wall along each boundary edge. Boundary edges
 * are found after welding vertices that share identical coordinates. A mesh that lies flat in a
 * plane of constant Z and faces straight up or down is moved along Z directly and gets analytic
 * normals. Other meshes take their offset positions from Mesh.Offset.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;

namespace QuickSet.Components
{
    public sealed class SolidMeshOffsetComponent : QuickSetComponent
    {
        const bool FlatFast = true, OpenAddress = true, AnalyticNormals = true;
        public override Guid ComponentGuid => new Guid("4D8E2B17-C063-4A95-B72E-5F109D63A8C2");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override Bitmap Icon => Icons.Load("SolidMeshOffset");
        static readonly Address vertexAddress = MakeAddress("VertexPoint3dArray");
        static readonly Address faceAddress = MakeAddress("FacesArray");
        static readonly Address normalAddress = MakeAddress("NormalVector3fArray");
        public SolidMeshOffsetComponent() : base("Solid Mesh Offset", "SolidOffset", "Solid mesh offset for changing inputs. No geometry cache. Morph-safe shading normals.", "QuickSet", "Thickness") { }
        /// <summary>
        /// Takes the mesh lock and writes the element count of the buffer to count. It returns the
        /// buffer's start as a native integer.
        /// </summary>
        delegate nint Address(MeshUnsafeLock handle, out int count);
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Source", "S", "Mesh to thicken.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Distance", "D", "How thick. Negative offsets the other way.", GH_ParamAccess.item, 1.0);
            pManager[1].Optional = true;
        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager) => pManager.AddMeshParameter("Mesh", "M", "The thickened mesh.", GH_ParamAccess.item);
        protected override void SolveQuickSetInstance(IGH_DataAccess DA)
        {
            // With no usable source mesh, the component stops and sets no output.
            Mesh source = null; if (!DA.GetData(0, ref source) || source == null) return;
            double distance = 1; DA.GetData(1, ref distance);
            object result = null;
            RunOffset(source, distance, ref result);
            if (result != null) DA.SetData(0, result);
        }
        /// <summary>
        /// The result goes out through the ref argument, which is null on every failure path. Each
        /// rejection adds a runtime message instead of throwing.
        /// </summary>
        void RunOffset(Mesh Source, double Distance, ref object Mesh)
        {
            Mesh = null; if (Source == null) return;
            if (!Source.IsValid) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Mesh is invalid"); return; }
            if (Distance == 0 || double.IsNaN(Distance) || double.IsInfinity(Distance)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Distance must be a finite non-zero value"); return; }
            var p = Source.Vertices.ToPoint3dArray();
            var f = Source.Faces.ToIntArray(false);
            // Nonzero only for a flat mesh whose faces all point along +Z (1) or -Z (-1).
            // Everything else gives 0 and uses Mesh.Offset.
            int sign = FlatDirection(Source, p, f);
            if (sign == 0 && Source.IsClosed)
            {
                var shell = Source.Offset(Distance, false);
                if (shell != null)
                {
                    shell.Normals.ComputeNormals();
                    if (shell.IsValid) Mesh = new MorphSafeMesh(shell);
                    else { shell.Dispose(); AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Offset produced invalid geometry; no partial mesh returned."); }
                }
                return;
            }
            // Rejects a distance that vanishes or overflows at the mesh's Z. For example, with Z =
            // 1e20 and Distance = 1, 1e20 - 1 == 1e20, so the two layers would coincide.
            if (sign != 0 && (p[0].Z - sign * Distance == p[0].Z || double.IsInfinity(p[0].Z - sign * Distance))) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Distance cannot be represented safely at this mesh location."); return; }
            var edges = Boundary(p, f);
            // A mesh that is closed and has no open edge after welding gets the same whole-mesh
            // offset as the closed, non-flat case.
            if (edges.Count == 0 && Source.IsClosed)
            {
                var shell = Source.Offset(Distance, false);
                if (shell != null)
                {
                    shell.Normals.ComputeNormals();
                    if (shell.IsValid) Mesh = new MorphSafeMesh(shell);
                    else { shell.Dispose(); AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Offset produced invalid geometry; no partial mesh returned."); }
                }
                return;
            }
            Point3d[] moved = null;
            // Offset vertices are paired with source vertices by index, so the offset must keep
            // the vertex count. The temporary offset mesh is disposed once its positions are
            // copied.
            if (sign == 0)
            {
                using (Mesh offset = Source.Offset(Distance, false))
                {
                    if (offset == null || offset.Vertices.Count != p.Length) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to offset the Mesh"); return; }
                    moved = offset.Vertices.ToPoint3dArray();
                }
            }
            var result = Build(p, f, edges, moved, Distance, sign);
            if (!result.IsValid) { result.Dispose(); AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Offset produced invalid geometry; no partial mesh returned."); return; }
            Mesh = new MorphSafeMesh(result);
        }
        /// <summary>
        /// Returns the sign only if all of these hold: every vertex has the first vertex's Z, every
        /// normal is exactly (0,0,sign), every face winds the same way, and every vertex is used by
        /// a face.
        /// </summary>
        static int FlatDirection(Mesh mesh, Point3d[] p, int[] f)
        {
            if (p.Length == 0 || mesh.Normals.Count != p.Length) return 0;
            var n = mesh.Normals.ToFloatArray();
            // The first normal's Z must be exactly 1 or -1. Tilted or slightly off normals fall
            // back to 0.
            int sign = n[2] == 1f ? 1 : n[2] == -1f ? -1 : 0;
            if (sign == 0) return 0;
            double z = p[0].Z;
            for (int i = 0; i < p.Length; i++)
                if (p[i].Z != z || n[3 * i] != 0 || n[3 * i + 1] != 0 || n[3 * i + 2] != sign) return 0;
            var used = new bool[p.Length]; int count = 0;
            for (int i = 0; i < f.Length; i += 4)
            {
                var a = p[f[i]]; var b = p[f[i + 1]]; var c = p[f[i + 2]]; var d = p[f[i + 3]];
                // Triangles store their third index twice. A triangle uses the cross product of
                // its two edges. A quad uses the cross product of its diagonals, which is twice
                // its signed area. For the square (0,0),(1,0),(1,1),(0,1), c-a=(1,1) and
                // d-b=(-1,1), giving 1·1-1·(-1)=2, which is counterclockwise.
                double cross = f[i + 2] == f[i + 3] ? (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X) : (c.X - a.X) * (d.Y - b.Y) - (c.Y - a.Y) * (d.X - b.X);
                // The negated test also rejects zero and NaN, so degenerate faces make the mesh
                // count as not flat.
                if (!(cross * sign > 0)) return 0;
                for (int k = 0; k < 4; k++) if (!used[f[i + k]]) { used[f[i + k]] = true; count++; }
            }
            return count == p.Length ? sign : 0;
        }
        /// <summary>
        /// Spreads the bits of a 64-bit value with xor-shifts and odd multipliers, so nearby keys
        /// land in distant buckets.
        /// </summary>
        static ulong Mix(ulong x)
        {
            x ^= x >> 30; x *= 0xBF58476D1CE4E5B9; x ^= x >> 27; x *= 0x94D049BB133111EB; return x ^ (x >> 31);
        }
        /// <summary>
        /// Maps each vertex to the lowest index that has exactly the same coordinates. This treats
        /// split seams as joined when boundaries are found.
        /// </summary>
        static int[] CoincidentVertices(Point3d[] p)
        {
            // The capacity is a power of two at least twice the vertex count. That keeps the table
            // at most half full, so probing always reaches an empty slot and the bit mask works as
            // a modulo.
            int capacity = 4, mask;
            while (capacity < p.Length * 2) capacity = checked(capacity * 2); mask = capacity - 1; var keys = new int[capacity]; var representative = new int[p.Length];
            for (int i = 0; i < p.Length; i++)
            {
                // Comparing with zero turns -0.0 into +0.0 before the bits are hashed, so both
                // zeros land in the same bucket, as their == comparison requires.
                var v = p[i]; ulong x = (ulong)BitConverter.DoubleToInt64Bits(v.X == 0 ? 0 : v.X), y = (ulong)BitConverter.DoubleToInt64Bits(v.Y == 0 ? 0 : v.Y), z = (ulong)BitConverter.DoubleToInt64Bits(v.Z == 0 ? 0 : v.Z); int bucket = (int)((Mix(x) ^ (Mix(y) << 1) ^ (Mix(z) << 2)) & (ulong)mask);
                // Linear probing stops either at an empty slot or at a stored vertex with equal
                // coordinates.
                while (keys[bucket] != 0) { var q = p[keys[bucket] - 1]; if (v.X == q.X && v.Y == q.Y && v.Z == q.Z) break; bucket = (bucket + 1) & mask; }
                // Slots hold index+1, so 0 marks an empty slot. The first vertex seen at a
                // position becomes its representative.
                if (keys[bucket] == 0) { keys[bucket] = i + 1; representative[i] = i; }
                else representative[i] = keys[bucket] - 1;
            }
            return representative;
        }
        /// <summary>
        /// Count is the number of face sides that map to the same welded vertex pair. A count of 1
        /// marks a boundary edge.
        /// </summary>
        struct Edge
        {
            public int A, B, Count;
            public Edge(int a, int b) { A = a; B = b; Count = 1; }
        }
        sealed class EdgeHash : IEqualityComparer<ulong> { public bool Equals(ulong a, ulong b) => a == b; public int GetHashCode(ulong x) => (int)Mix(x); }

        /// <summary>
        /// Every face side is counted under an order-free key of welded vertex indices. The sides
        /// seen only once are returned, each with the unwelded indices and direction from that
        /// face.
        /// </summary>
        static List<Edge> Boundary(Point3d[] points, int[] faces)
        {
            var representative = CoincidentVertices(points);
            var all = new Edge[faces.Length];
            int count = 0;
            ulong[] keys = null;
            int[] values = null;
            int mask = 0;
            // A face contributes at most four sides, so faces.Length bounds the number of distinct
            // edges. That both sizes all and keeps the table at most half full.
            int capacity = 4;
            while (capacity < faces.Length * 2) capacity = checked(capacity * 2);
            keys = new ulong[capacity];
            values = new int[capacity];
            mask = capacity - 1;
            for (int i = 0; i < faces.Length; i += 4)
            {
                int n = faces[i + 2] == faces[i + 3] ? 3 : 4;
                for (int k = 0; k < n; k++)
                {
                    int a = faces[i + k], b = faces[i + ((k + 1) % n)];
                    uint ra = (uint)representative[a], rb = (uint)representative[b];
                    // The smaller representative goes in the high 32 bits, so a-b and b-a give the
                    // same key.
                    ulong key = ra < rb ? ((ulong)ra << 32) | rb : ((ulong)rb << 32) | ra;
                    int bucket = (int)(Mix(key) & (ulong)mask);
                    while (values[bucket] != 0 && keys[bucket] != key) bucket = (bucket + 1) & mask;
                    // values holds edge index+1, so 0 means empty. Repeated sides only raise the
                    // count of the edge first stored.
                    if (values[bucket] == 0) { keys[bucket] = key; values[bucket] = count + 1; all[count++] = new Edge(a, b); }
                    else { int e = values[bucket] - 1; all[e].Count++; }
                }
            }
            var boundary = new List<Edge>();
            for (int i = 0; i < count; i++) if (all[i].Count == 1) boundary.Add(all[i]);
            return boundary;
        }
        /// <summary>
        /// Vertex 2i is source vertex i and 2i+1 is its offset copy. Wall vertices start at 2v,
        /// four per edge. Faces are the top layer, then the bottom layer, then one wall per
        /// boundary edge.
        /// </summary>
        static Mesh Build(Point3d[] p, int[] source, List<Edge> edges, Point3d[] moved, double distance, int sign)
        {
            int v = p.Length, f = source.Length / 4;
            // For example, 4 vertices, 1 quad and 4 boundary edges give 2·4+16=24 vertices and
            // 2+4=6 faces.
            int nv = checked(2 * v + 4 * edges.Count), nf = checked(2 * f + edges.Count);
            var xyz = ArrayPool<double>.Shared.Rent(3 * nv);
            var faces = ArrayPool<int>.Shared.Rent(4 * nf);
            var normals = sign == 0 ? null : ArrayPool<float>.Shared.Rent(3 * nv);
            // Pooled arrays may hold old data, and only the Z components and wall X/Y are written
            // later. Clearing first leaves every other normal component at zero.
            if (normals != null) Array.Clear(normals, 0, 3 * nv);
            try
            {
                bool reverseBottom = distance < 0;
                float upZ = sign * (reverseBottom ? -1f : 1f);
                // The flat path lowers by sign·distance, the same amount that was checked for
                // representability.
                double bottomZ = -sign * distance;
                for (int i = 0; i < v; i++)
                {
                    // Non-flat meshes use the vertex positions from Mesh.Offset. Flat meshes are
                    // shifted straight along Z.
                    var a = p[i]; var b = moved != null ? moved[i] : new Point3d(a.X, a.Y, a.Z + bottomZ);
                    int j = 6 * i;
                    xyz[j] = a.X; xyz[j + 1] = a.Y; xyz[j + 2] = a.Z; xyz[j + 3] = b.X; xyz[j + 4] = b.Y; xyz[j + 5] = b.Z;
                    if (normals != null) { normals[j + 2] = upZ; normals[j + 5] = -upZ; }
                }
                for (int i = 0; i < f; i++)
                {
                    int s = 4 * i;
                    Shell(source, s, faces, s, 0, reverseBottom);
                    // The bottom layer is always wound opposite to the top, and the sign of the
                    // distance picks which layer is reversed. This keeps the solid's faces
                    // pointing outward.
                    Shell(source, s, faces, 4 * f + s, 1, !reverseBottom);
                }
                for (int e = 0; e < edges.Count; e++)
                {
                    // vd is the offset in doubles of this edge's first wall vertex.
                    var edge = edges[e]; int vv = 2 * v + 4 * e, vd = 3 * vv;
                    int ai = 6 * edge.A, bi = 6 * edge.B;
                    // Copies A and its offset copy together, since vertices 2A and 2A+1 are
                    // adjacent. B's offset copy and B follow, making the wall loop A, A', B', B.
                    Array.Copy(xyz, ai, xyz, vd, 6);
                    Array.Copy(xyz, bi + 3, xyz, vd + 6, 3);
                    Array.Copy(xyz, bi, xyz, vd + 9, 3);
                    int fd = 4 * (2 * f + e);
                    // The wall winding follows reverseBottom, so the wall faces the same way as
                    // the top and bottom layers.
                    faces[fd] = vv; faces[fd + 1] = reverseBottom ? vv + 3 : vv + 1; faces[fd + 2] = vv + 2; faces[fd + 3] = reverseBottom ? vv + 1 : vv + 3;
                    if (normals != null)
                    {
                        // The wall normal is the edge direction turned 90° in the XY plane. With
                        // sign 1, A=(0,0) and B=(1,0), it is (0,-1).
                        double x = (p[edge.B].Y - p[edge.A].Y) * sign, y = -(p[edge.B].X - p[edge.A].X) * sign;
                        // Rescale before squaring so very large meshes still get finite unit normals.
                        double scale = Math.Max(Math.Abs(x), Math.Abs(y));
                        if (!(scale > 0.0)) throw new Exception("A boundary edge has zero length.");
                        // Dividing by the largest component first keeps x² + y² from overflowing
                        // or underflowing at extreme scales.
                        if (scale > 1e150 || scale < 1e-150) { x /= scale; y /= scale; }
                        double inv = 1.0 / Math.Sqrt(x * x + y * y);
                        float nx = (float)(x * inv), ny = (float)(y * inv);
                        for (int k = 0; k < 4; k++) { normals[vd + 3 * k] = nx; normals[vd + 3 * k + 1] = ny; }
                    }
                }
                var result = CreateMesh(xyz, faces, normals, nv, nf);
                // Meshes that are not flat get no analytic normals, so Rhino computes them here.
                if (normals == null) result.Normals.ComputeNormals();
                return result;
            }
            finally
            {
                // The pooled buffers go back to the pool even if building the mesh throws.
                ArrayPool<double>.Shared.Return(xyz); ArrayPool<int>.Shared.Return(faces);
                if (normals != null) ArrayPool<float>.Shared.Return(normals);
            }
        }
        /// <summary>
        /// Writes one face with its source indices k turned into 2k+side, so it uses the chosen
        /// layer. reverse flips the winding: a quad becomes a,d,c,b and a triangle becomes a,c,b,b,
        /// keeping its repeated last index.
        /// </summary>
        static void Shell(int[] input, int i, int[] output, int o, int side, bool reverse)
        {
            int a = 2 * input[i] + side, b = 2 * input[i + 1] + side, c = 2 * input[i + 2] + side, d = 2 * input[i + 3] + side;
            output[o] = a;
            if (input[i + 2] == input[i + 3]) { output[o + 1] = reverse ? c : b; output[o + 2] = reverse ? b : c; output[o + 3] = output[o + 2]; }
            else { output[o + 1] = reverse ? d : b; output[o + 2] = c; output[o + 3] = reverse ? b : d; }
        }
        // Reflection finds the public address accessors; a dynamic method adapts their signatures to the delegate.
        static Address MakeAddress(string name)
        {
            try
            {
                // When the method is not found, the failure surfaces while emitting and the catch
                // returns null.
                var raw = typeof(MeshUnsafeLock).GetMethod(name);
                var method = new DynamicMethod("SolidOffset_" + name, typeof(nint), new[] { typeof(MeshUnsafeLock), typeof(int).MakeByRefType() }, typeof(SolidMeshOffsetComponent), true);
                var il = method.GetILGenerator();
                // The IL passes the lock and the by-ref count straight through, then converts the
                // returned pointer to a native integer.
                il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldarg_1); il.Emit(OpCodes.Call, raw); il.Emit(OpCodes.Conv_I); il.Emit(OpCodes.Ret);
                return (Address)method.CreateDelegate(typeof(Address));
            }
            catch { return null; }
        }
        // Unavailable address accessors use the managed fallback.
        static Mesh CreateMesh(double[] xyz, int[] faces, float[] normals, int nv, int nf)
        {
            var mesh = new Mesh(); mesh.Vertices.UseDoublePrecisionVertices = true;
            // The slow path adds vertices and faces one by one. It recomputes normals, so any
            // analytic normals supplied are not used here.
            if (vertexAddress == null || faceAddress == null || normalAddress == null)
            {
                for (int i = 0; i < 3 * nv; i += 3) mesh.Vertices.Add(xyz[i], xyz[i + 1], xyz[i + 2]);
                for (int f = 0; f < 4 * nf; f += 4) mesh.Faces.AddFace(faces[f], faces[f + 1], faces[f + 2], faces[f + 3]);
                mesh.Normals.ComputeNormals(); return mesh;
            }
            // Sizing the lists first lets the locked buffers take a bulk copy of exactly nv
            // vertices and nf faces.
            mesh.Vertices.Count = nv; mesh.Vertices.UseDoublePrecisionVertices = true;
            mesh.Faces.Count = nf; if (normals != null) mesh.Normals.Count = nv;
            var handle = mesh.GetUnsafeLock(true);
            try
            {
                int count; IntPtr address = vertexAddress(handle, out count);
                // Each copy first checks that the locked buffer holds as many elements as were
                // rented for. The pooled arrays may be longer, so only 3·nv, 4·nf or 3·nv values
                // are copied.
                if (address == IntPtr.Zero || count != nv) throw new Exception("Vertex buffer size mismatch.");
                Marshal.Copy(xyz, 0, address, 3 * nv);
                address = faceAddress(handle, out count);
                if (address == IntPtr.Zero || count != nf) throw new Exception("Face buffer size mismatch.");
                Marshal.Copy(faces, 0, address, 4 * nf);
                if (normals != null)
                {
                    address = normalAddress(handle, out count);
                    if (address == IntPtr.Zero || count != nv) throw new Exception("Normal buffer size mismatch.");
                    Marshal.Copy(normals, 0, address, 3 * nv);
                }
            }
            finally { handle.Release(); }
            return mesh;
        }
        /// <summary>
        /// Keeps shading normals in line with the geometry. Every duplicate, transform or morph
        /// returns a new wrapper around a copied mesh, and a failed transform or morph returns
        /// null.
        /// </summary>
        public sealed class MorphSafeMesh : GH_Mesh
        {
            public MorphSafeMesh(Mesh mesh) : base(mesh) => EnsureNormals(mesh);
            public override IGH_Goo Duplicate() => DuplicateGeometry();
            public override IGH_GeometricGoo DuplicateGeometry() => new MorphSafeMesh(Value.DuplicateMesh());
            public override IGH_GeometricGoo Transform(Transform transform)
            {
                var m = Value.DuplicateMesh();
                if (!m.Transform(transform)) { m.Dispose(); return null; }
                m.Normals.ComputeNormals(); return new MorphSafeMesh(m);
            }
            public override IGH_GeometricGoo Morph(SpaceMorph morph)
            {
                var m = Value.DuplicateMesh();
                // The copy's vertex and face normals are cleared before morphing, and vertex
                // normals are recomputed from the bent shape afterwards.
                m.Normals.Clear(); m.FaceNormals.Clear();
                if (!morph.Morph(m)) { m.Dispose(); return null; }
                m.Normals.ComputeNormals(); return new MorphSafeMesh(m);
            }
        }
        /// <summary>
        /// Normals are only recomputed when their count does not match the vertex count. Normals
        /// already in place, analytic or computed, are kept.
        /// </summary>
        static void EnsureNormals(Mesh mesh)
        {
            if (mesh.Normals.Count != mesh.Vertices.Count) mesh.Normals.ComputeNormals();
        }
    }
}
