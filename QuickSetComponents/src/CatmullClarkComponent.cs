/*
 * Subdivides a mesh by Catmull Clark for a chosen number of levels. The Subdivision helpers do the
 * point maths, and this class turns frames back into a Rhino mesh. A frame read from the input is
 * stepped one level at a time. Every step but the last lays the grown faces and carries interior
 * crease pairs forward in Sharp, while the last step builds the output mesh straight from the
 * parent frame and its level. If the corner budget stops the loop early, Write builds the mesh
 * from the frame reached instead.
 */
using System;
using System.Collections.Generic;

using Grasshopper.Kernel;

using Rhino.Geometry;

namespace QuickSet.Components;

public sealed class CatmullClarkComponent : QuickSetComponent {

  /// <summary>
  /// Limit on corners in the next level. Each step turns every corner into one four-corner quad, so
  /// a frame of 6,000,000 corners is the largest that may still be stepped.
  /// </summary>
  private const long CornerBudget = 24000000L;

  public CatmullClarkComponent() : base(
    "Catmull Clark",
    "CatClark",
    "Catmull Clark subdivision. FixNaked pins open boundaries; otherwise they relax. KeepCrease retains interior crease connections without constraining subdivision positions.",
    "QuickSet",
    "Mesh") {
  }

  public override Guid ComponentGuid { get; } = new Guid("7E3B08A5-C41D-4629-B0F7-95A2D6E314C8");
  public override GH_Exposure Exposure => GH_Exposure.primary;
  protected override System.Drawing.Bitmap Icon => Icons.Load("CatmullClark");

  protected override void RegisterInputParams(GH_InputParamManager pManager) {
    pManager.AddMeshParameter("Mesh", "M", "Mesh to subdivide.", GH_ParamAccess.item);
    pManager.AddIntegerParameter("Level", "L", "How many levels. Zero passes the mesh straight through.", GH_ParamAccess.item, 1);
    pManager.AddBooleanParameter("FixNaked", "N", "Pin the points on a naked border where they are.", GH_ParamAccess.item, false);
    pManager.AddBooleanParameter("KeepCrease", "C", "Keep interior creases open in the result. Does not change the shape.", GH_ParamAccess.item, false);
    // Only Mesh is required; Level, FixNaked and KeepCrease fall back to their defaults of 1,
    // false and false.
    for (var i = 1; i <= 3; i++) {
      pManager[i].Optional = true;
    }
  }

  protected override void RegisterOutputParams(GH_OutputParamManager pManager) {
    pManager.AddMeshParameter("Subdivided", "S", "The subdivided mesh.", GH_ParamAccess.item);
  }

  protected override void SolveQuickSetInstance(IGH_DataAccess DA) {
    Mesh input = null;
    // A missing mesh or one with no faces leaves the output empty.
    if (!DA.GetData(0, ref input) || input is null || input.Faces.Count == 0) {
      return;
    }

    var levels = 1;
    var fixNaked = false;
    var keepCrease = false;
    DA.GetData(1, ref levels);
    DA.GetData(2, ref fixNaked);
    DA.GetData(3, ref keepCrease);

    // Zero or negative levels output a copy of the input, unchanged.
    if (levels <= 0) {
      DA.SetData(0, input.DuplicateMesh());
      return;
    }

    var steps = levels;
    var now = Subdivision.Read(input);
    // Without KeepCrease the crease pairs read from the input are dropped, so no edge starts out
    // marked as a crease.
    if (!keepCrease) {
      now.Sharp.Clear();
    }

    Mesh final = null;
    Mesh result;
    for (var i = 0; i < steps; i++) {
      // Checked before each step. With 1,000 corners the next level would hold 4,000, far below
      // the budget; once four times the corners would exceed 24,000,000, the loop ends and the
      // frame reached so far is written.
      if ((long)now.Corners * 4L > CornerBudget) {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Stopped after {i} levels: another would pass twenty four million corners");
        // Lowering steps records how many levels ran, and final stays null, which sends the result
        // through Write below.
        steps = i;
        break;
      }

      // Only the planned last step builds the output mesh directly; earlier steps return a frame
      // to step again.
      now = Step(now, fixNaked, i == steps - 1, ref final);
    }

    // final is null only when the budget stopped the loop before its last step.
    result = final ?? Write(now);
    result.Normals.ComputeNormals();
    DA.SetData(0, result);
  }

