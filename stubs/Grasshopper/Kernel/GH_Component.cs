// Stand-in for Grasshopper.Kernel.GH_Component: registered input/output parameters and a solve with one iteration per
// item (item access), branch (list access) or tree (tree access) of the longest input, outputs gathered into the output parameters.
using System.Collections;
using System.Drawing;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public partial interface IGH_Component : IGH_ActiveObject, IGH_PreviewObject
    {
        GH_ComponentParamServer Params { get; }
        string Message { get; set; }
    }

    public partial class GH_ComponentParamServer
    {
        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();
    }

    public partial interface IGH_DataAccess
    {
        int Iteration { get; }
        bool GetData<T>(int index, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo;
        bool SetData(int index, object data);
        bool SetDataList(int index, IEnumerable data);
        bool SetDataTree(int index, IGH_Structure tree);
    }

    public abstract partial class GH_Component : GH_ActiveObject, IGH_Component
    {
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
        }

        public GH_ComponentParamServer Params { get; } = new GH_ComponentParamServer();
        public string Message { get; set; }
        public bool Hidden { get; set; }
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        protected virtual Bitmap Icon => null;

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);
        protected virtual void BeforeSolveInstance() { }
        protected virtual void AfterSolveInstance() { }

        internal void AddParam(IGH_Param param, bool input)
        {
            param.Attributes.Parent = Attributes;
            (input ? Params.Input : Params.Output).Add(param);
        }

        public override void ClearData()
        {
            base.ClearData();
            foreach (var param in Params.Input.Concat(Params.Output)) param.ClearData();
        }

        /// <summary>Each input takes the data of its sources (or its own data).</summary>
        public override void CollectData()
        {
            foreach (var input in Params.Input) { input.ClearData(); input.CollectData(); input.ComputeData(); }
            Phase = GH_SolutionPhase.Collected;
        }

        /// <summary>Runs SolveInstance once per iteration of the longest input; an empty required input stops the solve.</summary>
        public override void ComputeData()
        {
            Phase = GH_SolutionPhase.Computing;
            foreach (var output in Params.Output) output.ClearData();
            var access = new GH_DataAccess(this);
            bool ready = true;
            foreach (var input in Params.Input)
                if (!input.Optional && input.VolatileData.DataCount == 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {input.NickName} failed to collect data");
                    ready = false;
                }
            if (ready)
            {
                BeforeSolveInstance();
                for (int i = 0; i < access.IterationCount; i++)
                {
                    access.Iteration = i;
                    try { SolveInstance(access); }
                    catch (Exception e) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Solution exception:" + e.Message); }
                }
                AfterSolveInstance();
            }
            foreach (var output in Params.Output) output.Phase = GH_SolutionPhase.Computed;
            Phase = RuntimeMessageLevel == GH_RuntimeMessageLevel.Error ? GH_SolutionPhase.Failed : GH_SolutionPhase.Computed;
        }

        internal override IEnumerable<IGH_DocumentObject> Downstream() =>
            Params.Output.SelectMany(o => o.Recipients).Select(r => r.Attributes?.GetTopLevel?.DocObject ?? r).Distinct();
    }

    /// <summary>The data of one iteration: each input's item, branch or tree (the last one again for shorter inputs).</summary>
    public partial class GH_DataAccess : IGH_DataAccess
    {
        private readonly GH_Component _component;
        // Per input: the units iterated over, each with its path: an item, a branch or the whole tree.
        private readonly List<List<(GH_Path path, object unit)>> _units = new List<List<(GH_Path, object)>>();
        private readonly int _driver;

        public GH_DataAccess(GH_Component component)
        {
            _component = component;
            int longest = 0;
            for (int i = 0; i < component.Params.Input.Count; i++)
            {
                var input = component.Params.Input[i];
                var tree = input.VolatileData;
                var units = new List<(GH_Path, object)>();
                switch (input.Access)
                {
                    case GH_ParamAccess.tree: units.Add((new GH_Path(0), tree)); break;
                    case GH_ParamAccess.list: foreach (var path in tree.Paths) units.Add((path, tree.get_Branch(path))); break;
                    default: foreach (var path in tree.Paths) foreach (var item in tree.get_Branch(path)) units.Add((path, item)); break;
                }
                _units.Add(units);
                if (units.Count > longest) { longest = units.Count; _driver = i; }
            }
            IterationCount = Math.Max(1, longest);
        }

        public int Iteration { get; internal set; }
        public int IterationCount { get; }

        private bool TryUnit(int index, out (GH_Path path, object unit) unit)
        {
            unit = default;
            if (index < 0 || index >= _units.Count || _units[index].Count == 0) return false;
            // In this stub, an item-access input's items from all of its branches form one list,
            // and inputs are paired by their position in that list, with the last item repeated
            // for shorter inputs. Grasshopper pairs branches first and then items within each
            // branch. For example, take A = {0}:[a,b], {1}:[c] and B = {0}:[x,y,z]. Here the pairs
            // are (a,x), (b,y) and (c,z). Grasshopper gives (a,x), (b,y), (b,z), (c,x), (c,y) and
            // (c,z).
            unit = _units[index][Math.Min(Iteration, _units[index].Count - 1)];
            return true;
        }

        private bool Cast<T>(object item, out T value)
        {
            value = default;
            if (item is null) return false;
            if (GH_Convert.TryConvert(item, typeof(T), out var converted)) { value = (T)converted; return true; }
            _component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {(item as IGH_Goo)?.TypeName ?? item.GetType().Name} to {typeof(T).Name}");
            return false;
        }

        public bool GetData<T>(int index, ref T destination)
        {
            if (!TryUnit(index, out var unit)) return false;
            object item = unit.unit is IList branch ? (branch.Count > 0 ? branch[0] : null) : unit.unit is IGH_Structure tree ? tree.AllData(true).FirstOrDefault() : unit.unit;
            if (!Cast(item, out T value)) return false;
            destination = value;
            return true;
        }

        public bool GetDataList<T>(int index, List<T> list)
        {
            if (!TryUnit(index, out var unit)) return false;
            IEnumerable items = unit.unit as IList ?? (unit.unit is IGH_Structure tree ? tree.AllData(false) : (IEnumerable)new[] { unit.unit });
            foreach (var item in items) if (Cast(item, out T value)) list.Add(value);
            return true;
        }

        public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo
        {
            tree = new GH_Structure<T>();
            if (index < 0 || index >= _component.Params.Input.Count) return false;
            var source = _component.Params.Input[index].VolatileData;
            foreach (var path in source.Paths)
            {
                var branch = tree.EnsurePath(path);
                foreach (var item in source.get_Branch(path)) branch.Add(item is null ? default : Cast(item, out T value) ? value : default);
            }
            return true;
        }

        // Outputs go to the path of the longest input's current item or branch; a list made per item gets its own branch.
        private GH_Path OutputPath(bool list)
        {
            if (!TryUnit(_driver, out var unit)) return new GH_Path(list ? new[] { 0, Iteration } : new[] { 0 });
            var path = unit.path;
            if (list && _component.Params.Input[_driver].Access == GH_ParamAccess.item && _units[_driver].Count > 1)
                path = path.AppendElement(_units[_driver].Take(Math.Min(Iteration, _units[_driver].Count - 1)).Count(u => u.path.Equals(unit.path)));
            return path;
        }

        public bool SetData(int index, object data)
        {
            if (index < 0 || index >= _component.Params.Output.Count) return false;
            _component.Params.Output[index].AddVolatileData(OutputPath(false), -1, data);
            return true;
        }

        public bool SetDataList(int index, IEnumerable data)
        {
            if (index < 0 || index >= _component.Params.Output.Count) return false;
            _component.Params.Output[index].AddVolatileDataList(OutputPath(true), data);
            return true;
        }

        public bool SetDataTree(int index, IGH_Structure tree)
        {
            if (index < 0 || index >= _component.Params.Output.Count || tree is null) return false;
            _component.Params.Output[index].AddVolatileDataTree(tree);
            return true;
        }
    }

    public abstract partial class GH_Component
    {
        /// <summary>Adds parameters to a component; each Add… returns the new parameter's index.</summary>
        public abstract partial class GH_ParamManager
        {
            private readonly GH_Component _owner;
            private readonly bool _input;
            internal GH_ParamManager(GH_Component owner, bool input) { _owner = owner; _input = input; }
            private List<IGH_Param> List => _input ? _owner.Params.Input : _owner.Params.Output;
            public int ParamCount => List.Count;
            public IGH_Param this[int index] => List[index];

            public int AddParameter(IGH_Param param, string name, string nickname, string description, GH_ParamAccess access)
            {
                param.Name = name; param.NickName = nickname; param.Description = description; param.Access = access;
                _owner.AddParam(param, _input);
                return List.Count - 1;
            }

            private int Add<P>(P param, string name, string nickname, string description, GH_ParamAccess access, object[] defaults) where P : IGH_Param
            {
                int index = AddParameter(param, name, nickname, description, access);
                if (defaults.Length > 0 && param.GetType().GetMethod("SetPersistentData", new[] { typeof(object[]) }) is { } set) set.Invoke(param, new object[] { defaults });
                return index;
            }

            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, params double[] defaults) => Add(new Param_Number(), name, nickname, description, access, defaults.Cast<object>().ToArray());
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, params int[] defaults) => Add(new Param_Integer(), name, nickname, description, access, defaults.Cast<object>().ToArray());
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, params bool[] defaults) => Add(new Param_Boolean(), name, nickname, description, access, defaults.Cast<object>().ToArray());
            public int AddIntervalParameter(string name, string nickname, string description, GH_ParamAccess access, params Interval[] defaults) => Add(new Param_Interval(), name, nickname, description, access, defaults.Cast<object>().ToArray());
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access, params Plane[] defaults) => Add(new Param_Plane(), name, nickname, description, access, defaults.Cast<object>().ToArray());
            /// <summary>
            /// Unlike Grasshopper's parameter manager, this stub has no overload that takes a
            /// default point.
            /// </summary>
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Point(), name, nickname, description, access, Array.Empty<object>());
            public int AddLineParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Line(), name, nickname, description, access, Array.Empty<object>());
            public int AddBoxParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Box(), name, nickname, description, access, Array.Empty<object>());
            public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Mesh(), name, nickname, description, access, Array.Empty<object>());
            public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Curve(), name, nickname, description, access, Array.Empty<object>());
            public int AddBrepParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Brep(), name, nickname, description, access, Array.Empty<object>());
            public int AddSurfaceParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Surface(), name, nickname, description, access, Array.Empty<object>());
            public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Geometry(), name, nickname, description, access, Array.Empty<object>());
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_GenericObject(), name, nickname, description, access, Array.Empty<object>());
        }

        public partial class GH_InputParamManager : GH_ParamManager { internal GH_InputParamManager(GH_Component owner) : base(owner, true) { } }
        public partial class GH_OutputParamManager : GH_ParamManager { internal GH_OutputParamManager(GH_Component owner) : base(owner, false) { } }
    }

    /// <summary>What a component library tells Grasshopper about itself.</summary>
    public abstract partial class GH_AssemblyInfo
    {
        public virtual string Name => GetType().Assembly.GetName().Name;
        public virtual Bitmap Icon => null;
        public virtual string Description => string.Empty;
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => string.Empty;
        public virtual string AuthorContact => string.Empty;
        public virtual string Version => AssemblyVersion;
        public virtual string AssemblyVersion => GetType().Assembly.GetName().Version?.ToString();
    }
}
