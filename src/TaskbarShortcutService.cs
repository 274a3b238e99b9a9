/*
 * Reads properties of .lnk files through Windows shell COM objects, loaded by ProgID and called by
 * late binding. It also finds the pinned taskbar shortcut that best matches a name, a target path
 * and an AppUserModelID. Every COM object created is released in a finally block, and any failure
 * yields null.
 */
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace IconChanger2026;

internal static class TaskbarShortcutService
{
    /// <summary>
    /// When ICONCHANGER_TASKBAR_TEST_ROOT is set, it replaces the per-user pinned taskbar folder
    /// under AppData.
    /// </summary>
    public static string FolderPath
        => Environment.GetEnvironmentVariable("ICONCHANGER_TASKBAR_TEST_ROOT")
           ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "TaskBar");

    public static string? GetTargetPath(string shortcutPath) => GetWshProperty(shortcutPath, "TargetPath");

    internal static string? GetWshProperty(string shortcutPath, string property)
    {
        if (!shortcutPath.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
            return null;
        var shellType = Type.GetTypeFromProgID("WScript.Shell");
        if (shellType is null) return null;
        object? shell = null;
        object? shortcut = null;
        try
        {
            shell = Activator.CreateInstance(shellType);
            shortcut = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { shortcutPath });
            var value = shortcut.GetType().InvokeMember(property, BindingFlags.GetProperty, null, shortcut, null) as string;
            // Blank values become null; other values have environment variables expanded so they
            // compare against expanded target paths in Score.
            return string.IsNullOrWhiteSpace(value) ? null : Environment.ExpandEnvironmentVariables(value);
        }
        catch { return null; }
        finally { Release(shortcut); Release(shell); }
    }

    public static string? GetAppUserModelId(string shortcutPath)
    {
        if (!shortcutPath.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) return null;
        var shellType = Type.GetTypeFromProgID("Shell.Application");
        if (shellType is null) return null;
        object? shell = null, folder = null, item = null;
        try
        {
            shell = Activator.CreateInstance(shellType);
            folder = shellType.InvokeMember("NameSpace", BindingFlags.InvokeMethod, null, shell, new object[] { Path.GetDirectoryName(shortcutPath)! });
            if (folder is null) return null;
            item = folder.GetType().InvokeMember("ParseName", BindingFlags.InvokeMethod, null, folder, new object[] { Path.GetFileName(shortcutPath) });
            if (item is null) return null;
            // Null when the shell returns nothing or only whitespace for the property.
            var id = item.GetType().InvokeMember("ExtendedProperty", BindingFlags.InvokeMethod, null, item, new object[] { "System.AppUserModel.ID" })?.ToString();
            return string.IsNullOrWhiteSpace(id) ? null : id;
        }
        catch { return null; }
        finally { Release(item); Release(folder); Release(shell); }
    }

    public static string? Find(string name, string? targetPath, string? appUserModelId)
    {
        if (!Directory.Exists(FolderPath)) return null;
        // Every .lnk in the top level of the folder is scored, and each score makes up to two COM
        // lookups for that file.
        var matches = Directory.EnumerateFiles(FolderPath, "*.lnk", SearchOption.TopDirectoryOnly)
            .Select(path => new { Path = path, Score = Score(path, name, targetPath, appUserModelId) })
            .Where(x => x.Score >= 40)
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Path, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // With a threshold of 40, a name match alone qualifies, while files matching nothing score
        // 0 and are dropped.
        if (matches.Count == 0) return null;
        // A tie in a name/target match is ambiguous and must stay unresolved.
        if (matches.Count > 1 && matches[0].Score == matches[1].Score) return null;
        // Results are ordered by score and then by path, so the first item is the single best
        // match.
        return matches[0].Path;
    }

    static int Score(string path, string name, string? targetPath, string? appUserModelId)
    {
        // Weights are summed: name 40, AppUserModelID 100, target 80. A file matching name and
        // target scores 120 and beats a file matching only the AppUserModelID at 100, while two
        // files at 80 tie and make Find return null.
        int score = Path.GetFileNameWithoutExtension(path).Equals(name, StringComparison.CurrentCultureIgnoreCase) ? 40 : 0;
        if (!string.IsNullOrWhiteSpace(appUserModelId) && string.Equals(GetAppUserModelId(path), appUserModelId, StringComparison.OrdinalIgnoreCase)) score += 100;
        // The stored target is expanded too, because GetTargetPath returns an expanded value.
        if (!string.IsNullOrWhiteSpace(targetPath) && string.Equals(GetTargetPath(path), Environment.ExpandEnvironmentVariables(targetPath), StringComparison.OrdinalIgnoreCase)) score += 80;
        return score;
    }

    internal static void Release(object? value)
    {
        // Null and non-COM objects are skipped; FinalReleaseComObject drops all runtime references
        // to the COM object at once.
        if (value is not null && Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value);
    }
}
