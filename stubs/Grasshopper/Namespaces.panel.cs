// Stand-in for Grasshopper's Grasshopper.Kernel.Geometry namespace: the panel names it in a using line and takes nothing from it.
namespace Grasshopper.Kernel.Geometry { public partial class Node2 { } }
