// Stand-in for Eto.Forms controls, windows, layouts, mouse and cursors: keeps the state and raises the events the
// code listens to; the host raises the mouse events; nothing is painted.
using Eto.Drawing;

namespace Eto.Forms
{
    public partial class Control : IDisposable
    {
        private Size _size;
        public Size Size
        {
            get => _size;
            set { if (value.Width == _size.Width && value.Height == _size.Height) return; _size = value; SizeChanged?.Invoke(this, EventArgs.Empty); }
        }
        public int Width { get => Size.Width; set => Size = new Size(value, Size.Height); }
        public int Height { get => Size.Height; set => Size = new Size(Size.Width, value); }
        public Color BackgroundColor { get; set; }
        public Cursor Cursor { get; set; }
        public bool Visible { get; set; } = true;
        public bool IsDisposed { get; private set; }
        public Control Parent { get; internal set; }
        public bool HasCapture { get; private set; }
        public Window ParentWindow => this as Window ?? Parent?.ParentWindow;

        public event EventHandler<EventArgs> SizeChanged;
        public event EventHandler<MouseEventArgs> MouseDown;
        public event EventHandler<MouseEventArgs> MouseMove;
        public event EventHandler<MouseEventArgs> MouseUp;

        /// <summary>Control coordinates to screen coordinates: offset by the window's location (no layout engine).</summary>
        public PointF PointToScreen(PointF point)
        {
            var window = ParentWindow;
            return window == null ? point : new PointF(point.X + window.Location.X, point.Y + window.Location.Y);
        }

        /// <summary>
        /// Only sets HasCapture here; in Eto, capturing also routes the mouse events to this
        /// control until the capture is released.
        /// </summary>
        public void CaptureMouse() => HasCapture = true;
        public void ReleaseMouseCapture() => HasCapture = false;

        /// <summary>Asks for a repaint; nothing is painted here.</summary>
        public virtual void Invalidate() { }

        public void Dispose() { Dispose(true); }
        protected virtual void Dispose(bool disposing) { IsDisposed = true; }

        internal void Adopt(Control child) { if (child != null) child.Parent = this; }
    }

    public partial class Panel : Control
    {
        private Control _content;
        public Control Content { get => _content; set { _content = value; Adopt(value); } }
    }

    public partial class Drawable : Control
    {
        /// <summary>
        /// Nothing in this stub raises Paint, since Invalidate draws nothing; Eto raises it
        /// whenever the control is redrawn.
        /// </summary>
        public event EventHandler<PaintEventArgs> Paint;
    }

    public partial class PaintEventArgs : EventArgs
    {
        public PaintEventArgs(Graphics graphics, RectangleF clipRectangle) { Graphics = graphics; ClipRectangle = clipRectangle; }
        public Graphics Graphics { get; }
        public RectangleF ClipRectangle { get; }
    }

    public enum WindowStyle { Default, None }
    public enum WindowState { Normal, Maximized, Minimized }

    public partial class Window : Panel
    {
        private bool _closed;
        public string Title { get; set; }
        public Point Location { get; set; }
        public Size ClientSize { get => Size; set => Size = value; }
        public Size MinimumSize { get; set; }
        public Rectangle Bounds
        {
            get => new Rectangle(Location, Size);
            set { Location = value.Location; Size = new Size(Math.Max(MinimumSize.Width, value.Width), Math.Max(MinimumSize.Height, value.Height)); }
        }
        public WindowStyle WindowStyle { get; set; }
        public WindowState WindowState { get; set; }
        public bool Resizable { get; set; }
        public bool Topmost { get; set; }
        public event EventHandler<EventArgs> Closed;

        /// <summary>Brings the window to the front of the application's open windows.</summary>
        public void BringToFront()
        {
            var windows = Application.Instance.OpenWindows;
            if (windows.Remove(this)) windows.Add(this);
        }

        /// <summary>
        /// Eto first raises a cancellable Closing event; here the window is simply hidden, dropped
        /// from OpenWindows and Closed is raised.
        /// </summary>
        public void Close()
        {
            if (_closed) return;
            _closed = true;
            Visible = false;
            Application.Instance.OpenWindows.Remove(this);
            Closed?.Invoke(this, EventArgs.Empty);
        }
    }

    public partial class Form : Window
    {
        public void Show()
        {
            Visible = true;
            var windows = Application.Instance.OpenWindows;
            if (!windows.Contains(this)) windows.Add(this);
        }
    }

    public partial class TableCell
    {
        public TableCell(Control control, bool scaleWidth = false) { Control = control; ScaleWidth = scaleWidth; }
        public Control Control { get; set; }
        public bool ScaleWidth { get; set; }
        public static implicit operator TableCell(Control control) => new TableCell(control);
    }

    public partial class TableRow
    {
        public TableRow(params TableCell[] cells) { Cells.AddRange(cells); }
        public List<TableCell> Cells { get; } = new List<TableCell>();
        public bool ScaleHeight { get; set; }
    }

    public partial class TableLayout : Control
    {
        public TableLayout() { Rows = new RowCollection(this); }
        public RowCollection Rows { get; }

        public sealed class RowCollection : System.Collections.ObjectModel.Collection<TableRow>
        {
            private readonly TableLayout _owner;
            internal RowCollection(TableLayout owner) { _owner = owner; }
            protected override void InsertItem(int index, TableRow row)
            {
                base.InsertItem(index, row);
                foreach (var cell in row.Cells) _owner.Adopt(cell.Control);
            }
        }
    }

    [Flags]
    public enum MouseButtons { None = 0, Primary = 1, Alternate = 2, Middle = 4 }

    public partial class MouseEventArgs : EventArgs
    {
        public MouseEventArgs(MouseButtons buttons, PointF location) { Buttons = buttons; Location = location; }
        public MouseButtons Buttons { get; }
        public PointF Location { get; }
        public bool Handled { get; set; }
    }

    public enum CursorType { Default, Move, Pointer, SizeTop, SizeLeft, SizeTopLeft, SizeTopRight }

    public partial class Cursor
    {
        public Cursor(CursorType type) { Type = type; }
        public CursorType Type { get; }
    }

    /// <summary>The application: its open windows, and one pass of its loop that fires the timers that are due.</summary>
    public partial class Application
    {
        public static Application Instance { get; } = new Application();
        internal List<Window> OpenWindows { get; } = new List<Window>();
        public IEnumerable<Window> Windows => OpenWindows.ToArray();

        /// <summary>The host calls this from its loop.</summary>
        public void RunIteration() => UITimer.FireDue(DateTime.UtcNow);
    }

    public partial class UITimer : IDisposable
    {
        private static readonly List<UITimer> Running = new List<UITimer>();
        private DateTime _due;
        /// <summary>Seconds between two firings.</summary>
        public double Interval { get; set; } = 1;
        public bool Started { get; private set; }
        public event EventHandler<EventArgs> Elapsed;

        public void Start()
        {
            _due = DateTime.UtcNow.AddSeconds(Interval);
            Started = true;
            lock (Running) if (!Running.Contains(this)) Running.Add(this);
        }

        public void Stop()
        {
            Started = false;
            lock (Running) Running.Remove(this);
        }

        public void Dispose() => Stop();

        internal static void FireDue(DateTime now)
        {
            UITimer[] due;
            lock (Running) due = Running.Where(t => t._due <= now).ToArray();
            foreach (var timer in due)
            {
                timer._due = now.AddSeconds(timer.Interval);
                timer.Elapsed?.Invoke(timer, EventArgs.Empty);
            }
        }
    }
}
