// Stand-in for Rhino.DocObjects.Material's colours, transparency, shine and textures (display stream's part; MaxShine is the top of Shine's range).
using System.Drawing;

namespace Rhino.DocObjects
{
    public partial class Material : IDisposable
    {
        public const double MaxShine = 255.0;
        public Color EmissionColor { get; set; } = Color.Black;
        public Color TransparentColor { get; set; } = Color.White;
        private Texture _bitmap, _bump, _environment, _transparency;
        public bool SetBitmapTexture(Texture texture) { _bitmap = texture; return texture != null; }
        public bool SetBumpTexture(Texture texture) { _bump = texture; return texture != null; }
        public bool SetEnvironmentTexture(Texture texture) { _environment = texture; return texture != null; }
        public bool SetTransparencyTexture(Texture texture) { _transparency = texture; return texture != null; }

        /// <summary>Copies every setting of another material.</summary>
        public void CopyFrom(Material other)
        {
            Name = other.Name; DiffuseColor = other.DiffuseColor; SpecularColor = other.SpecularColor; EmissionColor = other.EmissionColor;
            TransparentColor = other.TransparentColor; Transparency = other.Transparency; Shine = other.Shine; Reflectivity = other.Reflectivity;
            _bitmap = other._bitmap; _bump = other._bump; _environment = other._environment; _transparency = other._transparency;
        }

        public void Dispose() { }
    }

    public partial class Texture
    {
        public string FileName { get; set; }
    }
}