  /// <summary>
  /// Runs one level: Compute gives the level's edges and crease flags, and Grow gives the frame
  /// with the new points. On the last level the mesh is written into result from the parent frame;
  /// otherwise the faces are laid into the grown frame and the crease pairs moved onto it.
  /// </summary>
  private static Subdivision.Frame Step(Subdivision.Frame now, bool fixNaked, bool last, ref Mesh result) {
    var level = Subdivision.Compute(now, fixNaked);
    var grown = Subdivision.Grow(now, level);
    if (last) {
      result = WriteStep(now, grown, level);
      return grown;
    }

    Subdivision.LayFaces(now, level, grown);
    var points = now.Points;
    // Each open interior crease splits at its new edge point into two crease pairs, one from each
    // end, so the next level sees two shorter crease edges. Edge points follow the parent points,
    // so edge 3 of a frame with 10 points is point 13.
    grown.Sharp = new HashSet<long>(Subdivision.EdgeHash.Instance);
    for (var e = 0; e < level.Edges; e++) {
      // Naked edges are skipped because they have one face and are already open.
      if (!level.Sharp[e] || level.EdgeFaceB[e] < 0) {
        continue;
      }

      grown.Sharp.Add(Subdivision.Pair(level.EdgeLow[e], points + e));
      grown.Sharp.Add(Subdivision.Pair(level.EdgeHigh[e], points + e));
    }

    return grown;
  }

  /// <summary>
  /// Builds a mesh from a frame as it stands, used when the loop stopped early. Corners that meet
  /// across a smooth interior edge share a vertex, while corners split by crease pairs or naked
  /// edges keep their own, so creases show as seams.
  /// </summary>
  private static Mesh Write(Subdivision.Frame frame) {
    var mesh = new Mesh();
    int[] edgeLow = null;
    int[] edgeHigh = null;
    int[] edgeFaceA = null;
    int[] edgeFaceB = null;
    var edges = 0;
    if (frame.Sharp.Count > 0) {
      // Weave supplies the frame's edges only when crease pairs exist, and its edge count picks
      // the path below.
      edges = Subdivision.Weave(frame, out _, out edgeLow, out edgeHigh, out edgeFaceA, out edgeFaceB);
    }

    // With no edges to split, each frame point becomes one vertex and faces use the point numbers
    // directly.
    if (edges == 0) {
      for (var i = 0; i < frame.Points; i++) {
        mesh.Vertices.Add(frame.X[i], frame.Y[i], frame.Z[i]);
      }

      for (var f = 0; f < frame.Faces; f++) {
        Lay(mesh, frame.Start[f], frame.Start[f + 1], frame.Corner);
      }

      return mesh;
    }

    var corners = frame.Corners;
    // Union find over corners, where each corner starts as its own group of weight one.
    var parent = new int[corners];
    var weight = new int[corners];
    for (var i = 0; i < corners; i++) {
      parent[i] = i;
      weight[i] = 1;
    }

    for (var e = 0; e < edges; e++) {
      // Naked edges and crease pairs are not joined, which keeps the corners on either side apart.
      if (edgeFaceB[e] < 0 || frame.Sharp.Contains(Subdivision.Pair(edgeLow[e], edgeHigh[e]))) {
        continue;
      }

      Hold(parent, weight, frame, edgeFaceA[e], edgeFaceB[e], edgeLow[e]);
      Hold(parent, weight, frame, edgeFaceA[e], edgeFaceB[e], edgeHigh[e]);
    }

    var point = new int[corners];
    for (var i = 0; i < corners; i++) {
      point[i] = -1;
    }

    // Each group gets one vertex the first time any of its corners is met, placed at that corner's
    // frame point; the rest of the group reuses it.
    for (var i = 0; i < corners; i++) {
      var group = Subdivision.Root(parent, i);
      if (point[group] < 0) {
        point[group] = mesh.Vertices.Count;
        var original = frame.Corner[i];
        mesh.Vertices.Add(frame.X[original], frame.Y[original], frame.Z[original]);
      }

      point[i] = point[group];
    }

    for (var f = 0; f < frame.Faces; f++) {
      Lay(mesh, frame.Start[f], frame.Start[f + 1], point);
    }

    return mesh;
  }

