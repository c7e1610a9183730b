// Stand-in for the Grasshopper plug-in in Rhino: Rhino loads it like any plug-in, and its "Grasshopper" command opens
// the editor window with its canvas (Instances.ShowDocumentEditor), as typing Grasshopper in Rhino does.
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;

namespace Grasshopper.Plugin
{
    public partial class GrasshopperPlugIn : PlugIn { }

    public partial class GrasshopperCommand : Command
    {
        public override string EnglishName => "Grasshopper";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            Instances.ShowDocumentEditor();
            return Result.Success;
        }
    }
}
