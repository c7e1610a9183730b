// Stand-in for RhinoCommon's Rhino.Input getters: with nobody at a prompt, an object getter takes the user's current
// selection (as Rhino takes pre-selected objects); Cancel when nothing selected fits the geometry filter.
using Rhino.Commands;
using Rhino.DocObjects;

namespace Rhino.Input
{
    public enum GetResult { Cancel, Nothing, Object }

    public static partial class RhinoGet
    {
        public static Result GetOneObject(string prompt, bool acceptNothing, ObjectType filter, out ObjRef rhObject)
        {
            Result result = GetMultipleObjects(prompt, acceptNothing, filter, out ObjRef[] rhObjects);
            rhObject = rhObjects?.FirstOrDefault();
            return result;
        }

        public static Result GetMultipleObjects(string prompt, bool acceptNothing, ObjectType filter, out ObjRef[] rhObjects)
        {
            var getter = new Custom.GetObject { GeometryFilter = filter };
            getter.SetCommandPrompt(prompt);
            getter.AcceptNothing(acceptNothing);
            GetResult got = getter.GetMultiple(1, 0);
            rhObjects = got == GetResult.Object ? getter.Objects() : null;
            return getter.CommandResult();
        }
    }
}

namespace Rhino.Input.Custom
{
    public partial class GetObject
    {
        private ObjRef[] _objects = Array.Empty<ObjRef>();
        private bool _acceptNothing;
        private GetResult _result = GetResult.Cancel;

        public ObjectType GeometryFilter { get; set; } = ObjectType.AnyObject;

        public string Prompt { get; private set; }

        public void SetCommandPrompt(string prompt) => Prompt = prompt;

        public void AcceptNothing(bool enable) => _acceptNothing = enable;

        /// <summary>The selected objects of the active document that pass the filter, when there are at least <paramref name="minimumNumber"/> (and at most <paramref name="maximumNumber"/>, 0 for any).</summary>
        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            RhinoObject[] selected = RhinoDoc.ActiveDoc.Objects.GetSelectedObjects(false, false).Where(Accepts).ToArray();
            if (selected.Length >= Math.Max(1, minimumNumber) && (maximumNumber <= 0 || selected.Length <= maximumNumber))
            {
                _objects = selected.Select(obj => new ObjRef(obj)).ToArray();
                return _result = GetResult.Object;
            }

            _objects = Array.Empty<ObjRef>();
            return _result = selected.Length == 0 && _acceptNothing ? GetResult.Nothing : GetResult.Cancel;
        }

        public ObjRef[] Objects() => _objects;

        public Result CommandResult() => _result == GetResult.Object ? Result.Success : Result.Cancel;

        // Rhino's filters: surfaces include extrusions and breps, polysurfaces breps and extrusions.
        private bool Accepts(RhinoObject obj)
        {
            ObjectType type = obj.ObjectType;
            if (GeometryFilter == ObjectType.AnyObject || (GeometryFilter & type) != 0)
                return true;
            if ((GeometryFilter & ObjectType.Surface) != 0 && (type == ObjectType.Brep || type == ObjectType.Extrusion))
                return true;
            return (GeometryFilter & ObjectType.PolysrfFilter) != 0 && (type == ObjectType.Brep || type == ObjectType.Extrusion);
        }
    }
}
