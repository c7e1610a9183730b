// Stand-in for Rhino.PlugIns.PlugIn (the panel stream's file holds it): declared here only until it arrives.
namespace Rhino.PlugIns { public abstract partial class PlugIn { } }
