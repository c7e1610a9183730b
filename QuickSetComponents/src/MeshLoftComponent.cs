/*
 * Builds a quad mesh through a list of polylines taken in order, joining point k of each section
 * to point k of the next. Every section is checked first: each must convert to a polyline, and all
 * must share one point count and be all open or all closed. The mesh holds one row of vertices per
 * section and one quad per gap between neighbouring points and sections, wrapping round when the
 * sections are closed.
 */
using System;
using System.Collections.Generic;

using Grasshopper.Kernel;

using Rhino.Geometry;

namespace QuickSet.Components;

public sealed class MeshLoftComponent : QuickSetComponent {

  public MeshLoftComponent() : base(
    "Mesh Loft",
    "MLoft",
    "Lofts a mesh through matching polylines, joining them vertex to vertex.",
    "QuickSet",
    "Mesh") {
  }

  public override Guid ComponentGuid { get; } = new Guid("4E71B8C2-0D93-4A56-B1F8-72C3A9E540D6");
  public override GH_Exposure Exposure => GH_Exposure.primary;
  protected override System.Drawing.Bitmap Icon => Icons.Load("MeshLoft");

  protected override void RegisterInputParams(GH_InputParamManager pManager) {
    pManager.AddCurveParameter("Polylines", "P", "Sections to loft through, in order. Polylines only, all with the same vertex count, and all open or all closed.", GH_ParamAccess.list);
  }

  protected override void RegisterOutputParams(GH_OutputParamManager pManager) {
    pManager.AddMeshParameter("Mesh", "M", "The lofted mesh.", GH_ParamAccess.item);
  }

  protected override void SolveQuickSetInstance(IGH_DataAccess DA) {
    var curves = new List<Curve>();
    if (!DA.GetDataList(0, curves)) {
      return;
    }

    if (curves.Count < 2) {
      AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Supply at least two polylines in each branch, in loft order.");
      return;
    }

    var line = new Polyline[curves.Count];
    var vertexCount = 0;
    var closed = false;
    for (var i = 0; i < curves.Count; i++) {
      var curve = curves[i];
      if (curve is null || !curve.IsValid || !curve.TryGetPolyline(out line[i])) {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Only polylines are accepted. Smooth curves must be converted to polylines first.");
        return;
      }

      // A closed line repeats its first point at the end, which is not a point of its own.
      var isClosed = line[i].IsClosed;
      var count = line[i].Count - (isClosed ? 1 : 0);
      if (i == 0) {
        closed = isClosed;
        vertexCount = count;
      } else if (isClosed != closed || count != vertexCount) {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Polylines in a branch must have matching vertex counts and must be either all open or all closed.");
        return;
      }
    }

    // Closed sections get one more quad per band, from the last point back to the first, so four
    // distinct points give four columns when closed and three when open.
    var columns = vertexCount - (closed ? 0 : 1);
    var mesh = new Mesh();
    // Double precision vertices keep the polyline coordinates without narrowing them to float.
    mesh.Vertices.UseDoublePrecisionVertices = true;
    mesh.Vertices.Capacity = vertexCount * line.Length;
    mesh.Faces.Capacity = columns * (line.Length - 1);

    for (var loop = 0; loop < line.Length; loop++) {
      for (var point = 0; point < vertexCount; point++) {
        mesh.Vertices.Add(line[loop][point]);
      }
    }

    for (var loop = 0; loop < line.Length - 1; loop++) {
      for (var point = 0; point < columns; point++) {
        // The modulo only wraps for closed sections; open ones stop one point early, so next never
        // returns to 0.
        var next = (point + 1) % vertexCount;
        var row = loop * vertexCount;
        var lower = row + vertexCount;
        // Each quad runs along this section and back along the next. Three closed squares give 12
        // vertices and two bands of 4, so 8 quads.
        mesh.Faces.AddFace(row + point, row + next, lower + next, lower + point);
      }
    }

    // An invalid result is disposed, and the output stays empty.
    if (!mesh.IsValid) {
      mesh.Dispose();
      AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "The loft produced invalid faces. Check for coincident sections or collapsed segments.");
      return;
    }

    mesh.Normals.ComputeNormals();
    DA.SetData(0, mesh);
  }
}
