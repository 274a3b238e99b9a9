using System.IO;
using System.Text.Json;

namespace IconChanger2026;

/// <summary>
/// The value a target had before the first change, by target id. An empty value means there was
/// none, so a reset deletes the value.
/// </summary>
internal static class OriginalValueStore
{
    static readonly string FilePath = Path.Combine(AppPaths.DataRoot, "original-values.json");
    static readonly object Sync = new();

    /// <summary>
    /// Only the first capture for an id is kept. An icon that lies in the data folder is copied
    /// aside first, so the next drop cannot overwrite the original.
    /// </summary>
    public static void Capture(string id, string? value)
    {
        lock (Sync)
        {
            var all = All(strict: true);
            if (all.ContainsKey(id)) return;
            all[id] = UndoSupport.PreserveIconLocation(value);
            Directory.CreateDirectory(AppPaths.DataRoot);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(all));
        }
    }

    public static string? Get(string id)
    {
        lock (Sync) return All().GetValueOrDefault(id);
    }

    // Capture reads strictly, so an unreadable file is not replaced by one with a single entry.
    static Dictionary<string, string> All(bool strict = false)
    {
        try
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? [] : [];
        }
        catch when (!strict) { return []; }
    }
}
