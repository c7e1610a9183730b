/*
 * Smooths a mesh by moving each free vertex part of the way to the average of its neighbours, for
 * a set number of passes, while keeping faces, vertex numbering and unwelded seams. The solver
 * first lists each face's corners in one flat array. FindPinned then marks the vertices to hold
 * and FindNeighbours builds the neighbour lists, both reading that array. Smooth runs the passes
 * and writes into a copy of the input. Neighbours come from face edges over mesh vertex numbers,
 * so the two sides of an unwelded seam do not see each other.
 */
using System;

using Grasshopper.Kernel;

using Rhino.Geometry;
using Rhino.Geometry.Collections;

namespace QuickSet.Components;

public sealed class LaplacianSmoothComponent : QuickSetComponent {

  public LaplacianSmoothComponent() : base(
    "Laplacian Smooth",
    "Smooth",
    "Moves every point part of the way towards the average of its neighbours, as many times as asked. Naked and creased points can each be held still, or left to move.",
    "QuickSet",
    "Mesh") {
  }

  public override Guid ComponentGuid { get; } = new Guid("C5178E39-6B24-4F80-A3D7-092E4B6C1D5F");
  public override GH_Exposure Exposure => GH_Exposure.primary;
  protected override System.Drawing.Bitmap Icon => Icons.Load("LaplacianSmooth");

  protected override void RegisterInputParams(GH_InputParamManager pManager) {
    pManager.AddMeshParameter("Mesh", "M", "Mesh to smooth.", GH_ParamAccess.item);
    pManager.AddIntegerParameter("Steps", "S", "How many passes.", GH_ParamAccess.item, 1);
    pManager.AddNumberParameter("Strength", "St", "How far of the way to the average each pass goes, from zero to one.", GH_ParamAccess.item, 0.5);
    pManager.AddBooleanParameter("FixNaked", "N", "Hold the points on a naked border still.", GH_ParamAccess.item, true);
    pManager.AddBooleanParameter("FixCreases", "C", "Hold the points on an unwelded seam still, so it cannot come apart.", GH_ParamAccess.item, true);
    // Only Mesh is required; the others fall back to one pass, strength 0.5 and both holds on.
    for (var i = 1; i <= 4; i++) {
      pManager[i].Optional = true;
    }
  }

  protected override void RegisterOutputParams(GH_OutputParamManager pManager) {
    pManager.AddMeshParameter("Smoothed", "S", "The smoothed mesh: same faces, same numbering, same seams.", GH_ParamAccess.item);
  }

  protected override void SolveQuickSetInstance(IGH_DataAccess DA) {
    Mesh input = null;
    if (!DA.GetData(0, ref input) || input is null || input.Faces.Count == 0) {
      return;
    }

    var steps = 1;
    var strength = 0.5;
    var fixNaked = true;
    var fixCreases = true;
    DA.GetData(1, ref steps);
    DA.GetData(2, ref strength);
    DA.GetData(3, ref fixNaked);
    DA.GetData(4, ref fixCreases);

    // Zero or negative Steps still run one pass. Negative Strength, and NaN since its comparison
    // fails, fall back to 0.5, and anything above one is capped at one, which moves each point all
    // the way to the average.
    var passes = steps > 0 ? steps : 1;
    var step = strength >= 0 ? strength : 0.5;
    if (step > 1) {
      step = 1;
    }

    var vertexCount = input.Vertices.Count;
    var faceCount = input.Faces.Count;

    // faceStart holds where each face's corners begin, plus one end slot: a quad then a triangle
    // give 0, 4, 7.
    var faceStart = new int[faceCount + 1];
    var corners = 0;
    for (var f = 0; f < faceCount; f++) {
      faceStart[f] = corners;
      corners += input.Faces[f].IsQuad ? 4 : 3;
    }
    faceStart[faceCount] = corners;

    // cornerMesh gives the mesh vertex at each corner, in face order A, B, C, and D for quads.
    var cornerMesh = new int[corners];
    for (var f = 0; f < faceCount; f++) {
      var face = input.Faces[f];
      var first = faceStart[f];
      var size = faceStart[f + 1] - first;
      cornerMesh[first] = face.A;
      cornerMesh[first + 1] = face.B;
      cornerMesh[first + 2] = face.C;
      if (size == 4) {
        cornerMesh[first + 3] = face.D;
      }
    }

    var pinned = FindPinned(input, fixNaked, fixCreases, faceStart, cornerMesh, corners, vertexCount);
    FindNeighbours(input, faceStart, cornerMesh, vertexCount, faceCount, out var start, out var stop, out var near);

    DA.SetData(0, Smooth(input, pinned, start, stop, near, vertexCount, passes, step));
  }

