// Stand-in for Rhino.Display conduits, pipelines and views: a redraw runs one draw pass through the enabled conduits
// (bounding box, then the registered render-mesh providers' meshes, then the draw events) with a pipeline that
// records each thing it was asked to draw, so a preview can be read back. Nothing is painted.
using System.Drawing;
using Rhino.Geometry;
using Rhino.Render.CustomRenderMeshes;

namespace Rhino.Display
{
    public abstract partial class DisplayConduit
    {
        private static readonly List<DisplayConduit> Active = new List<DisplayConduit>();
        private bool _enabled;

        public bool Enabled
        {
            get => _enabled;
            set
            {
                if (value == _enabled) return;
                _enabled = value;
                lock (Active) { if (value) Active.Add(this); else Active.Remove(this); }
                OnEnable(value);
            }
        }

        protected virtual void OnEnable(bool enable) { }
        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }

        internal static void CalculateBoundingBoxes(CalculateBoundingBoxEventArgs e)
        {
            DisplayConduit[] conduits;
            lock (Active) conduits = Active.ToArray();
            foreach (var conduit in conduits) conduit.CalculateBoundingBox(e);
        }
    }

    public partial class DrawEventArgs : EventArgs
    {
        public DrawEventArgs(RhinoDoc document, RhinoViewport viewport, DisplayPipeline display) { RhinoDoc = document; Viewport = viewport; Display = display; }
        public RhinoDoc RhinoDoc { get; }
        public RhinoViewport Viewport { get; }
        public DisplayPipeline Display { get; }
    }

    public partial class CalculateBoundingBoxEventArgs : DrawEventArgs
    {
        public CalculateBoundingBoxEventArgs(DrawEventArgs pass) : base(pass.RhinoDoc, pass.Viewport, pass.Display) { }
        /// <summary>The union of the boxes the conduits asked the view to include.</summary>
        public BoundingBox BoundingBox { get; private set; } = BoundingBox.Empty;
        public void IncludeBoundingBox(BoundingBox box) => BoundingBox = BoundingBox.Union(BoundingBox, box);
    }

    public partial class DisplayPipelineAttributes
    {
        public string EnglishName { get; set; } = "Rendered";
        public bool ShadingEnabled { get; set; } = true;
        public bool UseAssignedObjectMaterial { get; set; } = true;
    }

    /// <summary>One thing a pipeline was asked to draw: its kind (the draw method's name without "Draw"), the geometry, and its colour or material.</summary>
    public sealed record DrawnItem(string Kind, object Geometry, Color Color, object Material);

    public partial class DisplayPipeline
    {
        private readonly List<DrawnItem> _drawn = new List<DrawnItem>();
        public DisplayPipeline(DisplayPipelineAttributes attributes) { DisplayPipelineAttributes = attributes; }

        public static event EventHandler<DrawEventArgs> PreDrawTransparentObjects;

        public DisplayPipelineAttributes DisplayPipelineAttributes { get; }
        /// <summary>Everything drawn in this pass, in order.</summary>
        public IReadOnlyList<DrawnItem> Drawn => _drawn;

        public void DrawCurve(Curve curve, Color color) => _drawn.Add(new DrawnItem("Curve", curve, color, null));
        public void DrawPoint(Point3d point, Color color) => _drawn.Add(new DrawnItem("Point", point, color, null));
        public void DrawPointCloud(PointCloud cloud, float size, Color color) => _drawn.Add(new DrawnItem("PointCloud", cloud, color, null));
        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) => _drawn.Add(new DrawnItem("MeshShaded", mesh, material?.Diffuse ?? Color.Empty, material));
        public void DrawSubDShaded(SubD subd, DisplayMaterial material) => _drawn.Add(new DrawnItem("SubDShaded", subd, material?.Diffuse ?? Color.Empty, material));
        public void DrawBrepShaded(Brep brep, DisplayMaterial material) => _drawn.Add(new DrawnItem("BrepShaded", brep, material?.Diffuse ?? Color.Empty, material));
        internal void DrawRenderMesh(Mesh mesh, Color color, object material) => _drawn.Add(new DrawnItem("RenderMesh", mesh, color, material));

        internal static void RaisePreDrawTransparentObjects(DrawEventArgs e) => PreDrawTransparentObjects?.Invoke(e.Display, e);
    }

    public partial class RhinoViewport
    {
        public string Name { get; set; } = "Perspective";
        public Point3d CameraLocation { get; set; }
        public Vector3d CameraDirection { get; set; }
    }

    public partial class RhinoView
    {
        internal RhinoView(RhinoDoc document) { Document = document; }
        public RhinoDoc Document { get; }
        public RhinoViewport ActiveViewport { get; } = new RhinoViewport();
        public DisplayPipelineAttributes DisplayMode { get; set; } = new DisplayPipelineAttributes();
        /// <summary>The pipeline of the last draw pass, with what it drew.</summary>
        public DisplayPipeline DisplayPipeline { get; private set; }
        /// <summary>What the conduits included in the last pass.</summary>
        public BoundingBox ConduitBoundingBox { get; private set; } = BoundingBox.Empty;

        public void Redraw()
        {
            var pipeline = new DisplayPipeline(DisplayMode);
            var pass = new DrawEventArgs(Document, ActiveViewport, pipeline);
            var box = new CalculateBoundingBoxEventArgs(pass);
            DisplayConduit.CalculateBoundingBoxes(box);
            RenderMeshProvider.DrawRegistered(pass);
            DisplayPipeline.RaisePreDrawTransparentObjects(pass);
            ConduitBoundingBox = box.BoundingBox;
            DisplayPipeline = pipeline;
        }
    }
}
