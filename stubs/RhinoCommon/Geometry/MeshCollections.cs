// Stand-in for RhinoCommon's Rhino.Geometry.Collections mesh lists: vertices, faces, normals and the topology
// (mesh vertices at one location form a topology vertex; face sides between two topology vertices form an edge).
using System.Collections;
using Rhino.Geometry;

namespace Rhino.Geometry.Collections
{
    public partial class MeshVertexList : IEnumerable<Point3f>
    {
        private readonly Mesh mesh;
        internal MeshVertexList(Mesh mesh) { this.mesh = mesh; }
        private List<Point3d> Data => mesh.vertexData;
        public int Count
        {
            get => Data.Count;
            set { if (value < Data.Count) Data.RemoveRange(value, Data.Count - value); else while (Data.Count < value) Data.Add(Point3d.Origin); mesh.Changed(); }
        }
        public int Capacity { get => Data.Capacity; set => Data.Capacity = value; }
        /// <summary>
        /// In this stub, vertices are always stored as Point3d, and this flag only decides whether
        /// topology groups them by exact or float-rounded location. Rhino keeps only float
        /// coordinates unless double precision is switched on.
        /// </summary>
        public bool UseDoublePrecisionVertices { get; set; }
        public Point3f this[int index]
        {
            get => (Point3f)Data[index];
            set { Data[index] = value; mesh.Changed(); }
        }
        public Point3d Point3dAt(int index) => Data[index];
        public int Add(double x, double y, double z) => Add(new Point3d(x, y, z));
        public int Add(float x, float y, float z) => Add(new Point3d(x, y, z));
        public int Add(Point3f vertex) => Add((Point3d)vertex);
        public int Add(Point3d vertex) { Data.Add(vertex); mesh.Changed(); return Data.Count - 1; }
        public void AddVertices(IEnumerable<Point3d> vertices) { Data.AddRange(vertices); mesh.Changed(); }
        public void AddVertices(IEnumerable<Point3f> vertices) { Data.AddRange(vertices.Select(v => (Point3d)v)); mesh.Changed(); }
        public bool SetVertex(int index, double x, double y, double z) { Data[index] = new Point3d(x, y, z); mesh.Changed(); return true; }
        public bool SetVertex(int index, Point3d vertex) => SetVertex(index, vertex.X, vertex.Y, vertex.Z);
        public void Clear() { Data.Clear(); mesh.Changed(); }
        public Point3d[] ToPoint3dArray() => Data.ToArray();
        public float[] ToFloatArray() => Data.SelectMany(p => new[] { (float)p.X, (float)p.Y, (float)p.Z }).ToArray();
        public IEnumerator<Point3f> GetEnumerator() => Data.Select(p => (Point3f)p).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class MeshFaceList : IEnumerable<MeshFace>
    {
        private readonly Mesh mesh;
        internal MeshFaceList(Mesh mesh) { this.mesh = mesh; }
        private List<MeshFace> Data => mesh.faceData;
        public int Count
        {
            get => Data.Count;
            set { if (value < Data.Count) Data.RemoveRange(value, Data.Count - value); else while (Data.Count < value) Data.Add(new MeshFace(0, 0, 0)); mesh.Changed(); }
        }
        public int Capacity { get => Data.Capacity; set => Data.Capacity = value; }
        public int QuadCount => Data.Count(f => f.IsQuad);
        public int TriangleCount => Data.Count(f => f.IsTriangle);
        public MeshFace this[int index] { get => Data[index]; set { Data[index] = value; mesh.Changed(); } }
        public int AddFace(MeshFace face) { Data.Add(face); mesh.Changed(); return Data.Count - 1; }
        public int AddFace(int vertex1, int vertex2, int vertex3) => AddFace(new MeshFace(vertex1, vertex2, vertex3));
        public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4) => AddFace(new MeshFace(vertex1, vertex2, vertex3, vertex4));
        public int[] AddFaces(IEnumerable<MeshFace> faces) { int first = Data.Count; Data.AddRange(faces); mesh.Changed(); return Enumerable.Range(first, Data.Count - first).ToArray(); }
        public bool SetFace(int index, MeshFace face) { Data[index] = face; mesh.Changed(); return true; }
        public bool SetFace(int index, int a, int b, int c, int d) => SetFace(index, new MeshFace(a, b, c, d));
        public void Clear() { Data.Clear(); mesh.faceNormalData.Clear(); mesh.Changed(); }

