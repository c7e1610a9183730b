// Stand-in for RhinoCommon's SpaceMorph: Morph applies MorphPoint to points, to curve and surface (brep face and edge) control points and to mesh vertices; no refinement.
namespace Rhino.Geometry
{
    public abstract partial class SpaceMorph
    {
        /// <summary>
        /// Morph never reads Tolerance, QuickPreview or PreserveStructure, so setting them changes
        /// nothing in this stub, whereas RhinoCommon uses them to decide how geometry is deformed.
        /// </summary>
        public double Tolerance { get; set; }
        public bool QuickPreview { get; set; }
        public bool PreserveStructure { get; set; }
        public abstract Point3d MorphPoint(Point3d point);

        public static bool IsMorphable(GeometryBase geometry) => geometry is Point or PointCloud or Curve or Surface or Brep or Mesh;

        public bool Morph(GeometryBase geometry)
        {
            switch (geometry)
            {
                case Point point:
                    point.Location = MorphPoint(point.Location);
                    return true;
                case PointCloud cloud:
                    for (int i = 0; i < cloud.Count; i++) cloud[i] = MorphPoint(cloud[i]);
                    return true;
                case Curve curve:
                    Morph(curve.Shape.cv);
                    return true;
                case Brep brep:
                    foreach (var face in brep.faces) Morph(face.surface.cv);
                    foreach (var edge in brep.edges) Morph(edge.curve.cv);
                    return true;
                case Surface surface:
                    Morph(surface.Shape.cv);
                    return true;
                case Mesh mesh:
                    for (int i = 0; i < mesh.Vertices.Count; i++) mesh.Vertices.SetVertex(i, MorphPoint(mesh.Vertices.Point3dAt(i)));
                    return true;
                default:
                    return false;
            }
        }

        private void Morph(Point3d[] points) { for (int i = 0; i < points.Length; i++) points[i] = MorphPoint(points[i]); }
        private void Morph(Point3d[,] points) { for (int i = 0; i < points.GetLength(0); i++) for (int j = 0; j < points.GetLength(1); j++) points[i, j] = MorphPoint(points[i, j]); }
    }
}
