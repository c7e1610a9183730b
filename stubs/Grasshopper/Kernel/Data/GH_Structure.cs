// Stand-in for Grasshopper.Kernel.Data: data trees (branches of goo under paths such as {0;1}).
using System.Collections;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data
{
    public sealed partial class GH_Path : IComparable<GH_Path>, IEquatable<GH_Path>
    {
        public GH_Path(params int[] indices) { Indices = (indices ?? Array.Empty<int>()).ToArray(); }
        public GH_Path(GH_Path other) : this(other.Indices) { }
        public int[] Indices { get; }
        public int Length => Indices.Length;
        public int this[int index] => Indices[index];
        public GH_Path AppendElement(int index) => new GH_Path(Indices.Append(index).ToArray());
        public override string ToString() => "{" + string.Join(";", Indices) + "}";
        public static bool TryParse(string text, out GH_Path path)
        {
            path = null;
            var inner = (text ?? "").Trim().TrimStart('{').TrimEnd('}');
            var parts = inner.Length == 0 ? Array.Empty<string>() : inner.Split(';');
            var indices = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++) if (!int.TryParse(parts[i].Trim(), out indices[i])) return false;
            path = new GH_Path(indices);
            return true;
        }
        public bool Equals(GH_Path other) => other is not null && Indices.SequenceEqual(other.Indices);
        public override bool Equals(object obj) => Equals(obj as GH_Path);
        public override int GetHashCode() { int h = 17; foreach (var i in Indices) h = h * 31 + i; return h; }
        public int CompareTo(GH_Path other)
        {
            for (int i = 0; i < Math.Min(Length, other.Length); i++) if (Indices[i] != other.Indices[i]) return Indices[i].CompareTo(other.Indices[i]);
            return Length.CompareTo(other.Length);
        }
    }

    public partial interface IGH_Structure
    {
        int PathCount { get; }
        int DataCount { get; }
        bool IsEmpty { get; }
        IList<GH_Path> Paths { get; }
        IEnumerable<IGH_Goo> AllData(bool skipNulls);
        IList get_Branch(GH_Path path);
        void Clear();
    }

    public partial class GH_Structure<T> : IGH_Structure where T : IGH_Goo
    {
        private readonly List<GH_Path> _paths = new List<GH_Path>();
        private readonly List<List<T>> _branches = new List<List<T>>();

        public GH_Structure() { }
        public GH_Structure(GH_Structure<T> other, bool shallowCopy)
        {
            for (int i = 0; i < other._paths.Count; i++)
                foreach (var item in other._branches[i]) Append(shallowCopy || item is null ? item : (T)item.Duplicate(), other._paths[i]);
            foreach (var path in other._paths) EnsurePath(path);
        }

        public IList<GH_Path> Paths => _paths.AsReadOnly();
        public IList<List<T>> Branches => _branches.AsReadOnly();
        public int PathCount => _paths.Count;
        public int DataCount => _branches.Sum(b => b.Count);
        public bool IsEmpty => DataCount == 0;

        public List<T> EnsurePath(GH_Path path)
        {
            int index = _paths.IndexOf(path);
            if (index >= 0) return _branches[index];
            // A new path always goes at the end, so Paths and Branches keep the order in which
            // paths were first added; Grasshopper's own tree keeps its paths sorted.
            _paths.Add(path);
            var branch = new List<T>();
            _branches.Add(branch);
            return branch;
        }
        public List<T> EnsurePath(params int[] indices) => EnsurePath(new GH_Path(indices));

        public void Append(T data) => Append(data, _paths.Count > 0 ? _paths[_paths.Count - 1] : new GH_Path(0));
        public void Append(T data, GH_Path path) => EnsurePath(path).Add(data);
        public void AppendRange(IEnumerable<T> data) => AppendRange(data, _paths.Count > 0 ? _paths[_paths.Count - 1] : new GH_Path(0));
        public void AppendRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);
        public List<T> get_Branch(GH_Path path) { int index = _paths.IndexOf(path); return index < 0 ? null : _branches[index]; }
        IList IGH_Structure.get_Branch(GH_Path path) => get_Branch(path);
        public T FirstItem(bool skipNulls) => AllData(skipNulls).Cast<T>().FirstOrDefault();
        public void Clear() { _paths.Clear(); _branches.Clear(); }
        public IEnumerable<IGH_Goo> AllData(bool skipNulls)
        {
            foreach (var branch in _branches)
                foreach (var item in branch)
                    if (!skipNulls || item is not null) yield return item;
        }
        public GH_Structure<T> Duplicate() => new GH_Structure<T>(this, false);
        public override string ToString() => $"Tree (PathCount={PathCount} DataCount={DataCount})";
    }
}
