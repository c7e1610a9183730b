// Stand-in for Eto.Drawing's colours, sizes, points, rectangles, pens and fonts: plain values, nothing is drawn.
namespace Eto.Drawing
{
    public partial struct Color
    {
        public Color(float red, float green, float blue, float alpha = 1f) { R = red; G = green; B = blue; A = alpha; }
        public float R { get; set; }
        public float G { get; set; }
        public float B { get; set; }
        public float A { get; set; }
        public static Color FromArgb(int red, int green, int blue, int alpha = 255) => new Color(red / 255f, green / 255f, blue / 255f, alpha / 255f);
        public override string ToString() => $"#{(int)Math.Round(A * 255):X2}{(int)Math.Round(R * 255):X2}{(int)Math.Round(G * 255):X2}{(int)Math.Round(B * 255):X2}";
    }

    public static partial class Colors
    {
        public static Color White => new Color(1f, 1f, 1f);
    }

    public partial struct Size
    {
        public Size(int width, int height) { Width = width; Height = height; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public partial struct Point
    {
        public Point(int x, int y) { X = x; Y = y; }
        public int X { get; set; }
        public int Y { get; set; }
    }

    public partial struct PointF
    {
        public PointF(float x, float y) { X = x; Y = y; }
        public float X { get; set; }
        public float Y { get; set; }
    }

    public partial struct Rectangle
    {
        public Rectangle(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; }
        public Rectangle(Point location, Size size) : this(location.X, location.Y, size.Width, size.Height) { }
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int Right => X + Width;
        public int Bottom => Y + Height;
        public Point Location => new Point(X, Y);
        public Size Size => new Size(Width, Height);
    }

    public partial struct RectangleF
    {
        public RectangleF(float x, float y, float width, float height) { X = x; Y = y; Width = width; Height = height; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
    }

    public partial class Pen : IDisposable
    {
        public Pen(Color color, float thickness = 1f) { Color = color; Thickness = thickness; }
        public Color Color { get; set; }
        public float Thickness { get; set; }
        /// <summary>
        /// This stub's Dispose has an empty body, unlike Eto, where disposing a Pen releases its
        /// platform pen.
        /// </summary>
        public void Dispose() { }
    }

    public partial class Font
    {
        public Font(string family, float size) { Family = family; Size = size; }
        public string Family { get; }
        public float Size { get; }
    }

    public static partial class SystemFonts
    {
        /// <summary>The system's default user-interface font (no font engine here: a family name and point size).</summary>
        public static Font Default(float? size = null) => new Font("sans-serif", size ?? 9f);
    }
}
