// Stand-in for the document's view table and RhinoDoc.Views (the runtime stream's files hold them): declared here only until they arrive.
namespace Rhino.DocObjects.Tables
{
    public partial class ViewTable
    {
        internal ViewTable(RhinoDoc doc) { Document = doc; }
        public RhinoDoc Document { get; }
        public int RedrawCount { get; private set; }
        public void Redraw() { RedrawCount++; OnRedraw(); }
        partial void OnRedraw();
    }
}
namespace Rhino
{
    public partial class RhinoDoc
    {
        private DocObjects.Tables.ViewTable _views;
        public DocObjects.Tables.ViewTable Views => _views ??= new DocObjects.Tables.ViewTable(this);
    }
}
