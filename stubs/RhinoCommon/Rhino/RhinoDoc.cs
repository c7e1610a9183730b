// Stand-in for Rhino.RhinoDoc: a model held in memory (objects, layers, groups, materials, render materials, views,
// undo records, tolerances, units and render-mesh quality) whose table operations raise the document events as Rhino
// does. Nothing is drawn. A .3dm (File3dm's plain format) is imported keeping its object ids; a unit change scales
// every object by the ratio of the units, replacing it in the object table.
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Rhino
{
    /// <summary>
    /// Only some of Rhino's unit systems are declared here, at the same numbers Rhino gives them;
    /// others, such as Nanometers or custom units, are missing.
    /// </summary>
    public enum UnitSystem { None = 0, Microns = 1, Millimeters = 2, Centimeters = 3, Meters = 4, Kilometers = 5, Inches = 8, Feet = 9, Miles = 10, Yards = 19 }

    public partial class DocumentEventArgs : EventArgs
    {
        public DocumentEventArgs(RhinoDoc document) { Document = document; }
        public RhinoDoc Document { get; }
    }

    public partial class RhinoDoc
    {
        private static uint _nextSerial = 1;
        private static RhinoDoc _active;
        private uint _undoSerial;

        public RhinoDoc()
        {
            RuntimeSerialNumber = _nextSerial++;
            Objects = new ObjectTable(this);
            Layers = new LayerTable(this);
            Groups = new GroupTable(this);
            Materials = new MaterialTable(this);
            Views = new ViewTable(this);
        }

        /// <summary>The document commands work on; Rhino always has one, so a first one is made when asked for.</summary>
        public static RhinoDoc ActiveDoc
        {
            get { if (_active is null) Create(null); return _active; }
            set => _active = value;
        }

        /// <summary>Opens a new empty model (with its default layer) and makes it the active document.</summary>
        public static RhinoDoc Create(string modelTemplateFileName)
        {
            var doc = new RhinoDoc();
            doc.Layers.Add(new Layer { Name = "Default" });
            _active = doc;
            NewDocument?.Invoke(null, new DocumentEventArgs(doc));
            EndOpenDocumentInitialViewUpdate?.Invoke(null, new DocumentEventArgs(doc));
            return doc;
        }

        public uint RuntimeSerialNumber { get; }
        public string Name { get; set; } = string.Empty;
        public string Path { get; set; } = string.Empty;
        public bool IsHeadless { get; set; }
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public double ModelAngleToleranceRadians { get; set; } = Math.PI / 180.0;

        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public GroupTable Groups { get; }
        public MaterialTable Materials { get; }
        public ViewTable Views { get; }

        private Render.RenderMaterialTable _renderMaterials;
        public Render.RenderMaterialTable RenderMaterials => _renderMaterials ??= new Render.RenderMaterialTable(this);

        /// <summary>The document's render-mesh quality setting.</summary>
        public MeshingParameterStyle MeshingParameterStyle { get; set; } = MeshingParameterStyle.Fast;

        /// <summary>
        /// Any style other than Fast and Quality, Custom included, gives the default parameters
        /// here, whereas Rhino gives the document's own custom mesh settings for Custom.
        /// </summary>
        public MeshingParameters GetMeshingParameters(MeshingParameterStyle style) => style switch
        {
            MeshingParameterStyle.Fast => MeshingParameters.FastRenderMesh,
            MeshingParameterStyle.Quality => MeshingParameters.QualityRenderMesh,
            _ => MeshingParameters.Default,
        };

        /// <summary>Open undo records, by serial number, with their descriptions.</summary>
        public Dictionary<uint, string> UndoRecords { get; } = new Dictionary<uint, string>();
        public uint BeginUndoRecord(string description) { var serial = ++_undoSerial; UndoRecords[serial] = description; return serial; }
        public bool EndUndoRecord(uint undoRecordSerialNumber) => UndoRecords.Remove(undoRecordSerialNumber);

        public ObjectAttributes CreateDefaultAttributes() => new ObjectAttributes { LayerIndex = Layers.CurrentLayerIndex };

        private static readonly Dictionary<UnitSystem, double> MetersPerUnit = new Dictionary<UnitSystem, double>
        {
            [UnitSystem.Microns] = 1e-6, [UnitSystem.Millimeters] = 1e-3, [UnitSystem.Centimeters] = 1e-2, [UnitSystem.Meters] = 1,
            [UnitSystem.Kilometers] = 1e3, [UnitSystem.Inches] = 0.0254, [UnitSystem.Feet] = 0.3048, [UnitSystem.Yards] = 0.9144, [UnitSystem.Miles] = 1609.344,
        };

        /// <summary>Adds the objects of a .3dm file, scaled from the file's units to the document's.</summary>
        public bool Import(string filePath)
        {
            // Only .3dm files are read here, whereas Rhino's Import also takes the other formats
            // its import plug-ins handle; only the file's objects are added, not its layers or
            // materials.
            File3dm file = File3dm.Read(filePath);
            if (file == null)
                return false;

            double scale = MetersPerUnit.TryGetValue(file.Settings.ModelUnitSystem, out double from) && MetersPerUnit.TryGetValue(ModelUnitSystem, out double to) ? from / to : 1;
            foreach (File3dmObject obj in file.Objects)
            {
                GeometryBase geometry = obj.Geometry.Duplicate();
                if (scale != 1)
                    geometry.Transform(Transform.Scale(Point3d.Origin, scale));
                Objects.Add(geometry, obj.Attributes);
            }
            return true;
        }

        /// <summary>Changes the model's unit system; with <paramref name="scale"/> every object keeps its real size.</summary>
        public bool AdjustModelUnitSystem(UnitSystem newUnitSystem, bool scale)
        {
            if (scale && MetersPerUnit.TryGetValue(ModelUnitSystem, out double from) && MetersPerUnit.TryGetValue(newUnitSystem, out double to) && from != to)
                foreach (var obj in Objects)
                {
                    GeometryBase geometry = obj.Geometry.Duplicate();
                    geometry.Transform(Transform.Scale(Point3d.Origin, from / to));
                    Objects.Replace(obj.Id, geometry);
                }
            ModelUnitSystem = newUnitSystem;
            return true;
        }

        public static event EventHandler<DocumentEventArgs> NewDocument;
        public static event EventHandler<DocumentEventArgs> EndOpenDocumentInitialViewUpdate;
        public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> UndeleteRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> PurgeRhinoObject;
        public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;
        public static event EventHandler<RhinoModifyObjectAttributesEventArgs> ModifyObjectAttributes;
        public static event EventHandler<RhinoObjectSelectionEventArgs> SelectObjects;
        public static event EventHandler<RhinoObjectSelectionEventArgs> DeselectObjects;
        public static event EventHandler<RhinoDeselectAllObjectsEventArgs> DeselectAllObjects;
        public static event EventHandler<LayerTableEventArgs> LayerTableEvent;

        internal void OnAdd(RhinoObject o) => AddRhinoObject?.Invoke(this, new RhinoObjectEventArgs(o));
        internal void OnDelete(RhinoObject o) => DeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(o));
        internal void OnReplace(RhinoObject oldObject, RhinoObject newObject) => ReplaceRhinoObject?.Invoke(this, new RhinoReplaceObjectEventArgs(this, oldObject, newObject));
        internal void OnModifyAttributes(RhinoObject o, ObjectAttributes oldAttributes) => ModifyObjectAttributes?.Invoke(this, new RhinoModifyObjectAttributesEventArgs(this, o, oldAttributes, o.Attributes));
        internal void OnSelect(IEnumerable<RhinoObject> objects, bool selected) => (selected ? SelectObjects : DeselectObjects)?.Invoke(this, new RhinoObjectSelectionEventArgs(this, objects.ToArray(), selected));
        internal void OnDeselectAll(int count) => DeselectAllObjects?.Invoke(this, new RhinoDeselectAllObjectsEventArgs(this, count));
        internal void OnLayerTable(LayerTableEventType type, int index, Layer oldState) => LayerTableEvent?.Invoke(this, new LayerTableEventArgs(this, type, index, oldState));
    }
}
