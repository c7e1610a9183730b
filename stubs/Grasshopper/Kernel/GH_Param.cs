// Stand-in for Grasshopper.Kernel parameters: wires (sources and recipients), volatile data collected from the sources
// or from the persistent data, converted to the parameter's goo type.
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public partial interface IGH_Param : IGH_ActiveObject
    {
        IList<IGH_Param> Sources { get; }
        IList<IGH_Param> Recipients { get; }
        int SourceCount { get; }
        void AddSource(IGH_Param source);
        IGH_Structure VolatileData { get; }
        int VolatileDataCount { get; }
        string TypeName { get; }
        Type Type { get; }
        bool Optional { get; set; }
        GH_ParamAccess Access { get; set; }
        void AddVolatileData(GH_Path path, int index, object data);
        void AddVolatileDataList(GH_Path path, System.Collections.IEnumerable list);
        void AddVolatileDataTree(IGH_Structure tree);
    }

    public abstract partial class GH_Param<T> : GH_ActiveObject, IGH_Param, IGH_PreviewObject where T : class, IGH_Goo
    {
        protected GH_Structure<T> m_data = new GH_Structure<T>();
        private readonly List<IGH_Param> _sources = new List<IGH_Param>();
        private readonly List<IGH_Param> _recipients = new List<IGH_Param>();
        private readonly string _typeName;

        protected GH_Param(string name, string nickname, string description, string category, string subCategory, GH_ParamAccess access)
            : base(name, nickname, description, category, subCategory) { Access = access; }

        protected GH_Param(string typeName, string name, string nickname, string description, GH_ParamAccess access)
            : this(name, nickname, description, "Params", "Primitive", access) { _typeName = typeName; }

        public IList<IGH_Param> Sources => _sources;
        public IList<IGH_Param> Recipients => _recipients;
        public int SourceCount => _sources.Count;
        public GH_Structure<T> VolatileData => m_data;
        IGH_Structure IGH_Param.VolatileData => m_data;
        public int VolatileDataCount => m_data.DataCount;
        public virtual string TypeName => _typeName ?? typeof(T).Name.Replace("GH_", "").TrimStart('I');
        public Type Type => typeof(T);
        public bool Optional { get; set; }
        public GH_ParamAccess Access { get; set; }
        public bool Hidden { get; set; }

        public void AddSource(IGH_Param source)
        {
            if (source is null || _sources.Contains(source)) return;
            _sources.Add(source);
            if (!source.Recipients.Contains(this)) source.Recipients.Add(this);
        }

        public override void ClearData() { base.ClearData(); m_data.Clear(); }

        /// <summary>Takes the data of every source (keeping their paths), or else the parameter's own data.</summary>
        public override void CollectData()
        {
            // Unlike Grasshopper, no flatten, graft, simplify or reverse is applied after the data
            // is collected. Branches keep the paths their sources hold, and several sources that
            // share a path append into the same branch in wiring order.
            m_data.Clear();
            if (_sources.Count > 0)
            {
                foreach (var source in _sources)
                {
                    var tree = source.VolatileData;
                    foreach (var path in tree.Paths)
                    {
                        var branch = m_data.EnsurePath(path);
                        foreach (var item in tree.get_Branch(path)) branch.Add(Convert(item));
                    }
                }
            }
            else CollectVolatileData_Custom();
            Phase = GH_SolutionPhase.Collected;
        }

        /// <summary>Fills the volatile data when nothing is wired in (persistent data, a slider's value and so on).</summary>
        protected virtual void CollectVolatileData_Custom() { }

        public override void ComputeData() { Phase = GH_SolutionPhase.Computed; }

        protected T Convert(object data)
        {
            if (data is null) return null;
            if (data is T same) return same;
            if (GH_Convert.TryConvert(data, typeof(T), out var converted)) return (T)converted;
            var goo = GH_Convert.ToGoo(data);
            if (goo is T wrapped) return wrapped;
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {(data as IGH_Goo)?.TypeName ?? data.GetType().Name} to {TypeName}");
            return null;
        }

        public void AddVolatileData(GH_Path path, int index, object data)
        {
            var branch = m_data.EnsurePath(path);
            var item = Convert(data);
            if (index < 0 || index >= branch.Count) branch.Add(item); else branch[index] = item;
        }
        public void AddVolatileDataList(GH_Path path, System.Collections.IEnumerable list)
        {
            var branch = m_data.EnsurePath(path);
            if (list is null) return;
            foreach (var data in list) branch.Add(Convert(data));
        }
        public void AddVolatileDataTree(IGH_Structure tree)
        {
            foreach (var path in tree.Paths)
            {
                var branch = m_data.EnsurePath(path);
                foreach (var item in tree.get_Branch(path)) branch.Add(Convert(item));
            }
        }

        internal override IEnumerable<IGH_DocumentObject> Downstream()
        {
            var top = Attributes?.GetTopLevel?.DocObject;
            if (top is not null && !ReferenceEquals(top, this)) { yield return top; yield break; }
            foreach (var recipient in _recipients) yield return recipient.Attributes?.GetTopLevel?.DocObject ?? recipient;
        }
    }

    /// <summary>A parameter that keeps data of its own (set in the file or by code), used when nothing is wired in.</summary>
    /// <summary>Non-generic access to a parameter's own data (for the archive).</summary>
    internal interface IGH_PersistentStore
    {
        IGH_Structure Persistent { get; }
        void AppendPersistent(GH_Path path, IGH_Goo goo);
    }

    public abstract partial class GH_PersistentParam<T> : GH_Param<T>, IGH_PersistentStore where T : class, IGH_Goo
    {
        IGH_Structure IGH_PersistentStore.Persistent => PersistentData;
        void IGH_PersistentStore.AppendPersistent(GH_Path path, IGH_Goo goo) => PersistentData.EnsurePath(path).Add(goo is null ? null : Convert(goo));
        protected GH_PersistentParam(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory, GH_ParamAccess.item) { }
        protected GH_PersistentParam(string typeName, string name, string nickname, string description)
            : base(typeName, name, nickname, description, GH_ParamAccess.item) { }

        public GH_Structure<T> PersistentData { get; private set; } = new GH_Structure<T>();
        public void SetPersistentData(params object[] values)
        {
            PersistentData.Clear();
            foreach (var value in values ?? Array.Empty<object>())
                if (value is System.Collections.IEnumerable list && value is not string && value is not IGH_Goo) foreach (var item in list) PersistentData.Append(Convert(item), new GH_Path(0));
                else PersistentData.Append(Convert(value), new GH_Path(0));
        }
        public void SetPersistentData(GH_Structure<T> data) => PersistentData = data is null ? new GH_Structure<T>() : new GH_Structure<T>(data, false);
        public void Script_ClearPersistentData() => PersistentData.Clear();

        protected override void CollectVolatileData_Custom()
        {
            foreach (var path in PersistentData.Paths)
            {
                var branch = m_data.EnsurePath(path);
                foreach (var item in PersistentData.get_Branch(path))
                {
                    if (item is IGH_GeometricGoo geo && geo.IsReferencedGeometry && !geo.IsValid) geo = GH_Convert.LoadReferencedGeometry(geo);
                    else if (item is IGH_GeometricGoo own) geo = own.DuplicateGeometry();
                    else { branch.Add(item); continue; }
                    if (geo is null) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "A referenced Rhino object could not be found");
                    else branch.Add(Convert(geo));
                }
            }
        }
    }
}
