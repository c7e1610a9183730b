// Stand-in for RhinoCommon's Rhino.Geometry (see README): the geometry types and how they derive from one another.
// Each type's members live in its own file(s) beside this one.
namespace Rhino.Geometry
{
    public abstract partial class GeometryBase { }
    public partial class Point : GeometryBase { }
    public partial class PointCloud : GeometryBase { }
    public abstract partial class Curve : GeometryBase { }
    public partial class NurbsCurve : Curve { }
    public partial class PolylineCurve : Curve { }
    public partial class LineCurve : Curve { }
    public abstract partial class Surface : GeometryBase { }
    public partial class NurbsSurface : Surface { }
    public partial class Extrusion : Surface { }
    public partial class Brep : GeometryBase { }
    public partial class BrepFace : Surface { }
    public partial class BrepEdge : Curve { }
    public partial class BrepTrim : Curve { }
    public partial class BrepLoop { }
    public partial class Mesh : GeometryBase { }
    public partial class SubD : GeometryBase { }
    public partial class MeshingParameters { }
    public abstract partial class SpaceMorph { }
    public partial struct Point3d { }
    public partial struct Point3f { }
    public partial struct Point2d { }
    public partial struct Point2f { }
    public partial struct Vector3d { }
    public partial struct Vector3f { }
    public partial struct Vector2d { }
    public partial struct Plane { }
    public partial struct Transform { }
    public partial struct Interval { }
    public partial struct BoundingBox { }
    public partial struct Line { }
    public partial struct Box { }
    public partial struct Rectangle3d { }
    public partial struct MeshFace { }
    public partial class Polyline { }
}
