// Stand-in for the Rhino.Runtime and Rhino.FileIO namespaces: first-commit files name them in `using` lines but use
// none of their types, so each holds one empty type (filled by whoever needs more of it).
namespace Rhino.Runtime { public abstract partial class CommonObject { } }
namespace Rhino.FileIO { public partial class File3dm { } }
