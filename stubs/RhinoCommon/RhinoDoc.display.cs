// Stand-in for RhinoDoc's render materials and render-mesh quality (display stream's part of the document).
using Rhino.Geometry;

namespace Rhino
{
    public partial class RhinoDoc
    {
        private Render.RenderMaterialTable _renderMaterials;
        public Render.RenderMaterialTable RenderMaterials => _renderMaterials ??= new Render.RenderMaterialTable(this);

        /// <summary>The document's render-mesh quality setting.</summary>
        public MeshingParameterStyle MeshingParameterStyle { get; set; } = MeshingParameterStyle.Fast;

        public MeshingParameters GetMeshingParameters(MeshingParameterStyle style) => style switch
        {
            MeshingParameterStyle.Fast => MeshingParameters.FastRenderMesh,
            MeshingParameterStyle.Quality => MeshingParameters.QualityRenderMesh,
            _ => MeshingParameters.Default,
        };
    }
}
