/*
 * Keeps a per-user JSON record of script metadata (favorite flag, last opened time, open count)
 * and a list of folders in the roaming application-data folder. Each public operation takes one
 * lock, reads the whole file, changes it in memory and writes it back whole, so nothing is cached
 * between calls. Scripts are keyed by a normalized path, so one file reached through different
 * spellings maps to one entry. A file with a different version reads as empty, and a file that
 * fails to parse is never written over.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace QuickSet.Runtime
{
    /// <summary>
    /// One entry of the store's Scripts map; Path keeps the spelling the caller last used, while
    /// the map key is the normalized form.
    /// </summary>
    public sealed class LocalScriptMeta
    {
        public string Path { get; set; } = string.Empty;

        /// <summary>Favorite is local metadata only: it never changes the shared library.</summary>
        public bool IsFavorite { get; set; }

        public DateTime? LastOpenedUtc { get; set; }

        public int OpenCount { get; set; }
    }

    internal sealed class LocalLibraryStore
    {
        /// <summary>
        /// A new store writes version 2; ReadStore drops any file whose version differs, so a
        /// version 1 file reads as empty and the next write replaces it.
        /// </summary>
        public int Version { get; set; } = LocalLibraryManager.CurrentVersion;

        public Dictionary<string, LocalScriptMeta> Scripts { get; set; } = new Dictionary<string, LocalScriptMeta>();

        /// <summary>
        /// Folders keep the caller's spelling; duplicates are found by comparing normalized forms.
        /// </summary>
        public List<string> Folders { get; set; } = new List<string>();

        /// <summary>The file was there but could not be read: it is never written over.</summary>
        internal bool Unreadable { get; set; }
    }

    /// <summary>
    /// The local artist's own library, stored in QuickSet's own AppData folder, never in the Rhino
    /// plug-ins directory.
    /// </summary>
    public static class LocalLibraryManager
    {
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Case-insensitive property names let JSON whose keys differ only in case still bind to
        /// these properties.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        internal const int CurrentVersion = 2;

        // Nothing below compares more than one machine's paths, and that machine's filesystem
        // already knows how it compares them (Windows and macOS ignore case, everything else
        // does not), so this is the whole decision and it is made once.
        private static readonly bool PathsAreCaseInsensitive = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS();

        private static string GetStorePath()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                         "QuickSet", "LocalLibrary");
            // CreateDirectory does nothing when the folder exists, so every read and write can
            // call this first.
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "library.json");
        }

        private static string NormalizePath(string path)
        {
            string full;
            // Relative paths resolve against the current directory and trailing separators are
            // trimmed, so on Windows "c:\scripts\" and "C:\Scripts" both become "C:\SCRIPTS"; if
            // resolving throws, the trimmed raw text is used instead.
            try { full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
            catch { full = (path ?? string.Empty).Trim(); }

            return PathsAreCaseInsensitive ? full.ToUpperInvariant() : full;
        }

        private static LocalLibraryStore ReadStore()
        {
            string file = GetStorePath();
            if (!File.Exists(file))
                return new LocalLibraryStore();

            try
            {
                var store = JsonSerializer.Deserialize<LocalLibraryStore>(File.ReadAllText(file), JsonOptions);
                if (store == null || store.Version != CurrentVersion)
                    return new LocalLibraryStore();
                // A JSON null for Scripts would leave the property null, and every caller indexes
                // it.
                store.Scripts ??= new Dictionary<string, LocalScriptMeta>();
                return store;
            }
            catch (Exception ex)
            {
                Logger.Log($"Local library store read failed: {ex}");
                // The Unreadable flag makes WriteStore skip, so a file that failed to parse keeps
                // its content and any change made during this call is dropped.
                return new LocalLibraryStore { Unreadable = true };
            }
        }

        private static void WriteStore(LocalLibraryStore store)
        {
            if (store.Unreadable)
            {
                Logger.Log("Local library store left as it is: it could not be read.");
                return;
            }
            string file = GetStorePath();
            string temporary = file + ".tmp";
            // Writing a temporary file and moving it over the target means library.json is
            // replaced in one step rather than left half-written if the write fails.
            File.WriteAllText(temporary, JsonSerializer.Serialize(store, JsonOptions));
            File.Move(temporary, file, overwrite: true);
        }

        private static LocalScriptMeta GetOrCreate(LocalLibraryStore store, string path)
        {
            string key = NormalizePath(path);
            if (!store.Scripts.TryGetValue(key, out var meta))
            {
                meta = new LocalScriptMeta { Path = path };
                store.Scripts[key] = meta;
            }
            // Refreshed on every call, so an entry found under its key takes the caller's latest
            // spelling.
            meta.Path = path;
            return meta;
        }

        /// <summary>
        /// Metadata for the given existing paths only, so a script removed by hand in the Explorer
        /// is simply ignored rather than still ranked first in "Recent".
        /// </summary>
        public static Dictionary<string, LocalScriptMeta> GetMetadata(IEnumerable<string>? existingPaths = null)
        {
            lock (SyncRoot)
            {
                var store = ReadStore();
                // The store is reread on each call, so changing the returned objects never reaches
                // the file.
                if (existingPaths == null)
                    return store.Scripts.ToDictionary(pair => pair.Key, pair => pair.Value);

                var existingKeys = existingPaths.Where(path => !string.IsNullOrWhiteSpace(path))
                                                .Select(NormalizePath)
                                                .ToHashSet(StringComparer.OrdinalIgnoreCase);
                return store.Scripts.Where(pair => existingKeys.Contains(pair.Key))
                                    .ToDictionary(pair => pair.Key, pair => pair.Value);
            }
        }

        public static LocalScriptMeta RecordOpened(string path)
        {
            lock (SyncRoot)
            {
                var store = ReadStore();
                var meta = GetOrCreate(store, path);
                meta.LastOpenedUtc = DateTime.UtcNow;
                // Math.Max treats a negative count from a hand-edited file as zero, so the result
                // is at least 1.
                meta.OpenCount = Math.Max(0, meta.OpenCount) + 1;
                WriteStore(store);
                return meta;
            }
        }

        public static void ClearRecent()
        {
            lock (SyncRoot)
            {
                var store = ReadStore();
                // Only recency is reset: entries and favorite flags stay.
                foreach (var meta in store.Scripts.Values)
                {
                    meta.LastOpenedUtc = null;
                    meta.OpenCount = 0;
                }
                WriteStore(store);
            }
        }

        public static LocalScriptMeta ToggleFavorite(string path)
        {
            lock (SyncRoot)
            {
                var store = ReadStore();
                var meta = GetOrCreate(store, path);
                // The entry is created when missing, so the first toggle on a new path makes it a
                // favorite.
                meta.IsFavorite = !meta.IsFavorite;
                WriteStore(store);
                return meta;
            }
        }

        public static LocalScriptMeta SetFavorite(string path, bool value)
        {
            lock (SyncRoot)
            {
                var store = ReadStore();
                var meta = GetOrCreate(store, path);
                meta.IsFavorite = value;
                WriteStore(store);
                return meta;
            }
        }

        public static List<string> GetFolders()
        {
            lock (SyncRoot)
                return ReadStore().Folders.ToList();
        }

        public static bool AddFolder(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            lock (SyncRoot)
            {
                var store = ReadStore();
                string key = NormalizePath(path);
                foreach (string existing in store.Folders)
                    if (NormalizePath(existing) == key) return false;
                store.Folders.Add(path);
                WriteStore(store);
                return true;
            }
        }

        public static bool RemoveFolder(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            lock (SyncRoot)
            {
                var store = ReadStore();
                string key = NormalizePath(path);
                // Every stored spelling matching the normalized key is removed; when none matched,
                // the file is not rewritten.
                if (store.Folders.RemoveAll(f => NormalizePath(f) == key) == 0) return false;
                WriteStore(store);
                return true;
            }
        }
    }
}
