// Stand-in for Eto.Drawing.Graphics' shapes and text (display stream's part): rectangles and lines are set pixel by
// pixel on the target bitmap; there is no font engine, so text leaves the pixels as they are.
using SixLabors.ImageSharp.PixelFormats;

namespace Eto.Drawing
{
    public partial class Graphics
    {
        private void Plot(int x, int y, Color color)
        {
            var pixels = _target?.Pixels;
            if (pixels == null || x < 0 || y < 0 || x >= pixels.Width || y >= pixels.Height) return;
            pixels[x, y] = new Rgba32(color.R, color.G, color.B, color.A);
        }

        public void FillRectangle(Color color, float x, float y, float width, float height)
        {
            for (int py = (int)Math.Round(y); py < (int)Math.Round(y + height); py++)
                for (int px = (int)Math.Round(x); px < (int)Math.Round(x + width); px++)
                    Plot(px, py, color);
        }

        public void DrawLine(Pen pen, float startX, float startY, float endX, float endY)
        {
            int steps = (int)Math.Ceiling(Math.Max(Math.Abs(endX - startX), Math.Abs(endY - startY)));
            for (int i = 0; i <= steps; i++)
            {
                float t = steps == 0 ? 0 : (float)i / steps;
                Plot((int)Math.Round(startX + (endX - startX) * t), (int)Math.Round(startY + (endY - startY) * t), pen.Color);
            }
        }

        public void DrawText(Font font, Color color, float x, float y, string text) { }
    }
}
