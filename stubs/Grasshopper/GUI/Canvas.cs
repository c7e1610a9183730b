// Stand-in for Grasshopper's editor window and canvas (Grasshopper.GUI, Grasshopper.GUI.Canvas, Instances): the
// canvas keeps its document and viewport (where it looks and how far it is zoomed) and has the paint and click
// events; named views and Zoom Extents move the viewport with plain arithmetic. Nothing is painted.
using System.Drawing;
using System.Drawing.Drawing2D;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Grasshopper
{
    public static partial class Instances
    {
        public static GH_Canvas ActiveCanvas { get; set; }
        public static GH_DocumentEditor DocumentEditor { get; set; }

        /// <summary>Opens the editor window (created once, with its canvas) and shows it.</summary>
        public static void ShowDocumentEditor()
        {
            DocumentEditor ??= new GH_DocumentEditor();
            ActiveCanvas = DocumentEditor.Canvas;
            DocumentEditor.Show();
        }
    }
}

namespace Grasshopper.GUI
{
    /// <summary>The Grasshopper editor window.</summary>
    public partial class GH_DocumentEditor
    {
        public GH_Canvas Canvas { get; } = new GH_Canvas();
        public Eto.Forms.WindowState WindowState { get; set; }
        public bool Visible { get; private set; }
        public bool IsFront { get; private set; }
        public bool IsActive { get; private set; }

        public void Show() => Visible = true;
        public void BringToFront() => IsFront = true;
        public void Activate() => IsActive = true;

        /// <summary>The View menu's Zoom Extents: fits every object of the canvas document into the canvas.</summary>
        private void MnuZoomExtentsClick(object sender, EventArgs e)
        {
            var boxes = Canvas.Document?.Objects.Where(o => o.Attributes != null).Select(o => o.Attributes.Bounds).ToList();
            if (boxes == null || boxes.Count == 0) return;
            var all = boxes.Aggregate(RectangleF.Union);
            var screen = Canvas.Viewport.ScreenPort;
            Canvas.Viewport.MidPoint = new PointF(all.X + all.Width / 2f, all.Y + all.Height / 2f);
            Canvas.Viewport.Zoom = Math.Min(screen.Width / Math.Max(1f, all.Width), screen.Height / Math.Max(1f, all.Height));
            Canvas.Invalidate();
        }
    }

    public static partial class GH_GDI_Util
    {
        /// <summary>An outline around the rectangles, each grown by the padding (the corners are not rounded here).</summary>
        public static GraphicsPath Freeform_Blob(List<RectangleF> rectangles, int padding, double roundness)
        {
            var path = new GraphicsPath();
            foreach (var r in rectangles)
                path.AddRectangle(RectangleF.Inflate(r, padding, padding));
            return path;
        }
    }
}

namespace Grasshopper.GUI.Canvas
{
    public partial class GH_Canvas
    {
        public delegate void CanvasPostPaintOverlayEventHandler(GH_Canvas sender);
        public delegate void CanvasPaintEndEventHandler(GH_Canvas sender);
        public event CanvasPostPaintOverlayEventHandler CanvasPostPaintOverlay;
        public event CanvasPaintEndEventHandler CanvasPaintEnd;
        public event EventHandler Click;

        public GH_Document Document { get; set; }
        public GH_Viewport Viewport { get; } = new GH_Viewport();
        /// <summary>The surface of a paint pass; there is none, as nothing is painted.</summary>
        public Graphics Graphics => null;

        /// <summary>Asks for a repaint; nothing is painted here.</summary>
        public void Invalidate() { }
    }

    public partial class GH_Viewport
    {
        /// <summary>The canvas control's area on screen, in pixels.</summary>
        public Rectangle ScreenPort { get; set; } = new Rectangle(0, 0, 1200, 800);
        /// <summary>The canvas point at the centre of the screen.</summary>
        public PointF MidPoint { get; set; }
        public float Zoom { get; set; } = 1f;
        /// <summary>The part of the canvas on screen, in canvas coordinates.</summary>
        public RectangleF VisibleRegion
        {
            get
            {
                float width = ScreenPort.Width / Zoom, height = ScreenPort.Height / Zoom;
                return new RectangleF(MidPoint.X - width / 2f, MidPoint.Y - height / 2f, width, height);
            }
        }
    }

    public enum GH_NamedViewType { center }

    public partial class GH_NamedView
    {
        public GH_NamedView(string name, PointF point, float zoom, GH_NamedViewType type) { Name = name; Point = point; Zoom = zoom; Type = type; }
        public string Name { get; set; }
        public PointF Point { get; set; }
        public float Zoom { get; set; }
        public GH_NamedViewType Type { get; set; }

        /// <summary>Moves the canvas so the view's point is at its centre at the view's zoom (at once: no animation here).</summary>
        public void SetToViewport(GH_Canvas canvas, int milliseconds)
        {
            canvas.Viewport.MidPoint = Point;
            canvas.Viewport.Zoom = Zoom;
            canvas.Invalidate();
        }
    }
}
