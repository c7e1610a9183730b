using System.Collections.Generic;
using System.Drawing;
using System.Reflection;

namespace QuickSet.Components;

// Reads the component's own icon out of its assembly.
//
// GetManifestResourceStream takes the full name as the compiler wrote it, which is the root namespace, the folders, and the file name joined together. That name is resolved here from the assembly itself. A missing icon is null, which Grasshopper draws as blank, so it is never allowed to stop a component coming up.
internal static class Icons
{
    /// <summary>
    /// Keyed by the name passed in. A miss is stored as null too, so the resource scan runs at most
    /// once per name.
    /// </summary>
    private static readonly Dictionary<string, Bitmap> Cache = new Dictionary<string, Bitmap>();
    private static readonly object Gate = new object();

    public static Bitmap Load(string name)
    {
        // Dictionary is not safe under concurrent use. The lock spans both the lookup and the
        // store, so two callers cannot both scan for the same name.
        lock (Gate)
        {
            if (Cache.TryGetValue(name, out var cached))
            {
                return cached;
            }

            Bitmap bitmap = null;

            try
            {
                var assembly = Assembly.GetExecutingAssembly();

                foreach (var resource in assembly.GetManifestResourceNames())
                {
                    // The leading dot keeps the match to a whole file name. "Panel" matches
                    // "X.Panel.png" but not "X.MyPanel.png". Case is ignored.
                    if (!resource.EndsWith("." + name + ".png", System.StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    using (var stream = assembly.GetManifestResourceStream(resource))
                    {
                        if (stream != null)
                        {
                            bitmap = new Bitmap(stream);
                        }
                    }

                    // Only the first matching resource is tried, even if its stream came back
                    // null.
                    break;
                }
            }
            catch (System.Exception)
            {
                bitmap = null;
            }

            Cache[name] = bitmap;

            return bitmap;
        }
    }
}
