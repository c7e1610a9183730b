// Stand-in for Rhino.DocObjects: objects of a model with their attributes, layers, groups and materials (colours, transparency,
// shine and textures), and the event arguments of the document events.
using System.Drawing;
using Rhino.Collections;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public enum ObjectMode { Normal = 0, Hidden = 1, Locked = 2, InstanceDefinitionObject = 3 }
    public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1, ColorFromMaterial = 2, ColorFromParent = 3 }
    public enum ObjectMaterialSource { MaterialFromLayer = 0, MaterialFromObject = 1, MaterialFromParent = 3 }

    public partial class ObjectAttributes
    {
        private List<int> _groups = new List<int>();
        public Guid ObjectId { get; internal set; }
        public string Name { get; set; } = string.Empty;
        public int LayerIndex { get; set; }
        public ObjectMode Mode { get; set; }
        public bool Visible { get; set; } = true;
        public ObjectColorSource ColorSource { get; set; }
        public ObjectMaterialSource MaterialSource { get; set; }
        public int MaterialIndex { get; set; } = -1;
        /// <summary>The meshing an object's render and analysis meshes use instead of the document's.</summary>
        public MeshingParameters CustomMeshingParameters { get; set; }
        public ArchivableDictionary UserDictionary { get; private set; } = new ArchivableDictionary();
        public int GroupCount => _groups.Count;
        public int[] GetGroupList() => _groups.Count == 0 ? null : _groups.ToArray();
        public void AddToGroup(int groupIndex) { if (!_groups.Contains(groupIndex)) _groups.Add(groupIndex); }
        public ObjectAttributes Duplicate()
        {
            var copy = (ObjectAttributes)MemberwiseClone();
            copy._groups = new List<int>(_groups);
            copy.UserDictionary = UserDictionary.Clone();
            return copy;
        }
    }

    public partial class RhinoObject
    {
        internal RhinoObject(RhinoDoc document, GeometryBase geometry, ObjectAttributes attributes)
        {
            Document = document;
            Geometry = geometry;
            Attributes = attributes ?? new ObjectAttributes();
            Id = Attributes.ObjectId == Guid.Empty ? Guid.NewGuid() : Attributes.ObjectId;
            Attributes.ObjectId = Id;
        }

        public Guid Id { get; }
        public RhinoDoc Document { get; }
        public GeometryBase Geometry { get; internal set; }
        public ObjectAttributes Attributes { get; set; }
        public string Name => Attributes.Name;
        public bool IsDeleted { get; internal set; }
        /// <summary>True for objects that come from a linked or reference model (they cannot be changed).</summary>
        public bool IsReference { get; set; }
        public bool IsLocked => Attributes.Mode == ObjectMode.Locked;
        public bool IsHidden => Attributes.Mode == ObjectMode.Hidden;
        public bool Visible => Attributes.Visible && !IsHidden;
        internal bool Selected { get; set; }
        /// <summary>0 not selected, 2 selected (Rhino's convention for a whole object).</summary>
        public int IsSelected(bool checkSubObjects) => Selected ? 2 : 0;
        public int Select(bool on) => Document.Objects.Select(Id, on) ? 1 : 0;
        public bool CommitChanges() => Document.Objects.ModifyAttributes(this, Attributes, true);

        public ObjectType ObjectType => Geometry switch
        {
            Mesh => ObjectType.Mesh,
            Brep => ObjectType.Brep,
            Extrusion => ObjectType.Extrusion,
            Surface => ObjectType.Surface,
            Curve => ObjectType.Curve,
            SubD => ObjectType.SubD,
            PointCloud => ObjectType.PointSet,
            Rhino.Geometry.Point => ObjectType.Point,
            _ => ObjectType.None,
        };
    }

    public partial class Layer
    {
        public const string PathSeparator = "::";
        public string Name { get; set; } = string.Empty;
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public int Index { get; internal set; } = -1;
        public Guid ParentLayerId { get; set; }
        public Color Color { get; set; } = Color.Black;
        public bool IsVisible { get; set; } = true;
        public bool IsLocked { get; set; }
        /// <summary>True for layers of a linked or reference model.</summary>
        public bool IsReference { get; set; }
        public bool IsDeleted { get; internal set; }
        public int SortIndex { get; set; } = -1;
        internal RhinoDoc Document { get; set; }
        /// <summary>The names of the layer and its parents, joined with "::".</summary>
        public string FullPath
        {
            get
            {
                var names = new List<string> { Name };
                var seen = new HashSet<Guid> { Id };
                for (var parent = Document?.Layers.FindId(ParentLayerId); parent is not null && seen.Add(parent.Id); parent = Document.Layers.FindId(parent.ParentLayerId))
                    names.Insert(0, parent.Name);
                return string.Join(PathSeparator, names);
            }
        }
        public Layer Duplicate() => (Layer)MemberwiseClone();
    }

    public partial class Group
    {
        public string Name { get; set; } = string.Empty;
        public int Index { get; internal set; }
        public Guid Id { get; internal set; } = Guid.NewGuid();
    }

    public partial class Material : IDisposable
    {
        /// <summary>The top of Shine's range.</summary>
        public const double MaxShine = 255.0;
        public string Name { get; set; } = string.Empty;
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public int Index { get; internal set; } = -1;
        public Color DiffuseColor { get; set; } = Color.White;
        public Color SpecularColor { get; set; } = Color.White;
        public Color EmissionColor { get; set; } = Color.Black;
        public Color TransparentColor { get; set; } = Color.White;
        public double Transparency { get; set; }
        public double Shine { get; set; }
        public double Reflectivity { get; set; }
        private Texture _bitmap, _bump, _environment, _transparency;
        public bool SetBitmapTexture(Texture texture) { _bitmap = texture; return texture != null; }
        public bool SetBumpTexture(Texture texture) { _bump = texture; return texture != null; }
        public bool SetEnvironmentTexture(Texture texture) { _environment = texture; return texture != null; }
        public bool SetTransparencyTexture(Texture texture) { _transparency = texture; return texture != null; }

        /// <summary>Copies every setting of another material.</summary>
        public void CopyFrom(Material other)
        {
            Name = other.Name; DiffuseColor = other.DiffuseColor; SpecularColor = other.SpecularColor; EmissionColor = other.EmissionColor;
            TransparentColor = other.TransparentColor; Transparency = other.Transparency; Shine = other.Shine; Reflectivity = other.Reflectivity;
            _bitmap = other._bitmap; _bump = other._bump; _environment = other._environment; _transparency = other._transparency;
        }

        /// <summary>The document's table holds this material itself, so its changes are in; false when it is in no table.</summary>
        public bool CommitChanges() => Index >= 0;

        /// <summary>
        /// Disposing does nothing in this stub; RhinoCommon's Material frees the unmanaged object
        /// behind it.
        /// </summary>
        public void Dispose() { }
    }

    public partial class Texture
    {
        public string FileName { get; set; }
    }

    public partial class RhinoObjectEventArgs : EventArgs
    {
        public RhinoObjectEventArgs(RhinoObject obj) { TheObject = obj; }
        public RhinoObject TheObject { get; }
        public Guid ObjectId => TheObject?.Id ?? Guid.Empty;
    }

    public partial class RhinoReplaceObjectEventArgs : EventArgs
    {
        public RhinoReplaceObjectEventArgs(RhinoDoc document, RhinoObject oldObject, RhinoObject newObject) { Document = document; OldRhinoObject = oldObject; NewRhinoObject = newObject; }
        public RhinoDoc Document { get; }
        public RhinoObject OldRhinoObject { get; }
        public RhinoObject NewRhinoObject { get; }
        public Guid ObjectId => OldRhinoObject?.Id ?? Guid.Empty;
    }

    public partial class RhinoModifyObjectAttributesEventArgs : EventArgs
    {
        public RhinoModifyObjectAttributesEventArgs(RhinoDoc document, RhinoObject obj, ObjectAttributes oldAttributes, ObjectAttributes newAttributes) { Document = document; RhinoObject = obj; OldAttributes = oldAttributes; NewAttributes = newAttributes; }
        public RhinoDoc Document { get; }
        public RhinoObject RhinoObject { get; }
        public ObjectAttributes OldAttributes { get; }
        public ObjectAttributes NewAttributes { get; }
    }

    public partial class RhinoObjectSelectionEventArgs : EventArgs
    {
        public RhinoObjectSelectionEventArgs(RhinoDoc document, RhinoObject[] objects, bool selected) { Document = document; RhinoObjects = objects; Selected = selected; }
        public RhinoDoc Document { get; }
        public RhinoObject[] RhinoObjects { get; }
        public bool Selected { get; }
    }

    public partial class RhinoDeselectAllObjectsEventArgs : EventArgs
    {
        public RhinoDeselectAllObjectsEventArgs(RhinoDoc document, int count) { Document = document; ObjectCount = count; }
        public RhinoDoc Document { get; }
        public int ObjectCount { get; }
    }
}
