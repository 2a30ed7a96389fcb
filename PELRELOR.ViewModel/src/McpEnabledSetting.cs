using Newtonsoft.Json;

namespace PELRELOR.ViewModel;

/// <summary>
/// JSON persistence for the MCP-server on/off enablement.
/// </summary>
internal static class McpEnabledSetting
{
    private sealed class McpPersistedSettings
    {
        public bool Enabled { get; set; }
    }

    /// <summary>Reads the stored boolean; defaults to false on miss or parse error.</summary>
    public static bool Load(string path)
    {
        try
        {
            // A missing file means disabled.
            if (!File.Exists(path)) return false;
            var json = File.ReadAllText(path);
            // Null JSON or a missing Enabled field also gives false.
            return JsonConvert.DeserializeObject<McpPersistedSettings>(json)?.Enabled ?? false;
        }
        catch
        {
            // Any read or parse failure falls back to disabled rather than throwing to the caller.
            return false;
        }
    }

    /// <summary>Writes the enabled state to the JSON settings file.</summary>
    public static async Task SaveAsync(string path, bool enabled)
    {
        try
        {
            // Only Enabled is written; any other content in the file is replaced.
            var json = JsonConvert.SerializeObject(
                new McpPersistedSettings { Enabled = enabled },
                Formatting.Indented);
            await File.WriteAllTextAsync(path, json);
        }
        catch
        {
            // settings write failure은 조용히 무시
        }
    }
}
