using System.IO;
using System.Text.Json;

namespace IconChanger2026;

/// <summary>
/// LanguageIndex -1 means no stored choice, so the UI culture decides.
/// </summary>
internal sealed class AppSettings
{
    public int ThemeIndex { get; set; }
    public int LanguageIndex { get; set; } = -1;
    public bool IncludeSubfolders { get; set; }
    public string LastShortcutFolder { get; set; } = "";
}

internal static class AppSettingsStore
{
    static readonly string FilePath = Path.Combine(AppPaths.DataRoot, "settings.json");

    /// <summary>
    /// A missing or unreadable file gives the defaults.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new() : new();
        }
        catch { return new(); }
    }

    public static void Save(AppSettings settings)
    {
        Directory.CreateDirectory(AppPaths.DataRoot);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(settings));
    }
}
