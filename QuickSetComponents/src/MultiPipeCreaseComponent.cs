/*
 * Builds a once-subdivided quad mesh whose vertices are split along support loops on both sides of
 * selected rim loops. SelectRims traces straight edge lines through 4-valent vertices, starting at
 * vertices that bridge pairs of irregular vertices, and joins open lines end to end into closed
 * chains. For each chain, Support walks the faces on each side to collect a closed ring of face
 * and edge points of the subdivided mesh. MarkSupport stores each ring's consecutive point pairs
 * in result.Sharp, and Write welds the subdivided quads together everywhere except across those
 * pairs. Topology edge indices, Subdivision level edge indices and point indices are separate
 * numberings, bridged by MapOriginalEdges and faceBase.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino.Geometry.Collections;

namespace QuickSet.Components
{
    public sealed class MultiPipeCreaseComponent : QuickSetComponent
    {
        public MultiPipeCreaseComponent()
            : base(
                "MultiPipe Crease",
                "PipeCrease",
                "Subdivides a MultiPipe mesh once and creases the supporting loops either side of every junction rim.",
                "QuickSet",
                "Mesh")
        {
        }

        public override Guid ComponentGuid => new Guid("D6094C73-2F81-4AB5-8E36-B7150DA92E4C");

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override System.Drawing.Bitmap Icon => Icons.Load("MultiPipeCrease");

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "M", "The MultiPipe SubD, through a Mesh parameter.", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter("Creased", "C", "The subdivided mesh with its rim supports creased.", GH_ParamAccess.item);
        }

        protected override void SolveQuickSetInstance(IGH_DataAccess DA)
        {
            Mesh mesh = null;
            // A missing or face-less mesh ends the solve with no output set.
            if (!DA.GetData(0, ref mesh) || mesh == null || mesh.Faces.Count == 0) return;

            // Rims are found on the input topology before subdividing, so every V and E index in
            // them is an input topology vertex or edge index.
            var rims = SelectRims(mesh);
            var frame = Subdivision.Read(mesh);
            var level = Subdivision.Compute(frame, false);
            var result = Subdivision.Grow(frame, level);
            Subdivision.LayFaces(frame, level, result);
            // Sharp starts empty each solve; if no ring gets marked it stays empty, and Write then
            // keeps the subdivision's shared point layout unchanged.
            result.Sharp = new HashSet<long>(Subdivision.EdgeHash.Instance);

            // edgePoint[t] is frame.Points plus the level index of topology edge t, so edge points
            // follow the original points; e.g. with 100 original points, level edge 7 becomes
            // point 107.
            int[] edgePoint = MapOriginalEdges(mesh.TopologyEdges, level, frame.Points);
            var edges = mesh.TopologyEdges;
            int edgeCount = edges.Count;
            int faceCount = mesh.Faces.Count;
            var a = new int[edgeCount];
            var b = new int[edgeCount];
            var faceA = new int[edgeCount];
            var faceB = new int[edgeCount];
            // faceB is filled only when exactly two faces share the edge, so boundary and
            // non-manifold edges both get -1 there and stop any walk that tries to cross them.
            for (int i = 0; i < edgeCount; i++)
            {
                var tv = edges.GetTopologyVertices(i);
                a[i] = tv.I;
                b[i] = tv.J;
                int[] faces = edges.GetConnectedFaces(i);
                faceA[i] = faces.Length > 0 ? faces[0] : -1;
                faceB[i] = faces.Length == 2 ? faces[1] : -1;
            }

            var faceEdges = new int[faceCount][];
            for (int f = 0; f < faceCount; f++) faceEdges[f] = edges.GetEdgesForFace(f);

            // Face points are taken as the last frame.Faces points of result, so original face f
            // is point faceBase + f.
            int faceBase = result.Points - frame.Faces;
            int unresolved = 0;
            foreach (var rim in rims)
            {
                // One ring is attempted on each side of the rim's first edge; if that edge has no
                // second face, the second attempt returns null at once.
                var first = Support(rim, faceA[rim.E[0]], a, b, faceA, faceB, faceEdges, edgePoint, faceBase);
                var second = Support(rim, faceB[rim.E[0]], a, b, faceA, faceB, faceEdges, edgePoint, faceBase);
                // Both sides are required; a rim with only one closed ring marks nothing at all.
                if (first == null || second == null)
                {
                    unresolved++;
                    continue;
                }
                MarkSupport(first, result.Sharp);
                MarkSupport(second, result.Sharp);
            }

            var output = Write(frame, result, level);
            // Normals are computed after the split, so faces on opposite sides of a support ring
            // no longer share vertex normals.
            output.Normals.ComputeNormals();

            if (rims.Count == 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No matching rim loops found. The mesh was subdivided once without adding support creases.");

            if (unresolved > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{unresolved} selected rims could not produce two closed supports and were left uncreased.");

            DA.SetData(0, output);
        }

        /// <summary>
        /// Finds each level edge's topology edge from its two end vertices and stores edgeBase plus
        /// the level index there; topology edges that no level edge matches keep 0.
        /// </summary>
        private static int[] MapOriginalEdges(MeshTopologyEdgeList originalEdges, Subdivision.Level level, int edgeBase)
        {
            var result = new int[originalEdges.Count];
            for (int edge = 0; edge < level.Edges; edge++)
                result[originalEdges.GetEdgeIndex(level.EdgeLow[edge], level.EdgeHigh[edge])] = edgeBase + edge;
            return result;
        }

        /// <summary>
        /// At each rim vertex V[i+1] the walk turns from the face beside E[i] to a face beside
        /// E[i+1] by crossing the current face's other edge through that vertex, appending that
        /// edge's point and then the new face's point, so the ring alternates face and edge points.
        /// Example: a rim of 8 edges through straight regular vertices needs one crossing per
        /// vertex, giving 1 + 8×2 = 17 entries; dropping the repeated start face leaves 16.
        /// </summary>
        private static List<int> Support(RimPath rim, int face, int[] a, int[] b,
            int[] faceA, int[] faceB, int[][] faceEdges, int[] edgePoint, int faceBase)
        {
            if (face < 0) return null;
            int start = face;
            var ring = new List<int>(2 * rim.E.Count + 1) { faceBase + face };
            for (int i = 0; i < rim.E.Count; i++)
            {
                int vertex = rim.V[i + 1];
                int entry = rim.E[i];
                // The modulo makes the last vertex aim back at E[0], so the walk has to come home
                // on the side it started from.
                int target = rim.E[(i + 1) % rim.E.Count];
                int guard = face;

                while (face != faceA[target] && face != faceB[target])
                {
                    int next = -1;
                    foreach (int edge in faceEdges[face])
                    {
                        // Negative entries and the edge just crossed are skipped, leaving the
                        // other edge of this face that meets the vertex.
                        if (edge < 0 || edge == entry) continue;
                        if (a[edge] == vertex || b[edge] == vertex) { next = edge; break; }
                    }
                    if (next < 0) return null;

                    ring.Add(edgePoint[next]);
                    face = faceA[next] == face ? faceB[next] : faceA[next];
                    // Reaching guard again means the walk went all the way round the vertex
                    // without meeting target; a negative face means it ran into a boundary.
                    if (face < 0 || face == guard) return null;
                    ring.Add(faceBase + face);
                    entry = next;
                }
            }

            // Ending beside E[0] in any face other than start means the walk came back on the
            // opposite side, and the ring cannot close.
            if (face != start) return null;
            // Usually the final crossing re-enters start, which appends its face point a second
            // time; that copy is dropped here.
            if (ring.Count > 1 && ring[ring.Count - 1] == ring[0]) ring.RemoveAt(ring.Count - 1);
            if (ring.Count < 3) return null;
            return ring;
        }

        /// <summary>
        /// Adds the Subdivision.Pair key of every neighbouring pair, last to first included, so the
        /// ring is closed in sharp; pairs shared by two rings are stored once.
        /// </summary>
        private static void MarkSupport(List<int> ring, HashSet<long> sharp)
        {
            for (int i = 0; i < ring.Count; i++) sharp.Add(Subdivision.Pair(ring[i], ring[(i + 1) % ring.Count]));
        }

        // Selects only the rim loops that carry an obvious V -> N -> Y junction.
        private static List<RimPath> SelectRims(Mesh mesh)
        {
            // result takes closed rims found directly; paths collects open straight lines that
            // StitchThroughPoles later joins and appends to result.
            var result = new List<RimPath>();
            var vertices = mesh.TopologyVertices;
            var edges = mesh.TopologyEdges;
            int vertexCount = vertices.Count;
            int edgeCount = edges.Count;
            var a = new int[edgeCount];
            var b = new int[edgeCount];
            var degree = new int[vertexCount];

            for (int e = 0; e < edgeCount; e++)
            {
                var tv = edges.GetTopologyVertices(e);
                a[e] = tv.I;
                b[e] = tv.J;
                degree[tv.I]++;
                degree[tv.J]++;
            }

            // Compressed adjacency: vertex v's edges sit in incident[start[v] .. start[v+1]); e.g.
            // degrees 3 and 4 give start = 0, 3, 7.
            var start = new int[vertexCount + 1];
            for (int v = 0; v < vertexCount; v++) start[v + 1] = start[v] + degree[v];
            var fill = (int[])start.Clone();
            var incident = new int[2 * edgeCount];
            for (int e = 0; e < edgeCount; e++)
            {
                incident[fill[a[e]]++] = e;
                incident[fill[b[e]]++] = e;
            }

            // next is indexed by half-edge (Half) and filled lazily by Prepare; -1 means no
            // straight continuation, which stays so at every vertex that is not 4-valent.
            var next = new int[2 * edgeCount];
            Array.Fill(next, -1);
            var ready = new bool[vertexCount];
            var rimsAt = new Dictionary<long, List<int>>();
            for (int n = 0; n < vertexCount; n++)
            {
                // Only 4-valent vertices with at least two non-4-valent neighbours are considered
                // as bridges between irregular vertices.
                if (degree[n] != 4) continue;

                int irregular = 0;
                for (int i = start[n]; i < start[n + 1]; i++)
                {
                    int edge = incident[i];
                    int other = a[edge] + b[edge] - n;
                    if (degree[other] != 4) irregular++;
                }
                if (irregular < 2) continue;

                Prepare(n, a, degree, next, ready, vertices);
                for (int i = start[n]; i < start[n + 1]; i++)
                {
                    int entry = incident[i];
                    int exit = next[Half(entry, n, a)];
                    // Each opposite pair at n is handled once, from its lower edge index.
                    if (exit <= entry) continue;

                    int one = a[entry] + b[entry] - n;
                    int two = a[exit] + b[exit] - n;
                    // Both far ends must be irregular; the key packs the lower vertex into the
                    // high 32 bits, so the same two ends give one key from either side, e.g. ends
                    // 9 and 5 give (5 << 32) | 9.
                    if (degree[one] == 4 || degree[two] == 4) continue;
                    long key = ((long)Math.Min(one, two) << 32) | (uint)Math.Max(one, two);
                    if (!rimsAt.TryGetValue(key, out var loops)) rimsAt.Add(key, loops = new List<int>());
                    loops.Add(n);
                }
            }

            var junctions = new List<int>();
            var listed = new bool[edgeCount];
            var owner = new int[edgeCount];
            Array.Fill(owner, -1);
            int junctionCount = 0;
            foreach (var group in rimsAt)
            {
                // A pair of irregular vertices counts only when at least three bridging vertices
                // link them.
                if (group.Value.Count < 3) continue;

                int leftEnd = (int)(group.Key >> 32);
                int rightEnd = (int)(group.Key & 0xffffffffL);
                foreach (int n in group.Value)
                {
                    for (int i = start[n]; i < start[n + 1]; i++)
                    {
                        int edge = incident[i];
                        int end = a[edge] + b[edge] - n;

                        // The two turning edges belong to the crease; the other two
                        // form the straight pole, which must not propagate.
                        if (end == leftEnd || end == rightEnd) owner[edge] = junctionCount;
                        else if (!listed[edge])
                        {
                            listed[edge] = true;
                            junctions.Add(edge);
                        }
                    }
                }
                junctionCount++;
            }

            var selected = new bool[edgeCount];
            var paths = new List<RimPath>();
            // Seeds are tried in listing order; an edge already taken by an earlier line is
            // skipped, so every edge joins at most one path.
            foreach (int seed in junctions)
            {
                if (selected[seed]) continue;

                // Grow forward along the V-N-Y line. 4-valent vertices have one
                // exact straight partner, so this does not hop across rings.
                var forwardVertices = new List<int> { a[seed], b[seed] };
                var forwardEdges = new List<int> { seed };
                selected[seed] = true;
                int entry = seed, corner = b[seed];
                bool closed = false;
                while (true)
                {
                    // At a vertex that is not 4-valent Prepare sets nothing, next stays -1 and the
                    // line stops there.
                    Prepare(corner, a, degree, next, ready, vertices);
                    int edge = next[Half(entry, corner, a)];
                    // Returning to the seed closes the ring; its last vertex is then a[seed]
                    // again, matching V[0].
                    if (edge == seed) { closed = true; break; }
                    if (edge < 0 || selected[edge]) break;
                    selected[edge] = true;
                    forwardEdges.Add(edge);
                    corner = a[edge] + b[edge] - corner;
                    forwardVertices.Add(corner);
                    entry = edge;
                }

                if (closed)
                {
                    // A complete ring has no duplicate endpoint and needs no stitching.
                    if (!LocalShortcut(forwardEdges, owner)) result.Add(new RimPath(forwardVertices, forwardEdges));
                    continue;
                }

                // Grow backward too, then join both halves into one open path.
                int back = forwardEdges[0], at = a[seed];
                var previousVertices = new List<int>();
                var previousEdges = new List<int>();
                while (true)
                {
                    Prepare(at, a, degree, next, ready, vertices);
                    int edge = next[Half(back, at, a)];
                    if (edge < 0 || selected[edge]) break;
                    selected[edge] = true;
                    previousEdges.Add(edge);
                    at = a[edge] + b[edge] - at;
                    previousVertices.Add(at);
                    back = edge;
                }
                // Reversing the backward half and prepending it keeps V.Count = E.Count + 1, with
                // E[i] running from V[i] to V[i+1].
                previousVertices.Reverse();
                previousEdges.Reverse();
                previousVertices.AddRange(forwardVertices);
                previousEdges.AddRange(forwardEdges);
                paths.Add(new RimPath(previousVertices, previousEdges));
            }

            StitchThroughPoles(paths, owner, result);
            return result;
        }

        // Join open paths into closed chains, only where every end meets exactly one other end.
        private static void StitchThroughPoles(List<RimPath> paths, int[] owner, List<RimPath> selected)
        {
            // Maps each endpoint vertex to the paths ending there; a path whose two ends share a
            // vertex is listed twice.
            var at = new Dictionary<int, List<int>>();
            for (int i = 0; i < paths.Count; i++)
            {
                AddEnd(at, paths[i].V[0], i);
                AddEnd(at, paths[i].V[paths[i].V.Count - 1], i);
            }

            var visited = new bool[paths.Count];
            // Depth-first search groups paths linked through shared ends; linear stays true only
            // if every end vertex in the group has exactly two path ends, which makes the group
            // one cycle.
            var stack = new Stack<int>();
            for (int start = 0; start < paths.Count; start++)
            {
                if (visited[start]) continue;

                bool linear = true;
                stack.Push(start); visited[start] = true;
                while (stack.Count > 0)
                {
                    var path = paths[stack.Pop()];
                    for (int end = 0; end < 2; end++)
                    {
                        int vertex = path.V[end == 0 ? 0 : path.V.Count - 1];
                        var same = at[vertex];
                        if (same.Count != 2) linear = false;
                        foreach (int other in same)
                        {
                            if (visited[other]) continue;
                            visited[other] = true;
                            stack.Push(other);
                        }
                    }
                }
                if (!linear) continue;

                var vertices = new List<int>();
                var edges = new List<int>();
                // previous is the path being traversed and current the vertex reached; the walk
                // begins at the first vertex of the group's first path.
                int previous = start, current = paths[start].V[0], first = current;
                vertices.Add(current);
                while (true)
                {
                    var path = paths[previous];
                    // The path is followed forwards or reversed, whichever end meets current, so
                    // the chain's V and E stay in step.
                    if (path.V[0] == current)
                    {
                        for (int i = 1; i < path.V.Count; i++) vertices.Add(path.V[i]);
                        edges.AddRange(path.E);
                        current = path.V[path.V.Count - 1];
                    }
                    else
                    {
                        for (int i = path.V.Count - 2; i >= 0; i--) vertices.Add(path.V[i]);
                        for (int i = path.E.Count - 1; i >= 0; i--) edges.Add(path.E[i]);
                        current = path.V[0];
                    }

                    if (current == first) break;
                    var same = at[current];
                    // Exactly two ends meet here, so the path taken is the one not just traversed;
                    // a path with both ends on one vertex lists itself twice and closes at once.
                    previous = same[0] == previous ? same[1] : same[0];
                }

                // Discard a chain that stays within one junction or revisits a vertex.
                if (LocalShortcut(edges, owner)) continue;

                var seen = new HashSet<int>();
                bool simple = true;
                // The last vertex repeats the first by construction, so it is left out of the
                // repeat check.
                for (int i = 0; i < vertices.Count - 1; i++)
                {
                    if (!seen.Add(vertices[i])) { simple = false; break; }
                }
                if (simple) selected.Add(new RimPath(vertices, edges));
            }
        }

        /// <summary>
        /// Half-edge id is 2e at end a[e] and 2e + 1 at end b[e]; e.g. edge 5 seen from b[5] gives
        /// 11.
        /// </summary>
        private static int Half(int e, int v, int[] a) { return 2 * e + (a[e] == v ? 0 : 1); }

        /// <summary>
        /// For a 4-valent vertex, sorts its edges around it once and links each edge to the one two
        /// places round, its straight opposite; ready stops the work being redone.
        /// </summary>
        private static void Prepare(int v, int[] a, int[] degree, int[] next, bool[] ready, MeshTopologyVertexList tv)
        {
            if (degree[v] != 4 || ready[v]) return;
            tv.SortEdges(v);
            var edges = tv.ConnectedEdges(v);
            for (int d = 0; d < 4; d++) next[Half(edges[d], v, a)] = edges[(d + 2) & 3];
            ready[v] = true;
        }

        /// <summary>
        /// True only when every edge has the same non-negative owner, meaning the whole path lies
        /// within one junction group; an unowned first edge gives false.
        /// </summary>
        private static bool LocalShortcut(List<int> edges, int[] owner)
        {
            int first = owner[edges[0]];
            if (first < 0) return false;
            for (int i = 1; i < edges.Count; i++) if (owner[edges[i]] != first) return false;
            return true;
        }

        private static void AddEnd(Dictionary<int, List<int>> at, int vertex, int index)
        {
            if (!at.TryGetValue(vertex, out var indexes)) at.Add(vertex, indexes = new List<int>());
            indexes.Add(index);
        }

        // Weld the subdivided corners across every edge that is not sharp.
        private static Mesh Write(Subdivision.Frame original, Subdivision.Frame frame, Subdivision.Level level)
        {
            // With no sharp pairs, quad slots point straight at the subdivided points; otherwise
            // corners start apart and are merged with union-find through Subdivision.Join and
            // Root.
            int corners = original.Corners;
            int subdividedCorners = frame.Corners;
            int[] cornerPoint = frame.Corner;
            int[] representative = cornerPoint;
            int[] points = null;
            int outputPoints = frame.Points;

            if (frame.Sharp.Count > 0)
            {
                // Output quad i uses corners 4i .. 4i+3, and the weld loops treat quad c as the
                // one laid for original corner c.
                var parent = new int[subdividedCorners];
                var rank = new int[subdividedCorners];
                for (int i = 0; i < subdividedCorners; i++) { parent[i] = i; rank[i] = 1; }

                // next[c] is the following corner of the same original face, wrapping round; e.g.
                // for a face holding corners 8 to 11, next[11] = 8.
                var next = new int[corners];
                for (int face = 0; face < original.Faces; face++)
                    for (int i = original.Start[face]; i < original.Start[face + 1]; i++)
                        next[i] = i + 1 == original.Start[face + 1] ? original.Start[face] : i + 1;

                for (int corner = 0; corner < corners; corner++)
                {
                    int center = 4 * corner;
                    int after = 4 * next[corner];

                    // Slots 1 and 2 of quad c and slots 3 and 2 of quad next[c] form the same
                    // inner edge, welded unless its points are a sharp pair; this is the only
                    // place Sharp is read, so support rings split only edges inside original
                    // faces.
                    if (!frame.Sharp.Contains(Subdivision.Pair(cornerPoint[center + 1], cornerPoint[center + 2])))
                    {
                        Subdivision.Join(parent, rank, center + 1, after + 3);
                        Subdivision.Join(parent, rank, center + 2, after + 2);
                    }
                }

                // Weld the corners of the two original faces that share each edge.
                var pending = new int[level.Edges];
                Array.Fill(pending, -1);
                for (int corner = 0; corner < corners; corner++)
                {
                    int edge = level.EdgeOfCorner[corner];
                    int other = pending[edge];
                    if (other == -2) continue;
                    if (other < 0) { pending[edge] = corner; continue; }
                    pending[edge] = -2;

                    int here = 4 * corner, there = 4 * other;
                    int hereAfter = 4 * next[corner], thereAfter = 4 * next[other];
                    // Equal start vertices mean both faces run the edge the same way, so slots
                    // pair up directly; in the usual opposite case each slot meets the matching
                    // slot on the other face's next quad.
                    if (original.Corner[corner] == original.Corner[other])
                    {
                        Subdivision.Join(parent, rank, here, there);
                        Subdivision.Join(parent, rank, here + 1, there + 1);
                        Subdivision.Join(parent, rank, hereAfter, thereAfter);
                        Subdivision.Join(parent, rank, hereAfter + 3, thereAfter + 3);
                    }
                    else
                    {
                        Subdivision.Join(parent, rank, here, thereAfter);
                        Subdivision.Join(parent, rank, here + 1, thereAfter + 3);
                        Subdivision.Join(parent, rank, hereAfter, there);
                        Subdivision.Join(parent, rank, hereAfter + 3, there + 1);
                    }
                }

                representative = new int[subdividedCorners];
                Array.Fill(representative, -1);
                points = new int[subdividedCorners];
                outputPoints = 0;
                // Each class gets the next output index when its first member is met, and points
                // keeps that member's subdivided point; e.g. 8 corners with 1 joined to 7 give 7
                // output points.
                for (int i = 0; i < subdividedCorners; i++)
                {
                    int root = Subdivision.Root(parent, i);
                    if (representative[root] < 0)
                    {
                        representative[root] = outputPoints;
                        points[outputPoints++] = cornerPoint[i];
                    }
                    representative[i] = representative[root];
                }
            }

            var vertices = new Point3f[outputPoints];
            for (int i = 0; i < outputPoints; i++)
            {
                int index = points == null ? i : points[i];
                // Coordinates are narrowed from double to float for the mesh vertices.
                vertices[i] = new Point3f((float)frame.X[index], (float)frame.Y[index], (float)frame.Z[index]);
            }

            var faces = new MeshFace[frame.Faces];
            for (int i = 0; i < faces.Length; i++)
            {
                int c = 4 * i;
                faces[i] = new MeshFace(
                    representative[c], representative[c + 1], representative[c + 2], representative[c + 3]);
            }

            var mesh = new Mesh();
            mesh.Vertices.AddVertices(vertices);
            mesh.Faces.AddFaces(faces);
            return mesh;
        }

        /// <summary>
        /// V has one more entry than E, and E[i] joins V[i] to V[i+1]; in a closed rim the last V
        /// equals V[0]. Both lists are kept as passed, not copied.
        /// </summary>
        private sealed class RimPath
        {
            public readonly List<int> V;
            public readonly List<int> E;

            public RimPath(List<int> v, List<int> e)
            {
                V = v;
                E = e;
            }
        }
    }
}
