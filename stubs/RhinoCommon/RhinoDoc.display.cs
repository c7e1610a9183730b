// Stand-in for RhinoDoc's views and render materials (display stream's part of the document).
namespace Rhino
{
    public partial class RhinoDoc
    {
        private Display.ViewTable _views;
        private Render.RenderMaterialTable _renderMaterials;
        public Display.ViewTable Views => _views ??= new Display.ViewTable(this);
        public Render.RenderMaterialTable RenderMaterials => _renderMaterials ??= new Render.RenderMaterialTable(this);
    }
}
