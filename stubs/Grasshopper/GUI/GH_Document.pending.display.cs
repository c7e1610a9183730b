// Stand-in for GH_Document (the runtime stream's file holds it): declared here only until it arrives.
namespace Grasshopper.Kernel { public partial class GH_Document { } }
