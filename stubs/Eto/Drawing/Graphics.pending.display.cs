// Stand-in for Eto.Drawing.Graphics (the runtime stream's file holds it): declared here only until it arrives.
namespace Eto.Drawing { public partial class Graphics { } }
