// Stand-in for MeshingParameters' disposal (panel stream's part): there is no native memory to free.
namespace Rhino.Geometry
{
    public partial class MeshingParameters : IDisposable
    {
        public void Dispose() { }
    }
}
