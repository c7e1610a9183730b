// Stand-in for Rhino.DocObjects.ViewportInfo (a viewport's camera, as render-mesh providers are asked with it) and InstanceObject.
namespace Rhino.DocObjects
{
    public partial class ViewportInfo
    {
        public ViewportInfo(Display.RhinoViewport viewport) { CameraLocation = viewport.CameraLocation; CameraDirection = viewport.CameraDirection; }
        public Geometry.Point3d CameraLocation { get; }
        public Geometry.Vector3d CameraDirection { get; }
    }

    public partial class InstanceObject { }
}
