// Stand-in for RhinoCommon's Rectangle3d curve conversion: the closed degree-1 NURBS curve through its corners.
namespace Rhino.Geometry
{
    public partial struct Rectangle3d
    {
        public NurbsCurve ToNurbsCurve() => NurbsCurve.ThroughPoints(new[] { Corner(0), Corner(1), Corner(2), Corner(3), Corner(0) }, 0, 1);
    }
}
