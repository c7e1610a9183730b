// Stand-in for Eto.Drawing's images: Bitmap and Graphics hand on to SixLabors.ImageSharp for real decoding, drawing
// images scaled into a bitmap, and PNG/JPEG/BMP encoding. Rectangles and lines are set pixel by pixel on the target
// bitmap; there is no font engine, so text leaves the pixels as they are.
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Processing.Processors.Transforms;

namespace Eto.Drawing
{
    public enum PixelFormat { Format24bppRgb, Format32bppRgb, Format32bppRgba }
    public enum ImageFormat { Jpeg, Bitmap, Tiff, Png, Gif }
    public enum ImageInterpolation { Default, None, Low, Medium, High }

    public abstract partial class Image : IDisposable
    {
        internal Image<Rgba32> Pixels { get; set; }
        public int Width => Pixels?.Width ?? 0;
        public int Height => Pixels?.Height ?? 0;
        public void Dispose() { Pixels?.Dispose(); Pixels = null; }
    }

    public partial class Bitmap : Image
    {
        /// <summary>Reads a picture file (PNG, JPEG, BMP, GIF, WebP...).</summary>
        public Bitmap(string fileName) { Pixels = SixLabors.ImageSharp.Image.Load<Rgba32>(fileName); }
        public Bitmap(Stream stream) { Pixels = SixLabors.ImageSharp.Image.Load<Rgba32>(stream); }
        public Bitmap(byte[] bytes) { Pixels = SixLabors.ImageSharp.Image.Load<Rgba32>(bytes); }
        /// <summary>A blank (transparent) bitmap.</summary>
        public Bitmap(int width, int height, PixelFormat pixelFormat) { Pixels = new Image<Rgba32>(width, height); }

        public void Save(string fileName, ImageFormat format) { using var stream = File.Create(fileName); Save(stream, format); }
        public void Save(Stream stream, ImageFormat format)
        {
            switch (format)
            {
                case ImageFormat.Jpeg: Pixels.SaveAsJpeg(stream); break;
                case ImageFormat.Bitmap: Pixels.SaveAsBmp(stream); break;
                case ImageFormat.Gif: Pixels.SaveAsGif(stream); break;
                case ImageFormat.Tiff: Pixels.SaveAsTiff(stream); break;
                default: Pixels.SaveAsPng(stream); break;
            }
        }
    }

    /// <summary>Draws into a bitmap; the drawing is applied to the bitmap's pixels as it happens.</summary>
    public partial class Graphics : IDisposable
    {
        private readonly Bitmap _target;
        public Graphics(Bitmap image) { _target = image; }
        public ImageInterpolation ImageInterpolation { get; set; } = ImageInterpolation.Default;

        /// <summary>Draws the image scaled to the given rectangle.</summary>
        public void DrawImage(Image image, float x, float y, float width, float height)
        {
            if (_target?.Pixels is null || image?.Pixels is null) return;
            int w = Math.Max(1, (int)Math.Round(width)), h = Math.Max(1, (int)Math.Round(height));
            IResampler sampler = ImageInterpolation switch
            {
                ImageInterpolation.None => KnownResamplers.NearestNeighbor,
                ImageInterpolation.Low => KnownResamplers.Triangle,
                ImageInterpolation.High => KnownResamplers.Lanczos3,
                _ => KnownResamplers.Bicubic,
            };
            using var scaled = image.Pixels.Clone(c => c.Resize(w, h, sampler));
            _target.Pixels.Mutate(c => c.DrawImage(scaled, new SixLabors.ImageSharp.Point((int)Math.Round(x), (int)Math.Round(y)), 1f));
        }
        public void DrawImage(Image image, float x, float y) => DrawImage(image, x, y, image.Width, image.Height);

        public void Dispose() { }

        private void Plot(int x, int y, Color color)
        {
            var pixels = _target?.Pixels;
            if (pixels == null || x < 0 || y < 0 || x >= pixels.Width || y >= pixels.Height) return;
            pixels[x, y] = new Rgba32(color.R, color.G, color.B, color.A);
        }

        /// <summary>
        /// Overwrites each pixel in the rectangle with the colour, alpha included; Eto instead
        /// blends a translucent fill over the pixels already there.
        /// </summary>
        public void FillRectangle(Color color, float x, float y, float width, float height)
        {
            for (int py = (int)Math.Round(y); py < (int)Math.Round(y + height); py++)
                for (int px = (int)Math.Round(x); px < (int)Math.Round(x + width); px++)
                    Plot(px, py, color);
        }

        /// <summary>
        /// Plots a one-pixel-wide line in the pen's colour only; Eto strokes it with the pen's
        /// thickness and style.
        /// </summary>
        public void DrawLine(Pen pen, float startX, float startY, float endX, float endY)
        {
            int steps = (int)Math.Ceiling(Math.Max(Math.Abs(endX - startX), Math.Abs(endY - startY)));
            for (int i = 0; i <= steps; i++)
            {
                float t = steps == 0 ? 0 : (float)i / steps;
                Plot((int)Math.Round(startX + (endX - startX) * t), (int)Math.Round(startY + (endY - startY) * t), pen.Color);
            }
        }

        /// <summary>
        /// Draws nothing in this stub, so the bitmap keeps its pixels; Eto renders the text in the
        /// given font and colour.
        /// </summary>
        public void DrawText(Font font, Color color, float x, float y, string text) { }
    }
}
