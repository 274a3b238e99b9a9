/*
 * Keeps two JSON lists of icon assignments under Root: the main catalog and a builder catalog,
 * which EditionPackageService reads when exporting. Each write reads the whole list strictly,
 * removes entries with the same Id ignoring case, adds the new one and rewrites the file. One lock
 * covers both lists. Locators are stored with user folders replaced by environment-variable names
 * through Portable, and Expand turns them back into local paths.
 */
using System.IO;
using System.Text.Json;

namespace IconChanger2026;

internal static class PackageCatalog
{
    /// <summary>
    /// When ICONCHANGER_TEST_ROOT is set, both catalog files and everything else placed under Root
    /// move there.
    /// </summary>
    internal static readonly string Root = Environment.GetEnvironmentVariable("ICONCHANGER_TEST_ROOT") ?? AppPaths.DataRoot;
    static readonly string FilePath = Path.Combine(Root, "package-catalog.json");
    static readonly string BuilderFilePath = Path.Combine(Root, "builder-catalog.json");
    /// <summary>
    /// The lock is reentrant for the same thread, so Put and Remove can call All or BuilderAll,
    /// which lock again, while already holding it.
    /// </summary>
    static readonly object Sync = new();

    // Put and Remove read strictly: a list read from an unreadable file as empty would replace
    // every entry in it when saved.
    public static List<PackageCatalogEntry> All(bool strict = false)
    {
        lock (Sync)
        {
            try
            {
                // A file holding JSON null yields an empty list rather than null.
                return File.Exists(FilePath) ? JsonSerializer.Deserialize<List<PackageCatalogEntry>>(File.ReadAllText(FilePath)) ?? [] : [];
            }
            catch when (!strict) { return []; }
        }
    }

    public static List<PackageCatalogEntry> BuilderAll(bool strict = false)
    {
        lock (Sync)
        {
            try
            {
                return File.Exists(BuilderFilePath) ? JsonSerializer.Deserialize<List<PackageCatalogEntry>>(File.ReadAllText(BuilderFilePath)) ?? [] : [];
            }
            catch when (!strict) { return []; }
        }
    }

    /// <summary>
    /// The locator is the first non-null of Path, RegistrySubKey and Id.
    /// </summary>
    public static void Record(IconTarget target, string icon)
        => Put(new PackageCatalogEntry(target.Id, target.Kind.ToString(), target.Name, Portable(target.Path ?? target.RegistrySubKey ?? target.Id), icon));

    public static bool Contains(IconTarget target)
        => All().Any(x => x.Id.Equals(target.Id, StringComparison.OrdinalIgnoreCase));

    public static string? GetIconPath(IconTarget target)
        => All().FirstOrDefault(x => x.Id.Equals(target.Id, StringComparison.OrdinalIgnoreCase))?.IconPath;

    /// <summary>
    /// Shortcut ids get a "shortcut:" prefix and taskbar ones "taskbar:", so the same .lnk path
    /// recorded both ways gives two separate entries.
    /// </summary>
    public static void RecordShortcut(string path, string name, string icon)
        => Put(new PackageCatalogEntry("shortcut:" + path, "Shortcut", name, Portable(path), icon));

    public static void RecordTaskbarShortcut(ShortcutItem item, string icon)
        => Put(new PackageCatalogEntry("taskbar:" + item.Path, "TaskbarShortcut", item.Name, Portable(item.Path), icon, item.TargetPath, item.AppUserModelId));

    public static void RecordTaskbarShortcut(string path, string name, string icon, string? targetPath, string? appUserModelId)
        => Put(new PackageCatalogEntry("taskbar:" + path, "TaskbarShortcut", name, Portable(path), icon, targetPath, appUserModelId));

