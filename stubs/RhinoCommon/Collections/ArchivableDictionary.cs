// Stand-in for Rhino.Collections.ArchivableDictionary: the user dictionary kept on object attributes (values by key).
namespace Rhino.Collections
{
    public partial class ArchivableDictionary
    {
        private readonly Dictionary<string, object> _items = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public int Count => _items.Count;
        public ICollection<string> Keys => _items.Keys;
        public bool ContainsKey(string key) => _items.ContainsKey(key);
        public bool Set(string key, string value) { _items[key] = value; return true; }
        public bool Set(string key, int value) { _items[key] = value; return true; }
        public bool Set(string key, double value) { _items[key] = value; return true; }
        public bool Set(string key, bool value) { _items[key] = value; return true; }
        public bool Set(string key, Guid value) { _items[key] = value; return true; }
        public bool TryGetString(string key, out string value) { value = _items.TryGetValue(key, out var v) ? v as string : null; return value is not null; }
        public bool TryGetDouble(string key, out double value) { var ok = _items.TryGetValue(key, out var v) && v is double; value = ok ? (double)v : 0; return ok; }
        public bool Remove(string key) => _items.Remove(key);
        public void Clear() => _items.Clear();
        public ArchivableDictionary Clone() { var copy = new ArchivableDictionary(); foreach (var item in _items) copy._items[item.Key] = item.Value; return copy; }
    }
}
