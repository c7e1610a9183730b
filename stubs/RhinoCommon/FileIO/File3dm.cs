// Stand-in for Rhino.FileIO.File3dm. A .3dm file here is plain UTF-8 JSON of its own format:
// {"format":"QuickSet-3dm/1","units":"Millimeters","objects":[{"id":"<guid>","name":"...","point":[x,y,z]},
//  {"id":"<guid>","mesh":{"vertices":[[x,y,z],...],"faces":[[a,b,c],[a,b,c,d],...]}}]} (points and meshes).
using System.Text.Json.Nodes;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.FileIO
{
    public partial class File3dm : IDisposable
    {
        public const string Format = "QuickSet-3dm/1";

        /// <summary>Rhino frees the model's native memory here; this model is managed only.</summary>
        public void Dispose() { }

        public File3dmSettings Settings { get; } = new File3dmSettings();

        /// <summary>
        /// Objects is a plain list here, unlike RhinoCommon, where it is a File3dmObjectTable with
        /// its own methods for adding and finding objects.
        /// </summary>
        public List<File3dmObject> Objects { get; } = new List<File3dmObject>();

        /// <summary>The model in the file, or null when it is missing or not in this format.</summary>
        public static File3dm Read(string path)
        {
            try
            {
                if (!(JsonNode.Parse(File.ReadAllText(path)) is JsonObject root) || (string)root["format"] != Format)
                    return null;

                var file = new File3dm();
                file.Settings.ModelUnitSystem = Enum.Parse<UnitSystem>((string)root["units"] ?? nameof(UnitSystem.Millimeters), true);
                foreach (JsonObject node in (root["objects"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                {
                    GeometryBase geometry = node["point"] is JsonArray p ? new Point(ReadPoint(p)) : node["mesh"] is JsonObject m ? ReadMesh(m) : null;
                    if (geometry == null)
                        continue;
                    var attributes = new ObjectAttributes { Name = (string)node["name"] ?? string.Empty };
                    if (Guid.TryParse((string)node["id"], out Guid id))
                        attributes.ObjectId = id;
                    file.Objects.Add(new File3dmObject(geometry, attributes));
                }
                return file;
            }
            catch (Exception ex) when (ex is IOException || ex is System.Text.Json.JsonException || ex is ArgumentException || ex is UnauthorizedAccessException)
            {
                return null;
            }
        }

        private static Point3d ReadPoint(JsonArray xyz) => new Point3d((double)xyz[0], (double)xyz[1], (double)xyz[2]);

        private static Mesh ReadMesh(JsonObject node)
        {
            var mesh = new Mesh();
            foreach (JsonArray vertex in (node["vertices"] as JsonArray ?? new JsonArray()).OfType<JsonArray>())
                mesh.Vertices.Add(ReadPoint(vertex));
            foreach (JsonArray face in (node["faces"] as JsonArray ?? new JsonArray()).OfType<JsonArray>())
            {
                if (face.Count == 4) mesh.Faces.AddFace((int)face[0], (int)face[1], (int)face[2], (int)face[3]);
                else mesh.Faces.AddFace((int)face[0], (int)face[1], (int)face[2]);
            }
            mesh.Normals.ComputeNormals();
            return mesh;
        }
    }

    public partial class File3dmSettings
    {
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
    }

    public partial class File3dmObject
    {
        public File3dmObject(GeometryBase geometry, ObjectAttributes attributes)
        {
            Geometry = geometry;
            Attributes = attributes;
        }

        public GeometryBase Geometry { get; }

        public ObjectAttributes Attributes { get; }
    }
}
