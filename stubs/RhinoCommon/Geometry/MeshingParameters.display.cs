// Stand-in for MeshingParameters' disposal (display stream's part): it holds no native memory, so there is nothing to free.
namespace Rhino.Geometry
{
    public partial class MeshingParameters : IDisposable
    {
        public void Dispose() { }
    }
}
