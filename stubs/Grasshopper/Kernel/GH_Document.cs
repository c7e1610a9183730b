// Stand-in for Grasshopper.Kernel.GH_Document: the objects of a definition and a plain solver. NewSolution walks the
// objects in order, solving each object's sources first (parameters collect from their sources or their own data,
// components solve), and raises SolutionStart/SolutionEnd. Nothing is drawn.
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public delegate void GH_ScheduleDelegate(GH_Document document);

    public partial class GH_SolutionEventArgs : EventArgs
    {
        public GH_SolutionEventArgs(GH_Document document, long duration = 0) { Document = document; Duration = duration; }
        public GH_Document Document { get; }
        public long Duration { get; }
    }

    public partial class GH_Document : IDisposable
    {
        private readonly List<IGH_DocumentObject> _objects = new List<IGH_DocumentObject>();
        private bool _solving;

        public GH_Document() { DocumentID = Guid.NewGuid(); }

        public Guid DocumentID { get; internal set; }
        public IList<IGH_DocumentObject> Objects => _objects.AsReadOnly();
        public int ObjectCount => _objects.Count;
        public bool Enabled { get; set; } = true;
        public bool Nested { get; set; }
        public string FilePath { get; set; }
        public GH_SolutionMode SolutionMode { get; private set; }
        /// <summary>The document previews with Rhino's default meshing.</summary>
        public MeshingParameters PreviewCurrentMeshParameters() => MeshingParameters.Default;

        public event EventHandler<GH_SolutionEventArgs> SolutionStart;
        public event EventHandler<GH_SolutionEventArgs> SolutionEnd;

        public bool AddObject(IGH_DocumentObject obj, bool update, int index = int.MaxValue)
        {
            if (obj is null || _objects.Contains(obj)) return false;
            if (obj.Attributes is null) obj.CreateAttributes();
            if (obj is GH_DocumentObject owned) owned.Document = this;
            _objects.Insert(Math.Clamp(index, 0, _objects.Count), obj);
            if (update) NewSolution(false);
            return true;
        }

        /// <summary>The object with this id; unless topLevelOnly, the parameters of components are searched too.</summary>
        public IGH_DocumentObject FindObject(Guid id, bool topLevelOnly)
        {
            foreach (var obj in _objects)
            {
                if (obj.InstanceGuid == id) return obj;
                if (!topLevelOnly && obj is IGH_Component component)
                    foreach (var param in component.Params.Input.Concat(component.Params.Output))
                        if (param.InstanceGuid == id) return param;
            }
            return null;
        }
        public T FindObject<T>(Guid id, bool topLevelOnly) where T : class, IGH_DocumentObject => FindObject(id, topLevelOnly) as T;

        /// <summary>Wires read from a file whose source object was not in it: (recipient, missing source id).</summary>
        internal List<(IGH_Param recipient, Guid source)> ProxySources { get; } = new List<(IGH_Param, Guid)>();

        /// <summary>Drops the wires whose source could not be found when the file was read.</summary>
        public void DestroyProxySources() => ProxySources.Clear();

        public void NewSolution(bool expireAllObjects) => NewSolution(expireAllObjects, GH_SolutionMode.Default);

        public void NewSolution(bool expireAllObjects, GH_SolutionMode mode)
        {
            if (!Enabled || _solving) return;
            _solving = true;
            SolutionMode = mode;
            var timer = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                SolutionStart?.Invoke(this, new GH_SolutionEventArgs(this));
                if (expireAllObjects)
                    foreach (var obj in _objects.OfType<IGH_ActiveObject>()) { obj.ClearData(); obj.ClearRuntimeMessages(); }
                var busy = new HashSet<IGH_DocumentObject>();
                foreach (var obj in _objects.ToList()) Solve(obj, busy);
            }
            finally
            {
                _solving = false;
                timer.Stop();
                SolutionEnd?.Invoke(this, new GH_SolutionEventArgs(this, timer.ElapsedMilliseconds));
            }
        }

        // Solves the objects feeding this one first; a wire loop is cut where it closes.
        private void Solve(IGH_DocumentObject obj, HashSet<IGH_DocumentObject> busy)
        {
            if (!(obj is IGH_ActiveObject active) || active.Locked && !(obj is IGH_Param)) return;
            if (active.Phase == GH_SolutionPhase.Computed || active.Phase == GH_SolutionPhase.Failed || !busy.Add(obj)) return;
            var inputs = obj is IGH_Component component ? component.Params.Input : obj is IGH_Param param ? new List<IGH_Param> { param } : new List<IGH_Param>();
            foreach (var input in inputs)
                foreach (var source in input.Sources)
                    Solve(source.Attributes?.GetTopLevel?.DocObject ?? source, busy);
            active.Phase = GH_SolutionPhase.Collecting;
            active.CollectData();
            active.ComputeData();
            if (active.Phase != GH_SolutionPhase.Failed) active.Phase = GH_SolutionPhase.Computed;
            busy.Remove(obj);
        }

        /// <summary>Runs the callback and a new solution when the host next pumps its loop.</summary>
        public void ScheduleSolution(int delay, GH_ScheduleDelegate callback)
        {
            // The delay is ignored here, unlike Grasshopper, which waits that many milliseconds
            // before solving.
            Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                callback?.Invoke(this);
                NewSolution(false);
            }));
        }

        public void ExpireSolution()
        {
            foreach (var obj in _objects.OfType<IGH_ActiveObject>()) { obj.ClearData(); obj.ClearRuntimeMessages(); }
        }

        public void Dispose()
        {
            foreach (var obj in _objects.OfType<GH_DocumentObject>()) obj.Document = null;
            _objects.Clear();
        }
    }
}
