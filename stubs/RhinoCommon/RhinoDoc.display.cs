// Stand-in for RhinoDoc's render materials (display stream's part of the document).
namespace Rhino
{
    public partial class RhinoDoc
    {
        private Render.RenderMaterialTable _renderMaterials;
        public Render.RenderMaterialTable RenderMaterials => _renderMaterials ??= new Render.RenderMaterialTable(this);
    }
}
