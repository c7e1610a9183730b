using Rhino;
using Rhino.Render;
using System;
using System.Collections.Generic;
using System.IO;
using QuickSet;

namespace QuickSet.Runtime
{
    /// <summary>
    /// Installs the materials a script shipped alongside it.
    ///
    /// A script that assigns a named material expects that material to be in the document. The materials
    /// are kept next to the script as .rmtl files, the format Rhino saves when a material is exported.
    /// </summary>
    public static class ScriptMaterials
    {
        /// <summary>
        /// Adds each .rmtl sitting beside the script, unless a material of that name is already in the
        /// document. Returns how many were added.
        /// </summary>
        public static int InstallBeside(string scriptPath)
        {
            var doc = RhinoDoc.ActiveDoc;
            // With no active document or no path, nothing is installed and 0 is returned.
            if (doc == null || string.IsNullOrWhiteSpace(scriptPath))
                return 0;

            string folder;
            string[] files;
            try
            {
                // A path with no folder part, such as a bare file name, gives an empty folder and
                // is treated as nothing to install.
                folder = Path.GetDirectoryName(scriptPath) ?? string.Empty;
                if (folder.Length == 0 || !Directory.Exists(folder))
                    return 0;
            }
            catch (Exception ex)
            {
                Logger.Log("Could not look for materials beside the script: " + ex.Message);
                return 0;
            }

            try
            {
                files = Directory.GetFiles(folder, "*.rmtl");
            }
            catch (Exception ex)
            {
                Logger.Log("Could not list materials beside the script: " + ex.Message);
                return 0;
            }

            if (files.Length == 0)
                return 0;

            // Names are read once. Each install adds its name here, so when "Oak.rmtl" and "Oak
            // (1).rmtl" both map to "Oak", only the first one found is added.
            var present = NamesAlreadyInDocument(doc);
            int added = 0;

            foreach (var file in files)
            {
                var name = MaterialNameFor(file);
                // A file whose name is blank after trimming has no usable material name.
                if (name.Length == 0)
                    continue;

                if (present.Contains(name))
                {
                    Logger.Verbose("Material \"" + name + "\" is already in this document; leaving it alone.");
                    continue;
                }

                if (Install(doc, file, name))
                {
                    present.Add(name);
                    added += 1;
                }
            }

            if (added > 0)
                Logger.Log("Added " + added + " material(s) the script needs.");

            return added;
        }

        /// <summary>Loads one .rmtl and gives it the name the script will look it up by.</summary>
        private static bool Install(RhinoDoc doc, string file, string name)
        {
            try
            {
                // The cast confirms the file really held a material.
                if (!(RenderContent.LoadFromFile(file) is RenderMaterial material))
                {
                    Logger.Log("\"" + Path.GetFileName(file) + "\" is not a material; skipped.");
                    return false;
                }

                // The file-derived name replaces whatever name the file stored, so the script's
                // lookup by name finds it.
                material.Name = name;

                if (!doc.RenderMaterials.Add(material))
                {
                    Logger.Log("Rhino refused the material \"" + name + "\".");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("Could not add the material \"" + name + "\": " + ex.Message);
                return false;
            }
        }

        /// <summary>Every material already in the document, so an existing material is never replaced.</summary>
        private static HashSet<string> NamesAlreadyInDocument(RhinoDoc doc)
        {
            // Names are compared case-insensitively after trimming, so an existing "oak" also
            // blocks "Oak.rmtl".
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var material in doc.RenderMaterials)
                {
                    var existing = material?.Name;
                    if (!string.IsNullOrWhiteSpace(existing))
                        names.Add(existing.Trim());
                }
            }
            catch (Exception ex)
            {
                // If reading fails, the names gathered so far are returned. With an empty set,
                // every file is treated as new.
                Logger.Log("Could not read this document's materials: " + ex.Message);
            }
            return names;
        }

        /// <summary>
        /// A material's name is its file's name without the ".rmtl", less a trailing parenthesised counter
        /// such as "(1)" that a repeated export adds.
        /// </summary>
        public static string MaterialNameFor(string file)
        {
            var baseName = Path.GetFileNameWithoutExtension(file) ?? string.Empty;
            baseName = baseName.Trim();

            // Example: "Oak (12)" gives "Oak". Only a counter that parses as an integer is
            // removed, so "Mix(a)" stays whole.
            if (!baseName.EndsWith(")", StringComparison.Ordinal))
                return baseName;

            int open = baseName.LastIndexOf('(');
            // With open at 0 or below, there is either no "(" or the name is nothing but the
            // bracket, so it is kept as is.
            if (open <= 0 || !int.TryParse(baseName.Substring(open + 1, baseName.Length - open - 2), out _))
                return baseName;

            return baseName.Substring(0, open).Trim();
        }
    }
}