    /// <summary>
    /// Removing an Id that is not present still rewrites the file with the same entries.
    /// </summary>
    public static void Remove(string id)
    {
        lock (Sync)
        {
            var all = All(strict: true);
            all.RemoveAll(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
            Save(all);
        }
    }

    public static void RecordBuilder(IconTarget target, string icon)
        => PutBuilder(new PackageCatalogEntry(target.Id, target.Kind.ToString(), target.Name, Portable(target.Path ?? target.RegistrySubKey ?? target.Id), icon));

    public static void RecordBuilderShortcut(string path, string name, string icon)
        => PutBuilder(new PackageCatalogEntry("shortcut:" + path, "Shortcut", name, Portable(path), icon));

    public static void RecordBuilderTaskbarShortcut(ShortcutItem item, string icon)
        => PutBuilder(new PackageCatalogEntry("taskbar:" + item.Path, "TaskbarShortcut", item.Name, Portable(item.Path), icon, item.TargetPath, item.AppUserModelId));

    public static void RecordBuilderTaskbarShortcut(string path, string name, string icon, string? targetPath, string? appUserModelId)
        => PutBuilder(new PackageCatalogEntry("taskbar:" + path, "TaskbarShortcut", name, Portable(path), icon, targetPath, appUserModelId));

    public static PackageCatalogEntry? GetBuilder(string id)
        => BuilderAll().FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    public static void RemoveBuilder(string id)
    {
        lock (Sync)
        {
            var all = BuilderAll(strict: true);
            all.RemoveAll(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
            SaveBuilder(all);
        }
    }

    public static void ClearBuilder()
    {
        // The builder file is overwritten with an empty list without reading it first, so this
        // works even when the file cannot be parsed.
        lock (Sync) SaveBuilder(new List<PackageCatalogEntry>());
    }

    static void Put(PackageCatalogEntry entry)
    {
        lock (Sync)
        {
            var all = All(strict: true);
            // Removing and then appending moves an updated entry to the end of the list.
            all.RemoveAll(x => x.Id.Equals(entry.Id, StringComparison.OrdinalIgnoreCase));
            all.Add(entry);
            Save(all);
        }
    }

    static void PutBuilder(PackageCatalogEntry entry)
    {
        lock (Sync)
        {
            var all = BuilderAll(strict: true);
            all.RemoveAll(x => x.Id.Equals(entry.Id, StringComparison.OrdinalIgnoreCase));
            all.Add(entry);
            SaveBuilder(all);
        }
    }

    static void Save(List<PackageCatalogEntry> entries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // The whole list is written over the file on each change.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(entries));
    }

    static void SaveBuilder(List<PackageCatalogEntry> entries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(BuilderFilePath)!);
        File.WriteAllText(BuilderFilePath, JsonSerializer.Serialize(entries));
    }

    static string Portable(string path)
    {
        // Candidates with a blank root are dropped and the rest tried longest first, so a path
        // under AppData gets %APPDATA% rather than %USERPROFILE%.
        foreach (var item in new[]
        {
            (Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "%USERPROFILE%"),
            (Environment.GetEnvironmentVariable("PUBLIC") ?? "", "%PUBLIC%"), (Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "%APPDATA%"), (Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "%PROGRAMDATA%")
        }.Where(x => !string.IsNullOrWhiteSpace(x.Item1)).OrderByDescending(x => x.Item1.Length))
        {
            var (root, name) = item;
            if (path.StartsWith(root, StringComparison.OrdinalIgnoreCase) && (path.Length == root.Length || path[root.Length] is '\\' or '/')) return name + path[root.Length..];
        }
        return path;
    }

    /// <summary>
    /// %PUBLIC% is replaced first, falling back to C:\Users\Public when PUBLIC is unset. Other
    /// names go to ExpandEnvironmentVariables, which leaves unknown ones as written.
    /// </summary>
    public static string Expand(string path)
        => Environment.ExpandEnvironmentVariables(path.Replace("%PUBLIC%", Environment.GetEnvironmentVariable("PUBLIC") ?? @"C:\Users\Public", StringComparison.OrdinalIgnoreCase));
}