  // Naked borders and unwelded seams: a point on one is held still, through its corner in each face along the edge.
  private static bool[] FindPinned(Mesh mesh, bool fixNaked, bool fixCreases, int[] faceStart, int[] cornerMesh, int corners, int vertexCount) {
    var pinned = new bool[vertexCount];
    // With both holds off every vertex is free, and the topology lists are never read.
    if (!fixNaked && !fixCreases) {
      return pinned;
    }

    MeshTopologyEdgeList edges = mesh.TopologyEdges;
    MeshTopologyVertexList points = mesh.TopologyVertices;
    // Topology vertices merge the mesh vertices at one place, so cornerTopo lets an edge's ends be
    // found in each face even across a seam.
    var cornerTopo = new int[corners];
    for (var i = 0; i < corners; i++) {
      cornerTopo[i] = points.TopologyVertexIndex(cornerMesh[i]);
    }

    var count = edges.Count;
    for (var e = 0; e < count; e++) {
      var faces = edges.GetConnectedFaces(e);
      // An edge with no faces has nothing to hold.
      if (faces == null || faces.Length == 0) {
        continue;
      }

      Rhino.IndexPair end = edges.GetTopologyVertices(e);
      // A naked edge has one face; with FixNaked, its two end corners in that face are held.
      if (faces.Length == 1) {
        if (!fixNaked) {
          continue;
        }

        Hold(pinned, faces[0], end.I, faceStart, cornerMesh, cornerTopo);
        Hold(pinned, faces[0], end.J, faceStart, cornerMesh, cornerTopo);
        continue;
      }

      if (!fixCreases) {
        continue;
      }

      // Only the first two listed faces are compared. If they use the same mesh vertex at both
      // ends, the edge is welded and nothing is held.
      if (!Apart(faces[0], faces[1], end.I, faceStart, cornerMesh, cornerTopo) &&
          !Apart(faces[0], faces[1], end.J, faceStart, cornerMesh, cornerTopo)) {
        continue;
      }

      // On a seam, both faces' vertices at both ends are held, so the two copies of each point
      // stay together.
      Hold(pinned, faces[0], end.I, faceStart, cornerMesh, cornerTopo);
      Hold(pinned, faces[1], end.I, faceStart, cornerMesh, cornerTopo);
      Hold(pinned, faces[0], end.J, faceStart, cornerMesh, cornerTopo);
      Hold(pinned, faces[1], end.J, faceStart, cornerMesh, cornerTopo);
    }

    return pinned;
  }

  // Every neighbour of every point once, in three arrays instead of one list per point.
  private static void FindNeighbours(Mesh mesh, int[] faceStart, int[] cornerMesh, int vertexCount, int faceCount, out int[] start, out int[] stop, out int[] near) {
    // The first pass counts one entry per face edge touching each vertex, so an edge shared by two
    // faces is counted twice here.
    start = new int[vertexCount + 1];
    for (var f = 0; f < faceCount; f++) {
      var first = faceStart[f];
      var size = faceStart[f + 1] - first;
      for (var i = 0; i < size; i++) {
        start[cornerMesh[first + i]]++;
        start[cornerMesh[first + (i + 1 == size ? 0 : i + 1)]]++;
      }
    }

    // Prefix sums turn the counts into starting offsets: counts 3, 2, 4 become starts 0, 3, 5,
    // with 9 in the end slot.
    var running = 0;
    for (var v = 0; v < vertexCount; v++) {
      var count = start[v];
      start[v] = running;
      running += count;
    }

    start[vertexCount] = running;
    // filled tracks how many entries each vertex has written so far within its range.
    var filled = new int[vertexCount];
    near = new int[running];
    for (var f = 0; f < faceCount; f++) {
      var first = faceStart[f];
      var size = faceStart[f + 1] - first;
      for (var i = 0; i < size; i++) {
        var a = cornerMesh[first + i];
        var b = cornerMesh[first + (i + 1 == size ? 0 : i + 1)];
        near[start[a] + filled[a]++] = b;
        near[start[b] + filled[b]++] = a;
      }
    }

    stop = new int[vertexCount];
    for (var v = 0; v < vertexCount; v++) {
      var begin = start[v];
      var end = start[v + 1];
      // A vertex used by no face gets an empty range.
      if (end <= begin) {
        stop[v] = begin;
        continue;
      }

      // Sorting puts repeats side by side, and the range is then compacted in place, dropping the
      // vertex itself and any repeat. Neighbours 5, 2, 5, 2 sort to 2, 2, 5, 5 and keep 2, 5. stop
      // marks the end of the kept entries, and anything between stop and the next start is never
      // read.
      Array.Sort(near, begin, end - begin);
      var written = begin;
      for (var i = begin; i < end; i++) {
        if (near[i] == v || (written > begin && near[written - 1] == near[i])) {
          continue;
        }

        near[written++] = near[i];
      }

      stop[v] = written;
    }
  }

