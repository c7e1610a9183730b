// Stand-in for RhinoCommon's GeometryBase (runtime stream's copy of the owner's members, until the mesh stream's file is in main).
namespace Rhino.Geometry
{
    public abstract partial class GeometryBase
    {
        public virtual bool Transform(Transform xform) => false;
        public virtual GeometryBase Duplicate() => (GeometryBase)MemberwiseClone();
    }
}