        /// <summary>Four indices per face (a triangle repeats C); asTriangles splits each quad into two triangles of three.</summary>
        public int[] ToIntArray(bool asTriangles)
        {
            var result = new List<int>(Data.Count * 4);
            foreach (var f in Data)
            {
                if (!asTriangles) { result.AddRange(new[] { f.A, f.B, f.C, f.D }); continue; }
                result.AddRange(new[] { f.A, f.B, f.C });
                if (f.IsQuad) result.AddRange(new[] { f.A, f.C, f.D });
            }
            return result.ToArray();
        }

        /// <summary>Removes faces that collapse to a line or point; a quad with one repeated corner becomes a triangle. Returns how many faces were removed or changed.</summary>
        public int CullDegenerateFaces()
        {
            int culled = 0;
            var kept = new List<MeshFace>();
            var keptNormals = new List<Vector3f>();
            bool normals = mesh.faceNormalData.Count == Data.Count;
            for (int i = 0; i < Data.Count; i++)
            {
                var f = Data[i];
                var corners = new List<int>();
                for (int k = 0; k < (f.IsQuad ? 4 : 3); k++)
                    if (f[k] >= 0 && f[k] < mesh.vertexData.Count && !corners.Contains(f[k])) corners.Add(f[k]);
                var face = corners.Count == 4 ? f : corners.Count == 3 ? new MeshFace(corners[0], corners[1], corners[2]) : MeshFace.Unset;
                if (corners.Count < 3 || mesh.FaceNormal(face).IsTiny(RhinoMath.ZeroTolerance)) { culled++; continue; }
                if (face != f) culled++;
                kept.Add(face);
                if (normals) keptNormals.Add(mesh.faceNormalData[i]);
            }
            Data.Clear(); Data.AddRange(kept);
            mesh.faceNormalData.Clear(); mesh.faceNormalData.AddRange(keptNormals);
            mesh.Changed();
            return culled;
        }

