// The example host: does Rhino's part (a document, the QuickSet plug-in loaded as Rhino loads it, commands by English name,
// the idle loop, a few simple objects) and the page's part (quickset:// navigations and messages of the panel's WebView),
// reading one instruction a line from standard input. Grasshopper's part: the QuickSet component library is loaded.
using System.Globalization;
using System.Reflection;
using Eto.Forms;
using Grasshopper.Kernel;
using Microsoft.Web.WebView2.WinForms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;

WebView page = null;
RhinoDoc doc = RhinoDoc.Create(null);

// Grasshopper loads component libraries itself; their components are then found by type across loaded assemblies.
Assembly library = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "QuickSet.Components.dll"));
// Only the non-abstract GH_AssemblyInfo subclasses are created, one each, to print their library
// name.
foreach (Type info in library.GetTypes().Where(t => t.IsSubclassOf(typeof(GH_AssemblyInfo)) && !t.IsAbstract))
    Console.WriteLine($"Grasshopper library: {((GH_AssemblyInfo)Activator.CreateInstance(info)).Name}");

// A null result means QuickSet.dll did not load; the host then ends with exit code 1 before any
// input is read.
if (PlugIn.LoadPlugIn(Path.Combine(AppContext.BaseDirectory, "QuickSet.dll")) == null)
    return 1;
RhinoApp.RaiseInitialized();
// Gives the plug-in up to five seconds of turns to open its panel; Pump stops at the first turn
// that finds the WebView.
Pump(TimeSpan.FromSeconds(5), () => page != null);
Console.WriteLine(page == null ? "The QuickSet panel is not open yet." : "The QuickSet panel is docked in the sidebar; its page is this console.");

string line;
// Input ends at the end of the stream or at a quit line; blank lines and lines starting with # are
// skipped.
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line.Length == 0 || line.StartsWith('#'))
        continue;
    if (line == "quit")
        break;
    // An exception from one instruction, such as a bad number or Guid, is printed as an error line
    // and the loop goes on.
    try
    {
        Run(line);
    }
    catch (Exception ex)
    {
        Console.WriteLine($"error: {ex.Message}");
    }
    // With zero duration the do-while in Pump runs exactly one turn and returns before sleeping,
    // so each instruction is followed by one pass of queued work and Idle.
    Pump(TimeSpan.Zero, () => true);
}

PlugIn.ShutdownAll();
return 0;

