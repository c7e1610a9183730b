/*
 * Performs Catmull-Clark subdivision on flat arrays. Read turns a Rhino mesh into a Frame of point
 * coordinates and face loops. For each level, Compute builds the edge table with Weave and returns
 * face, edge and moved vertex points as a Level. Grow then allocates the next Frame and places
 * those points, and LayFaces fills its quad loops, so these steps must run in that order on the
 * same Frame and Level. Spread runs large per-item loops in parallel, while Pair, EdgeHash, Root
 * and Join provide edge keys and union-find.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rhino.Geometry;
using Rhino.Geometry.Collections;

namespace QuickSet.Components;

// Catmull-Clark as one explicit integer frame per level. Corner-major loops are
// the complete topology: every edge and face in the rules below is an int[] walk
// over that array — no intrinsic-mesh facade, no second topology to keep in sync.
internal static class Subdivision
{
    internal sealed class EdgeHash : IEqualityComparer<long>
    {
        public static readonly EdgeHash Instance = new();
        public bool Equals(long a, long b) => a == b;

        public int GetHashCode(long value)
        {
            // Mixes all 64 bits with xor-shift and multiply rounds before folding to 32 bits, so
            // keys built by Pair, which keep the lower vertex in the high half, spread across
            // buckets.
            var h = (value ^ (value >>> 33)) * unchecked((long)0xff51afd7ed558ccdL);
            h = (h ^ (h >>> 33)) * unchecked((long)0xc4ceb9fe1a85ec53UL);
            return (int)(h ^ (h >>> 33));
        }
    }

    internal sealed class Frame
    {
        /// <summary>
        /// Faces are stored as loops: the corners of face f are Corner[Start[f]] up to
        /// Corner[Start[f+1]] - 1, each holding a point index into X, Y and Z. Start has Faces + 1
        /// entries, and Start[Faces] equals Corners.
        /// </summary>
        public int Points, Faces, Corners;
        public double[] X = Array.Empty<double>();
        public double[] Y = Array.Empty<double>();
        public double[] Z = Array.Empty<double>();
        public int[] Start = Array.Empty<int>();
        public int[] Corner = Array.Empty<int>();
        /// <summary>
        /// Pair keys of edges marked as creased.
        /// </summary>
        public HashSet<long> Sharp = new(EdgeHash.Instance);
    }

    internal sealed class Level
    {
        /// <summary>
        /// The edge arrays are sized to the corner count, and only the first Edges entries are
        /// used. EdgeFaceB is -1 for a naked edge.
        /// </summary>
        public int Edges;
        public int[] EdgeOfCorner = Array.Empty<int>();
        public int[] EdgeLow = Array.Empty<int>();
        public int[] EdgeHigh = Array.Empty<int>();
        public int[] EdgeFaceA = Array.Empty<int>();
        public int[] EdgeFaceB = Array.Empty<int>();
        public bool[] Sharp = Array.Empty<bool>();
        /// <summary>
        /// The Vertex arrays hold the moved original points, the Edge arrays one point per edge,
        /// and the Face arrays each face's centroid.
        /// </summary>
        public double[] VertexX = Array.Empty<double>();
        public double[] VertexY = Array.Empty<double>();
        public double[] VertexZ = Array.Empty<double>();
        public double[] EdgeX = Array.Empty<double>();
        public double[] EdgeY = Array.Empty<double>();
        public double[] EdgeZ = Array.Empty<double>();
        public double[] FaceX = Array.Empty<double>();
        public double[] FaceY = Array.Empty<double>();
        public double[] FaceZ = Array.Empty<double>();
    }

    public static Frame Read(Mesh mesh)
    {
        var vertices = mesh.TopologyVertices;
        var edgeList = mesh.TopologyEdges;
        // Points are topology vertices, so mesh vertices sharing a location become one point and
        // adjacent faces stay connected.
        var frame = new Frame { Points = vertices.Count, Faces = mesh.Faces.Count };
        frame.X = new double[frame.Points];
        frame.Y = new double[frame.Points];
        frame.Z = new double[frame.Points];
        for (var i = 0; i < frame.Points; i++)
        {
            var point = vertices[i];
            frame.X[i] = point.X;
            frame.Y[i] = point.Y;
            frame.Z[i] = point.Z;
        }
        var toTopology = new int[mesh.Vertices.Count];
        for (var i = 0; i < toTopology.Length; i++) toTopology[i] = vertices.TopologyVertexIndex(i);
        // Each face has four indices, and a triangle repeats its third index in the fourth slot,
        // which gives it three corners. A triangle followed by a quad gives Start = {0, 3, 7} and
        // Corners = 7.
        var faces = mesh.Faces.ToIntArray(false);
        frame.Start = new int[frame.Faces + 1];
        for (var i = 0; i < frame.Faces; i++)
            frame.Start[i + 1] = frame.Start[i] + (faces[4 * i + 2] == faces[4 * i + 3] ? 3 : 4);
        frame.Corners = frame.Start[frame.Faces];
        frame.Corner = new int[frame.Corners];
        for (var i = 0; i < frame.Faces; i++)
            for (var k = 0; k < frame.Start[i + 1] - frame.Start[i]; k++)
                frame.Corner[frame.Start[i] + k] = toTopology[faces[4 * i + k]];
        frame.Sharp = new HashSet<long>(EdgeHash.Instance);
        for (var i = 0; i < edgeList.Count; i++)
        {
            // Only unwelded edges shared by exactly two faces are recorded, keyed by their
            // topology vertex pair.
            if (!edgeList.IsEdgeUnwelded(i) || edgeList.GetConnectedFaces(i).Length != 2) continue;
            var ends = edgeList.GetTopologyVertices(i);
            frame.Sharp.Add(Pair(ends.I, ends.J));
        }
        return frame;
    }

    public static Level Compute(Frame now, bool fixNaked)
    {
        var points = now.Points;
        var faces = now.Faces;
        var inX = now.X;
        var inY = now.Y;
        var inZ = now.Z;
        var inStart = now.Start;
        var inCorner = now.Corner;
        var level = new Level();
        var edges = level.Edges = Weave(now, out var edgeOfCorner, out var edgeLow, out var edgeHigh, out var edgeFaceA, out var edgeFaceB);
        level.EdgeOfCorner = edgeOfCorner;
        level.EdgeLow = edgeLow;
        level.EdgeHigh = edgeHigh;
        level.EdgeFaceA = edgeFaceA;
        level.EdgeFaceB = edgeFaceB;
        var sharp = level.Sharp = new bool[edges];
        var sharpGiven = now.Sharp.Count > 0;
        for (var e = 0; e < edges; e++) sharp[e] = edgeFaceB[e] < 0; // naked is always hard

        var fx = new double[faces];
        var fy = new double[faces];
        var fz = new double[faces];
        // Face points are the centroids of each face's corners. Each iteration writes only its own
        // slot, so Spread can run them in parallel.
        Spread(faces, 512, f =>
        {
            var begin = inStart[f];
            var count = inStart[f + 1] - begin;
            double sx = 0, sy = 0, sz = 0;
            for (var k = 0; k < count; k++)
            {
                var p = inCorner[begin + k];
                sx += inX[p];
                sy += inY[p];
                sz += inZ[p];
            }
            fx[f] = sx / count;
            fy[f] = sy / count;
            fz[f] = sz / count;
        });

        var ex = new double[edges];
        var ey = new double[edges];
        var ez = new double[edges];
        Spread(edges, 512, e =>
        {
            var a = edgeLow[e];
            var b = edgeHigh[e];
            // Sharp edges take the plain midpoint.
            if (sharp[e])
            {
                ex[e] = (inX[a] + inX[b]) * 0.5;
                ey[e] = (inY[a] + inY[b]) * 0.5;
                ez[e] = (inZ[a] + inZ[b]) * 0.5;
                return;
            }
            var f = edgeFaceA[e];
            var g = edgeFaceB[e];
            // Interior edges average their two ends and the centroids of their two faces.
            // edgeFaceB is valid here because any edge without a second face was marked sharp.
            ex[e] = (inX[a] + inX[b] + fx[f] + fx[g]) * 0.25;
            ey[e] = (inY[a] + inY[b] + fy[f] + fy[g]) * 0.25;
            ez[e] = (inZ[a] + inZ[b] + fz[f] + fz[g]) * 0.25;
        });

        var aroundX = new double[points];
        var aroundY = new double[points];
        var aroundZ = new double[points];
        var midX = new double[points];
        var midY = new double[points];
        var midZ = new double[points];
        var hardX = new double[points];
        var hardY = new double[points];
        var hardZ = new double[points];
        var valence = new int[points];
        var naked = new int[points];
        var creased = new int[points];
        // These loops add into shared per-point sums, so they stay sequential. A face's centroid
        // is added once for each of its corners at the point.
        for (var f = 0; f < faces; f++)
            for (var k = inStart[f]; k < inStart[f + 1]; k++)
            {
                var p = inCorner[k];
                aroundX[p] += fx[f];
                aroundY[p] += fy[f];
                aroundZ[p] += fz[f];
            }
        // Each edge adds its midpoint to both ends and counts towards their valence. Sharp edges
        // also add to the hard sums and count as naked or creased.
        for (var e = 0; e < edges; e++)
        {
            var a = edgeLow[e];
            var b = edgeHigh[e];
            var mx = (inX[a] + inX[b]) * 0.5;
            var my = (inY[a] + inY[b]) * 0.5;
            var mz = (inZ[a] + inZ[b]) * 0.5;
            midX[a] += mx;
            midY[a] += my;
            midZ[a] += mz;
            valence[a]++;
            midX[b] += mx;
            midY[b] += my;
            midZ[b] += mz;
            valence[b]++;
            if (!sharp[e]) continue;
            hardX[a] += mx;
            hardY[a] += my;
            hardZ[a] += mz;
            hardX[b] += mx;
            hardY[b] += my;
            hardZ[b] += mz;
            if (edgeFaceB[e] < 0)
            {
                naked[a]++;
                naked[b]++;
            }
            else
            {
                creased[a]++;
                creased[b]++;
            }
        }

        var vx = new double[points];
        var vy = new double[points];
        var vz = new double[points];
        Spread(points, 512, v =>
        {
            var hard = naked[v] + creased[v];
            if (hard > 0)
            {
                // This parses as (fixNaked && naked > 0) || hard != 2. A naked point is pinned
                // when fixNaked is set, and a point on one hard edge, or three or more, keeps its
                // position.
                if (fixNaked && naked[v] > 0 || hard != 2)
                {
                    vx[v] = inX[v];
                    vy[v] = inY[v];
                    vz[v] = inZ[v];
                    return;
                }
                // With two hard edges to neighbours A and B, the sum of their midpoints is P + (A
                // + B) / 2, so the result is 3P/4 + (A + B)/8.
                vx[v] = (hardX[v] + 2 * inX[v]) / 4;
                vy[v] = (hardY[v] + 2 * inY[v]) / 4;
                vz[v] = (hardZ[v] + 2 * inZ[v]) / 4;
                return;
            }
            var n = valence[v];
            // A point on fewer than three edges, none of them hard, keeps its position.
            if (n < 3)
            {
                vx[v] = inX[v];
                vy[v] = inY[v];
                vz[v] = inZ[v];
                return;
            }
            // Interior rule (F + 2R + (n - 3)P) / n, with F and R the averages of the face
            // centroids and the edge midpoints. For n = 4 this is (face sum + 2 × midpoint sum) /
            // 16 + P/4.
            var weight = n - 3;
            var inv = 1.0 / ((double)n * n);
            vx[v] = (aroundX[v] + 2 * midX[v]) * inv + weight * inX[v] / n;
            vy[v] = (aroundY[v] + 2 * midY[v]) * inv + weight * inY[v] / n;
            vz[v] = (aroundZ[v] + 2 * midZ[v]) * inv + weight * inZ[v] / n;
        });

        // This pass runs after the edge and vertex points were placed, so those points used only
        // the naked flags. It changes only what level.Sharp reports for interior edges.
        if (sharpGiven)
            for (var e = 0; e < edges; e++)
                if (edgeFaceB[e] >= 0)
                    sharp[e] = now.Sharp.Contains(Pair(edgeLow[e], edgeHigh[e]));

        level.VertexX = vx;
        level.VertexY = vy;
        level.VertexZ = vz;
        level.EdgeX = ex;
        level.EdgeY = ey;
        level.EdgeZ = ez;
        level.FaceX = fx;
        level.FaceY = fy;
        level.FaceZ = fz;
        return level;
    }

    public static Frame Grow(Frame now, Level level)
    {
        var points = now.Points;
        var faces = now.Faces;
        var edges = level.Edges;
        // Adds one new point for each old point, edge and face, and one quad for each old corner.
        // For example, a single quad with 4 points and 4 edges gives 9 points, 4 faces and 16
        // corners. Start and Corner are filled by LayFaces, and Sharp stays empty.
        var next = new Frame { Points = points + edges + faces, Faces = now.Corners, Corners = now.Corners * 4 };
        next.X = new double[next.Points];
        next.Y = new double[next.Points];
        next.Z = new double[next.Points];
        // Moved vertices fill [0, points), edge points start at points, and face centroids start
        // at points + edges. LayFaces depends on these offsets.
        Array.Copy(level.VertexX, 0, next.X, 0, points);
        Array.Copy(level.VertexY, 0, next.Y, 0, points);
        Array.Copy(level.VertexZ, 0, next.Z, 0, points);
        Array.Copy(level.EdgeX, 0, next.X, points, edges);
        Array.Copy(level.EdgeY, 0, next.Y, points, edges);
        Array.Copy(level.EdgeZ, 0, next.Z, points, edges);
        Array.Copy(level.FaceX, 0, next.X, points + edges, faces);
        Array.Copy(level.FaceY, 0, next.Y, points + edges, faces);
        Array.Copy(level.FaceZ, 0, next.Z, points + edges, faces);
        return next;
    }

    // Every face splits into one quad per corner; points in the next layer are
    // vertices, then edges, then face centres.
    public static void LayFaces(Frame now, Level level, Frame next)
    {
        var points = now.Points;
        var faces = now.Faces;
        var edgeBase = points;
        var faceBase = points + level.Edges;
        var inStart = now.Start;
        var inCorner = now.Corner;
        var edgeOfCorner = level.EdgeOfCorner;
        next.Start = new int[next.Faces + 1];
        // Every new face is a quad, so the offsets step by four.
        for (var o = 0; o <= next.Faces; o++) next.Start[o] = o * 4;
        var nextCorner = new int[next.Corners];
        Spread(faces, 256, f =>
        {
            var begin = inStart[f];
            var n = inStart[f + 1] - begin;
            for (var i = 0; i < n; i++)
            {
                // Corner `i` precedes `i+1`, so its edge into this vertex is the previous corner's.
                var prev = i == 0 ? n - 1 : i - 1;
                // New quad index equals old corner index, so slots (begin + i) * 4 to + 3 belong
                // to this face alone and parallel iterations never overlap.
                var o = (begin + i) * 4;
                // Each quad holds the corner's point, the edge point leaving it, the face
                // centroid, then the edge point entering it, which keeps the old face's winding.
                nextCorner[o] = inCorner[begin + i];
                nextCorner[o + 1] = edgeBase + edgeOfCorner[begin + i];
                nextCorner[o + 2] = faceBase + f;
                nextCorner[o + 3] = edgeBase + edgeOfCorner[begin + prev];
            }
        });
        next.Corner = nextCorner;
    }

    // Each undirected pair gets one edge key; an edge joins its one (naked) or two
    // (interior) corners.
    public static int Weave(Frame frame,
        out int[] edgeOfCorner, out int[] edgeLow, out int[] edgeHigh,
        out int[] edgeFaceA, out int[] edgeFaceB)
    {
        var points = frame.Points;
        var faces = frame.Faces;
        var corners = frame.Corners;
        var inStart = frame.Start;
        var inCorner = frame.Corner;
        // The counting pass files each side of each face under its lower endpoint. The prefix sum
        // below then turns degree into bucket offsets, with degree[points] holding the total,
        // which equals the corner count.
        var degree = new int[points + 1];
        for (var f = 0; f < faces; f++)
        {
            var begin = inStart[f];
            var n = inStart[f + 1] - begin;
            for (var i = 0; i < n; i++)
            {
                var p = inCorner[begin + i];
                var q = inCorner[begin + (i + 1 == n ? 0 : i + 1)];
                degree[p < q ? p : q]++;
            }
        }
        var total = 0;
        for (var v = 0; v < points; v++)
        {
            var d = degree[v];
            degree[v] = total;
            total += d;
        }
        degree[points] = total;
        var cursor = new int[points];
        var bucketTo = new int[corners];
        var bucketCorner = new int[corners];
        for (var f = 0; f < faces; f++)
        {
            var begin = inStart[f];
            var n = inStart[f + 1] - begin;
            for (var i = 0; i < n; i++)
            {
                var p = inCorner[begin + i];
                var q = inCorner[begin + (i + 1 == n ? 0 : i + 1)];
                var low = p < q ? p : q;
                // cursor places each side after the sides already filed under the same lower
                // endpoint. bucketTo keeps the higher endpoint, and bucketCorner keeps the corner
                // the side starts from.
                var slot = degree[low] + cursor[low]++;
                bucketTo[slot] = p < q ? q : p;
                bucketCorner[slot] = begin + i;
            }
        }
        edgeOfCorner = new int[corners];
        edgeLow = new int[corners];
        edgeHigh = new int[corners];
        edgeFaceA = new int[corners];
        edgeFaceB = new int[corners];
        var edges = 0;
        for (var p = 0; p < points; p++)
        {
            var from = degree[p];
            var to = degree[p + 1];
            for (var i = from; i < to; i++)
            {
                var target = bucketTo[i];
                var key = -1;
                // A side with the same higher endpoint seen earlier in this bucket is the same
                // undirected edge, so it reuses that key. The scan only covers this bucket, and
                // new keys are numbered in order of lower endpoint.
                for (var j = from; j < i; j++)
                    if (bucketTo[j] == target)
                    {
                        key = edgeOfCorner[bucketCorner[j]];
                        break;
                    }
                if (key < 0)
                {
                    key = edges++;
                    edgeLow[key] = p;
                    edgeHigh[key] = target;
                    edgeFaceA[key] = -1;
                    edgeFaceB[key] = -1;
                }
                edgeOfCorner[bucketCorner[i]] = key;
            }
        }
        // Faces are assigned in face order: the first face using an edge becomes A and the second
        // becomes B. An edge used once keeps B at -1.
        for (var f = 0; f < faces; f++)
            for (var slot = inStart[f]; slot < inStart[f + 1]; slot++)
            {
                var key = edgeOfCorner[slot];
                if (edgeFaceA[key] < 0) edgeFaceA[key] = f;
                else if (edgeFaceB[key] < 0) edgeFaceB[key] = f;
                // A third face on an edge never occurs on 2-manifold input; extras are ignored.
            }
        return edges;
    }

    public static long Pair(int a, int b)
    {
        int lo = a < b ? a : b;
        int hi = a < b ? b : a;
        // Ordering the indices makes (a, b) and (b, a) share one key, with the smaller index in
        // the high 32 bits. For example, Pair(5, 2) = 2 × 2^32 + 5.
        return (long)lo * 0x1_0000_0000L + hi;
    }

    public static int Root(int[] parent, int i)
    {
        // Uses path halving: each step points the node at its grandparent, which shortens later
        // searches. A root satisfies parent[i] == i.
        while (parent[i] != i)
        {
            parent[i] = parent[parent[i]];
            i = parent[i];
        }
        return i;
    }

    public static void Join(int[] parent, int[] weight, int a, int b)
    {
        a = Root(parent, a);
        b = Root(parent, b);
        if (a == b) return;
        // Unions by weight: the root with the larger weight absorbs the other and adds its weight.
        // The caller initialises both arrays.
        if (weight[a] < weight[b]) (a, b) = (b, a);
        parent[b] = a;
        weight[a] += weight[b];
    }

    public static void Spread(int count, int least, Action<int> work)
    {
        // Small counts, or a single processor, run inline and skip the overhead of Parallel.For.
        // In parallel, each call to work should write only data that belongs to its own index.
        if (count < least || Environment.ProcessorCount < 2)
        {
            for (var i = 0; i < count; i++) work(i);
            return;
        }
        Parallel.For(0, count, work);
    }
}
