// Stand-in for the document's views (display stream's part): one perspective view; each redraw runs its draw pass.
using Rhino.Display;

namespace Rhino.DocObjects.Tables
{
    public partial class ViewTable : IEnumerable<RhinoView>
    {
        private RhinoView _view;
        public RhinoView ActiveView => _view ??= new RhinoView(Document);

        partial void OnRedraw() => ActiveView.Redraw();

        public IEnumerator<RhinoView> GetEnumerator() { yield return ActiveView; }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
