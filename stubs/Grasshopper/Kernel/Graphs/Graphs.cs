// Stand-in for Grasshopper.Kernel.Graphs: the graph mapper's graph types, each a curve on the unit square shaped by its
// grips (ValueAt, Grips, UpdateEquation, CreateGrips, PrepareForUse are what the engine reaches by reflection).
namespace Grasshopper.Kernel.Graphs
{
    public partial class GH_GraphGrip
    {
        public GH_GraphGrip() { }
        public GH_GraphGrip(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public partial interface IGH_Graph
    {
        List<GH_GraphGrip> Grips { get; }
        double ValueAt(double x);
        void UpdateEquation();
        void CreateGrips();
        void PrepareForUse();
    }

    public abstract partial class GH_AbstractGraph : IGH_Graph
    {
        public List<GH_GraphGrip> Grips { get; } = new List<GH_GraphGrip>();
        protected abstract (double x, double y)[] DefaultGrips { get; }
        /// <summary>Puts the grips at their starting places.</summary>
        public void CreateGrips()
        {
            Grips.Clear();
            foreach (var (x, y) in DefaultGrips) Grips.Add(new GH_GraphGrip(x, y));
            UpdateEquation();
        }
        public void PrepareForUse() { if (Grips.Count != DefaultGrips.Length) CreateGrips(); UpdateEquation(); }
        /// <summary>Takes up the grips' current places.</summary>
        public virtual void UpdateEquation() { }
        public abstract double ValueAt(double x);
        protected double Gx(int i) => Grips[i].X;
        protected double Gy(int i) => Grips[i].Y;
    }

    /// <summary>The straight line through both grips.</summary>
    public partial class GH_LinearGraph : GH_AbstractGraph
    {
        protected override (double, double)[] DefaultGrips => new[] { (0.0, 0.0), (1.0, 1.0) };
        public override double ValueAt(double x) => Gx(1) == Gx(0) ? Gy(0) : Gy(0) + (x - Gx(0)) * (Gy(1) - Gy(0)) / (Gx(1) - Gx(0));
    }

    /// <summary>A cubic Bezier from grip 0 to grip 3 with grips 1 and 2 as handles; y is found where the curve reaches x.</summary>
    public partial class GH_BezierGraph : GH_AbstractGraph
    {
        protected override (double, double)[] DefaultGrips => new[] { (0.0, 0.0), (0.33, 0.0), (0.67, 1.0), (1.0, 1.0) };
        private double Bez(double a, double b, double c, double d, double s) { double u = 1 - s; return u * u * u * a + 3 * u * u * s * b + 3 * u * s * s * c + s * s * s * d; }
        public override double ValueAt(double x)
        {
            double lo = 0, hi = 1;
            bool rising = Gx(3) >= Gx(0);
            for (int i = 0; i < 60; i++)
            {
                double mid = (lo + hi) / 2, bx = Bez(Gx(0), Gx(1), Gx(2), Gx(3), mid);
                if (bx < x == rising) lo = mid; else hi = mid;
            }
            return Bez(Gy(0), Gy(1), Gy(2), Gy(3), (lo + hi) / 2);
        }
    }

    /// <summary>The parabola with its vertex at grip 0 through grip 1.</summary>
    public partial class GH_ParabolaGraph : GH_AbstractGraph
    {
        protected override (double, double)[] DefaultGrips => new[] { (0.5, 0.0), (1.0, 1.0) };
        public override double ValueAt(double x)
        {
            double dx = Gx(1) - Gx(0);
            return dx == 0 ? Gy(0) : Gy(0) + (Gy(1) - Gy(0)) * (x - Gx(0)) * (x - Gx(0)) / (dx * dx);
        }
    }

    /// <summary>A sine wave crossing its middle at grip 0 and peaking at grip 1 (a quarter wave later).</summary>
    public partial class GH_SineGraph : GH_AbstractGraph
    {
        protected override (double, double)[] DefaultGrips => new[] { (0.0, 0.5), (0.25, 1.0) };
        public override double ValueAt(double x) => Gx(1) == Gx(0) ? Gy(0) : Gy(0) + (Gy(1) - Gy(0)) * Math.Sin((x - Gx(0)) / (Gx(1) - Gx(0)) * Math.PI / 2);
    }

    /// <summary>A bell curve peaking at grip 0; grip 1 sets the spread (one deviation away) and the base level.</summary>
    public partial class GH_GaussianGraph : GH_AbstractGraph
    {
        protected override (double, double)[] DefaultGrips => new[] { (0.5, 1.0), (0.65, 0.0) };
        public override double ValueAt(double x)
        {
            double sigma = Math.Abs(Gx(1) - Gx(0));
            return sigma == 0 ? (x == Gx(0) ? Gy(0) : Gy(1)) : Gy(1) + (Gy(0) - Gy(1)) * Math.Exp(-(x - Gx(0)) * (x - Gx(0)) / (2 * sigma * sigma));
        }
    }

    /// <summary>y = x^p, the power p chosen so that the curve passes through the grip.</summary>
    public partial class GH_PowerGraph : GH_AbstractGraph
    {
        private double _power = 2;
        protected override (double, double)[] DefaultGrips => new[] { (0.5, 0.25) };
        public override void UpdateEquation()
        {
            double gx = Math.Clamp(Gx(0), 1e-6, 1 - 1e-6), gy = Math.Clamp(Gy(0), 1e-6, 1 - 1e-6);
            _power = Math.Log(gy) / Math.Log(gx);
        }
        public override double ValueAt(double x) => x <= 0 ? 0 : Math.Pow(x, _power);
    }
}
