// Stand-in for Rhino.Display.DisplayMaterial: the colours, transparency and shine a shaded preview uses (no textures).
using System.Drawing;
using Rhino.DocObjects;

namespace Rhino.Display
{
    public partial class DisplayMaterial : IDisposable
    {
        public DisplayMaterial() { }
        public DisplayMaterial(Color diffuse) { Diffuse = diffuse; }
        public DisplayMaterial(Color diffuse, double transparency) { Diffuse = diffuse; Transparency = transparency; }
        public DisplayMaterial(DisplayMaterial other)
        {
            if (other == null) return;
            Diffuse = other.Diffuse; Specular = other.Specular; Emission = other.Emission; Shine = other.Shine;
            Transparency = other.Transparency; IsTwoSided = other.IsTwoSided;
            BackDiffuse = other.BackDiffuse; BackTransparency = other.BackTransparency;
        }

        public Color Diffuse { get; set; } = Color.White;
        public Color Specular { get; set; } = Color.White;
        public Color Emission { get; set; } = Color.Black;
        /// <summary>0 (matte) to 1 (glossy).</summary>
        public double Shine { get; set; }
        /// <summary>0 (opaque) to 1 (clear).</summary>
        public double Transparency { get; set; }
        public bool IsTwoSided { get; set; }
        public Color BackDiffuse { get; set; } = Color.White;
        public double BackTransparency { get; set; }

        // No texture is ever assigned to a display material in this stand-in.
        public Texture GetBitmapTexture(bool front) => null;
        public Texture GetBumpTexture(bool front) => null;
        public Texture GetEnvironmentTexture(bool front) => null;
        public Texture GetTransparencyTexture(bool front) => null;

        /// <summary>
        /// Dispose does nothing in this stub, while Rhino's frees the native display material.
        /// </summary>
        public void Dispose() { }
    }
}
