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
            var all = All();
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

    static Dictionary<string, string> All()
    {
        try
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? [] : [];
        }
        catch { return []; }
    }
}
