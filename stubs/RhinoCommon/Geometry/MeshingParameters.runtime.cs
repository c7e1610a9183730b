// Stand-in for RhinoCommon's MeshingParameters (runtime stream's copy of what QuickSetBakeMeshing needs, until the surface stream's file is in main).
namespace Rhino.Geometry
{
    public partial class MeshingParameters
    {
        public MeshingParameters() { }
        public MeshingParameters(double density) { Density = Math.Max(0, Math.Min(1, density)); }
        public double Density { get; set; } = 0.5;
        public bool SimplePlanes { get; set; } = true;
        public static MeshingParameters FastRenderMesh => new MeshingParameters(0);
        public static MeshingParameters QualityRenderMesh => new MeshingParameters(1) { SimplePlanes = false };
    }
}
