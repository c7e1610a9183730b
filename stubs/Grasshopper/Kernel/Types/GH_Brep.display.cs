// Stand-in for Grasshopper's shaded preview of geometry goo (display stream's part): preview arguments, and a brep
// goo handing its brep to the pipeline shaded (recorded, nothing painted).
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

namespace Grasshopper.Kernel.Types
{
    public partial class GH_Brep
    {
        public void DrawViewportMeshes(GH_PreviewMeshArgs args)
        {
            if (Value != null) args.Pipeline.DrawBrepShaded(Value, args.Material);
        }
    }
}
