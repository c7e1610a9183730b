// Stand-in for GH_Document's preview quality (display stream's part): the document previews with Rhino's default meshing.
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public partial class GH_Document
    {
        public MeshingParameters PreviewCurrentMeshParameters() => MeshingParameters.Default;
    }
}
