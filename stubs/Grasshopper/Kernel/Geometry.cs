// Stand-in for the Grasshopper.Kernel.Geometry namespace: a panel file names it in a `using` line but uses none of its
// types, so it holds one empty type.
namespace Grasshopper.Kernel.Geometry { public partial struct Node2 { } }
