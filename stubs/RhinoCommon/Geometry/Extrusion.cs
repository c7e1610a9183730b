// Stand-in for RhinoCommon's Extrusion and SubD. An extrusion is the NURBS surface of its profile moved along a straight path (no caps);
// a SubD keeps its control cage as a mesh and is meshed as that cage (no limit surface).
namespace Rhino.Geometry
{
    public partial class Extrusion
    {
        internal NurbsSurface surface;
        internal Extrusion(NurbsSurface surface) { this.surface = surface; }
        internal override NurbsSurface Shape => surface;
        public override GeometryBase Duplicate() => new Extrusion(surface.Copy());
        public Brep ToBrep() => Brep.CreateFromSurface(this);
        public Brep ToBrep(bool splitKinkyFaces) => ToBrep();
    }

    public partial class SubD
    {
        internal Mesh cage;
        internal SubD(Mesh cage) { this.cage = cage; }
    }
}