  // Every free point moves part of the way to the average of its neighbours, and all points update together each pass.
  private static Mesh Smooth(Mesh mesh, bool[] pin, int[] start, int[] stop, int[] near, int vertexCount, int steps, double strength) {
    // Positions are kept as doubles across passes and narrowed to float only once at the end.
    var x = new double[vertexCount];
    var y = new double[vertexCount];
    var z = new double[vertexCount];
    for (var i = 0; i < vertexCount; i++) {
      Point3f point = mesh.Vertices[i];
      x[i] = point.X;
      y[i] = point.Y;
      z[i] = point.Z;
    }

    var nx = new double[vertexCount];
    var ny = new double[vertexCount];
    var nz = new double[vertexCount];
    for (var pass = 0; pass < steps; pass++) {
      for (var v = 0; v < vertexCount; v++) {
        var first = start[v];
        var last = stop[v];
        if (pin[v] || last <= first) {
          // A pinned point, or one without neighbours, stays where it is.
          nx[v] = x[v];
          ny[v] = y[v];
          nz[v] = z[v];
          continue;
        }

        // For example, a point at 0 with neighbours at 2 and 4 has average 3, and at strength 0.5
        // it moves to 1.5.
        var gx = 0.0;
        var gy = 0.0;
        var gz = 0.0;
        for (var i = first; i < last; i++) {
          var neighbour = near[i];
          gx += x[neighbour];
          gy += y[neighbour];
          gz += z[neighbour];
        }

        var count = (double)(last - first);
        gx /= count;
        gy /= count;
        gz /= count;
        nx[v] = x[v] + ((gx - x[v]) * strength);
        ny[v] = y[v] + ((gy - y[v]) * strength);
        nz[v] = z[v] + ((gz - z[v]) * strength);
      }

      // Swapping the buffers makes this pass's results the next pass's input. All reads in a pass
      // come from the old positions, so the order of visits does not matter.
      var swapAxis = x; x = nx; nx = swapAxis;
      swapAxis = y; y = ny; ny = swapAxis;
      swapAxis = z; z = nz; nz = swapAxis;
    }

    // The copy keeps faces and numbering; only vertex positions are replaced, and normals are
    // recomputed for the new shape.
    var result = mesh.DuplicateMesh();
    for (var v = 0; v < vertexCount; v++) {
      result.Vertices[v] = new Point3f((float)x[v], (float)y[v], (float)z[v]);
    }

    result.Normals.ComputeNormals();
    return result;
  }

  // The mesh vertex at this point's corner in the face gets held.
  private static void Hold(bool[] pin, int face, int vertex, int[] faceStart, int[] cornerMesh, int[] cornerTopo) {
    // A face without this point leaves nothing to hold.
    var slot = SlotAt(face, vertex, faceStart, cornerTopo);
    if (slot >= 0) {
      pin[cornerMesh[slot]] = true;
    }
  }

  // Two faces are apart at a point when each uses its own mesh vertex there.
  private static bool Apart(int faceOne, int faceTwo, int vertex, int[] faceStart, int[] cornerMesh, int[] cornerTopo) {
    var slotOne = SlotAt(faceOne, vertex, faceStart, cornerTopo);
    var slotTwo = SlotAt(faceTwo, vertex, faceStart, cornerTopo);
    // If either face lacks the point, the faces are not counted as apart.
    if (slotOne < 0 || slotTwo < 0) {
      return false;
    }

    return cornerMesh[slotOne] != cornerMesh[slotTwo];
  }

  // A vertex turns up once in a face at most, so the first match is the right one.
  private static int SlotAt(int face, int vertex, int[] faceStart, int[] cornerTopo) {
    // The returned slot indexes cornerMesh as well as cornerTopo; -1 means the face does not use
    // the point.
    for (var i = faceStart[face]; i < faceStart[face + 1]; i++) {
      if (cornerTopo[i] == vertex) {
        return i;
      }
    }

    return -1;
  }
}