        public IEnumerator<MeshFace> GetEnumerator() => Data.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class MeshVertexNormalList : IEnumerable<Vector3f>
    {
        private readonly Mesh mesh;
        internal MeshVertexNormalList(Mesh mesh) { this.mesh = mesh; }
        private List<Vector3f> Data => mesh.normalData;
        public int Count
        {
            get => Data.Count;
            set { if (value < Data.Count) Data.RemoveRange(value, Data.Count - value); else while (Data.Count < value) Data.Add(Vector3f.Zero); }
        }
        public Vector3f this[int index] { get => Data[index]; set => Data[index] = value; }
        public int Add(Vector3f normal) { Data.Add(normal); return Data.Count - 1; }
        public int Add(Vector3d normal) => Add((Vector3f)normal);
        public int Add(double x, double y, double z) => Add(new Vector3d(x, y, z));
        public void Clear() => Data.Clear();
        public float[] ToFloatArray() => Data.SelectMany(n => new[] { n.X, n.Y, n.Z }).ToArray();

        /// <summary>Each vertex gets the unit average of the unit normals of the faces using it; face normals are computed too.</summary>
        public bool ComputeNormals()
        {
            if (mesh.faceData.Count == 0) return false;
            var sum = new Vector3d[mesh.vertexData.Count];
            mesh.FaceNormals.ComputeFaceNormals();
            for (int i = 0; i < mesh.faceData.Count; i++)
            {
                var f = mesh.faceData[i];
                Vector3d n = mesh.faceNormalData[i];
                for (int k = 0; k < (f.IsQuad ? 4 : 3); k++) if (f[k] >= 0 && f[k] < sum.Length) sum[f[k]] += n;
            }
            Data.Clear();
            foreach (var s in sum) { var n = s; n.Unitize(); Data.Add((Vector3f)n); }
            return true;
        }

        public IEnumerator<Vector3f> GetEnumerator() => Data.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class MeshFaceNormalList : IEnumerable<Vector3f>
    {
        private readonly Mesh mesh;
        internal MeshFaceNormalList(Mesh mesh) { this.mesh = mesh; }
        private List<Vector3f> Data => mesh.faceNormalData;
        public int Count { get => Data.Count; set { if (value < Data.Count) Data.RemoveRange(value, Data.Count - value); else while (Data.Count < value) Data.Add(Vector3f.Zero); } }
        public Vector3f this[int index] { get => Data[index]; set => Data[index] = value; }
        public void Clear() => Data.Clear();

        /// <summary>A triangle's normal is the cross product of two sides; a quad's that of its diagonals, unitized.</summary>
        public bool ComputeFaceNormals()
        {
            Data.Clear();
            foreach (var f in mesh.faceData)
            {
                var n = f.IsValid(mesh.vertexData.Count) ? mesh.FaceNormal(f) : Vector3d.Zero;
                n.Unitize();
                Data.Add((Vector3f)n);
            }
            return mesh.faceData.Count > 0;
        }

        public IEnumerator<Vector3f> GetEnumerator() => Data.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class MeshTopologyVertexList
    {
        private readonly MeshTopology t;
        internal MeshTopologyVertexList(MeshTopology topology) { t = topology; }
        public int Count => t.Points.Count;
        public Point3f this[int topologyVertexIndex] => (Point3f)t.Points[topologyVertexIndex];
        public int TopologyVertexIndex(int vertexIndex) => t.VertexOf[vertexIndex];
        public int[] ConnectedEdges(int topologyVertexIndex) => t.VertexEdges[topologyVertexIndex].ToArray();

        /// <summary>Orders the vertex's edges radially, so that neighbouring edges in ConnectedEdges share a face; a border vertex starts at a naked edge.</summary>
        public bool SortEdges(int topologyVertexIndex)
        {
            var edges = t.VertexEdges[topologyVertexIndex];
            if (edges.Count < 2) return true;
            int first = edges.FirstOrDefault(e => t.EdgeFaces[e].Count == 1, edges[0]);
            var order = new List<int> { first };
            var usedFaces = new HashSet<int>();
            int current = first;
            while (true)
            {
                int face = t.EdgeFaces[current].FirstOrDefault(f => !usedFaces.Contains(f), -1);
                if (face < 0) break;
                usedFaces.Add(face);
                int next = t.FaceEdges[face].FirstOrDefault(e => e != current && (t.EdgeEnds[e].I == topologyVertexIndex || t.EdgeEnds[e].J == topologyVertexIndex), -1);
                if (next < 0 || next == first) break;
                if (!order.Contains(next)) order.Add(next);
                current = next;
            }
            foreach (int e in edges) if (!order.Contains(e)) order.Add(e);
            edges.Clear(); edges.AddRange(order);
            return order.Count == edges.Count;
        }
    }

    public partial class MeshTopologyEdgeList
    {
        private readonly MeshTopology t;
        internal MeshTopologyEdgeList(MeshTopology topology) { t = topology; }
        public int Count => t.EdgeEnds.Count;
        public IndexPair GetTopologyVertices(int topologyEdgeIndex) => t.EdgeEnds[topologyEdgeIndex];
        public int[] GetConnectedFaces(int topologyEdgeIndex) => t.EdgeFaces[topologyEdgeIndex].ToArray();
        public int[] GetEdgesForFace(int faceIndex) => (int[])t.FaceEdges[faceIndex].Clone();
        public int GetEdgeIndex(int topologyVertex1, int topologyVertex2) =>
            t.EdgeIndex.TryGetValue(MeshTopology.Key(topologyVertex1, topologyVertex2), out int e) ? e : -1;

        /// <summary>True when the faces along the edge use different mesh vertices at either end (a seam); naked edges are not unwelded.</summary>
        public bool IsEdgeUnwelded(int topologyEdgeIndex)
        {
            var faces = t.EdgeFaces[topologyEdgeIndex];
            if (faces.Count < 2) return false;
            foreach (int end in new[] { t.EdgeEnds[topologyEdgeIndex].I, t.EdgeEnds[topologyEdgeIndex].J })
                if (faces.Select(f => t.CornerVertex(f, end)).Distinct().Count() > 1) return true;
            return false;
        }
    }

    /// <summary>The topology of a mesh, built once per change of its vertex or face lists.</summary>
    internal sealed class MeshTopology
    {
        private readonly Mesh mesh;
        public readonly List<Point3d> Points = new List<Point3d>();
        public readonly int[] VertexOf;
        public readonly List<List<int>> VertexEdges = new List<List<int>>();
        public readonly List<IndexPair> EdgeEnds = new List<IndexPair>();
        public readonly List<List<int>> EdgeFaces = new List<List<int>>();
        public readonly Dictionary<long, int> EdgeIndex = new Dictionary<long, int>();
        public readonly int[][] FaceEdges;

        public static long Key(int a, int b) => a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;

        public MeshTopology(Mesh mesh)
        {
            this.mesh = mesh;
            bool exact = mesh.Vertices.UseDoublePrecisionVertices;
            var byLocation = new Dictionary<Point3d, int>();
            VertexOf = new int[mesh.vertexData.Count];
            for (int v = 0; v < VertexOf.Length; v++)
            {
                var p = exact ? mesh.vertexData[v] : (Point3d)(Point3f)mesh.vertexData[v];
                if (!byLocation.TryGetValue(p, out int tv))
                {
                    byLocation[p] = tv = Points.Count;
                    Points.Add(p); VertexEdges.Add(new List<int>());
                }
                VertexOf[v] = tv;
            }
            FaceEdges = new int[mesh.faceData.Count][];
            for (int f = 0; f < mesh.faceData.Count; f++)
            {
                var face = mesh.faceData[f];
                int n = face.IsQuad ? 4 : 3;
                FaceEdges[f] = new int[n];
                for (int k = 0; k < n; k++)
                {
                    int a = Vertex(face[k]), b = Vertex(face[(k + 1) % n]);
                    if (a < 0 || b < 0 || a == b) { FaceEdges[f][k] = -1; continue; }
                    long key = Key(a, b);
                    if (!EdgeIndex.TryGetValue(key, out int e))
                    {
                        EdgeIndex[key] = e = EdgeEnds.Count;
                        EdgeEnds.Add(new IndexPair(Math.Min(a, b), Math.Max(a, b)));
                        EdgeFaces.Add(new List<int>());
                        VertexEdges[a].Add(e); VertexEdges[b].Add(e);
                    }
                    if (!EdgeFaces[e].Contains(f)) EdgeFaces[e].Add(f);
                    FaceEdges[f][k] = e;
                }
            }
        }

        private int Vertex(int meshVertex) => meshVertex >= 0 && meshVertex < VertexOf.Length ? VertexOf[meshVertex] : -1;

        /// <summary>The mesh vertex face f uses at topology vertex tv, or -1.</summary>
        public int CornerVertex(int f, int tv)
        {
            var face = mesh.faceData[f];
            for (int k = 0; k < (face.IsQuad ? 4 : 3); k++) if (Vertex(face[k]) == tv) return face[k];
            return -1;
        }

        /// <summary>The side of face f along edge e, as the face runs it, in mesh vertices.</summary>
        public (int, int) Side(int f, int e)
        {
            var face = mesh.faceData[f];
            int n = face.IsQuad ? 4 : 3;
            for (int k = 0; k < n; k++) if (FaceEdges[f][k] == e) return (face[k], face[(k + 1) % n]);
            return (-1, -1);
        }

        /// <summary>True when face f runs edge e from its I end to its J end.</summary>
        public bool Direction(int f, int e) => Vertex(Side(f, e).Item1) == EdgeEnds[e].I;
    }
}
