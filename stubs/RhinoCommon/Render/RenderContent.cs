// Stand-in for Rhino.Render content and materials: a material keeps a name and the basic material it simulates.
// LoadFromFile reads a .rmtl plainly (an XML file: the first <material> element's name attribute and its
// diffuse colour, "r,g,b[,a]" in 0..1 or "#RRGGBB"); any other render content keeps only its name.
using System.Drawing;
using System.Globalization;
using System.Xml.Linq;
using Rhino.DocObjects;

namespace Rhino.Render
{
    public partial class RenderContent : IDisposable
    {
        public string Name { get; set; } = string.Empty;

        /// <summary>The content in the file, or null when it holds no render content.</summary>
        public static RenderContent LoadFromFile(string filename)
        {
            XDocument xml;
            try { xml = XDocument.Load(filename); }
            catch (System.Xml.XmlException) { return null; }
            var root = xml.Root;
            if (root == null) return null;
            var element = root.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName.Equals("material", StringComparison.OrdinalIgnoreCase));
            var fallback = Path.GetFileNameWithoutExtension(filename);
            if (element == null)
            {
                var content = root.DescendantsAndSelf().FirstOrDefault(e => e.Attribute("name") != null);
                return content == null ? null : new RenderContent { Name = (string)content.Attribute("name") };
            }

            var basic = new Material { Name = (string)element.Attribute("name") ?? fallback };
            var colour = element.Descendants().Select(e => ParseColour(e.Name.LocalName, e.Value))
                .Concat(element.Attributes().Select(a => ParseColour(a.Name.LocalName, a.Value)))
                .FirstOrDefault(c => c.HasValue);
            if (colour.HasValue) basic.DiffuseColor = colour.Value;
            return new RenderMaterial(basic);
        }

        private static Color? ParseColour(string name, string text)
        {
            if (!name.Equals("diffuse", StringComparison.OrdinalIgnoreCase) && !name.Equals("color", StringComparison.OrdinalIgnoreCase)
                && !name.Equals("colour", StringComparison.OrdinalIgnoreCase))
                return null;
            text = text.Trim();
            if (text.StartsWith('#') && text.Length == 7 && int.TryParse(text[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
                return Color.FromArgb(255, (rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255);
            var parts = text.Split(',');
            if (parts.Length < 3 || parts.Length > 4) return null;
            var values = new double[4] { 0, 0, 0, 1 };
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) return null;
            int Byte(double v) => (int)Math.Round(Math.Clamp(v, 0, 1) * 255);
            return Color.FromArgb(Byte(values[3]), Byte(values[0]), Byte(values[1]), Byte(values[2]));
        }

        public void Dispose() { Dispose(true); }
        protected virtual void Dispose(bool disposing) { }
    }

    public partial class RenderMaterial : RenderContent
    {
        internal RenderMaterial(Material basic) { Basic = basic; Name = basic.Name ?? string.Empty; }

        /// <summary>The plain material this render material stands for.</summary>
        internal Material Basic { get; }

        public static RenderMaterial CreateBasicMaterial(Material material, RhinoDoc doc)
        {
            var copy = new Material();
            copy.CopyFrom(material);
            return new RenderMaterial(copy);
        }
    }

    /// <summary>The document's render materials.</summary>
    public partial class RenderMaterialTable : IEnumerable<RenderMaterial>
    {
        private readonly List<RenderMaterial> _materials = new List<RenderMaterial>();
        internal RenderMaterialTable(RhinoDoc document) { Document = document; }
        public RhinoDoc Document { get; }
        public int Count => _materials.Count;

        /// <summary>False when there is no material or it is already in the table.</summary>
        public bool Add(RenderMaterial material)
        {
            if (material == null || _materials.Contains(material)) return false;
            _materials.Add(material);
            return true;
        }

        public IEnumerator<RenderMaterial> GetEnumerator() => _materials.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Tells the views that document-based render meshes changed. Every draw pass here asks the providers afresh, so there is nothing to invalidate.</summary>
    public static partial class CustomRenderMeshProvider
    {
        public static void DocumentBasedMeshesChanged(RhinoDoc doc) { }
    }
}
