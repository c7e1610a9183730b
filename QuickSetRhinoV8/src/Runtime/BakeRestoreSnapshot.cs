/*
 * Plain records that System.Text.Json serializes into the restore metadata stored on baked
 * objects: which run and script produced them, the bake options, and the parameter state. Version
 * starts at 2 and the text fields start as empty strings rather than null.
 */
using System;
using System.Text.Json;
using Rhino;

namespace QuickSet.Runtime
{
    public sealed class BakeRestoreSnapshot
    {
        public int Version { get; set; } = 2;
        public string BakeRunId { get; set; } = string.Empty;
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
        public string ScriptId { get; set; } = string.Empty;
        public string ScriptPath { get; set; } = string.Empty;
        public string ScriptName { get; set; } = string.Empty;
        public BakeSettingsSnapshot BakeSettings { get; set; } = new BakeSettingsSnapshot();
        public PresetRecord State { get; set; } = new PresetRecord();
    }

    public sealed class BakeSettingsSnapshot
    {
        public bool GroupAll { get; set; }
        public bool GroupSub { get; set; }
        public bool Overwrite { get; set; }
        public string Layer { get; set; } = String.Empty;
        /// <summary>
        /// Stored as the raw quality string the bake was given.
        /// </summary>
        public string MeshQuality { get; set; } = "default";
    }
}
