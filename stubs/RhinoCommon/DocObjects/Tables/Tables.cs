// Stand-in for Rhino.DocObjects.Tables: the model's tables. Object operations raise the document events Rhino raises
// (add, delete, undelete, replace, attributes, selection); layer changes raise LayerTableEvent.
using System.Collections;
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
    /// <summary>
    /// Only Added and Deleted exist here, while RhinoCommon's LayerTableEventType also has
    /// Undeleted, Modified, Sorted and Current.
    /// </summary>
    public enum LayerTableEventType { Added = 0, Deleted = 1 }

    public partial class LayerTableEventArgs : EventArgs
    {
        public LayerTableEventArgs(RhinoDoc document, LayerTableEventType type, int index, Layer oldState) { Document = document; EventType = type; LayerIndex = index; OldState = oldState; }
        public RhinoDoc Document { get; }
        public LayerTableEventType EventType { get; }
        public int LayerIndex { get; }
        public Layer OldState { get; }
    }

    public partial class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly RhinoDoc _doc;
        private readonly List<RhinoObject> _objects = new List<RhinoObject>();
        internal ObjectTable(RhinoDoc doc) { _doc = doc; }

        public RhinoDoc Document => _doc;
        public int Count => _objects.Count;

        /// <summary>Adds a copy of the geometry as a new object; returns its id (Guid.Empty when there is nothing to add).</summary>
        public Guid Add(GeometryBase geometry, ObjectAttributes attributes = null)
        {
            if (geometry is null) return Guid.Empty;
            var attrs = attributes?.Duplicate() ?? _doc.CreateDefaultAttributes();
            if (attrs.ObjectId != Guid.Empty && FindId(attrs.ObjectId) is not null) attrs.ObjectId = Guid.Empty;
            var obj = new RhinoObject(_doc, geometry.Duplicate(), attrs);
            _objects.Add(obj);
            _doc.OnAdd(obj);
            return obj.Id;
        }

        public RhinoObject FindId(Guid id) => id == Guid.Empty ? null : _objects.FirstOrDefault(o => o.Id == id);

        public bool Delete(Guid objectId, bool quiet) => Delete(FindId(objectId), quiet, false);
        public bool Delete(RhinoObject obj, bool quiet) => Delete(obj, quiet, false);
        /// <summary>Deletes the object; a locked object is only deleted when ignoreModes, a reference object never.</summary>
        public bool Delete(RhinoObject obj, bool quiet, bool ignoreModes)
        {
            if (obj is null || obj.IsReference || !_objects.Contains(obj)) return false;
            if (!ignoreModes && (obj.IsLocked || obj.IsHidden)) return false;
            _objects.Remove(obj);
            obj.Selected = false;
            obj.IsDeleted = true;
            _doc.OnDelete(obj);
            return true;
        }
        public int Delete(IEnumerable<Guid> objectIds, bool quiet) => objectIds.Count(id => Delete(id, quiet));

        /// <summary>The older name of FindId.</summary>
        public RhinoObject Find(Guid objectId) => FindId(objectId);

        /// <summary>Puts new geometry in place of an object's, keeping its id; raises ReplaceRhinoObject.</summary>
        public bool Replace(Guid objectId, GeometryBase geometry)
        {
            var old = FindId(objectId);
            if (old is null || geometry is null || old.IsReference) return false;
            var neu = new RhinoObject(_doc, geometry.Duplicate(), old.Attributes.Duplicate()) { Selected = old.Selected };
            _objects[_objects.IndexOf(old)] = neu;
            old.IsDeleted = true;
            _doc.OnReplace(old, neu);
            return true;
        }

        public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet) => ModifyAttributes(FindId(objectId), newAttributes, quiet);
        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
        {
            if (obj is null || newAttributes is null || obj.IsReference) return false;
            var old = obj.Attributes;
            obj.Attributes = newAttributes.Duplicate();
            obj.Attributes.ObjectId = obj.Id;
            _doc.OnModifyAttributes(obj, old);
            return true;
        }

        public bool Hide(Guid objectId, bool ignoreLayerMode) => Hide(FindId(objectId), ignoreLayerMode);
        /// <summary>
        /// ignoreLayerMode is ignored, so only the object's own mode is checked, whereas Rhino uses
        /// the flag to hide an object even when it is on a layer that is locked or off.
        /// </summary>
        public bool Hide(RhinoObject obj, bool ignoreLayerMode) => SetMode(obj, ObjectMode.Hidden, ObjectMode.Normal);
        public bool Show(Guid objectId, bool ignoreLayerMode) => Show(FindId(objectId), ignoreLayerMode);
        /// <summary>
        /// Show ignores ignoreLayerMode in the same way as Hide.
        /// </summary>
        public bool Show(RhinoObject obj, bool ignoreLayerMode) => SetMode(obj, ObjectMode.Normal, ObjectMode.Hidden);
        /// <summary>
        /// Lock ignores ignoreLayerMode in the same way as Hide and Show.
        /// </summary>
        public bool Lock(Guid objectId, bool ignoreLayerMode) => SetMode(FindId(objectId), ObjectMode.Locked, ObjectMode.Normal);

        private bool SetMode(RhinoObject obj, ObjectMode mode, ObjectMode from)
        {
            if (obj is null || obj.Attributes.Mode != from) return false;
            var attrs = obj.Attributes.Duplicate();
            attrs.Mode = mode;
            if (mode != ObjectMode.Normal && obj.Selected) Select(obj.Id, false);
            return ModifyAttributes(obj, attrs, true);
        }

        /// <summary>Selects or deselects an object; hidden and locked objects cannot be selected.</summary>
        public bool Select(Guid objectId, bool select = true)
        {
            var obj = FindId(objectId);
            if (obj is null || select && (obj.IsHidden || obj.IsLocked || !obj.Visible)) return false;
            if (obj.Selected == select) return true;
            obj.Selected = select;
            _doc.OnSelect(new[] { obj }, select);
            return true;
        }
        public int Select(IEnumerable<Guid> objectIds) => objectIds.Count(id => Select(id, true));

        public int UnselectAll()
        {
            var selected = _objects.Where(o => o.Selected).ToList();
            foreach (var obj in selected) obj.Selected = false;
            if (selected.Count > 0) _doc.OnDeselectAll(selected.Count);
            return selected.Count;
        }

        /// <summary>
        /// includeLights and includeGrips are ignored, so every selected object is returned, while
        /// Rhino leaves out lights and grips unless those flags are true.
        /// </summary>
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) => _objects.Where(o => o.Selected).ToList();
        public IEnumerable<RhinoObject> GetObjectList(ObjectType typeFilter) => _objects.Where(o => typeFilter == ObjectType.AnyObject || (o.ObjectType & typeFilter) != 0).ToList();

        public IEnumerator<RhinoObject> GetEnumerator() => _objects.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class LayerTable : IEnumerable<Layer>
    {
        private readonly RhinoDoc _doc;
        private readonly List<Layer> _layers = new List<Layer>();
        internal LayerTable(RhinoDoc doc) { _doc = doc; }

        public RhinoDoc Document => _doc;
        public int Count => _layers.Count;
        public Layer this[int index] => index >= 0 && index < _layers.Count ? _layers[index] : null;
        public int CurrentLayerIndex { get; private set; }

        /// <summary>Adds a copy of the layer; returns its index, or -1 when a sibling already has that name.</summary>
        public int Add(Layer layer)
        {
            if (layer is null || string.IsNullOrWhiteSpace(layer.Name)) return -1;
            if (_layers.Any(l => !l.IsDeleted && l.ParentLayerId == layer.ParentLayerId && string.Equals(l.Name, layer.Name, StringComparison.OrdinalIgnoreCase))) return -1;
            var copy = layer.Duplicate();
            copy.Index = _layers.Count;
            copy.Document = _doc;
            if (copy.Id == Guid.Empty || FindId(copy.Id) is not null) copy.Id = Guid.NewGuid();
            if (copy.SortIndex < 0) copy.SortIndex = copy.Index;
            _layers.Add(copy);
            _doc.OnLayerTable(LayerTableEventType.Added, copy.Index, null);
            return copy.Index;
        }
        public int Add(string layerName, Color layerColor) => Add(new Layer { Name = layerName, Color = layerColor });

        public bool Delete(int layerIndex, bool quiet)
        {
            var layer = this[layerIndex];
            if (layer is null || layer.IsDeleted || layerIndex == CurrentLayerIndex || _doc.Objects.Any(o => o.Attributes.LayerIndex == layerIndex)) return false;
            layer.IsDeleted = true;
            _doc.OnLayerTable(LayerTableEventType.Deleted, layerIndex, null);
            return true;
        }

        public Layer FindId(Guid layerId) => layerId == Guid.Empty ? null : _layers.FirstOrDefault(l => l.Id == layerId && !l.IsDeleted);
        public Layer FindIndex(int index) => this[index];

        /// <summary>Every layer by index, deleted ones included, as Rhino's layer table enumerates them.</summary>
        public IEnumerator<Layer> GetEnumerator() => _layers.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class GroupTable : IEnumerable<Group>
    {
        private readonly RhinoDoc _doc;
        private readonly List<Group> _groups = new List<Group>();
        internal GroupTable(RhinoDoc doc) { _doc = doc; }

        public int Count => _groups.Count;
        public Group this[int index] => index >= 0 && index < _groups.Count ? _groups[index] : null;
        public int Add() => Add(null, Enumerable.Empty<Guid>());
        public int Add(IEnumerable<Guid> objectIds) => Add(null, objectIds);
        /// <summary>Adds a group and puts the objects in it; returns its index (-1 when the name is taken).</summary>
        public int Add(string groupName, IEnumerable<Guid> objectIds)
        {
            if (!string.IsNullOrEmpty(groupName) && Find(groupName) >= 0) return -1;
            var group = new Group { Name = groupName ?? $"Group{_groups.Count:00}", Index = _groups.Count };
            _groups.Add(group);
            AddToGroup(group.Index, objectIds ?? Enumerable.Empty<Guid>());
            return group.Index;
        }
        public bool AddToGroup(int groupIndex, IEnumerable<Guid> objectIds)
        {
            if (this[groupIndex] is null) return false;
            foreach (var obj in objectIds.Select(_doc.Objects.FindId).Where(o => o is not null))
            {
                var attrs = obj.Attributes.Duplicate();
                attrs.AddToGroup(groupIndex);
                _doc.Objects.ModifyAttributes(obj, attrs, true);
            }
            return true;
        }
        public int Find(string groupName) => _groups.FindIndex(g => string.Equals(g.Name, groupName, StringComparison.OrdinalIgnoreCase));
        public RhinoObject[] GroupMembers(int groupIndex) => _doc.Objects.Where(o => o.Attributes.GetGroupList()?.Contains(groupIndex) == true).ToArray();
        public IEnumerator<Group> GetEnumerator() => _groups.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class MaterialTable : IEnumerable<Material>
    {
        private readonly RhinoDoc _doc;
        private readonly List<Material> _materials = new List<Material>();
        internal MaterialTable(RhinoDoc doc) { _doc = doc; }

        public int Count => _materials.Count;
        public Material this[int index] => index >= 0 && index < _materials.Count ? _materials[index] : null;
        public int Add() => Add(new Material());
        /// <summary>
        /// The caller's Material instance itself is stored and its Index set, so later changes to
        /// it show in the table, while Rhino adds a copy of the given material.
        /// </summary>
        public int Add(Material material)
        {
            material.Index = _materials.Count;
            _materials.Add(material);
            return material.Index;
        }
        /// <summary>
        /// ignoreDeletedMaterials is ignored, whereas Rhino skips deleted materials when it is
        /// true.
        /// </summary>
        public int Find(string materialName, bool ignoreDeletedMaterials) => _materials.FindIndex(m => string.Equals(m.Name, materialName, StringComparison.OrdinalIgnoreCase));
        public IEnumerator<Material> GetEnumerator() => _materials.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The model's views: one perspective view. Redraw counts the redraws and runs the view's draw pass.</summary>
    public partial class ViewTable : IEnumerable<RhinoView>
    {
        private readonly RhinoDoc _doc;
        private RhinoView _view;
        internal ViewTable(RhinoDoc doc) { _doc = doc; }
        public RhinoDoc Document => _doc;
        public RhinoView ActiveView => _view ??= new RhinoView(Document);
        public bool RedrawEnabled { get; set; } = true;
        public int RedrawCount { get; private set; }
        public void Redraw()
        {
            if (!RedrawEnabled) return;
            RedrawCount++;
            ActiveView.Redraw();
        }
        public IEnumerator<RhinoView> GetEnumerator() { yield return ActiveView; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
