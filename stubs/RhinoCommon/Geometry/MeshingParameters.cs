// Stand-in for RhinoCommon's MeshingParameters: a density in [0,1] that sets how finely each face is sampled on its grid, and whether planar faces stay one quad per span; no native memory to free.
namespace Rhino.Geometry
{
    public partial class MeshingParameters : IDisposable
    {
        public MeshingParameters() { }
        public MeshingParameters(double density) { Density = Math.Max(0, Math.Min(1, density)); }
        public double Density { get; set; } = 0.5;
        public bool SimplePlanes { get; set; } = true;
        public static MeshingParameters Default => new MeshingParameters(0.5);
        public static MeshingParameters FastRenderMesh => new MeshingParameters(0);
        public static MeshingParameters QualityRenderMesh => new MeshingParameters(1) { SimplePlanes = false };
        public void Dispose() { }

        /// <summary>Grid divisions of one span of the given degree.</summary>
        internal int Divisions(int degree, bool planar) => degree <= 1 || (planar && SimplePlanes) ? 1 : 2 + (int)Math.Round(10 * Density);
    }
}
