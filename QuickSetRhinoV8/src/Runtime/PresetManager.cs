/*
 * Stores named parameter presets for each script in a JSON file under the roaming application data
 * folder. Every public call takes one process-wide lock and reads the whole file from disk; saves
 * and deletes then rewrite the whole file. A file whose Version differs from CurrentVersion is
 * read as empty and is replaced at the next write. A file that fails to parse is flagged and never
 * written over. Preset names are matched without regard to case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace QuickSet.Runtime
{
    public sealed class PresetGrip
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    public sealed class PresetParameterState
    {
        public Guid Id { get; set; }
        public string Type { get; set; } = string.Empty;

        public double? NumericValue { get; set; }
        public double? AppliedValue { get; set; }
        public bool? BooleanValue { get; set; }
        public int? SelectedIndex { get; set; }
        public List<int> SelectedIndices { get; set; } = new();
        public string? TextValue { get; set; }
        public double? Minimum { get; set; }
        public double? Maximum { get; set; }
        public string? Step { get; set; }
        public string? Decimals { get; set; }
        public string? Expression { get; set; }
        public string? GraphType { get; set; }
        public List<PresetGrip> Grips { get; set; } = new();
        public List<Guid> SourceObjectIds { get; set; } = new();
    }

    public sealed class PresetRecord
    {
        public string Name { get; set; } = string.Empty;
        public DateTime UpdatedUtc { get; set; }
        public List<PresetParameterState> Parameters { get; set; } = new();
    }

    public sealed class PresetSummary
    {
        public DateTime UpdatedUtc { get; set; }
        public int ParameterCount { get; set; }
    }

    /// <summary>
    /// On-disk shape of one script's preset file. Unreadable is internal, so System.Text.Json
    /// neither writes it nor reads it back.
    /// </summary>
    internal sealed class PresetStore
    {
        public int Version { get; set; } = PresetManager.CurrentVersion;
        public string ScriptPath { get; set; } = string.Empty;
        public Dictionary<string, PresetRecord> Presets { get; set; } = new();

        /// <summary>The file was there but could not be read: it is never written over.</summary>
        internal bool Unreadable { get; set; }
    }

    public static class PresetManager
    {
        /// <summary>
        /// Makes each read-modify-write of a store run alone, within this process only.
        /// </summary>
        private static readonly object SyncRoot = new();

        /// <summary>
        /// Case-insensitive property names let files whose property names differ only in case still
        /// load.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// ReadStore ignores a file saved with any other Version and treats it as empty.
        /// </summary>
        internal const int CurrentVersion = 2;

        private static string GetPresetDirectory()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string dir = Path.Combine(appData, "QuickSet", "PresetsV2");
            // Creates the folder on every call, so later writes never fail for want of it.
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Builds the file name from the script's file name and a hash of its full path, so two
        /// scripts with the same name in different folders get separate files.
        /// </summary>
        private static string GetPresetFilePath(string scriptPath)
        {
            string fullPath;
            // If the path cannot be resolved, the raw string is hashed as it was given.
            try { fullPath = Path.GetFullPath(scriptPath); }
            catch { fullPath = scriptPath; }

            string scriptName = Path.GetFileNameWithoutExtension(fullPath);
            // Splitting on invalid characters and joining with "_" replaces each one with an
            // underscore; for example "a:b" becomes "a_b".
            string safeScriptName = string.Join("_", scriptName.Split(Path.GetInvalidFileNameChars()));

            // 32-bit FNV-1a: start from the offset basis, then for each UTF-16 character XOR it in
            // and multiply by the prime, wrapping modulo 2^32.
            uint hash = 2166136261;
            // Upper-casing makes paths that differ only in case share one file.
            string normalized = fullPath.ToUpperInvariant();

            for (int index = 0; index < normalized.Length; index++)
            {
                unchecked
                {
                    hash ^= normalized[index];
                    hash *= 16777619;
                }
            }

            // x8 writes the hash as eight zero-padded lowercase hex digits after an underscore.
            return Path.Combine(GetPresetDirectory(), $"{safeScriptName}_{hash:x8}.json");
        }

        /// <summary>
        /// Never returns null. A missing file gives a new empty store.
        /// </summary>
        private static PresetStore ReadStore(string scriptPath)
        {
            string filePath = GetPresetFilePath(scriptPath);
            if (!File.Exists(filePath)) return NewStore(scriptPath);

            try
            {
                string json = File.ReadAllText(filePath);
                PresetStore? store = JsonSerializer.Deserialize<PresetStore>(json, JsonOptions);

                // A file holding JSON null, or a different Version, is handled like a missing
                // file.
                if (store == null || store.Version != CurrentVersion) return NewStore(scriptPath);

                // Rebuilds the deserialized dictionary with a case-insensitive comparer. If the
                // file holds two names that differ only in case, this constructor throws, and the
                // catch below marks the store unreadable.
                store.Presets = new Dictionary<string, PresetRecord>(store.Presets ?? new Dictionary<string, PresetRecord>(), StringComparer.OrdinalIgnoreCase);
                return store;
            }
            catch (Exception exception)
            {
                // Callers see no presets, and WriteStore will not write over the bad file.
                Logger.Log($"Preset store read failed: {exception}");
                PresetStore unreadable = NewStore(scriptPath);
                unreadable.Unreadable = true;
                return unreadable;
            }
        }

        private static PresetStore NewStore(string scriptPath)
        {
            return new PresetStore
            {
                Version = CurrentVersion,
                ScriptPath = scriptPath,
                Presets = new Dictionary<string, PresetRecord>(StringComparer.OrdinalIgnoreCase)
            };
        }

        private static void WriteStore(string scriptPath, PresetStore store)
        {
            // Save and delete return normally here, but their change is dropped.
            if (store.Unreadable)
            {
                Logger.Log("Preset store left as it is: it could not be read.");
                return;
            }
            string filePath = GetPresetFilePath(scriptPath);
            // The new content is written in full to a temp file before it is moved over the old
            // file.
            string tempPath = filePath + ".tmp";
            string json = JsonSerializer.Serialize(store, JsonOptions);
            File.WriteAllText(tempPath, json);
            File.Move(tempPath, filePath, overwrite: true);
        }

        /// <summary>
        /// Returns only each preset's time and parameter count, keyed case-insensitively.
        /// </summary>
        public static Dictionary<string, PresetSummary> GetPresetSummaries(string scriptPath)
        {
            lock (SyncRoot)
            {
                return ReadStore(scriptPath).Presets.ToDictionary(
                    item => item.Key,
                    item => new PresetSummary { UpdatedUtc = item.Value.UpdatedUtc, ParameterCount = item.Value.Parameters.Count },
                    StringComparer.OrdinalIgnoreCase);
            }
        }

        public static void SavePreset(string scriptPath, string presetName, IEnumerable<PresetParameterState> parameters)
        {
            // The name is trimmed and cut to 100 characters. A saved preset whose name differs
            // only in case is replaced.
            string normalizedName = (presetName ?? string.Empty).Trim();
            if (normalizedName.Length == 0) throw new ArgumentException("Preset name cannot be empty.", nameof(presetName));
            if (normalizedName.Length > 100) normalizedName = normalizedName.Substring(0, 100);

            lock (SyncRoot)
            {
                PresetStore store = ReadStore(scriptPath);
                store.ScriptPath = scriptPath;
                store.Presets[normalizedName] = new PresetRecord
                {
                    Name = normalizedName,
                    UpdatedUtc = DateTime.UtcNow,
                    Parameters = parameters.Where(parameter => parameter.Id != Guid.Empty && !string.IsNullOrWhiteSpace(parameter.Type)).ToList()
                };
                WriteStore(scriptPath, store);
                Logger.Log($"Preset saved: '{normalizedName}' ({store.Presets[normalizedName].Parameters.Count} parameters)");
            }
        }

        /// <summary>
        /// The name is not trimmed here, so " A " does not find a preset saved as "A".
        /// </summary>
        public static PresetRecord? LoadPreset(string scriptPath, string presetName)
        {
            lock (SyncRoot)
            {
                PresetStore store = ReadStore(scriptPath);
                return store.Presets.TryGetValue(presetName, out PresetRecord? preset) ? preset : null;
            }
        }

        public static bool DeletePreset(string scriptPath, string presetName)
        {
            lock (SyncRoot)
            {
                PresetStore store = ReadStore(scriptPath);
                // A name that is not found causes no write and returns false.
                if (!store.Presets.Remove(presetName)) return false;
                WriteStore(scriptPath, store);
                Logger.Log("Preset deleted: '" + presetName + "'");
                return true;
            }
        }
    }
}
