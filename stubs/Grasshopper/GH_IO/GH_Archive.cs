// Stand-in for GH_IO.Serialization.GH_Archive. Format of its own, plain UTF-8 JSON (the same bytes in a .gh file and from
// Serialize_Binary): {"format":"QuickSet-GH-Archive/1","chunks":{"Definition":{"objects":[...]}}}. Each object records its
// type name, ComponentGuid, instance id, names, canvas pivot, its settings (slider, toggle, value list, swatch, panel, graph,
// group, scribble), and per parameter its wires (source ids) and persistent data (numbers, integers, booleans, text, colours,
// intervals, points, lines, planes, and geometry as the id of the Rhino object it references, meshes also by their vertices and
// faces; other values are kept as empty items). On reading, each type is found by its name or else by its
// ComponentGuid across the loaded assemblies; objects whose type is nowhere are left out.
using System.Drawing;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Grasshopper.GUI.Base;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Graphs;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace GH_IO.Serialization
{
    public partial class GH_Archive
    {
        /// <summary>
        /// Grasshopper's own archives are GH_IO chunk trees in binary or XML; this stub writes only
        /// its own JSON, and Deserialize_Binary rejects any data without this format tag, so a .gh
        /// file saved by Grasshopper gives false.
        /// </summary>
        private const string Format = "QuickSet-GH-Archive/1";
        private JsonObject _chunks = new JsonObject();
        private static readonly Dictionary<Guid, Type> TypesByGuid = new Dictionary<Guid, Type>();

        public bool AppendObject(GH_Document document, string name)
        {
            if (document is null || string.IsNullOrEmpty(name)) return false;
            _chunks[name] = new JsonObject { ["objects"] = new JsonArray(document.Objects.Select(o => (JsonNode)WriteObject(o)).ToArray()) };
            return true;
        }

        public bool ExtractObject(GH_Document document, string name)
        {
            if (document is null || !(_chunks[name] is JsonObject chunk) || !(chunk["objects"] is JsonArray objects)) return false;
            var wires = new List<(IGH_Param param, JsonArray sources)>();
            foreach (var node in objects.OfType<JsonObject>())
            {
                var obj = CreateObject(node);
                if (obj is null) continue;
                ReadObject(obj, node, wires);
                document.AddObject(obj, false);
            }
            foreach (var (param, sources) in wires)
                foreach (var id in sources.Select(s => Guid.TryParse((string)s, out var g) ? g : Guid.Empty))
                    if (document.FindObject(id, false) is IGH_Param source) param.AddSource(source);
                    else document.ProxySources.Add((param, id));
            return true;
        }

        public byte[] Serialize_Binary() => Encoding.UTF8.GetBytes(new JsonObject { ["format"] = Format, ["chunks"] = _chunks.DeepClone() }.ToJsonString());

        public bool Deserialize_Binary(byte[] data)
        {
            try
            {
                if (data is null || !(JsonNode.Parse(data) is JsonObject root) || (string)root["format"] != Format || !(root["chunks"] is JsonObject chunks)) return false;
                _chunks = (JsonObject)chunks.DeepClone();
                return true;
            }
            catch (Exception e) when (e is JsonException || e is InvalidOperationException || e is ArgumentException) { return false; }
        }

        public bool ReadFromFile(string path)
        {
            try { return File.Exists(path) && Deserialize_Binary(File.ReadAllBytes(path)); }
            catch (IOException) { return false; }
        }

        private static JsonObject WriteObject(IGH_DocumentObject obj)
        {
            var node = new JsonObject
            {
                ["type"] = obj.GetType().FullName,
                ["guid"] = obj.ComponentGuid.ToString(),
                ["id"] = obj.InstanceGuid.ToString(),
                ["name"] = obj.Name,
                ["nick"] = obj.NickName,
                ["desc"] = obj.Description,
                ["pivot"] = new JsonArray(obj.Attributes?.Pivot.X ?? 0, obj.Attributes?.Pivot.Y ?? 0),
            };
            if (obj is IGH_ActiveObject active) node["locked"] = active.Locked;
            if (obj is IGH_PreviewObject preview) node["hidden"] = preview.Hidden;
            switch (obj)
            {
                case GH_NumberSlider s:
                    node["min"] = s.Slider.Minimum; node["max"] = s.Slider.Maximum; node["value"] = s.Slider.Value;
                    node["decimals"] = s.Slider.DecimalPlaces; node["accuracy"] = s.Slider.Type.ToString(); break;
                case GH_BooleanToggle t: node["value"] = t.Value; break;
                case GH_ColourSwatch c: node["colour"] = c.SwatchColour.ToArgb(); break;
                case GH_Panel p: node["text"] = p.UserText; node["multiline"] = p.Multiline; break;
                case GH_ValueList v:
                    node["mode"] = v.ListMode.ToString();
                    node["items"] = new JsonArray(v.ListItems.Select(i => (JsonNode)new JsonObject { ["name"] = i.Name, ["expression"] = i.Expression, ["selected"] = i.Selected }).ToArray());
                    break;
                case GH_GraphMapper g:
                    node["graph"] = g.Graph?.GetType().Name;
                    node["grips"] = new JsonArray((g.Graph?.Grips ?? new List<GH_GraphGrip>()).Select(p => (JsonNode)new JsonArray(p.X, p.Y)).ToArray());
                    node["domain"] = new JsonArray(g.Container.X0, g.Container.X1, g.Container.Y0, g.Container.Y1); break;
                case GH_Group group: node["objects"] = new JsonArray(group.ObjectIDs.Select(i => (JsonNode)i.ToString()).ToArray()); node["colour"] = group.Colour.ToArgb(); break;
                case GH_Scribble scribble: node["text"] = scribble.Text; break;
            }
            if (obj is IGH_Param param) WriteParam(param, node);
            if (obj is IGH_Component component)
            {
                node["message"] = component.Message;
                node["inputs"] = new JsonArray(component.Params.Input.Select(p => (JsonNode)WriteParam(p, new JsonObject { ["id"] = p.InstanceGuid.ToString(), ["name"] = p.Name, ["nick"] = p.NickName })).ToArray());
                node["outputs"] = new JsonArray(component.Params.Output.Select(p => (JsonNode)WriteParam(p, new JsonObject { ["id"] = p.InstanceGuid.ToString(), ["name"] = p.Name, ["nick"] = p.NickName })).ToArray());
            }
            return node;
        }

        private static JsonObject WriteParam(IGH_Param param, JsonObject node)
        {
            node["optional"] = param.Optional;
            node["access"] = param.Access.ToString();
            node["sources"] = new JsonArray(param.Sources.Select(s => (JsonNode)s.InstanceGuid.ToString()).ToArray());
            if (param is IGH_PersistentStore store)
            {
                var tree = store.Persistent;
                node["data"] = new JsonArray(tree.Paths.Select(path => (JsonNode)new JsonObject
                {
                    ["path"] = path.ToString(),
                    ["items"] = new JsonArray(tree.get_Branch(path).Cast<IGH_Goo>().Select(WriteGoo).ToArray()),
                }).ToArray());
            }
            return node;
        }

        private static JsonNode WriteGoo(IGH_Goo goo) => goo switch
        {
            null => null,
            GH_Number n => new JsonObject { ["k"] = "number", ["v"] = n.Value },
            GH_Integer i => new JsonObject { ["k"] = "integer", ["v"] = i.Value },
            GH_Boolean b => new JsonObject { ["k"] = "boolean", ["v"] = b.Value },
            GH_String s => new JsonObject { ["k"] = "text", ["v"] = s.Value },
            GH_Colour c => new JsonObject { ["k"] = "colour", ["v"] = c.Value.ToArgb() },
            GH_Interval v => new JsonObject { ["k"] = "interval", ["v"] = Numbers(v.Value.T0, v.Value.T1) },
            GH_Point v => new JsonObject { ["k"] = "point", ["v"] = Numbers(v.Value.X, v.Value.Y, v.Value.Z) },
            GH_Line v => new JsonObject { ["k"] = "line", ["v"] = Numbers(v.Value.From.X, v.Value.From.Y, v.Value.From.Z, v.Value.To.X, v.Value.To.Y, v.Value.To.Z) },
            GH_Plane v => new JsonObject { ["k"] = "plane", ["v"] = Numbers(v.Value.Origin.X, v.Value.Origin.Y, v.Value.Origin.Z, v.Value.XAxis.X, v.Value.XAxis.Y, v.Value.XAxis.Z, v.Value.YAxis.X, v.Value.YAxis.Y, v.Value.YAxis.Z) },
            IGH_GeometricGoo g => new JsonObject { ["k"] = "geometry", ["type"] = g.GetType().FullName, ["ref"] = g.ReferenceID.ToString(), ["mesh"] = WriteMesh(g.ScriptVariable() as Mesh) },
            _ => null,
        };

        private static JsonArray Numbers(params double[] values) => new JsonArray(values.Select(v => (JsonNode)v).ToArray());
        private static double[] Numbers(JsonNode node) => (node as JsonArray)?.Select(v => (double)v).ToArray() ?? Array.Empty<double>();

        // A mesh kept in the file itself: its vertices (x, y, z each) and faces (four corners each).
        private static JsonObject WriteMesh(Mesh mesh) => mesh is null ? null : new JsonObject
        {
            ["vertices"] = Numbers(Enumerable.Range(0, mesh.Vertices.Count).Select(mesh.Vertices.Point3dAt).SelectMany(p => new[] { p.X, p.Y, p.Z }).ToArray()),
            ["faces"] = new JsonArray(Enumerable.Range(0, mesh.Faces.Count).Select(i => mesh.Faces[i]).SelectMany(f => new[] { f.A, f.B, f.C, f.D }).Select(i => (JsonNode)i).ToArray()),
        };

        private static Mesh ReadMesh(JsonNode node)
        {
            if (!(node is JsonObject o)) return null;
            var mesh = new Mesh();
            var v = Numbers(o["vertices"]);
            for (int i = 0; i + 2 < v.Length; i += 3) mesh.Vertices.Add(v[i], v[i + 1], v[i + 2]);
            var f = Numbers(o["faces"]);
            for (int i = 0; i + 3 < f.Length; i += 4) mesh.Faces.AddFace((int)f[i], (int)f[i + 1], (int)f[i + 2], (int)f[i + 3]);
            return mesh;
        }

        private static IGH_Goo ReadGoo(JsonNode node)
        {
            if (!(node is JsonObject o)) return null;
            switch ((string)o["k"])
            {
                case "number": return new GH_Number((double)o["v"]);
                case "integer": return new GH_Integer((int)o["v"]);
                case "boolean": return new GH_Boolean((bool)o["v"]);
                case "text": return new GH_String((string)o["v"]);
                case "colour": return new GH_Colour(Color.FromArgb((int)o["v"]));
                case "geometry":
                    var type = FindType((string)o["type"], Guid.Empty, typeof(IGH_GeometricGoo));
                    if (type is null || type.GetConstructor(Type.EmptyTypes) is null) return null;
                    var goo = (IGH_GeometricGoo)Activator.CreateInstance(type);
                    if (ReadMesh(o["mesh"]) is Mesh mesh) goo.CastFrom(mesh);
                    goo.ReferenceID = Guid.TryParse((string)o["ref"], out var id) ? id : Guid.Empty;
                    return goo;
                case "interval": var t = Numbers(o["v"]); return new GH_Interval(new Interval(t[0], t[1]));
                case "point": var p = Numbers(o["v"]); return new GH_Point(new Point3d(p[0], p[1], p[2]));
                case "line": var l = Numbers(o["v"]); return new GH_Line(new Line(new Point3d(l[0], l[1], l[2]), new Point3d(l[3], l[4], l[5])));
                case "plane": var q = Numbers(o["v"]); return new GH_Plane(new Plane(new Point3d(q[0], q[1], q[2]), new Vector3d(q[3], q[4], q[5]), new Vector3d(q[6], q[7], q[8])));
                default: return null;
            }
        }

        private static IGH_DocumentObject CreateObject(JsonObject node)
        {
            Guid.TryParse((string)node["guid"], out var componentGuid);
            var type = FindType((string)node["type"], componentGuid, typeof(IGH_DocumentObject));
            if (type is null) return null;
            try { return (IGH_DocumentObject)Activator.CreateInstance(type); }
            catch (Exception e) when (e is TargetInvocationException || e is MissingMethodException || e is MemberAccessException) { return null; }
        }

        private static void ReadObject(IGH_DocumentObject obj, JsonObject node, List<(IGH_Param, JsonArray)> wires)
        {
            if (Guid.TryParse((string)node["id"], out var id)) obj.NewInstanceGuid(id);
            obj.Name = (string)node["name"] ?? obj.Name;
            obj.NickName = (string)node["nick"] ?? obj.NickName;
            obj.Description = (string)node["desc"] ?? obj.Description;
            if (node["pivot"] is JsonArray pivot && pivot.Count == 2) obj.Attributes.Pivot = new PointF((float)pivot[0], (float)pivot[1]);
            if (obj is IGH_ActiveObject active && node["locked"] is JsonNode locked) active.Locked = (bool)locked;
            if (obj is IGH_PreviewObject preview && node["hidden"] is JsonNode hidden) preview.Hidden = (bool)hidden;
            switch (obj)
            {
                case GH_NumberSlider s:
                    s.Slider.Type = Enum.TryParse<GH_SliderAccuracy>((string)node["accuracy"], out var accuracy) ? accuracy : GH_SliderAccuracy.Float;
                    s.Slider.DecimalPlaces = (int?)node["decimals"] ?? 3;
                    s.Slider.Minimum = (decimal?)node["min"] ?? 0; s.Slider.Maximum = (decimal?)node["max"] ?? 1; s.Slider.Value = (decimal?)node["value"] ?? 0; break;
                case GH_BooleanToggle t: t.Value = (bool?)node["value"] ?? false; break;
                case GH_ColourSwatch c: c.SwatchColour = Color.FromArgb((int?)node["colour"] ?? -1); break;
                case GH_Panel p: p.UserText = (string)node["text"]; p.Multiline = (bool?)node["multiline"] ?? true; break;
                case GH_ValueList v:
                    v.ListMode = Enum.TryParse<GH_ValueListMode>((string)node["mode"], out var mode) ? mode : GH_ValueListMode.DropDown;
                    v.ListItems.Clear();
                    foreach (var item in (node["items"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                        v.ListItems.Add(new GH_ValueListItem((string)item["name"], (string)item["expression"]) { Selected = (bool?)item["selected"] ?? false });
                    break;
                case GH_GraphMapper g:
                    var graphType = FindType("Grasshopper.Kernel.Graphs." + (string)node["graph"], Guid.Empty, typeof(IGH_Graph));
                    if (graphType is not null && Activator.CreateInstance(graphType) is IGH_Graph graph)
                    {
                        graph.CreateGrips();
                        var grips = node["grips"] as JsonArray ?? new JsonArray();
                        for (int i = 0; i < Math.Min(grips.Count, graph.Grips.Count); i++) { graph.Grips[i].X = (double)grips[i][0]; graph.Grips[i].Y = (double)grips[i][1]; }
                        graph.UpdateEquation();
                        g.Container.Graph = graph;
                    }
                    if (node["domain"] is JsonArray d && d.Count == 4) { g.Container.X0 = (double)d[0]; g.Container.X1 = (double)d[1]; g.Container.Y0 = (double)d[2]; g.Container.Y1 = (double)d[3]; }
                    break;
                case GH_Group group:
                    group.ObjectIDs.Clear();
                    foreach (var member in (node["objects"] as JsonArray ?? new JsonArray())) if (Guid.TryParse((string)member, out var m)) group.ObjectIDs.Add(m);
                    if (node["colour"] is JsonNode colour) group.Colour = Color.FromArgb((int)colour);
                    break;
                case GH_Scribble scribble: scribble.Text = (string)node["text"]; break;
            }
            if (obj is IGH_Param param) ReadParam(param, node, wires);
            if (obj is IGH_Component component)
            {
                component.Message = (string)node["message"];
                ReadParams(component.Params.Input, node["inputs"] as JsonArray, wires);
                ReadParams(component.Params.Output, node["outputs"] as JsonArray, wires);
            }
        }

        private static void ReadParams(List<IGH_Param> parameters, JsonArray nodes, List<(IGH_Param, JsonArray)> wires)
        {
            for (int i = 0; nodes is not null && i < Math.Min(parameters.Count, nodes.Count); i++)
            {
                if (!(nodes[i] is JsonObject node)) continue;
                if (Guid.TryParse((string)node["id"], out var id)) parameters[i].NewInstanceGuid(id);
                parameters[i].Name = (string)node["name"] ?? parameters[i].Name;
                parameters[i].NickName = (string)node["nick"] ?? parameters[i].NickName;
                ReadParam(parameters[i], node, wires);
            }
        }

        private static void ReadParam(IGH_Param param, JsonObject node, List<(IGH_Param, JsonArray)> wires)
        {
            param.Optional = (bool?)node["optional"] ?? param.Optional;
            if (Enum.TryParse<GH_ParamAccess>((string)node["access"], out var access)) param.Access = access;
            if (node["sources"] is JsonArray sources && sources.Count > 0) wires.Add((param, sources));
            if (param is IGH_PersistentStore store && node["data"] is JsonArray data)
            {
                store.Persistent.Clear();
                foreach (var branch in data.OfType<JsonObject>())
                {
                    if (!GH_Path.TryParse((string)branch["path"], out var path)) continue;
                    foreach (var item in branch["items"] as JsonArray ?? new JsonArray()) store.AppendPersistent(path, ReadGoo(item));
                }
            }
        }

        /// <summary>The type with this full name, or else the document object type with this ComponentGuid, in any loaded assembly.</summary>
        private static Type FindType(string fullName, Guid componentGuid, Type baseType)
        {
            // Grasshopper creates document objects by ComponentGuid through its component server;
            // this stub tries the stored type name first, then scans every loaded assembly,
            // creating one instance of each candidate type to learn its ComponentGuid and caching
            // what it finds.
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            if (!string.IsNullOrEmpty(fullName))
                foreach (var assembly in assemblies)
                    if (assembly.GetType(fullName, false) is Type named && baseType.IsAssignableFrom(named) && !named.IsAbstract) return named;
            if (componentGuid == Guid.Empty) return null;
            lock (TypesByGuid)
            {
                if (TypesByGuid.TryGetValue(componentGuid, out var known)) return known;
                foreach (var assembly in assemblies)
                {
                    Type[] types;
                    try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t is not null).ToArray(); }
                    foreach (var type in types)
                    {
                        if (!typeof(IGH_DocumentObject).IsAssignableFrom(type) || type.IsAbstract || type.GetConstructor(Type.EmptyTypes) is null || TypesByGuid.ContainsValue(type)) continue;
                        try { TypesByGuid[((IGH_DocumentObject)Activator.CreateInstance(type)).ComponentGuid] = type; }
                        catch (TargetInvocationException) { }
                        if (TypesByGuid.TryGetValue(componentGuid, out known)) return known;
                    }
                }
            }
            return null;
        }
    }
}
