// Stand-in for Rhino.DocObjects.Material (the runtime stream's file holds it): declared here only until it arrives.
using System.Drawing;

namespace Rhino.DocObjects
{
    public partial class Material
    {
        public string Name { get; set; } = string.Empty;
        public Color DiffuseColor { get; set; } = Color.White;
        public Color SpecularColor { get; set; } = Color.White;
        public double Transparency { get; set; }
        public double Shine { get; set; }
    }
}
