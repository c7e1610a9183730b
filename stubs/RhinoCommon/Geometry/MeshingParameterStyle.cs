// Stand-in for Rhino.Geometry.MeshingParameterStyle: the document's render-mesh quality settings.
namespace Rhino.Geometry
{
    /// <summary>
    /// Rhino also has Custom and PrevCustom.
    /// </summary>
    public enum MeshingParameterStyle { None = 0, Fast = 1, Quality = 2 }
}
