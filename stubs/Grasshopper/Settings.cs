// Stand-in for Grasshopper's Folders and CentralSettings: the user's Grasshopper folder and the settings the project reads.
namespace Grasshopper
{
    public static partial class Folders
    {
        /// <summary>The Grasshopper folder under the user's application data.</summary>
        public static string AppDataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Grasshopper") + Path.DirectorySeparatorChar;
    }

    public static partial class CentralSettings
    {
        /// <summary>Whether opening a file with missing component libraries offers to download them.</summary>
        public static bool TryDownloadMissingPlugins { get; set; } = true;
    }
}
