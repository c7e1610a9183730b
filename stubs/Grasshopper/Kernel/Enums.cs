// Stand-in for Grasshopper.Kernel's enumerations: only the members the project names.
namespace Grasshopper.Kernel
{
    public enum GH_RuntimeMessageLevel { Blank = 0, Remark = 1, Warning = 10, Error = 20 }
    public enum GH_ParamAccess { item = 0, list = 1, tree = 2 }
    [System.Flags] public enum GH_Exposure { hidden = -1, primary = 2, secondary = 4, tertiary = 8 }
    public enum GH_SolutionPhase { Blank, Collecting, Collected, Computing, Computed, Failed }
    public enum GH_SolutionMode { Default, Silent }
}
