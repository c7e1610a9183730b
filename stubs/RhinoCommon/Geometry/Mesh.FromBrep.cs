// Stand-in for RhinoCommon's Mesh creation from breps, extrusions, SubDs and closed polylines: each brep face is sampled on a grid of its spans
// (no trimming, seams left unwelded), a SubD gives its control cage, a closed polyline is triangulated by ear clipping in its best-fit plane.
namespace Rhino.Geometry
{
    public partial class Mesh
    {
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
        {
            if (brep is null || brep.faces.Count == 0) return null;
            var mp = meshingParameters ?? MeshingParameters.Default;
            return brep.faces.Select(f => FromFace(f, mp)).ToArray();
        }

        public static Mesh CreateFromExtrusion(Extrusion extrusion, MeshingParameters meshingParameters)
        {
            var faces = CreateFromBrep(extrusion?.ToBrep(), meshingParameters);
            if (faces is null) return null;
            var mesh = new Mesh();
            foreach (var f in faces) mesh.Append(f);
            return mesh;
        }

        /// <summary>
        /// The displayDensity argument is ignored in this stub, which returns a copy of the control
        /// cage with no subdivision, whereas RhinoCommon subdivides the SubD to that density before
        /// meshing.
        /// </summary>
        public static Mesh CreateFromSubD(SubD subd, int displayDensity) => subd?.cage?.DuplicateMesh();

        private static Mesh FromFace(BrepFace face, MeshingParameters mp)
        {
            bool planar = face.TryGetPlane(out _);
            List<double> Params(int dir)
            {
                var spans = face.GetSpanVector(dir);
                int n = mp.Divisions((dir == 0 ? face.surface.orderU : face.surface.orderV) - 1, planar);
                var t = new List<double> { spans[0] };
                for (int i = 0; i + 1 < spans.Length; i++)
                    for (int k = 1; k <= n; k++) t.Add(spans[i] + (spans[i + 1] - spans[i]) * k / n);
                return t;
            }
            var us = Params(0);
            var vs = Params(1);
            var mesh = new Mesh();
            foreach (var v in vs) foreach (var u in us) mesh.Vertices.Add(face.PointAt(u, v));
            int row = us.Count;
            for (int j = 0; j + 1 < vs.Count; j++)
                for (int i = 0; i + 1 < us.Count; i++)
                {
                    int a = j * row + i, b = a + 1, c = a + row + 1, d = a + row;
                    if (face.OrientationIsReversed) mesh.Faces.AddFace(a, d, c, b);
                    else mesh.Faces.AddFace(a, b, c, d);
                }
            mesh.Normals.ComputeNormals();
            return mesh;
        }

        /// <summary>The closed polyline's interior as triangles, wound the way the polyline runs.</summary>
        public static Mesh CreateFromClosedPolyline(Polyline polyline)
        {
            if (polyline is null || polyline.Count < 4 || polyline[0].DistanceTo(polyline[polyline.Count - 1]) > 1e-12 * Math.Max(1, polyline[0].DistanceTo(Point3d.Origin))) return null;
            int n = polyline.Count - 1;
            var pts = Enumerable.Range(0, n).Select(i => polyline[i]).ToArray();
            var normal = new Vector3d(0, 0, 0);
            for (int i = 0; i < n; i++)
            {
                Point3d a = pts[i], b = pts[(i + 1) % n];
                normal += new Vector3d((a.Y - b.Y) * (a.Z + b.Z), (a.Z - b.Z) * (a.X + b.X), (a.X - b.X) * (a.Y + b.Y));
            }
            if (!normal.Unitize()) return null;
            var x = NurbsMath.Perpendicular(normal);
            var y = Vector3d.CrossProduct(normal, x);
            var flat = pts.Select(p => (X: Vector3d.Multiply(p - pts[0], x), Y: Vector3d.Multiply(p - pts[0], y))).ToArray();
            double Cross((double X, double Y) o, (double X, double Y) a, (double X, double Y) b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
            var mesh = new Mesh();
            foreach (var p in pts) mesh.Vertices.Add(p);
            var left = Enumerable.Range(0, n).ToList();
            int guard = 0;
            while (left.Count > 3 && guard++ < 10 * n * n)
            {
                bool cut = false;
                for (int i = 0; i < left.Count && !cut; i++)
                {
                    int ia = left[(i + left.Count - 1) % left.Count], ib = left[i], ic = left[(i + 1) % left.Count];
                    if (Cross(flat[ia], flat[ib], flat[ic]) <= 0) continue;
                    bool inside = left.Any(k => k != ia && k != ib && k != ic && Cross(flat[ia], flat[ib], flat[k]) >= 0 && Cross(flat[ib], flat[ic], flat[k]) >= 0 && Cross(flat[ic], flat[ia], flat[k]) >= 0);
                    if (inside) continue;
                    mesh.Faces.AddFace(ia, ib, ic);
                    left.RemoveAt(i);
                    cut = true;
                }
                if (!cut) break;
            }
            if (left.Count == 3) mesh.Faces.AddFace(left[0], left[1], left[2]);
            return mesh.Faces.Count == 0 ? null : mesh;
        }
    }
}
