// Stand-in for RhinoCommon's Rhino.RhinoMath and Rhino.IndexPair: plain numeric helpers.
namespace Rhino
{
    public static partial class RhinoMath
    {
        public const double UnsetValue = -1.23432101234321e+308;
        public const double ZeroTolerance = 2.3283064365386963e-10;
        public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;
        public static bool IsValidDouble(double x) => x != UnsetValue && !double.IsNaN(x) && !double.IsInfinity(x);
        public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
        public static bool EpsilonEquals(double x, double y, double epsilon) => Math.Abs(x - y) <= epsilon;
    }

    public partial struct IndexPair
    {
        public IndexPair(int i, int j) { I = i; J = j; }
        public int I { get; set; }
        public int J { get; set; }
        /// <summary>
        /// Any index other than 0 reads and writes J here; RhinoCommon throws for an index outside
        /// 0 and 1.
        /// </summary>
        public int this[int index] { get => index == 0 ? I : J; set { if (index == 0) I = value; else J = value; } }
        public override string ToString() => $"{I},{J}";
    }
}