void Run(string input)
{
    // Only the first word is split off: "box 0,0,0 1,2,3" gives "box" and "0,0,0 1,2,3", and rest
    // is empty when there is no second part.
    string[] words = input.Split(' ', 2, StringSplitOptions.TrimEntries);
    string rest = words.Length > 1 ? words[1] : string.Empty;
    Point3d[] points = words[0] is "point" or "polyline" or "surface" or "box"
        ? rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(ParsePoint).ToArray()
        : Array.Empty<Point3d>();
    if (input.StartsWith("quickset://", StringComparison.Ordinal))
    {
        if (page == null) Console.WriteLine("The QuickSet panel is not open.");
        else page.Navigate(new Uri(input));
        return;
    }

    switch (words[0])
    {
        case "page":
            ((WebView2)page.ControlObject).CoreWebView2.ReceiveFromPage(rest);
            break;
        case "folder":
            // An empty path sets Picked to null, so the next folder dialog falls back to the
            // folder it was opened at.
            SelectFolderDialog.Picked = rest.Length > 0 ? rest : null;
            break;
        case "run":
            // The name Grasshopper, in any letter case, is opened here; any other name goes to
            // Rhino's commands, and the result is printed after the name.
            Console.WriteLine($"{rest}: {(rest.Equals("Grasshopper", StringComparison.OrdinalIgnoreCase) ? OpenGrasshopper() : Command.RunByEnglishName(rest))}");
            break;
        case "idle":
            // done never holds, so this pumps for the given seconds, a turn about every 20 ms;
            // with no number the duration is zero and there is a single turn.
            Pump(TimeSpan.FromSeconds(rest.Length > 0 ? double.Parse(rest, CultureInfo.InvariantCulture) : 0), () => false);
            break;
        case "point":
            Added(doc.Objects.Add(new Rhino.Geometry.Point(points[0])));
            break;
        case "polyline":
            Added(doc.Objects.Add(new PolylineCurve(points)));
            break;
        case "surface":
            // A degree-1 patch: 3D, not rational, order 2 and two control points in each
            // direction.
            var surface = NurbsSurface.Create(3, false, 2, 2, 2, 2);
            // Corner (u, v) takes X from point u, Y from point v and Z from the first point:
            // "surface 0,0,0 4,3,0" gives corners (0,0), (0,3), (4,0) and (4,3) at height 0.
            for (int u = 0; u < 2; u++)
                for (int v = 0; v < 2; v++)
                    surface.Points.SetPoint(u, v, new Point3d(points[u].X, points[v].Y, points[0].Z));
            Added(doc.Objects.Add(surface));
            break;
        case "box":
            Added(doc.Objects.Add(BoxMesh(points[0], points[1])));
            break;
        case "select":
            // The selection is cleared first, so "none" leaves nothing selected and a list of ids
            // replaces the old selection.
            doc.Objects.UnselectAll();
            if (rest == "all") doc.Objects.Select(doc.Objects.Select(o => o.Id).ToList());
            else if (rest != "none") doc.Objects.Select(rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Guid.Parse).ToList());
            Console.WriteLine($"selected: {doc.Objects.GetSelectedObjects(false, false).Count()}");
            break;
        case "delete":
            var ids = rest == "selected" ? doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id).ToList()
                : rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Guid.Parse).ToList();
            Console.WriteLine($"deleted: {doc.Objects.Delete(ids, true)}");
            break;
        case "objects":
            foreach (RhinoObject o in doc.Objects)
                Console.WriteLine($"object {o.Id} {o.Geometry.GetType().Name} layer={doc.Layers[o.Attributes.LayerIndex]?.FullPath} name={o.Attributes.Name}"
                    + $" groups={string.Join(",", o.Attributes.GetGroupList() ?? Array.Empty<int>())} material={o.Attributes.MaterialIndex}"
                    + $"{(o.Visible ? "" : " hidden")}{(o.IsSelected(false) > 0 ? " selected" : "")}");
            break;
        case "layers":
            foreach (Layer l in doc.Layers)
                Console.WriteLine($"layer {l.Index} {l.FullPath}{(l.IsDeleted ? " deleted" : "")}");
            break;
        case "groups":
            foreach (Group g in doc.Groups)
                Console.WriteLine($"group {g.Index} {g.Name} objects={doc.Groups.GroupMembers(g.Index).Length}");
            break;
        case "materials":
            foreach (Material m in doc.Materials)
                Console.WriteLine($"material {m.Name} diffuse={m.DiffuseColor.Name} transparency={m.Transparency}");
            break;
        default:
            Console.WriteLine("Instructions: quickset://..., page <message>, run <command>, idle [seconds], folder <path>, point x,y,z, polyline x,y,z ..., "
                + "surface x,y,z x,y,z, box x,y,z x,y,z, select all|none|<id> ..., delete selected|<id> ..., objects, layers, groups, materials, quit");
            break;
    }
}

void Added(Guid id) => Console.WriteLine($"added: {id}");

// Grasshopper's command: its editor window opens with its canvas.
Result OpenGrasshopper()
{
    Grasshopper.Instances.ShowDocumentEditor();
    return Result.Success;
}

// One turn of Rhino's loop runs the work queued for the UI thread, raises Idle and fires due timers.
void Pump(TimeSpan duration, Func<bool> done)
{
    DateTime until = DateTime.UtcNow + duration;
    do
    {
        RhinoApp.Pump();
        Application.Instance.RunIteration();
        // The first open panel whose Eto content is a WebView becomes the page, once; later turns
        // skip this, so its handlers are hooked only once.
        if (page == null && Panels.GetOpenPanelIds().Select(Panels.GetPanel).OfType<Eto.Forms.Panel>().FirstOrDefault()?.Content is WebView view)
        {
            page = view;
            view.ScriptRequested += (_, script) => Console.WriteLine($"script: {script.ReplaceLineEndings(" ")}");
            ((WebView2)view.ControlObject).CoreWebView2.MessagePosted += (_, json) => Console.WriteLine($"message: {json}");
        }
        if (done()) return;
        Thread.Sleep(20);
    }
    while (DateTime.UtcNow < until);
}

static Point3d ParsePoint(string text)
{
    // The numbers are comma-separated and read in the invariant culture, so the decimal mark is a
    // dot: "1.5,2" gives (1.5, 2, 0), because a missing Z is 0.
    double[] c = text.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
    return new Point3d(c[0], c[1], c.Length > 2 ? c[2] : 0);
}

static Mesh BoxMesh(Point3d min, Point3d max)
{
    var mesh = new Mesh();
    // Bit 0 of the index picks X, bit 1 picks Y and bit 2 picks Z between min and max: vertex 5
    // (binary 101) is (max.X, min.Y, max.Z).
    for (int i = 0; i < 8; i++)
        mesh.Vertices.Add((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z);
    // These are six quads given by vertex index; 0 2 3 1 is the face at min.Z and 4 5 7 6 is the
    // face at max.Z.
    foreach (int[] f in new[] { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } })
        mesh.Faces.AddFace(f[0], f[1], f[2], f[3]);
    mesh.Normals.ComputeNormals();
    return mesh;
}
