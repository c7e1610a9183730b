// Stand-in for Grasshopper's GH_Curve cast from a polyline (surface stream's copy until the owner's is in main): a Polyline is kept as a PolylineCurve, as Grasshopper's curve parameter does.
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    public partial class GH_Curve
    {
        public override bool CastFrom(object source)
        {
            if (source is not Polyline polyline) return base.CastFrom(source);
            Value = new PolylineCurve(polyline);
            return true;
        }
    }
}
