// Stand-in for RhinoCommon's Rhino.PlugIns: loads a plug-in assembly as Rhino does (its PlugIn and command classes created, OnLoad run) and shuts the loaded plug-ins down as Rhino does on exit.
using System.Reflection;
using Rhino.Commands;
using Rhino.UI;

namespace Rhino.PlugIns
{
    public enum PlugInLoadTime { WhenNeeded, AtStartup }

    public enum LoadReturnCode { Success, ErrorNoDialog }

    public abstract partial class PlugIn
    {
        private static readonly List<PlugIn> Loaded = new List<PlugIn>();

        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        protected virtual void OnShutdown() { }

        /// <summary>
        /// Loads the plug-in in the assembly at <paramref name="path"/>: the plug-in class is created, then each
        /// command class (registered by English name), then OnLoad runs. Null when there is no plug-in or it fails to load.
        /// </summary>
        public static PlugIn LoadPlugIn(string path)
        {
            string fullPath = Path.GetFullPath(path);
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => !a.IsDynamic && string.Equals(a.Location, fullPath, StringComparison.OrdinalIgnoreCase))
                ?? Assembly.LoadFrom(fullPath);
            Type type = assembly.GetTypes().FirstOrDefault(t => t.IsSubclassOf(typeof(PlugIn)) && !t.IsAbstract);
            if (type == null)
                return null;

            var plugIn = (PlugIn)Activator.CreateInstance(type);
            foreach (Type commandType in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Command)) && !t.IsAbstract))
                Command.Register((Command)Activator.CreateInstance(commandType));

            string error = string.Empty;
            if (plugIn.OnLoad(ref error) != LoadReturnCode.Success)
            {
                RhinoApp.WriteLine($"Unable to load {Path.GetFileName(fullPath)}: {error}");
                return null;
            }

            Loaded.Add(plugIn);
            return plugIn;
        }

        /// <summary>Rhino closing: every loaded plug-in is shut down and the panels' windows go away.</summary>
        public static void ShutdownAll()
        {
            foreach (PlugIn plugIn in Loaded.ToArray())
                plugIn.OnShutdown();
            Loaded.Clear();
            Command.UnregisterAll();
            Panels.CloseAll();
        }
    }
}
