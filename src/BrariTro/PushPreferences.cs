using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RvtToCAD.BrariTro
{
    // Remembers, per Revit model, the last push target (which project / tab / floor) so a repeat push
    // skips re-picking.
    internal sealed class PushPreferences
    {
        internal sealed class ModelPreference
        {
            public string ProjectId { get; set; } = "";
            public string TabKey { get; set; } = "";
            // Revit level name → IxnoLio floor id.
            [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
            public Dictionary<string, string> FloorByLevel { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        }

        private static readonly string PrefsFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RvtToCAD", "braritro-push.json");

        /// <summary>
        /// Model keys compare case-insensitively, also after Load: the file's entries are added to
        /// these dictionaries rather than to new ones with the serializer's default comparer.
        /// </summary>
        [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
        public Dictionary<string, ModelPreference> Models { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        internal static PushPreferences Load()
        {
            try
            {
                // A file holding JSON null deserializes to null and falls back to empty defaults.
                if (File.Exists(PrefsFile))
                    return JsonSerializer.Deserialize<PushPreferences>(File.ReadAllText(PrefsFile)) ?? new PushPreferences();
            }
            catch { /* corrupt prefs just resets defaults */ }
            return new PushPreferences();
        }

        internal ModelPreference? For(string modelKey) =>
            Models.TryGetValue(modelKey, out var m) ? m : null;

        internal void Remember(string modelKey, string projectId, string tabKey, string levelName, string floorId)
        {
            // Switching a model to a different project discards its old tab and floor mappings,
            // since floor ids belong to one project.
            if (!Models.TryGetValue(modelKey, out var m) || m.ProjectId != projectId)
            {
                m = new ModelPreference { ProjectId = projectId };
                Models[modelKey] = m;
            }
            m.TabKey = tabKey;
            // An empty level name stores no floor, but the tab is still remembered.
            if (!string.IsNullOrEmpty(levelName)) m.FloorByLevel[levelName] = floorId;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(PrefsFile)!);
                // The whole file is rewritten on each call; a failed write leaves only the
                // in-memory change.
                File.WriteAllText(PrefsFile, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { /* best effort */ }
        }
    }
}
