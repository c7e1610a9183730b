// Stand-in for Grasshopper.Kernel.Special (and the slider base of Grasshopper.GUI.Base): the canvas objects a script's user sets (slider, toggle, value list, colour
// swatch, panel, graph mapper) as parameters whose data is their own setting, and groups and scribbles.
using System.Drawing;
using System.Globalization;
using Grasshopper.GUI.Base;
using Grasshopper.Kernel.Graphs;
using Grasshopper.Kernel.Types;

namespace Grasshopper.GUI.Base
{
    public enum GH_SliderAccuracy { Float = 0, Integer = 1, EvenInteger = 2, OddInteger = 3 }

    /// <summary>A slider's range and value; the value is kept inside the range and rounded to the accuracy.</summary>
    public partial class GH_SliderBase
    {
        private decimal _value;
        public decimal Minimum { get; set; }
        public decimal Maximum { get; set; } = 1m;
        public int DecimalPlaces { get; set; } = 3;
        public GH_SliderAccuracy Type { get; set; } = GH_SliderAccuracy.Float;
        public bool RaiseEvents { get; set; } = true;
        public event EventHandler ValueChanged;
        public decimal Value
        {
            get => _value;
            set
            {
                var v = Math.Min(Math.Max(value, Math.Min(Minimum, Maximum)), Math.Max(Minimum, Maximum));
                switch (Type)
                {
                    case GH_SliderAccuracy.Integer: v = Math.Round(v, MidpointRounding.AwayFromZero); break;
                    case GH_SliderAccuracy.EvenInteger: v = 2 * Math.Round(v / 2, MidpointRounding.AwayFromZero); break;
                    case GH_SliderAccuracy.OddInteger: v = 2 * Math.Round((v - 1) / 2, MidpointRounding.AwayFromZero) + 1; break;
                    default: v = Math.Round(v, Math.Clamp(DecimalPlaces, 0, 12), MidpointRounding.AwayFromZero); break;
                }
                if (v == _value) return;
                _value = v;
                if (RaiseEvents) ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}

namespace Grasshopper.Kernel.Special
{
    public enum GH_ValueListMode { DropDown = 0, CheckList = 1, Sequence = 2, Cycle = 3 }

    public partial class GH_NumberSlider : GH_Param<GH_Number>
    {
        public GH_NumberSlider() : base("Number Slider", "Slider", "Numeric slider for single values", "Params", "Input", GH_ParamAccess.item) { }
        public GH_SliderBase Slider { get; } = new GH_SliderBase();
        public decimal CurrentValue => Slider.Value;
        public bool SetSliderValue(decimal value) { Slider.Value = value; ExpireSolution(false); return true; }
        protected override void CollectVolatileData_Custom() => m_data.Append(new GH_Number((double)Slider.Value), new Data.GH_Path(0));
    }

    public partial class GH_BooleanToggle : GH_Param<GH_Boolean>
    {
        public GH_BooleanToggle() : base("Boolean Toggle", "Toggle", "Boolean (true/false) toggle", "Params", "Input", GH_ParamAccess.item) { }
        public bool Value { get; set; }
        protected override void CollectVolatileData_Custom() => m_data.Append(new GH_Boolean(Value), new Data.GH_Path(0));
    }

    public partial class GH_ColourSwatch : GH_Param<GH_Colour>
    {
        public GH_ColourSwatch() : base("Colour Swatch", "Swatch", "Colour (palette) swatch", "Params", "Input", GH_ParamAccess.item) { }
        public Color SwatchColour { get; set; } = Color.White;
        protected override void CollectVolatileData_Custom() => m_data.Append(new GH_Colour(SwatchColour), new Data.GH_Path(0));
    }

    public partial class GH_ValueListItem
    {
        public GH_ValueListItem() { }
        public GH_ValueListItem(string name, string expression) { Name = name; Expression = expression; }
        public string Name { get; set; }
        public string Expression { get; set; }
        public bool Selected { get; set; }
        /// <summary>The expression's value: a number, an integer, true/false, or text (quotes removed).</summary>
        public IGH_Goo Value
        {
            get
            {
                // Only plain literals are read here, in this order: an integer ("3" gives Integer
                // 3), then a number with invariant culture ("1.5" gives Number 1.5), then
                // true/false in any letter case, else the text with one pair of enclosing double
                // quotes removed. Grasshopper itself evaluates the expression, so "2+3" gives 5
                // there but the text "2+3" here.
                var text = (Expression ?? string.Empty).Trim();
                if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) return new GH_Integer(i);
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return new GH_Number(d);
                if (bool.TryParse(text, out var b)) return new GH_Boolean(b);
                if (text.Length >= 2 && text[0] == '"' && text[^1] == '"') text = text.Substring(1, text.Length - 2);
                return new GH_String(text);
            }
        }
    }

    public partial class GH_ValueList : GH_Param<IGH_Goo>
    {
        public GH_ValueList() : base("Value List", "List", "Provides a list of preset values to choose from", "Params", "Input", GH_ParamAccess.item) { }
        public List<GH_ValueListItem> ListItems { get; } = new List<GH_ValueListItem>();
        public GH_ValueListMode ListMode { get; set; } = GH_ValueListMode.DropDown;
        public List<GH_ValueListItem> SelectedItems => ListItems.Where(item => item.Selected).ToList();
        public GH_ValueListItem FirstSelectedItem => ListItems.FirstOrDefault(item => item.Selected);
        /// <summary>Selects this item alone.</summary>
        public void SelectItem(int index)
        {
            if (index < 0 || index >= ListItems.Count) return;
            for (int i = 0; i < ListItems.Count; i++) ListItems[i].Selected = i == index;
        }
        protected override void CollectVolatileData_Custom()
        {
            foreach (var item in SelectedItems) m_data.Append(item.Value, new Data.GH_Path(0));
        }
    }

    /// <summary>A panel: a parameter that shows the data wired into it, or else holds its own text.</summary>
    public partial class GH_Panel : GH_Param<GH_String>
    {
        public const string DefaultText = "Double click to edit panel content…";
        public GH_Panel() : base("Panel", "Panel", "A panel for custom notes and text values", "Params", "Input", GH_ParamAccess.tree) { }
        public string UserText { get; set; } = DefaultText;
        /// <summary>When true each line of the text is its own item, else the whole text is one item.</summary>
        public bool Multiline { get; set; } = true;
        protected override void CollectVolatileData_Custom()
        {
            var text = UserText ?? string.Empty;
            if (Multiline) m_data.Append(new GH_String(text), new Data.GH_Path(0));
            else foreach (var line in text.Split('\n')) m_data.Append(new GH_String(line.TrimEnd('\r')), new Data.GH_Path(0));
        }
    }

    /// <summary>Holds a graph mapper's graph and the domains it maps from and to.</summary>
    public partial class GH_GraphContainer
    {
        private IGH_Graph m_graph;
        public GH_GraphContainer(IGH_Graph graph) { m_graph = graph; }
        public IGH_Graph Graph { get => m_graph; set => m_graph = value; }
        public double X0 { get; set; }
        public double X1 { get; set; } = 1;
        public double Y0 { get; set; }
        public double Y1 { get; set; } = 1;
        /// <summary>Maps a value of the X domain through the graph into the Y domain.</summary>
        public double ValueAt(double x)
        {
            double t = X1 == X0 ? 0 : (x - X0) / (X1 - X0);
            return Y0 + (m_graph?.ValueAt(t) ?? t) * (Y1 - Y0);
        }
    }

    /// <summary>Maps each number wired into it through its graph.</summary>
    public partial class GH_GraphMapper : GH_Param<GH_Number>
    {
        private readonly GH_GraphContainer m_container;
        public GH_GraphMapper() : base("Graph Mapper", "Graph", "Represents a numeric mapping function", "Params", "Input", GH_ParamAccess.item)
        {
            var graph = new GH_LinearGraph();
            graph.CreateGrips();
            m_container = new GH_GraphContainer(graph);
        }
        public GH_GraphContainer Container => m_container;
        public IGH_Graph Graph => m_container.Graph;
        public override void ComputeData()
        {
            foreach (var branch in m_data.Branches)
                for (int i = 0; i < branch.Count; i++)
                    if (branch[i] is not null) branch[i] = new GH_Number(m_container.ValueAt(branch[i].Value));
            base.ComputeData();
        }
    }

    public partial class GH_Group : GH_DocumentObject
    {
        public GH_Group() : base("Group", "Group", "A group of objects", "Params", "Util") { }
        public List<Guid> ObjectIDs { get; } = new List<Guid>();
        public Color Colour { get; set; } = Color.FromArgb(150, 170, 135, 255);
        public void AddObject(Guid id) { if (!ObjectIDs.Contains(id)) ObjectIDs.Add(id); }
    }

    public partial class GH_Scribble : GH_DocumentObject
    {
        public GH_Scribble() : base("Scribble", "Scribble", "A quick note", "Params", "Util") { }
        public string Text { get; set; } = string.Empty;
    }
}