  /// <summary>
  /// A run of four corners makes a quad, and any other run makes a triangle from its first three
  /// corners, with vertex numbers read through corner.
  /// </summary>
  private static void Lay(Mesh mesh, int from, int to, int[] corner) {
    if (to - from == 4) {
      mesh.Faces.AddFace(corner[from], corner[from + 1], corner[from + 2], corner[from + 3]);
      return;
    }

    mesh.Faces.AddFace(corner[from], corner[from + 1], corner[from + 2]);
  }

  // Unions the two corners where two faces meet at one point.
  private static void Hold(int[] parent, int[] weight, Subdivision.Frame frame, int faceOne, int faceTwo, int vertex) {
    // Finds the vertex's corner slot in each face; if either face lacks the vertex, nothing is
    // joined.
    var slotOne = SlotAt(frame, faceOne, vertex);
    var slotTwo = SlotAt(frame, faceTwo, vertex);
    if (slotOne < 0 || slotTwo < 0) {
      return;
    }

    Subdivision.Join(parent, weight, slotOne, slotTwo);
  }

  /// <summary>
  /// Scans the face's run of corners and returns the first slot holding the point, or -1.
  /// </summary>
  private static int SlotAt(Subdivision.Frame frame, int face, int vertex) {
    for (var i = frame.Start[face]; i < frame.Start[face + 1]; i++) {
      if (frame.Corner[i] == vertex) {
        return i;
      }
    }

    return -1;
  }

