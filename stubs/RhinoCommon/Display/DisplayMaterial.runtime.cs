// Stand-in for Rhino.Display.DisplayMaterial (runtime stream's part: what Grasshopper's material goo needs): a shaded colour.
using System.Drawing;

namespace Rhino.Display
{
    public partial class DisplayMaterial
    {
        public DisplayMaterial() { }
        public DisplayMaterial(Color diffuse) { Diffuse = diffuse; }
        public DisplayMaterial(DisplayMaterial other) { Diffuse = other?.Diffuse ?? Color.White; Transparency = other?.Transparency ?? 0; }
        public Color Diffuse { get; set; } = Color.White;
        public double Transparency { get; set; }
    }
}
