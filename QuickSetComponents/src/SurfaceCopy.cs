/*
 * Returns a separate Surface copy of the input. A Brep face yields a duplicate of its untrimmed
 * underlying surface, and anything that cannot be duplicated is converted to NURBS.
 */
using Rhino.Geometry;

namespace QuickSet.Components;

internal static class SurfaceCopy
{
    public static Surface? Of(Surface? surface)
    {
        switch (surface)
        {
            case null:
                return null;
            case BrepFace face:
                return face.UnderlyingSurface()?.Duplicate() as Surface ?? face.ToNurbsSurface();
            default:
                return surface.Duplicate() as Surface ?? surface.ToNurbsSurface();
        }
    }
}
