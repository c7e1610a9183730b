// Stand-in for Grasshopper.Kernel.Components.GH_CustomPreviewComponent: gathers each geometry item with its material as a
// display item (what the preview would draw); draws nothing itself.
using System.Drawing;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Display;

namespace Grasshopper.Kernel.Components
{
    public partial class GH_CustomPreviewItem
    {
        public IGH_GeometricGoo Geometry { get; set; }
        public DisplayMaterial Shader { get; set; }
        public Color Colour => Shader?.Diffuse ?? Color.Empty;
    }

    public partial class GH_CustomPreviewComponent : GH_Component
    {
        public GH_CustomPreviewComponent() : base("Custom Preview", "Preview", "Allows for customized geometry previews", "Display", "Preview") { }
        public override Guid ComponentGuid => new Guid("537b0419-bbc2-4ff4-bf08-afe526367b2c");
        public List<GH_CustomPreviewItem> DisplayItems { get; } = new List<GH_CustomPreviewItem>();

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGeometryParameter("Geometry", "G", "Geometry to preview", GH_ParamAccess.item);
            pManager.AddParameter(new Param_OGLShader(), "Material", "M", "The material override", GH_ParamAccess.item);
        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager) { }

        public override void ClearData() { base.ClearData(); DisplayItems.Clear(); }
        protected override void BeforeSolveInstance() => DisplayItems.Clear();
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            IGH_GeometricGoo geometry = null;
            GH_Material material = null;
            if (!DA.GetData(0, ref geometry) || geometry is null) return;
            DA.GetData(1, ref material);
            DisplayItems.Add(new GH_CustomPreviewItem { Geometry = geometry, Shader = material?.Value ?? new DisplayMaterial(Color.FromArgb(150, 0, 0)) });
        }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    /// <summary>Material (shader) parameter; a colour wired in becomes a plain material of that colour.</summary>
    public partial class Param_OGLShader : GH_PersistentParam<GH_Material>
    {
        public Param_OGLShader() : base("Material", "Material", "Mat", "Contains a collection of Display Materials") { }
    }
}

namespace Grasshopper.Kernel.Types
{
    public partial class GH_Material
    {
        public override bool CastFrom(object source)
        {
            while (source is IGH_Goo goo && !(source is GH_Material)) { var inner = goo.ScriptVariable(); if (ReferenceEquals(inner, source)) break; source = inner; }
            if (source is Color colour) { Value = new Rhino.Display.DisplayMaterial(colour) { Transparency = 1 - colour.A / 255.0 }; return true; }
            return base.CastFrom(source);
        }
    }
}
