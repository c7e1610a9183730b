// Stand-in for Grasshopper.GUI.Canvas.GH_Canvas (the display stream's file holds it): declared here only until it arrives.
namespace Grasshopper.GUI.Canvas { public partial class GH_Canvas { } }
