// Stand-in for the document object members the panel uses (panel stream's part): custom meshing on baked objects,
// committing a material of the document's table, and ObjectTable.Find (the older name of FindId).
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public partial class ObjectAttributes
    {
        /// <summary>The meshing an object's render and analysis meshes use instead of the document's.</summary>
        public MeshingParameters CustomMeshingParameters { get; set; }
    }

    public partial class Material
    {
        /// <summary>The document's table holds this material itself, so its changes are in; false when it is in no table.</summary>
        public bool CommitChanges() => Index >= 0;
    }
}

namespace Rhino.DocObjects.Tables
{
    public partial class ObjectTable
    {
        public RhinoObject Find(Guid objectId) => FindId(objectId);
    }
}
