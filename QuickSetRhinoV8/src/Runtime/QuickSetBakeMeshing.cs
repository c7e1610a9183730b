/*
 * Turns a bake quality name into Rhino meshing parameters.
 */
using Rhino.Geometry;

namespace QuickSet.Runtime
{
    internal static class QuickSetBakeMeshing
    {
        internal static string Normalize(string? quality)
        {
            // Null or any unknown name becomes "default".
            return quality is "fast" or "medium" or "fine" ? quality! : "default";
        }

        internal static MeshingParameters? Create(string quality)
        {
            // "default" yields null instead of parameters.
            return Normalize(quality) switch
            {
                "fast" => MeshingParameters.FastRenderMesh,
                "medium" => new MeshingParameters(0.5) { SimplePlanes = false },
                "fine" => MeshingParameters.QualityRenderMesh,
                _ => null,
            };
        }
    }
}
