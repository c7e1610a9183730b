// Stand-in for Rhino.DocObjects.ObjectType: the kinds of Rhino objects the project names (flags, as in Rhino).
namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint
    {
        None = 0,
        Point = 1,
        PointSet = 2,
        Curve = 4,
        Surface = 8,
        Brep = 0x10,
        Mesh = 0x20,
        Light = 0x100,
        Annotation = 0x200,
        InstanceReference = 0x1000,
        Extrusion = 0x40000000,
        SubD = 0x40000,
        PolysrfFilter = 0x200000,
        AnyObject = 0xFFFFFFFF
    }
}
