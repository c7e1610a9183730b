// Stand-in for Grasshopper's preview arguments: the viewport, pipeline, material and meshing a shaded preview draws with.
using Rhino.Display;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public partial class GH_PreviewMeshArgs
    {
        public GH_PreviewMeshArgs(RhinoViewport viewport, DisplayPipeline pipeline, DisplayMaterial material, MeshingParameters meshingParameters)
        { Viewport = viewport; Pipeline = pipeline; Material = material; MeshingParameters = meshingParameters; }
        public RhinoViewport Viewport { get; }
        public DisplayPipeline Pipeline { get; }
        public DisplayMaterial Material { get; }
        public MeshingParameters MeshingParameters { get; }
    }
}
