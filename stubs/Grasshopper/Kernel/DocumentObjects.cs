// Stand-in for Grasshopper.Kernel's document objects: identity, attributes (canvas position and a box laid out around it), expiry and runtime messages.
using System.Drawing;
using System.Security.Cryptography;
using System.Text;

namespace Grasshopper.Kernel
{
    public delegate void GH_SolutionExpiredEventHandler(IGH_DocumentObject sender, GH_SolutionExpiredEventArgs e);

    public partial class GH_SolutionExpiredEventArgs : EventArgs
    {
        public GH_SolutionExpiredEventArgs(bool recompute) { Recompute = recompute; }
        public bool Recompute { get; }
    }

    public partial interface IGH_Attributes
    {
        PointF Pivot { get; set; }
        RectangleF Bounds { get; }
        bool Selected { get; set; }
        IGH_Attributes Parent { get; set; }
        IGH_Attributes GetTopLevel { get; }
        IGH_DocumentObject DocObject { get; }
    }

    /// <summary>Where an object sits on the canvas; a parameter of a component has the component's attributes as parent.</summary>
    public partial class GH_Attributes<T> : IGH_Attributes where T : IGH_DocumentObject
    {
        public GH_Attributes(T owner) { Owner = owner; }
        public T Owner { get; }
        public IGH_DocumentObject DocObject => Owner;
        public PointF Pivot { get; set; }
        /// <summary>A box laid out around the pivot, as Grasshopper's layout puts an object.</summary>
        public RectangleF Bounds => new RectangleF(Pivot.X - 50, Pivot.Y - 20, 100, 40);
        public bool Selected { get; set; }
        public IGH_Attributes Parent { get; set; }
        public IGH_Attributes GetTopLevel => Parent?.GetTopLevel ?? this;
    }

    public partial interface IGH_DocumentObject
    {
        Guid InstanceGuid { get; }
        Guid ComponentGuid { get; }
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        string Category { get; set; }
        string SubCategory { get; set; }
        bool MutableNickName { get; set; }
        IGH_Attributes Attributes { get; set; }
        void CreateAttributes();
        void NewInstanceGuid(Guid id);
        GH_Document OnPingDocument();
        void ExpireSolution(bool recompute);
        event GH_SolutionExpiredEventHandler SolutionExpired;
    }

    public partial interface IGH_ActiveObject : IGH_DocumentObject
    {
        bool Locked { get; set; }
        GH_SolutionPhase Phase { get; set; }
        GH_RuntimeMessageLevel RuntimeMessageLevel { get; }
        IList<string> RuntimeMessages(GH_RuntimeMessageLevel level);
        void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text);
        void ClearRuntimeMessages();
        void ClearData();
        void CollectData();
        void ComputeData();
    }

    public partial interface IGH_PreviewObject
    {
        bool Hidden { get; set; }
    }

    public abstract partial class GH_DocumentObject : IGH_DocumentObject
    {
        private Guid _instanceGuid = Guid.NewGuid();

        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name; NickName = nickname; Description = description; Category = category; SubCategory = subCategory;
            CreateAttributes();
        }

        public Guid InstanceGuid => _instanceGuid;
        public void NewInstanceGuid(Guid id) => _instanceGuid = id == Guid.Empty ? Guid.NewGuid() : id;
        /// <summary>The type's id; by default one made from the type's full name, so it is the same in every run.</summary>
        public virtual Guid ComponentGuid => GuidFromName(GetType().FullName);
        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public bool MutableNickName { get; set; } = true;
        public IGH_Attributes Attributes { get; set; }
        public virtual void CreateAttributes() => Attributes = new GH_Attributes<IGH_DocumentObject>(this);

        /// <summary>The document that holds this object (or the component this parameter belongs to).</summary>
        internal GH_Document Document { get; set; }
        public virtual GH_Document OnPingDocument()
        {
            if (Document is not null) return Document;
            var top = Attributes?.GetTopLevel?.DocObject;
            return top is not null && !ReferenceEquals(top, this) ? top.OnPingDocument() : null;
        }

        public event GH_SolutionExpiredEventHandler SolutionExpired;
        protected void OnSolutionExpired(bool recompute) => SolutionExpired?.Invoke(this, new GH_SolutionExpiredEventArgs(recompute));

        public virtual void ExpireSolution(bool recompute)
        {
            OnSolutionExpired(recompute);
            if (recompute) OnPingDocument()?.NewSolution(false);
        }

        public override string ToString() => NickName ?? Name ?? base.ToString();

        /// <summary>
        /// The MD5 hash's 16 bytes become the Guid. Grasshopper itself has no such default, because
        /// each object type must supply its own ComponentGuid.
        /// </summary>
        internal static Guid GuidFromName(string name) => new Guid(MD5.HashData(Encoding.UTF8.GetBytes(name ?? string.Empty)));
    }

    public abstract partial class GH_ActiveObject : GH_DocumentObject, IGH_ActiveObject
    {
        private readonly List<(GH_RuntimeMessageLevel level, string text)> _messages = new List<(GH_RuntimeMessageLevel, string)>();

        protected GH_ActiveObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        public bool Locked { get; set; }
        public GH_SolutionPhase Phase { get; set; } = GH_SolutionPhase.Blank;
        public GH_RuntimeMessageLevel RuntimeMessageLevel => _messages.Count == 0 ? GH_RuntimeMessageLevel.Blank : _messages.Max(m => m.level);
        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) => _messages.Where(m => m.level == level).Select(m => m.text).ToList();
        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            if (!_messages.Contains((level, text))) _messages.Add((level, text));
        }
        public void ClearRuntimeMessages() => _messages.Clear();
        public virtual void ClearData() { Phase = GH_SolutionPhase.Blank; }
        public virtual void CollectData() { }
        public virtual void ComputeData() { }

        /// <summary>Expiry clears the data and messages, tells listeners and expires everything downstream.</summary>
        public override void ExpireSolution(bool recompute)
        {
            ExpireSelfAndDownstream(new HashSet<IGH_DocumentObject>());
            if (recompute) OnPingDocument()?.NewSolution(false);
        }

        internal void ExpireSelfAndDownstream(HashSet<IGH_DocumentObject> done)
        {
            if (!done.Add(this)) return;
            ClearData();
            ClearRuntimeMessages();
            OnSolutionExpired(false);
            foreach (var next in Downstream()) if (next is GH_ActiveObject active) active.ExpireSelfAndDownstream(done);
        }

        /// <summary>The objects that take data from this one (the top-level owners of its recipients).</summary>
        internal virtual IEnumerable<IGH_DocumentObject> Downstream() => Enumerable.Empty<IGH_DocumentObject>();
    }
}
