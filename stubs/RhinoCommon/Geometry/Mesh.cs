// Stand-in for RhinoCommon's Mesh: managed vertex, face and normal lists with real topology, plain math.
// Vertices are kept in double precision; the topology is rebuilt after any change to the vertex or face lists.
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public partial class Mesh : GeometryBase
    {
        internal readonly List<Point3d> vertexData = new List<Point3d>();
        internal readonly List<MeshFace> faceData = new List<MeshFace>();
        internal readonly List<Vector3f> normalData = new List<Vector3f>();
        internal readonly List<Vector3f> faceNormalData = new List<Vector3f>();
        private MeshTopology topology;

        public Mesh()
        {
            Vertices = new MeshVertexList(this);
            Faces = new MeshFaceList(this);
            Normals = new MeshVertexNormalList(this);
            FaceNormals = new MeshFaceNormalList(this);
        }

        public MeshVertexList Vertices { get; }
        public MeshFaceList Faces { get; }
        public MeshVertexNormalList Normals { get; }
        public MeshFaceNormalList FaceNormals { get; }
        public MeshTopologyVertexList TopologyVertices => new MeshTopologyVertexList(Topology);
        public MeshTopologyEdgeList TopologyEdges => new MeshTopologyEdgeList(Topology);
        internal MeshTopology Topology => topology ??= new MeshTopology(this);
        internal void Changed() => topology = null;

        /// <summary>Closed when every topology edge is shared by two or more faces.</summary>
        public bool IsClosed => faceData.Count > 0 && Topology.EdgeFaces.All(f => f.Count >= 2);

        public override bool IsValid => IsValidWithLog(out _);

        public override bool IsValidWithLog(out string log)
        {
            var problems = new List<string>();
            if (vertexData.Count == 0) problems.Add("Mesh has no vertices.");
            if (faceData.Count == 0) problems.Add("Mesh has no faces.");
            for (int i = 0; i < vertexData.Count; i++)
                if (!vertexData[i].IsValid) { problems.Add($"Vertex {i} is not a valid point."); break; }
            for (int i = 0; i < faceData.Count; i++)
                if (!faceData[i].IsValid(vertexData.Count)) problems.Add($"Face {i} {faceData[i]} is degenerate or uses a missing vertex.");
            if (normalData.Count != 0 && normalData.Count != vertexData.Count) problems.Add("Normal count differs from vertex count.");
            if (faceNormalData.Count != 0 && faceNormalData.Count != faceData.Count) problems.Add("Face normal count differs from face count.");
            log = problems.Count == 0 ? "Valid mesh." : string.Join("\n", problems);
            return problems.Count == 0;
        }

        public Mesh DuplicateMesh()
        {
            var copy = new Mesh();
            copy.vertexData.AddRange(vertexData);
            copy.faceData.AddRange(faceData);
            copy.normalData.AddRange(normalData);
            copy.faceNormalData.AddRange(faceNormalData);
            copy.Vertices.UseDoublePrecisionVertices = Vertices.UseDoublePrecisionVertices;
            return copy;
        }

        public override GeometryBase Duplicate() => DuplicateMesh();

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(vertexData);

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < vertexData.Count; i++) vertexData[i] = xform * vertexData[i];
            TransformNormals(normalData, xform);
            TransformNormals(faceNormalData, xform);
            Changed();
            return true;
        }

        private static void TransformNormals(List<Vector3f> normals, Transform xform)
        {
            // Normals follow the inverse transpose of the linear part.
            if (normals.Count == 0) return;
            if (!xform.TryGetInverse(out var inverse)) { normals.Clear(); return; }
            var n = inverse.Transpose();
            for (int i = 0; i < normals.Count; i++)
            {
                var v = n * (Vector3d)normals[i];
                v.Unitize();
                normals[i] = (Vector3f)v;
            }
        }

        protected override bool ContentEquals(GeometryBase other)
        {
            var mesh = (Mesh)other;
            return mesh.vertexData.SequenceEqual(vertexData) && mesh.faceData.SequenceEqual(faceData);
        }

        internal Vector3d FaceNormal(MeshFace f)
        {
            var a = vertexData[f.A]; var b = vertexData[f.B]; var c = vertexData[f.C]; var d = vertexData[f.D];
            return f.IsQuad ? Vector3d.CrossProduct(c - a, d - b) : Vector3d.CrossProduct(b - a, c - a);
        }

        /// <summary>+1 when a closed, consistently oriented mesh faces outward, -1 inward, 0 when that can't be told.</summary>
        public int SolidOrientation()
        {
            if (!IsClosed || !IsOrientedConsistently()) return 0;
            double volume = 0;
            foreach (var f in faceData)
            {
                volume += Vector3d.CrossProduct((Vector3d)vertexData[f.B], (Vector3d)vertexData[f.C]) * (Vector3d)vertexData[f.A];
                if (f.IsQuad) volume += Vector3d.CrossProduct((Vector3d)vertexData[f.C], (Vector3d)vertexData[f.D]) * (Vector3d)vertexData[f.A];
            }
            return volume > 0 ? 1 : volume < 0 ? -1 : 0;
        }

        private bool IsOrientedConsistently()
        {
            var t = Topology;
            for (int e = 0; e < t.EdgeFaces.Count; e++)
            {
                var faces = t.EdgeFaces[e];
                if (faces.Count != 2) continue;
                if (t.Direction(faces[0], e) == t.Direction(faces[1], e)) return false;
            }
            return true;
        }

        public bool Flip(bool vertexNormals, bool faceNormals, bool faceOrientation) => Flip(vertexNormals, faceNormals, faceOrientation, false);

        /// <summary>
        /// The ngonsBoundaryDirection argument is ignored in this stub, which keeps no ngons,
        /// whereas RhinoCommon also reverses the ngon boundaries when it is true.
        /// </summary>
        public bool Flip(bool vertexNormals, bool faceNormals, bool faceOrientation, bool ngonsBoundaryDirection)
        {
            if (vertexNormals) for (int i = 0; i < normalData.Count; i++) normalData[i] = -normalData[i];
            if (faceNormals) for (int i = 0; i < faceNormalData.Count; i++) faceNormalData[i] = -faceNormalData[i];
            if (faceOrientation) { for (int i = 0; i < faceData.Count; i++) faceData[i] = faceData[i].Flip(); Changed(); }
            return true;
        }

        /// <summary>Turns faces so that neighbours across each manifold edge agree with the first face of their piece; returns how many turned.</summary>
        public int UnifyNormals()
        {
            var t = Topology;
            var seen = new bool[faceData.Count];
            int turned = 0;
            for (int seed = 0; seed < faceData.Count; seed++)
            {
                if (seen[seed]) continue;
                seen[seed] = true;
                var queue = new Queue<int>();
                queue.Enqueue(seed);
                while (queue.Count > 0)
                {
                    int f = queue.Dequeue();
                    foreach (int e in t.FaceEdges[f])
                    {
                        var faces = t.EdgeFaces[e];
                        if (faces.Count != 2) continue;
                        int g = faces[0] == f ? faces[1] : faces[0];
                        if (seen[g]) continue;
                        seen[g] = true;
                        if (t.Direction(f, e) == t.Direction(g, e)) { faceData[g] = faceData[g].Flip(); turned++; }
                        queue.Enqueue(g);
                    }
                }
            }
            if (turned > 0)
            {
                Changed();
                if (normalData.Count > 0) Normals.ComputeNormals();
                if (faceNormalData.Count > 0) FaceNormals.ComputeFaceNormals();
            }
            return turned;
        }

        /// <summary>Faces meeting at an edge share its vertices where their normals differ by less than the angle; elsewhere each keeps its own.</summary>
        public void Weld(double angleToleranceRadians)
        {
            var t = Topology;
            var start = new int[faceData.Count + 1];
            for (int f = 0; f < faceData.Count; f++) start[f + 1] = start[f] + (faceData[f].IsQuad ? 4 : 3);
            var parent = Enumerable.Range(0, start[faceData.Count]).ToArray();
            int Root(int i) { while (parent[i] != i) i = parent[i] = parent[parent[i]]; return i; }
            int Slot(int f, int tv) { for (int k = 0; k < start[f + 1] - start[f]; k++) if (t.VertexOf[faceData[f][k]] == tv) return start[f] + k; return -1; }
            for (int e = 0; e < t.EdgeFaces.Count; e++)
            {
                var faces = t.EdgeFaces[e];
                for (int i = 1; i < faces.Count; i++)
                {
                    double angle = Vector3d.VectorAngle(FaceNormal(faceData[faces[0]]), FaceNormal(faceData[faces[i]]));
                    if (!(angle < angleToleranceRadians) && angleToleranceRadians < Math.PI) continue;
                    foreach (int tv in new[] { t.EdgeEnds[e].I, t.EdgeEnds[e].J })
                    {
                        int a = Slot(faces[0], tv), b = Slot(faces[i], tv);
                        if (a >= 0 && b >= 0) parent[Root(a)] = Root(b);
                    }
                }
            }
            var points = new List<Point3d>();
            var index = new Dictionary<int, int>();
            for (int f = 0; f < faceData.Count; f++)
            {
                var face = faceData[f];
                for (int k = 0; k < start[f + 1] - start[f]; k++)
                {
                    int root = Root(start[f] + k);
                    if (!index.TryGetValue(root, out int v)) { index[root] = v = points.Count; points.Add(vertexData[face[k]]); }
                    face[k] = v;
                }
                if (start[f + 1] - start[f] == 3) face.D = face.C;
                faceData[f] = face;
            }
            vertexData.Clear(); vertexData.AddRange(points);
            normalData.Clear();
            Changed();
            Normals.ComputeNormals();
        }

        /// <summary>Drops vertices no face uses and renumbers the faces.</summary>
        public bool Compact()
        {
            var map = Enumerable.Repeat(-1, vertexData.Count).ToArray();
            var points = new List<Point3d>();
            var normals = new List<Vector3f>();
            bool keepNormals = normalData.Count == vertexData.Count;
            for (int f = 0; f < faceData.Count; f++)
            {
                var face = faceData[f];
                for (int k = 0; k < 4; k++)
                {
                    int v = face[k];
                    if (v < 0 || v >= vertexData.Count) return false;
                    if (map[v] < 0) { map[v] = points.Count; points.Add(vertexData[v]); if (keepNormals) normals.Add(normalData[v]); }
                    face[k] = map[v];
                }
                faceData[f] = face;
            }
            vertexData.Clear(); vertexData.AddRange(points);
            normalData.Clear(); normalData.AddRange(normals);
            if (faceNormalData.Count != faceData.Count) faceNormalData.Clear();
            Changed();
            return true;
        }

        public void Append(Mesh other)
        {
            if (other == null) return;
            int offset = vertexData.Count;
            bool normals = normalData.Count == vertexData.Count && other.normalData.Count == other.vertexData.Count;
            bool faceNormals = faceNormalData.Count == faceData.Count && other.faceNormalData.Count == other.faceData.Count;
            vertexData.AddRange(other.vertexData);
            foreach (var f in other.faceData) faceData.Add(new MeshFace(f.A + offset, f.B + offset, f.C + offset, f.D + offset));
            if (normals) normalData.AddRange(other.normalData); else normalData.Clear();
            if (faceNormals) faceNormalData.AddRange(other.faceNormalData); else faceNormalData.Clear();
            Changed();
        }

        public void Append(IEnumerable<Mesh> meshes) { foreach (var m in meshes) Append(m); }

        /// <summary>Each vertex moves against the normal of its topology vertex (all faces there averaged), so seams stay closed.
        /// Only the moved copy is given: it is not solidified.</summary>
        public Mesh Offset(double distance, bool solidify)
        {
            if (faceData.Count == 0) return null;
            var t = Topology;
            var sum = new Vector3d[t.Points.Count];
            foreach (var f in faceData)
            {
                var n = FaceNormal(f); n.Unitize();
                for (int k = 0; k < (f.IsQuad ? 4 : 3); k++) sum[t.VertexOf[f[k]]] += n;
            }
            var offset = DuplicateMesh();
            for (int v = 0; v < vertexData.Count; v++)
            {
                var n = sum[t.VertexOf[v]];
                if (n.Unitize()) offset.vertexData[v] = vertexData[v] - n * distance; // a vertex no face uses stays
            }
            offset.normalData.Clear(); offset.faceNormalData.Clear(); offset.Changed();
            offset.Normals.ComputeNormals();
            return offset;
        }

        public MeshUnsafeLock GetUnsafeLock(bool writable) => new MeshUnsafeLock(this, writable);
    }

    /// <summary>Stand-in for a lock on the mesh's native buffers: there are none here, so it only releases.</summary>
    public partial class MeshUnsafeLock : IDisposable
    {
        internal MeshUnsafeLock(Mesh mesh, bool writable) { Mesh = mesh; Writable = writable; }
        internal Mesh Mesh { get; private set; }
        internal bool Writable { get; }
        public void Release() { Mesh?.Changed(); Mesh = null; }
        public void Dispose() => Release();
    }
}
