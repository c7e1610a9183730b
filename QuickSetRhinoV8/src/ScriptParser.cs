/*
 * Builds two JSON payloads for the QuickSet panel. The first is a catalogue of .gh and .qsh
 * scripts found in the built-in and linked folders, each with a category, a relative folder and an
 * optional PNG thumbnail. The second is the control list for one script. ParseScript loads the
 * file into a temporary GH_Document and hands it to ParseDocument, which gathers the members of
 * groups whose names match Outputs, Inputs and Settings, orders them with SortGroupObjects and
 * turns each into an anonymous object. CleanNickName strips the nickname tags [n], [multiple] and
 * [single] from labels, while those tags also steer order and hints; [info] scribbles add notes.
 * Failures are logged and give a payload holding whatever controls were already collected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using Grasshopper;
using Grasshopper.GUI.Base;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using QuickSet.Runtime;
using Rhino;

namespace QuickSet
{
    /// <summary>
    /// Holds no mutable state; each call recomputes its result from the folders, the document or
    /// the file it is given.
    /// </summary>
    public static class ScriptParser
    {
        /// <summary>
        /// Pictures longer than this on their longest side are scaled down; smaller ones keep their
        /// size and are only re-encoded as PNG.
        /// </summary>
        private const int ThumbnailLongestEdge = 512;
        /// <summary>
        /// Files larger than 12 × 1024 × 1024 = 12,582,912 bytes are skipped before decoding, as
        /// are empty files; a file of exactly that size is still read.
        /// </summary>
        private const long ThumbnailSizeLimit = 12L * 1024 * 1024;

        // Picture types looked for beside a script, in the order they are tried.
        private static readonly string[] ThumbnailExtensions = new[]
        {
            ".png", ".jpg", ".jpeg", ".webp", ".bmp"
        };

        // A scribble in a group whose text opens with this tag hands the rest
        // of its text to the control nearest to it as that control's note.
        private const string InfoTag = "[info]";
        /// <summary>
        /// Stripped between the [info] tag and the note text, so a note may begin on the line after
        /// the tag.
        /// </summary>
        private static readonly char[] WhitespaceChars = new[] { '\r', '\n', ' ', '\t' };

        /// <summary>
        /// Recomputed on each read; GetLocalScriptCategory builds the same path by hand, so both
        /// must change together.
        /// </summary>
        private static string BuiltInScriptFolder => Path.Combine(Folders.AppDataFolder, "QuickSet", "Scripts");

        // Lists the .gh and .qsh scripts found in the built-in folder and in
        // the linked library folders.
        public static string GetLocalScriptsJson()
        {
            // Stays empty if scanning fails early, so the caller still receives a valid JSON
            // array, possibly [].
            var assets = new List<QuickSetAsset>();

            try
            {
                string appDataPath = BuiltInScriptFolder;
                // Created on first use so the built-in root exists before it is scanned.
                if (!Directory.Exists(appDataPath))
                    Directory.CreateDirectory(appDataPath);

                // The built-in folder is the first root; CategoryFor categorises its files by
                // subfolder rather than by root name.
                var roots = new List<string> { appDataPath };
                foreach (var folder in LocalLibraryManager.GetFolders())
                {
                    if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) continue;
                    // A linked folder equal to or nested in a root already listed is dropped,
                    // because the recursive scan of that root reaches its files anyway. A root
                    // nested inside a later folder is not caught here; the path set below keeps
                    // such files from being listed twice.
                    if (!IsInsideAny(folder, roots)) roots.Add(folder);
                }

                // Full paths are compared without case, so a file reached through two roots is
                // listed once, under the root that found it first.
                var scriptFiles = new HashSet<string>(
                    StringComparer.OrdinalIgnoreCase);
                var discoveredScripts = new List<(string path, string root)>();

                foreach (var root in roots)
                {
                    foreach (var file in EnumerateScripts(root))
                    {
                        try
                        {
                            // If GetFullPath throws, the file is still kept, but without duplicate
                            // protection.
                            if (!scriptFiles.Add(Path.GetFullPath(file))) continue;
                        }
                        catch { }

                        discoveredScripts.Add((file, root));
                    }
                }

                // Ids start at 1000 and follow the sorted order, so they are positions in this
                // listing and can shift when a script is added or removed.
                int id = 1000;
                // Sorted by category, then by file name without extension, both ignoring case; for
                // example Facades/b.gh comes before Towers/a.gh.
                foreach (var item in discoveredScripts
                    .OrderBy(entry => CategoryFor(entry.path, entry.root), StringComparer.OrdinalIgnoreCase)
                    .ThenBy(entry => Path.GetFileNameWithoutExtension(entry.path), StringComparer.OrdinalIgnoreCase))
                {
                    string category = CategoryFor(item.path, item.root);
                    // The script's folder relative to its root: root D:\Lib and file
                    // D:\Lib\Walls\x.gh give Walls. It is empty when the file sits directly in the
                    // root, which also selects the generic description.
                    string folder = GetLocalScriptRelativeFolder(item.root, item.path);
                    assets.Add(new QuickSetAsset
                    {
                        id          = (id++).ToString(),
                        title       = Path.GetFileNameWithoutExtension(item.path),
                        category    = category,
                        author      = "Local User",
                        isLocal     = true,
                        description = string.IsNullOrWhiteSpace(folder) ? "Loaded from local folder." : $"Loaded from {folder}.",
                        path        = item.path,
                        fileName    = Path.GetFileName(item.path),
                        folder      = folder,
                        thumbnailUrl = ThumbnailFor(item.path)
                    });
                }
            }
            catch (Exception ex)
            {
                // Any exception here ends the scan; the assets added so far are still serialised
                // below.
                RhinoApp.WriteLine($"[QuickSet] Error scanning scripts: {ex.Message}");
            }

            return JsonSerializer.Serialize(assets);
        }

        // A picture sitting next to the script - myscript.png beside
        // myscript.gh - is that script's cover in the panel, handed over as a
        // PNG data URI. Nothing matched means no thumbnail.
        private static string ThumbnailFor(string scriptPath)
        {
            try
            {
                string folder = Path.GetDirectoryName(scriptPath) ?? string.Empty;
                string stem = Path.GetFileNameWithoutExtension(scriptPath);
                // A path with no folder or no stem cannot have a sibling picture, so null is
                // returned at once.
                if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(stem))
                    return null;

                // The first extension that yields a usable picture wins, so a .png that fails to
                // decode falls through to .jpg and so on.
                foreach (string extension in ThumbnailExtensions)
                {
                    string candidate = Path.Combine(folder, stem + extension);
                    if (!File.Exists(candidate)) continue;

                    var info = new FileInfo(candidate);
                    if (info.Length == 0 || info.Length > ThumbnailSizeLimit) continue;

                    // Decoding happens only after the size checks, so oversized files are never
                    // loaded.
                    byte[] bytes = ReduceToThumbnail(candidate);
                    if (bytes == null || bytes.Length == 0) continue;

                    // The output is always PNG whatever the source extension, which is why the
                    // data URI media type is fixed.
                    return "data:image/png;base64," + Convert.ToBase64String(bytes);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged only at verbose level and mean no thumbnail; they never fail
                // the listing.
                Logger.Verbose($"No thumbnail for {scriptPath}: {ex.Message}");
            }
            return null;
        }

        // The picture capped to a longest edge of 512 px and handed back as PNG
        // bytes. A picture that cannot be read gives null.
        private static byte[] ReduceToThumbnail(string imagePath)
        {
            try
            {
                // Eto decodes the file here, and the using block frees it after the PNG bytes have
                // been copied out.
                using (var source = new Eto.Drawing.Bitmap(imagePath))
                {
                    int width = source.Width;
                    int height = source.Height;

                    Eto.Drawing.Bitmap resized = null;
                    try
                    {
                        int longest = Math.Max(width, height);
                        // Example: 2000×1000 gives longest 2000, scale 0.256 and target 512×256,
                        // while 300×200 skips this block and is saved as is. The longest > 0 test
                        // keeps a zero-size image from dividing by zero.
                        if (longest > ThumbnailLongestEdge && longest > 0)
                        {
                            double scale = ThumbnailLongestEdge / (double)longest;
                            // Rounded and clamped to at least 1 px, so a thin 5000×2 picture gets
                            // a 512×1 target rather than a height of 0.2 rounded to zero.
                            int targetWidth = Math.Max(1, (int)Math.Round(width * scale));
                            int targetHeight = Math.Max(1, (int)Math.Round(height * scale));

                            // Drawn onto a new 32-bit RGBA canvas so transparency in the source
                            // survives the resize.
                            resized = new Eto.Drawing.Bitmap(targetWidth, targetHeight, Eto.Drawing.PixelFormat.Format32bppRgba);
                            using (var graphics = new Eto.Drawing.Graphics(resized))
                            {
                                graphics.ImageInterpolation = Eto.Drawing.ImageInterpolation.High;
                                graphics.DrawImage(source, 0f, 0f, targetWidth, targetHeight);
                            }
                        }

                        // Saves the resized bitmap when one was made, otherwise the original, so
                        // every thumbnail leaves as PNG bytes.
                        using (var stream = new MemoryStream())
                        {
                            (resized ?? source).Save(stream, Eto.Drawing.ImageFormat.Png);
                            return stream.ToArray();
                        }
                    }
                    finally
                    {
                        // Only the resized copy is disposed here; the source is disposed by its
                        // own using block.
                        resized?.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Verbose($"Could not read {imagePath} as a picture: {ex.Message}");
                return null;
            }
        }

        // Scripts under a root, in either form a user can keep: .gh is the
        // plain definition, .qsh the protected one that ParseScript decrypts.
        private static IEnumerable<string> EnumerateScripts(string root)
        {
            var files = new List<string>();
            // An unreadable root is logged and keeps whatever was gathered before the error, so
            // one bad folder does not stop the other roots.
            try
            {
                // Both patterns search all subfolders of the root.
                files.AddRange(Directory.GetFiles(root, "*.gh", SearchOption.AllDirectories));
                files.AddRange(Directory.GetFiles(root, "*.qsh", SearchOption.AllDirectories));
            }
            catch (Exception ex)
            {
                Logger.Log($"Could not read scripts in {root}: {ex.Message}");
            }
            return files;
        }

        /// <summary>
        /// True when the folder equals a root or lies beneath one, comparing full paths without
        /// case and without trailing separators. Any path error gives false, so the folder is then
        /// scanned as its own root.
        /// </summary>
        private static bool IsInsideAny(string folder, IEnumerable<string> roots)
        {
            try
            {
                string full = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                foreach (var root in roots)
                {
                    string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    if (full.Equals(rootFull, StringComparison.OrdinalIgnoreCase)) return true;
                    // The appended separator stops D:\Scripts2 from counting as inside D:\Scripts.
                    if (full.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// The category shown in the panel. For the built-in folder it is the first subfolder under
        /// that folder; for a linked folder it is that folder's own name, so D:\Lib\Walls\x.gh
        /// under root D:\Lib gives Lib.
        /// </summary>
        private static string CategoryFor(string file, string root)
        {
            bool fromBuiltInFolder;
            // If either path cannot be resolved, the root is treated as built-in and the subfolder
            // rule applies.
            try { fromBuiltInFolder = Path.GetFullPath(root).Equals(Path.GetFullPath(BuiltInScriptFolder), StringComparison.OrdinalIgnoreCase); }
            catch { fromBuiltInFolder = true; }

            if (fromBuiltInFolder) return GetLocalScriptCategory(file);

            try
            {
                string name = new DirectoryInfo(root).Name;
                // A blank folder name falls back to the generic Local Scripts category.
                return string.IsNullOrWhiteSpace(name) ? "Local Scripts" : name;
            }
            catch
            {
                return "Local Scripts";
            }
        }

        private static string GetLocalScriptCategory(string file)
        {
            try
            {
                string localScriptRoot = Path.Combine(Folders.AppDataFolder, "QuickSet", "Scripts");
                string relativePath = Path.GetRelativePath(localScriptRoot, Path.GetDirectoryName(file) ?? localScriptRoot);
                // A file directly in the built-in folder yields "." here and lands in Local
                // Scripts.
                if (string.IsNullOrWhiteSpace(relativePath) || relativePath == ".")
                {
                    return "Local Scripts";
                }

                // Keeps only the top level: Scripts\Facades\Walls\x.gh has relative path
                // Facades\Walls and gives Facades.
                string firstSegment = relativePath
                    .Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries)
                    .FirstOrDefault();

                return string.IsNullOrWhiteSpace(firstSegment) ? "Local Scripts" : firstSegment;
            }
            catch
            {
                return "Local Scripts";
            }
        }

        /// <summary>
        /// Relative folder of a file under a root, such as Walls\Curved, or empty when the file
        /// sits in the root itself or the path cannot be resolved.
        /// </summary>
        private static string GetLocalScriptRelativeFolder(string localScriptRoot, string file)
        {
            try
            {
                string relative = Path.GetRelativePath(localScriptRoot, Path.GetDirectoryName(file) ?? localScriptRoot);
                return relative == "." ? string.Empty : relative;
            }
            catch
            {
                return string.Empty;
            }
        }
        
        public static bool IsQuickSetGroup(GH_Group group, string groupName)
        {
            // The group name is cleaned of [n], [multiple] and [single] tags before matching, so a
            // group named "Inputs [1]" still counts.
            return IsGroupNameMatch(ScriptParser.CleanNickName(group.NickName, out _, out _, out _), groupName);
        }

        /// <summary>
        /// Compares ignoring case, all whitespace and one trailing s, so "Input", "inputs" and "In
        /// puts" all match "Inputs", while "Input Group" does not.
        /// </summary>
        private static bool IsGroupNameMatch(string actualName, string expectedName)
        {
            string Normalize(string value)
            {
                value = (value ?? string.Empty).Trim().ToLowerInvariant();
                value = System.Text.RegularExpressions.Regex.Replace(value, @"\s+", "");
                // Only one trailing s is removed, and from both names, so the singular and plural
                // forms meet.
                if (value.EndsWith("s", StringComparison.OrdinalIgnoreCase))
                    value = value.Substring(0, value.Length - 1);
                return value;
            }
            return Normalize(actualName) == Normalize(expectedName);
        }

        /// <summary>
        /// Merges the member ids of every matching group, so an object in two such groups appears
        /// once. A null document gives an empty set.
        /// </summary>
        public static HashSet<Guid> GetGroupObjectIds(GH_Document doc, string groupName)
        {
            var ids = new HashSet<Guid>();
            if (doc == null) return ids;

            var groups = doc.Objects.OfType<GH_Group>().Where(group => IsQuickSetGroup(group, groupName));
            foreach (var group in groups)
            {
                foreach (var id in group.ObjectIDs)
                {
                    ids.Add(id);
                }
            }
            return ids;
        }

        /// <summary>
        /// Ids that FindObject cannot resolve are skipped. The set's order carries no meaning, so
        /// SortGroupObjects alone decides the final order.
        /// </summary>
        public static List<IGH_DocumentObject> GetSortedGroupObjects(GH_Document doc, string groupName)
        {
            var objects = new List<IGH_DocumentObject>();
            var ids = GetGroupObjectIds(doc, groupName);
            foreach (var id in ids)
            {
                var obj = doc.FindObject(id, true);
                if (obj != null) objects.Add(obj);
            }
            return SortGroupObjects(objects);
        }

        /// <summary>
        /// Integer-type sliders report zero decimals whatever their DecimalPlaces setting, so the
        /// panel shows whole numbers.
        /// </summary>
        private static int SliderDecimals(GH_NumberSlider slider)
        {
            switch (slider.Slider.Type)
            {
                case GH_SliderAccuracy.Integer:
                case GH_SliderAccuracy.EvenInteger:
                case GH_SliderAccuracy.OddInteger:
                    return 0;
                default:
                    return slider.Slider.DecimalPlaces;
            }
        }

        /// <summary>
        /// Even and odd integer sliders step by 2 so a step keeps parity. Other sliders step one
        /// unit of the last shown decimal, so 2 decimals give 10^-2 = 0.01.
        /// </summary>
        private static double SliderStep(GH_NumberSlider slider, int decimals)
        {
            switch (slider.Slider.Type)
            {
                case GH_SliderAccuracy.Integer:
                    return 1d;
                case GH_SliderAccuracy.EvenInteger:
                case GH_SliderAccuracy.OddInteger:
                    return 2d;
                default:
                    return Math.Pow(10, -decimals);
            }
        }

        // The note for a control: the text of an [info] scribble that shares
        // a group with the control and lies nearer to it than to any other
        // control of that group.
        private static string AuthorNoteFor(IGH_DocumentObject obj)
        {
            try
            {
                // The document is found from the object itself, so an object outside any document
                // gets no note.
                var doc = obj?.OnPingDocument();
                if (doc == null) return null;

                foreach (var group in doc.Objects.OfType<GH_Group>())
                {
                    // Every group holding the object is checked in document order, and the first
                    // non-empty note found wins.
                    if (!group.ObjectIDs.Contains(obj.InstanceGuid)) continue;

                    var members = group.ObjectIDs
                        .Select(id => doc.FindObject(id, true))
                        .Where(member => member != null)
                        .ToList();
                    // The tag is matched after leading whitespace and without case, so "  [INFO]
                    // text" counts.
                    var scribbles = members
                        .OfType<GH_Scribble>()
                        .Where(scribble => (scribble.Text ?? string.Empty)
                            .TrimStart()
                            .StartsWith(
                                InfoTag,
                                StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    if (!scribbles.Any()) continue;

                    // Controls here means every other member, including components that
                    // ParseDocument never shows, so such an object can also claim a nearby note.
                    var controls = members
                        .Where(member => !(member is GH_Scribble) && !(member is GH_Group))
                        .ToList();

                    // A note whose nearest control is another one belongs to that one.
                    foreach (var note in scribbles)
                    {
                        // Distance is measured between canvas pivots. Ties go to the control that
                        // comes first in group order, because OrderBy is stable.
                        var nearest = controls
                            .OrderBy(control => Distance(note.Attributes.Pivot, control.Attributes.Pivot))
                            .FirstOrDefault();
                        if (nearest != null && nearest.InstanceGuid != obj.InstanceGuid) continue;

                        string raw = (note.Text ?? string.Empty).TrimStart();
                        // Example: "[info]", a line break, then "  Sets the wall height  " becomes
                        // "Sets the wall height". A note with nothing after the tag is skipped and
                        // the next one is tried.
                        raw = raw.Substring(InfoTag.Length).TrimStart(WhitespaceChars);
                        raw = raw.TrimEnd();
                        if (raw.Length > 0) return raw;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Unable to read the author's note: {ex.Message}");
            }
            return null;
        }

        private static double Distance(System.Drawing.PointF a, System.Drawing.PointF b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y;
            // Plain Euclidean distance in canvas units.
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Rebuilds the control as a dictionary of its public properties plus info, because
        /// anonymous objects cannot take new members. Without a note the original object is
        /// returned, so the JSON keys are the same either way apart from info.
        /// </summary>
        private static object WithAuthorNote(object parsed, IGH_DocumentObject obj)
        {
            string note = AuthorNoteFor(obj);
            if (note == null) return parsed;

            var payload = new Dictionary<string, object>();
            foreach (var property in parsed.GetType().GetProperties())
                payload[property.Name] = property.GetValue(parsed);
            payload["info"] = note;
            return payload;
        }

        /// <summary>
        /// Maps one group member to the panel's control shape, copying section in as given. A
        /// member that matches no branch, such as an ordinary component, gives null and is left out
        /// by the caller. The order of tests matters: GH_Panel is kept out of the IGH_Param branch
        /// so that it reaches its own branch at the end.
        /// </summary>
        private static object ParseControlObject(IGH_DocumentObject obj, string section)
        {
            if (obj is GH_NumberSlider slider)
            {
                string displayName = CleanNickName(slider.NickName, out _, out _, out _);
                int decimals = SliderDecimals(slider);
                double step = SliderStep(slider, decimals);

                // value, min and max are cast to double so they serialise as plain numbers;
                // accuracy is the enum name in lower case, so EvenInteger becomes eveninteger.
                return new
                {
                    type = "slider",
                    section,
                    id = slider.InstanceGuid.ToString(),
                    label = displayName,
                    value = (double)slider.CurrentValue,
                    min = (double)slider.Slider.Minimum,
                    max = (double)slider.Slider.Maximum,
                    accuracy = slider.Slider.Type.ToString().ToLowerInvariant(),
                    decimals,
                    step
                };
            }            else if (obj is GH_BooleanToggle toggle)
            {
                string displayName = CleanNickName(toggle.NickName, out _, out _, out _);
                return new
                {
                    type = "toggle",
                    section,
                    id = toggle.InstanceGuid.ToString(),
                    label = displayName,
                    value = toggle.Value
                };
            }
            else if (obj is GH_ValueList valueList)
            {
                // Holds the indices of every selected item in list order: with items 1 and 3
                // selected, selected is [1,3] and value is 1. With nothing selected FirstOrDefault
                // gives 0, so value points at the first item.
                var indices = valueList.ListItems
                    .Select((item, index) => new { item, index })
                    .Where(x => x.item.Selected)
                    .Select(x => x.index)
                    .ToList();
                int selectedIndex = indices.FirstOrDefault();
                if (selectedIndex < 0) selectedIndex = 0;

                var allNames = new List<string>();
                foreach (var item in valueList.ListItems) allNames.Add(item.Name);

                string displayName = CleanNickName(valueList.NickName, out _, out _, out _);
                return new
                {
                    type = "valuelist",
                    section,
                    id = valueList.InstanceGuid.ToString(),
                    label = displayName,
                    value = selectedIndex,
                    selected = indices,
                    listItems = allNames,
                    selectionMode = valueList.ListMode.ToString()
                };
            }
            else if (obj is GH_ColourSwatch swatch)
            {
                var c = swatch.SwatchColour;
                // Alpha is sent as a 0 to 1 fraction with a dot decimal separator in any culture:
                // A = 255 gives rgba(r,g,b,1) and A = 0 gives rgba(r,g,b,0).
                string rgba = $"rgba({c.R},{c.G},{c.B},{(c.A / 255.0).ToString(System.Globalization.CultureInfo.InvariantCulture)})";
                string displayName = CleanNickName(swatch.NickName, out _, out _, out _);
                return new
                {
                    type = "color",
                    section,
                    id = swatch.InstanceGuid.ToString(),
                    label = displayName,
                    value = rgba
                };
            }
            else if (obj.GetType().Name == "GH_GraphMapper")
            {
                // The graph mapper is reached by type name and reflection. If Graph is missing or
                // null, the branch ends without a return and the method gives null.
                var graphProp = obj.GetType().GetProperty("Graph", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (graphProp != null)
                {
                    var graph = graphProp.GetValue(obj);
                    if (graph != null)
                    {
                        var gaugeList = new List<double>();
                        var valueAtMethod = graph.GetType().GetMethod("ValueAt", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                        if (valueAtMethod != null)
                        {
                            // Samples the curve at 51 evenly spaced x values: 0, 0.02 and so on up
                            // to 1. A sample that throws or is not a double is stored as 0.0, so
                            // the list has 51 entries whenever ValueAt exists and stays empty when
                            // it does not.
                            for (int i = 0; i <= 50; i++)
                            {
                                double x = i / 50.0;
                                try
                                {
                                    double y = (double)valueAtMethod.Invoke(graph, new object[] { x });
                                    gaugeList.Add(y);
                                }
                                catch
                                {
                                    gaugeList.Add(0.0);
                                }
                            }
                        }

                        var gripsList = new List<object>();
                        var gripsProp = graph.GetType().GetProperty("Grips", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                        if (gripsProp != null)
                        {
                            var gripsObj = gripsProp.GetValue(graph) as System.Collections.IEnumerable;
                            if (gripsObj != null)
                            {
                                foreach (var grip in gripsObj)
                                {
                                    try
                                    {
                                        // Grip coordinates are read from properties X and Y, or
                                        // else from fields of those names; a grip with neither, or
                                        // with values that are not doubles, is skipped.
                                        var xProp = grip.GetType().GetProperty("X");
                                        var yProp = grip.GetType().GetProperty("Y");
                                        if (xProp != null && yProp != null)
                                        {
                                            double gx = (double)xProp.GetValue(grip);
                                            double gy = (double)yProp.GetValue(grip);
                                            gripsList.Add(new { x = gx, y = gy });
                                        }
                                        else
                                        {
                                            var xField = grip.GetType().GetField("X");
                                            var yField = grip.GetType().GetField("Y");
                                            if (xField != null && yField != null)
                                            {
                                                double gx = (double)xField.GetValue(grip);
                                                double gy = (double)yField.GetValue(grip);
                                                gripsList.Add(new { x = gx, y = gy });
                                            }
                                        }
                                    }
                                    catch { }
                                }
                            }
                        }

                        string displayName = CleanNickName(obj.NickName, out _, out _, out _);
                        return new
                        {
                            type = "graphmapper",
                            section,
                            id = obj.InstanceGuid.ToString(),
                            label = displayName,
                            graphType = graph.GetType().Name,
                            gauge = gaugeList,
                            grips = gripsList
                        };
                    }
                }
            }            else if (obj is IGH_Param param && !(obj is GH_Panel))
            {
                // These defaults apply to any param not matched below: paramType becomes its
                // TypeName and the control is treated as geometry.
                string paramType = "Geometry";
                string category = "geometry";
                object uiValue = "";

                { if (param is Param_Integer pInt) {
                        paramType = "Integer";
                        category = "integer";
                        // Only the first stored item is reported; an empty store leaves the
                        // empty-string default, even for numbers.
                        if (!pInt.PersistentData.IsEmpty) uiValue = pInt.PersistentData.FirstItem(true)?.Value ?? 0;
                    }
                    else if (param is Param_Number pNum)
                    {
                        paramType = "Number";
                        category = "number";
                        if (!pNum.PersistentData.IsEmpty) uiValue = pNum.PersistentData.FirstItem(true)?.Value ?? 0.0;
                    }
                    else if (param is Param_String pStr)
                    {
                        paramType = "String";
                        category = "string";
                        if (!pStr.PersistentData.IsEmpty) uiValue = pStr.PersistentData.FirstItem(true)?.Value ?? "";
                    }
                    else if (param is Param_FilePath pPath)
                    {
                        paramType = "File Path";
                        category = "filepath";
                        if (!pPath.PersistentData.IsEmpty) uiValue = pPath.PersistentData.FirstItem(true)?.Value ?? "";
                    }
                    else
                    {
                         string tName = param.TypeName;
                         if (tName=="Boolean" || tName=="Surface" || tName=="Colour" || tName=="Point" || tName=="Curve" || tName=="Brep" || tName=="Mesh" || tName=="SubD" || tName=="Geometry") {
                             paramType = tName; category = "geometry";
                         } else {
                             paramType = tName; category = "geometry";
                         }
                    }
                }
                bool isMultiple = false;
                bool hasSingle = false;
                // The [multiple] tag is sent on as isMultipleHint.
                string displayName = CleanNickName(param.NickName, out _, out isMultiple, out hasSingle);
                // Linked-geometry status is computed for every param, numbers and strings
                // included.
                var attachment = DescribeGeometryAttachment(param);

                return new
                {
                    type = category,
                    section,
                    paramType,
                    id = param.InstanceGuid.ToString(),
                    label = displayName,
                    value = uiValue,
                    isMultipleHint = isMultiple,
                    hasLinkedGeometry = attachment.hasLinkedGeometry,
                    unresolvedGeometry = attachment.unresolved,
                    geometryCount = attachment.geometryCount
                };
            }
            else if (obj is GH_Panel panel)
            {
                string displayName = CleanNickName(panel.NickName, out _, out _, out _);
                // A panel without a usable nickname is labelled Panel; its value is the raw user
                // text.
                if (string.IsNullOrEmpty(displayName)) displayName = "Panel";

                return new
                {
                    type = "string",
                    section,
                    id = panel.InstanceGuid.ToString(),
                    label = displayName,
                    value = panel.UserText
                };
            }
            return null;
        }

        /// <summary>
        /// Controls are appended in a fixed order: outputs, then inputs, then settings, then loose
        /// geometry inputs. A null document or an exception falls through to the short payload at
        /// the end, which keeps the controls already collected.
        /// </summary>
        public static string ParseDocument(GH_Document doc, string path)
        {
            var controls = new List<object>();

            try
            {
                if (doc != null)
                {
                    // Group names are matched loosely, so a group named Output also counts.
                    var outputObjects = GetSortedGroupObjects(doc, "Outputs");
                    if (outputObjects.Count > 0)
                    {
                        foreach (var outObj in outputObjects)
                        {
                            // Custom preview components are recognised by their full type name;
                            // every other component in the group is skipped.
                            if (outObj is IGH_Component comp && comp.GetType().FullName == "Grasshopper.Kernel.Components.GH_CustomPreviewComponent")
                            {
                                // At least two inputs are needed because the colour is read from
                                // input 1; a blank nickname keeps the preview out of the panel.
                                if (comp.Params.Input.Count >= 2 && !string.IsNullOrWhiteSpace(comp.NickName))
                                {
                                    var colorInParam = comp.Params.Input[1];
                                    Guid swatchId = colorInParam.InstanceGuid;
                                    // Fallbacks: colorId stays the colour input's own id and the
                                    // colour stays Fuchsia unless a swatch or a stored value
                                    // supplies one.
                                    Color finalColor = Color.Fuchsia;
                                    bool fromSwatch = false;

                                    if (colorInParam.Sources.Count > 0)
                                    {
                                        // Only the first wire counts, and only when its top-level
                                        // owner is a colour swatch; the swatch's id then becomes
                                        // colorId.
                                        var sourceObject = colorInParam.Sources[0].Attributes?.GetTopLevel?.DocObject;
                                        if (sourceObject is GH_ColourSwatch swatchComp)
                                        {
                                            swatchId = swatchComp.InstanceGuid;
                                            finalColor = swatchComp.SwatchColour;
                                            fromSwatch = true;
                                        }
                                    }
                                    if (!fromSwatch)
                                    {
                                        // Otherwise the first value currently on the input is
                                        // used, either as a colour or as a material's diffuse
                                        // colour; any other type keeps Fuchsia.
                                        var val = colorInParam.VolatileData.AllData(true).FirstOrDefault();
                                        if (val is Grasshopper.Kernel.Types.GH_Colour ghC)
                                            finalColor = ghC.Value;
                                        else if (val is Grasshopper.Kernel.Types.GH_Material ghMat)
                                            finalColor = ghMat.Value.Diffuse;
                                    }

                                    string rgba = $"rgba({finalColor.R},{finalColor.G},{finalColor.B}," +
                                                 $"{(finalColor.A / 255.0).ToString(System.Globalization.CultureInfo.InvariantCulture)})";

                                    string displayName = CleanNickName(comp.NickName, out _, out _, out _);
                                    // disabled mirrors the component's Hidden flag, so a hidden
                                    // preview shows as switched off.
                                    controls.Add(WithAuthorNote(new
                                    {
                                        type = "output_preview",
                                        id = comp.InstanceGuid.ToString(),
                                        label = displayName,
                                        disabled = comp.Hidden,
                                        colorId = swatchId.ToString(),
                                        color = rgba
                                    }, comp));
                                }
                            }
                            else if (outObj is GH_Panel panel)
                            {
                                string displayName = CleanNickName(panel.NickName, out _, out _, out _);
                                if (string.IsNullOrEmpty(displayName)) displayName = "Panel";

                                // Output panels carry no text from here; values is always an empty
                                // list.
                                controls.Add(WithAuthorNote(new
                                {
                                    type = "output_panel",
                                    id = panel.InstanceGuid.ToString(),
                                    label = displayName,
                                    values = new List<string>()
                                }, panel));
                            }
                        }
                    }

                    // The id sets are fetched separately so that members can be checked against
                    // either group below.
                    var inputsGroupObjectIds = GetGroupObjectIds(doc, "Inputs");
                    var settingsGroupObjectIds = GetGroupObjectIds(doc, "Settings");

                    // An object in both Inputs and Settings is listed only once, under settings.
                    var inputObjects = GetSortedGroupObjects(doc, "Inputs")
                        .Where(obj => !settingsGroupObjectIds.Contains(obj.InstanceGuid))
                        .ToList();
                    var settingObjects = GetSortedGroupObjects(doc, "Settings")
                        .ToList();

                    if (inputObjects.Count > 0)
                    {
                        foreach (var inObj in inputObjects)
                        {
                            var parsed = ParseControlObject(inObj, "inputs");
                            if (parsed != null) controls.Add(WithAuthorNote(parsed, inObj));
                        }
                    }
                    if (settingObjects.Count > 0)
                    {
                        foreach (var sObj in settingObjects)
                        {
                            var parsed = ParseControlObject(sObj, "settings");
                            if (parsed != null) controls.Add(WithAuthorNote(parsed, sObj));
                        }
                    }

                    // Params nicknamed GeomIn or GeoIn anywhere in the document but in neither
                    // group are added as bare geometry inputs, without a value, a note or
                    // linked-geometry status.
                    foreach (var p in doc.Objects.OfType<IGH_Param>().Where(p =>
                        (string.Equals(p.NickName, "GeomIn", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(p.NickName, "GeoIn", StringComparison.OrdinalIgnoreCase)) &&
                        !inputsGroupObjectIds.Contains(p.InstanceGuid) &&
                        !settingsGroupObjectIds.Contains(p.InstanceGuid)))
                    {
                        controls.Add(new
                        {
                            type = "geometry",
                            section = "inputs",
                            paramType = p.TypeName,
                            id = p.InstanceGuid.ToString(),
                            label = p.NickName
                        });
                    }

                    // Author, category and description are fixed placeholders; id and title both
                    // come from the file name.
                    return JsonSerializer.Serialize(new
                    {
                        id = Path.GetFileNameWithoutExtension(path),
                        title = Path.GetFileNameWithoutExtension(path),
                        author = "Local",
                        category = "Unknown",
                        description = "No description",
                        path,
                        controls
                    });
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[QuickSet] Error parsing script: {ex.Message}");
            }

            return JsonSerializer.Serialize(new
            {
                path,
                title = Path.GetFileNameWithoutExtension(path),
                controls
            });
        }

        public static string ParseScript(string path)
        {
            // Automatic download of missing plugins is switched off while the file is read, and
            // the finally block restores it even after an error.
            bool oldSetting = CentralSettings.TryDownloadMissingPlugins;
            CentralSettings.TryDownloadMissingPlugins = false;
            GH_Document doc = null;
            try
            {
                var archive = new GH_IO.Serialization.GH_Archive();
                bool success = false;
                
                // For .qsh files the bytes come from ScriptProtector.DecryptToMemory and are read
                // from memory; any other file is read from disk as a normal archive.
                if (path.EndsWith(".qsh", StringComparison.OrdinalIgnoreCase))
                {
                    var bytes = QuickSet.Security.ScriptProtector.DecryptToMemory(path);
                    success = archive.Deserialize_Binary(bytes);
                }
                else
                {
                    success = archive.ReadFromFile(path);
                }
                
                if (success)
                {
                    doc = new GH_Document();
                    // The definition is pulled into a throwaway document, and ParseDocument
                    // finishes before the finally block disposes it.
                    if (archive.ExtractObject(doc, "Definition"))
                    {
                        return ParseDocument(doc, path);
                    }
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[QuickSet] Error parsing script from file: {ex.Message}");
            }
            finally
            {
                CentralSettings.TryDownloadMissingPlugins = oldSetting;
                doc?.Dispose();
            }

            // An unreadable file and a failed extraction both give the same shape, with an empty
            // controls list.
            return JsonSerializer.Serialize(new
            {
                path,
                title = Path.GetFileNameWithoutExtension(path),
                controls = new List<object>()
            });
        }

        /// <summary>
        /// Counts the geometry held by an input, or by the linked geometry
        /// feed wired into it, and reports whether every referenced Rhino
        /// object it points to has gone missing.
        /// </summary>
        private static (bool hasLinkedGeometry, bool unresolved, int geometryCount) DescribeGeometryAttachment(IGH_Param param)
        {
            try
            {
                var source = param;
                // A wired input counts only through a source named __QuickSetLinkedGeometryFeed;
                // wired to anything else it reports (false, false, 0). An unwired input is
                // inspected itself.
                if (param.SourceCount > 0)
                {
                    source = param.Sources.FirstOrDefault(s => s.Name == "__QuickSetLinkedGeometryFeed");
                    if (source == null)
                        return (false, false, 0);
                }

                // PersistentData is read by reflection because the IGH_Param interface does not
                // expose it; a source without it counts as empty.
                var data = source.GetType().GetProperty("PersistentData")?.GetValue(source) as Grasshopper.Kernel.Data.IGH_Structure;
                if (data == null || data.DataCount == 0)
                    return (false, false, 0);

                // References are checked against the active Rhino document; with no active
                // document every reference counts as missing.
                var doc = Rhino.RhinoDoc.ActiveDoc;
                int live = 0;
                int missing = 0;
                int inline = 0;

                foreach (var goo in data.AllData(true))
                {
                    if (!(goo is Grasshopper.Kernel.Types.IGH_GeometricGoo geom))
                        continue;

                    // Example: one live reference, one deleted reference and one valid inline
                    // point give live 1, missing 1 and inline 1, so the count is 2 and the input
                    // is not unresolved. Invalid inline items are ignored.
                    if (geom.IsReferencedGeometry && geom.ReferenceID != Guid.Empty)
                    {
                        if (doc?.Objects.FindId(geom.ReferenceID) != null) live++;
                        else missing++;
                    }
                    else if (geom.IsValid)
                    {
                        inline++;
                    }
                }

                int geometryCount = live + inline;
                // unresolved is true only when nothing usable remains and at least one reference
                // is gone: two deleted references and no inline geometry give (false, true, 0).
                return (geometryCount > 0,
                    geometryCount == 0 && missing > 0,
                    geometryCount);
            }
            catch (Exception ex)
            {
                Logger.Log($"Unable to inspect geometry input: {ex.Message}");
                return (false, false, 0);
            }
        }

        /// <summary>
        /// Turns a nickname into a label and reports the tags it removed; blank input gives an
        /// empty string with every output at its default.
        /// </summary>
        public static string CleanNickName(string nickname, out int? forceIndex, out bool isMultiple, out bool hasSingle)
        {
            forceIndex = null;
            isMultiple = false;
            hasSingle = false;

            if (string.IsNullOrWhiteSpace(nickname)) return "";

            string clean = nickname.Trim();

            // Check for force index [n]
            var matchIndex = System.Text.RegularExpressions.Regex.Match(clean, @"\[(\d+)\]");
            // Only the first [n] is read as the index, but every copy of that same [n] is removed.
            // "Width [2] [multiple]" gives forceIndex 2, isMultiple true and the label Width. A
            // number too large for int fails TryParse and stays in the label.
            if (matchIndex.Success && int.TryParse(matchIndex.Groups[1].Value, out int idx))
            {
                forceIndex = idx;
                clean = System.Text.RegularExpressions.Regex.Replace(clean, @"\s*\[" + matchIndex.Groups[1].Value + @"\]\s*", " ").Trim();
            }

            // Check for [multiple]
            if (clean.IndexOf("[multiple]", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // When both [multiple] and [single] appear, only [multiple] is read and [single]
                // remains in the label.
                isMultiple = true;
                clean = System.Text.RegularExpressions.Regex.Replace(clean, @"(?i)\s*\[multiple\]\s*", " ").Trim();
            }
            // Check for [single]
            else if (clean.IndexOf("[single]", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                hasSingle = true;
                clean = System.Text.RegularExpressions.Regex.Replace(clean, @"(?i)\s*\[single\]\s*", " ").Trim();
            }

            // Strip double spaces and trim
            clean = System.Text.RegularExpressions.Regex.Replace(clean, @"\s+", " ").Trim();
            return clean;
        }

        /// <summary>
        /// Objects with an [n] tag come first, ordered by n; the rest follow column by column from
        /// left to right, each column from top to bottom. Null entries are dropped, and an object
        /// without attributes counts as sitting at 0,0.
        /// </summary>
        public static List<IGH_DocumentObject> SortGroupObjects(IEnumerable<IGH_DocumentObject> objects)
        {
            var hasForce = new List<(int index, IGH_DocumentObject obj)>();
            var noForce = new List<IGH_DocumentObject>();

            foreach (var obj in objects)
            {
                if (obj == null) continue;
                // The tag is read from the raw nickname with the same pattern CleanNickName uses,
                // so both agree on which [n] counts.
                var match = System.Text.RegularExpressions.Regex.Match(obj.NickName ?? "", @"\[(\d+)\]");
                if (match.Success && int.TryParse(match.Groups[1].Value, out int idx))
                {
                    hasForce.Add((idx, obj));
                }
                else
                {
                    noForce.Add(obj);
                }
            }

            // Equal indices keep their incoming order, because OrderBy is stable.
            var sortedForce = hasForce.OrderBy(f => f.index).Select(f => f.obj).ToList();

            // Objects whose pivot X lies within 150 canvas units of the leftmost remaining object
            // form one column.
            float rowThreshold = 150.0f;
            var sortedNoForce = noForce.OrderBy(n => n.Attributes?.Pivot.X ?? 0f).ToList();

            var finalNoForce = new List<IGH_DocumentObject>();
            while (sortedNoForce.Count > 0)
            {
                var first = sortedNoForce[0];
                float minX = first.Attributes?.Pivot.X ?? 0f;

                var row = new List<IGH_DocumentObject>();
                var remaining = new List<IGH_DocumentObject>();

                foreach (var n in sortedNoForce)
                {
                    float x = n.Attributes?.Pivot.X ?? 0f;
                    // Example: X values 0, 100, 200 and 400 give the columns {0,100}, {200} and
                    // {400}, because 200 is 200 units from 0 and starts the next column. Each pass
                    // removes at least the first object, so the loop ends.
                    if (Math.Abs(x - minX) <= rowThreshold)
                    {
                        row.Add(n);
                    }
                    else
                    {
                        remaining.Add(n);
                    }
                }

                // Within a column the order is by pivot Y ascending, which is top to bottom on the
                // canvas.
                var sortedRow = row.OrderBy(r => r.Attributes?.Pivot.Y ?? 0f).ToList();
                finalNoForce.AddRange(sortedRow);
                sortedNoForce = remaining;
            }

            var finalSorted = new List<IGH_DocumentObject>();
            // Tagged objects always precede untagged ones, whatever their canvas position.
            finalSorted.AddRange(sortedForce);
            finalSorted.AddRange(finalNoForce);

            return finalSorted;
        }
    }
}