  /// <summary>
  /// Builds the last level's mesh straight from the parent frame as one quad per parent corner: the
  /// moved old point, the edge point after it, the face centre and the edge point before it. Grown
  /// holds the positions, numbered with old points first, then one per edge, then one per face. A
  /// single quad parent face thus yields four quads.
  /// </summary>
  private static Mesh WriteStep(Subdivision.Frame parentFrame, Subdivision.Frame grown, Subdivision.Level level) {
    var points = parentFrame.Points;
    var faces = parentFrame.Faces;
    var corners = parentFrame.Corners;
    var start = parentFrame.Start;
    var corner = parentFrame.Corner;
    var edgeOfCorner = level.EdgeOfCorner;
    var edgeFaceA = level.EdgeFaceA;
    var edgeFaceB = level.EdgeFaceB;
    var sharp = level.Sharp;
    var edges = level.Edges;

    // Open creases are interior edges marked sharp, and each needs a second copy of its edge
    // point.
    var openCreases = 0;
    for (var e = 0; e < edges; e++) {
      if (sharp[e] && edgeFaceB[e] >= 0) {
        openCreases++;
      }
    }

    int[] point = null;
    int[] original = null;
    var count = points;
    // With open creases the old points must split too. Corners are grouped across smooth interior
    // edges only, and each group gets its own vertex.
    if (openCreases > 0) {
      var parent = new int[corners];
      var weight = new int[corners];
      for (var i = 0; i < corners; i++) {
        parent[i] = i;
        weight[i] = 1;
      }

      var oldest = new int[edges];
      Array.Fill(oldest, -1);

      // next gives the corner after each corner in its face, wrapping from the last back to the
      // first.
      var next = new int[corners];
      for (var f = 0; f < faces; f++) {
        for (var i = start[f]; i < start[f + 1]; i++) {
          next[i] = i + 1 == start[f + 1] ? start[f] : i + 1;
        }
      }

      // Each interior edge is seen once from each of its two faces, and the first corner met is
      // stored in oldest. At the second corner the two are joined end to end: if both faces run
      // the edge the same way the starts pair up, otherwise each start pairs with the other face's
      // end.
      for (var i = 0; i < corners; i++) {
        var edge = edgeOfCorner[i];
        if (sharp[edge] || edgeFaceB[edge] < 0) {
          continue;
        }

        var first = oldest[edge];
        if (first < 0) {
          oldest[edge] = i;
        } else if (corner[i] == corner[first]) {
          Subdivision.Join(parent, weight, i, first);
          Subdivision.Join(parent, weight, next[i], next[first]);
        } else {
          Subdivision.Join(parent, weight, i, next[first]);
          Subdivision.Join(parent, weight, next[i], first);
        }
      }

      var grouped = new int[corners];
      for (var i = 0; i < corners; i++) {
        grouped[i] = -1;
      }

      point = new int[corners];
      original = new int[corners];
      count = 0;
      // Groups are numbered in the order their first corner appears, and original records which
      // parent point each numbered vertex sits at.
      for (var i = 0; i < corners; i++) {
        var group = Subdivision.Root(parent, i);
        if (grouped[group] < 0) {
          grouped[group] = count;
          original[count++] = corner[i];
        }

        point[i] = grouped[group];
      }
    }

    // Leaves room for the old point vertices, one point per edge, a second copy per open crease
    // and one centre per face.
    var vertices = new Point3f[count + level.Edges + openCreases + parentFrame.Faces];
    for (var i = 0; i < count; i++) {
      // Without creases, vertex i is parent point i. Positions are narrowed to single precision
      // for Point3f.
      var old = original == null ? i : original[i];
      vertices[i] = new Point3f((float)grown.X[old], (float)grown.Y[old], (float)grown.Z[old]);
    }

    var edgePointA = new int[level.Edges];
    var edgePointB = new int[level.Edges];
    var n = count;
    for (var e = 0; e < level.Edges; e++) {
      var into = points + e;
      var there = new Point3f((float)grown.X[into], (float)grown.Y[into], (float)grown.Z[into]);
      edgePointA[e] = edgePointB[e] = n;
      vertices[n++] = there;
      // An open crease gets a second vertex at the same place. The EdgeFaceA face uses the first
      // copy and the other face uses the second, which opens the seam.
      if (sharp[e] && edgeFaceB[e] >= 0) {
        edgePointB[e] = n;
        vertices[n++] = there;
      }
    }

    var centreBase = n;
    for (var f = 0; f < parentFrame.Faces; f++) {
      var centre = points + level.Edges + f;
      vertices[n++] = new Point3f((float)grown.X[centre], (float)grown.Y[centre], (float)grown.Z[centre]);
    }

    var faceCorners = new MeshFace[corners];
    for (var f = 0; f < parentFrame.Faces; f++) {
      for (var i = start[f]; i < start[f + 1]; i++) {
        // previous wraps to the face's last corner, so the first corner's incoming edge is the one
        // that closes the face.
        var previous = i == start[f] ? start[f + 1] - 1 : i - 1;
        var cornerEdge = edgeOfCorner[i];
        var leftEdge = edgeOfCorner[previous];
        // Vertex order runs corner, outgoing edge point, centre, incoming edge point, which
        // follows the parent face's winding.
        faceCorners[i] = new MeshFace(
            point == null ? corner[i] : point[i],
            edgeFaceA[cornerEdge] == f ? edgePointA[cornerEdge] : edgePointB[cornerEdge],
            centreBase + f,
            edgeFaceA[leftEdge] == f ? edgePointA[leftEdge] : edgePointB[leftEdge]);
      }
    }

    var subdivision = new Mesh();
    subdivision.Vertices.AddVertices(vertices);
    subdivision.Faces.AddFaces(faceCorners);
    return subdivision;
  }
}
