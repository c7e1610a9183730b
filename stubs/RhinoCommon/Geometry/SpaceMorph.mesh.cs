// Stand-in for RhinoCommon's SpaceMorph (mesh stream's copy of the members it calls, until the surface stream's file is in main):
// Morph moves the geometry's points through MorphPoint (mesh vertices here).
namespace Rhino.Geometry
{
    public abstract partial class SpaceMorph
    {
        public abstract Point3d MorphPoint(Point3d point);
        public bool Morph(GeometryBase geometry)
        {
            if (geometry is not Mesh mesh) return false;
            for (int i = 0; i < mesh.Vertices.Count; i++) mesh.Vertices.SetVertex(i, MorphPoint(mesh.Vertices.Point3dAt(i)));
            return true;
        }
    }
}
