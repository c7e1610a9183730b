// Stand-in for Rhino.RhinoDoc: a model held in memory (objects, layers, groups, materials, views, undo records,
// tolerances and units) whose table operations raise the document events as Rhino does. Nothing is drawn.
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public enum UnitSystem { None = 0, Microns = 1, Millimeters = 2, Centimeters = 3, Meters = 4, Kilometers = 5, Inches = 8, Feet = 9, Miles = 10, Yards = 19 }

    public partial class DocumentEventArgs : EventArgs
    {
        public DocumentEventArgs(RhinoDoc document) { Document = document; }
        public RhinoDoc Document { get; }
        public uint DocumentSerialNumber => Document?.RuntimeSerialNumber ?? 0;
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
        public double ModelAngleToleranceDegrees { get => ModelAngleToleranceRadians * 180.0 / Math.PI; set => ModelAngleToleranceRadians = value * Math.PI / 180.0; }

        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public GroupTable Groups { get; }
        public MaterialTable Materials { get; }
        public ViewTable Views { get; }

        /// <summary>Open undo records, by serial number, with their descriptions.</summary>
        public Dictionary<uint, string> UndoRecords { get; } = new Dictionary<uint, string>();
        public uint BeginUndoRecord(string description) { var serial = ++_undoSerial; UndoRecords[serial] = description; return serial; }
        public bool EndUndoRecord(uint undoRecordSerialNumber) => UndoRecords.Remove(undoRecordSerialNumber);

        public ObjectAttributes CreateDefaultAttributes() => new ObjectAttributes { LayerIndex = Layers.CurrentLayerIndex };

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
        internal void OnUndelete(RhinoObject o) => UndeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(o));
        internal void OnPurge(RhinoObject o) => PurgeRhinoObject?.Invoke(this, new RhinoObjectEventArgs(o));
        internal void OnReplace(RhinoObject oldObject, RhinoObject newObject) => ReplaceRhinoObject?.Invoke(this, new RhinoReplaceObjectEventArgs(this, oldObject, newObject));
        internal void OnModifyAttributes(RhinoObject o, ObjectAttributes oldAttributes) => ModifyObjectAttributes?.Invoke(this, new RhinoModifyObjectAttributesEventArgs(this, o, oldAttributes, o.Attributes));
        internal void OnSelect(IEnumerable<RhinoObject> objects, bool selected) => (selected ? SelectObjects : DeselectObjects)?.Invoke(this, new RhinoObjectSelectionEventArgs(this, objects.ToArray(), selected));
        internal void OnDeselectAll(int count) => DeselectAllObjects?.Invoke(this, new RhinoDeselectAllObjectsEventArgs(this, count));
        internal void OnLayerTable(LayerTableEventType type, int index, Layer oldState) => LayerTableEvent?.Invoke(this, new LayerTableEventArgs(this, type, index, oldState));
    }
}
