// Stand-in for Rhino.DocObjects.ObjRef: a reference to a document object, as object getters hand them out.
namespace Rhino.DocObjects
{
    public partial class ObjRef
    {
        private readonly RhinoObject _object;

        public ObjRef(RhinoObject rhinoObject) => _object = rhinoObject;

        public Guid ObjectId => _object.Id;

        public RhinoObject Object() => _object;
    }
}
