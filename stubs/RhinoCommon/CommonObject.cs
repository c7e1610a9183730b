// Stand-in for the Rhino.Runtime namespace: the plug-in's files name it in `using` lines but use none of its types,
// so it holds one empty type.
namespace Rhino.Runtime { public abstract partial class CommonObject { } }
