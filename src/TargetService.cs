/*
 * Each IconTarget kind stores its icon in its own place. Per-user shell and file-type icons are a
 * DefaultIcon value under HKCU, machine icons are numbered values under the HKLM Shell Icons key,
 * folders use the IconResource line of desktop.ini, and shortcuts use their own icon location. The
 * Load methods build the target lists and give each target an icon through WithIcon, which reads
 * the same place as CurrentIconPath. Apply and Reset dispatch on Kind in the same way, and both
 * end by making Explorer reload its icons, so callers need no refresh of their own.
 */
using System.IO;
using Microsoft.Win32;

namespace IconChanger2026;

/// <summary>
/// Loads the Pro targets and reads, applies and resets their icons. The loads run on pool
/// threads; the icons they make are frozen.
/// </summary>
internal static class TargetService
{
    /// <summary>
    /// Lies under HKLM, so Apply and Reset of a machine icon both open it for writing. CreateSubKey
    /// also creates the key when it is missing.
    /// </summary>
    const string ShellIconsKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Shell Icons";
    const string DesktopIni = "desktop.ini", FolderSection = ".ShellClassInfo";

    /// <summary>
    /// Each extension becomes one file-type target, in this order.
    /// </summary>
    static readonly string[] FileTypes =
        [".txt", ".pdf", ".zip", ".jpg", ".png", ".gif", ".mp3", ".mp4", ".html", ".xml", ".json", ".csv", ".log", ".ini", ".bat", ".ps1", ".docx", ".xlsx", ".pptx"];

    public static List<IconTarget> LoadSystemTargets()
    {
        // Both Recycle Bin entries share one CLSID and differ only by the value names "empty" and
        // "full". An empty value name means the key's default value.
        List<IconTarget> targets =
        [
            Shell("ThisPC", "{20D04FE0-3AEA-1069-A2D8-08002B30309D}", "", "Dieser PC", "This PC"),
            Shell("RecycleBinEmpty", "{645FF040-5081-101B-9F08-00AA002F954E}", "empty", "Papierkorb (leer)", "Recycle Bin (empty)"),
            Shell("RecycleBinFull", "{645FF040-5081-101B-9F08-00AA002F954E}", "full", "Papierkorb (voll)", "Recycle Bin (full)"),
            Shell("UserFiles", "{59031a47-3f72-44a7-89c5-5595fe6b30ee}", "", "Benutzerdateien", "User files"),
            Shell("Network", "{F02C1A0D-BE21-4350-88B0-7367FC96EF3C}", "", "Netzwerk", "Network"),
            Machine("3", "Ordner (geschlossen)", "Folder (closed)"),
            Machine("4", "Ordner (geöffnet)", "Folder (open)"),
            Machine("8", "Festplatte", "Hard drive"),
            Machine("29", "Verknüpfungspfeil", "Shortcut arrow")
        ];
        // Only special folders that exist become targets, with ids such as "folder:MyDocuments".
        // Their fallback icon is Explorer's icon for the path.
        foreach (var (folder, german, english) in new[]
        {
            (Environment.SpecialFolder.DesktopDirectory, "Desktop", "Desktop"),
            (Environment.SpecialFolder.MyDocuments, "Dokumente", "Documents"),
            (Environment.SpecialFolder.MyPictures, "Bilder", "Pictures"),
            (Environment.SpecialFolder.MyMusic, "Musik", "Music"),
            (Environment.SpecialFolder.MyVideos, "Videos", "Videos")
        })
        {
            var path = Environment.GetFolderPath(folder);
            if (Directory.Exists(path))
                targets.Add(WithIcon(new IconTarget { Id = "folder:" + folder, Kind = IconTargetKind.Folder, GermanName = german, EnglishName = english, GermanDetail = path, EnglishDetail = path, Path = path }, null, path));
        }
        return targets;
    }

    /// <summary>
    /// The .lnk files of the Start menu, for all users and for this user.
    /// </summary>
    public static List<IconTarget> LoadAppTargets()
    {
        // IgnoreInaccessible skips subfolders the user cannot read instead of throwing during the
        // recursion.
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        // Both roots are merged into one list sorted by name. A shortcut name present in both
        // roots gives two targets whose Ids differ by path.
        return new[] { Environment.SpecialFolder.CommonPrograms, Environment.SpecialFolder.Programs }
            .Select(Environment.GetFolderPath)
            .Where(Directory.Exists)
            .SelectMany(root => Directory.EnumerateFiles(root, "*.lnk", options).Select(path => (root, path)))
            .OrderBy(x => Path.GetFileNameWithoutExtension(x.path), StringComparer.CurrentCultureIgnoreCase)
            .Select(x =>
            {
                var name = Path.GetFileNameWithoutExtension(x.path);
                // For root\Accessories\Paint.lnk this gives "Accessories" and the detail "Start
                // menu\Accessories". A shortcut directly in the root gives "", and the detail is
                // just "Start menu".
                var folder = Path.GetDirectoryName(Path.GetRelativePath(x.root, x.path));
                return WithIcon(new IconTarget { Id = "shortcut:" + x.path, Kind = IconTargetKind.Shortcut, GermanName = name, EnglishName = name, GermanDetail = Path.Combine("Startmenü", folder ?? ""), EnglishDetail = Path.Combine("Start menu", folder ?? ""), Path = x.path }, null, x.path);
            })
            .ToList();
    }

    /// <summary>
    /// The type of an extension is the one the user chose, else the one registered for it. Its
    /// icon is set in this user's classes.
    /// </summary>
    public static List<IconTarget> LoadFileTypeTargets() => FileTypes.Select(extension =>
    {
        var type = ReadValue(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\" + extension + @"\UserChoice", "ProgId")
                   ?? ReadValue(Registry.ClassesRoot, extension, "");
        // When neither source gives a type, the extension itself is used, so ".log" writes to
        // Software\Classes\.log\DefaultIcon.
        if (string.IsNullOrWhiteSpace(type)) type = extension;
        return WithIcon(new IconTarget
        {
            Id = "filetype:" + extension,
            Kind = IconTargetKind.FileType,
            GermanName = extension + "-Dateien",
            EnglishName = extension + " files",
            GermanDetail = "Dateityp " + type,
            EnglishDetail = "File type " + type,
            RegistrySubKey = @"Software\Classes\" + type + @"\DefaultIcon"
        }, null, "file" + extension);
    }).ToList();

    /// <summary>
    /// The Windows default is read from HKCR with the same value name, while Apply writes the
    /// per-user copy under HKCU Explorer\CLSID.
    /// </summary>
    static IconTarget Shell(string id, string clsid, string valueName, string german, string english) => WithIcon(new IconTarget
    {
        Id = "shell:" + id,
        Kind = IconTargetKind.ShellRegistry,
        GermanName = german,
        EnglishName = english,
        GermanDetail = "Desktopsymbol dieses Benutzers",
        EnglishDetail = "Desktop icon of this user",
        RegistrySubKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\CLSID\" + clsid + @"\DefaultIcon",
        RegistryValueName = valueName
    }, ReadValue(Registry.ClassesRoot, @"CLSID\" + clsid + @"\DefaultIcon", valueName), null);

    /// <summary>
    /// The value name doubles as the shell32.dll icon index of the default, so "29" gives the
    /// default "%SystemRoot%\System32\shell32.dll,29".
    /// </summary>
    static IconTarget Machine(string valueName, string german, string english) => WithIcon(new IconTarget
    {
        Id = "machine:" + valueName,
        Kind = IconTargetKind.MachineShellIcon,
        GermanName = german,
        EnglishName = english,
        GermanDetail = "Shell Icons, alle Benutzer",
        EnglishDetail = "Shell Icons, all users",
        RegistryValueName = valueName
    }, @"%SystemRoot%\System32\shell32.dll," + valueName, null);

    /// <summary>
    /// The icon set now, else the Windows default given as a location or as the shell icon of a
    /// path.
    /// </summary>
    static IconTarget WithIcon(IconTarget target, string? defaultLocation, string? shellPath)
    {
        // The icon set now wins. If there is none, or it cannot be loaded, the default location is
        // tried, then the shell icon. The result can still be null.
        target.Icon = ShellService.GetIconFromLocation(CurrentIconPath(target))
                      ?? ShellService.GetIconFromLocation(defaultLocation)
                      ?? (shellPath is null ? null : ShortcutService.GetShellIcon(shellPath));
        return target;
    }

    /// <summary>
    /// The icon location that this tool sets for the target, or null when none is set.
    /// </summary>
    public static string? CurrentIconPath(IconTarget target) => target.Kind switch
    {
        IconTargetKind.ShellRegistry or IconTargetKind.FileType => ReadValue(Registry.CurrentUser, target.RegistrySubKey!, target.RegistryValueName),
        IconTargetKind.MachineShellIcon => ReadMachineShellIcon(target.RegistryValueName),
        IconTargetKind.Folder => IniFile.Read(Path.Combine(target.Path!, DesktopIni), FolderSection, "IconResource"),
        _ => TaskbarShortcutService.GetWshProperty(target.Path!, "IconLocation")
    };

    /// <summary>
    /// True when the current icon lies in the data folder, so this tool set it.
    /// </summary>
    public static bool IsManaged(IconTarget target)
    {
        var path = UndoSupport.IconPath(CurrentIconPath(target));
        // The trailing separator stops a sibling folder such as "IconChanger2026Pro2" from
        // matching by prefix.
        var root = Path.GetFullPath(AppPaths.DataRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // A target with no icon location is never managed.
        return path.Length > 0 && Path.GetFullPath(Environment.ExpandEnvironmentVariables(path)).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    public static void Apply(IconTarget target, string icon)
    {
        // Every kind stores icon + ",0", so the first icon of the file is used.
        switch (target.Kind)
        {
            case IconTargetKind.ShellRegistry or IconTargetKind.FileType:
                // CreateSubKey creates a missing DefaultIcon key, for example
                // Software\Classes\txtfile\DefaultIcon.
                using (var key = Registry.CurrentUser.CreateSubKey(target.RegistrySubKey!, true)) key.SetValue(target.RegistryValueName, icon + ",0");
                break;
            case IconTargetKind.MachineShellIcon:
                using (var key = Registry.LocalMachine.CreateSubKey(ShellIconsKey, true)) key.SetValue(target.RegistryValueName, icon + ",0");
                break;
            case IconTargetKind.Folder:
                SetFolderIcon(target.Path!, icon);
                break;
            default:
                // The default branch handles Shortcut and any other kind not matched above.
                ShortcutService.SetIcon(target.Path!, icon);
                break;
        }
        // Explorer keeps cached icons, so without this refresh the change may not show.
        ShellService.RefreshIcons();
    }

    /// <summary>
    /// Restores the Windows default. A machine icon gets back the value OriginalValueStore holds,
    /// or loses the value when there was none.
    /// </summary>
    public static void Reset(IconTarget target)
    {
        switch (target.Kind)
        {
            case IconTargetKind.ShellRegistry or IconTargetKind.FileType:
                // A missing key gives null and is skipped. DeleteValue with false does not throw
                // when the value is absent.
                using (var key = Registry.CurrentUser.OpenSubKey(target.RegistrySubKey!, true)) key?.DeleteValue(target.RegistryValueName, false);
                break;
            case IconTargetKind.MachineShellIcon:
                // The lookup is by target.Id, so the Id must match the one used when the value was
                // captured.
                var original = OriginalValueStore.Get(target.Id);
                using (var key = Registry.LocalMachine.CreateSubKey(ShellIconsKey, true))
                {
                    // A null or empty original means the value did not exist before, so it is
                    // deleted.
                    if (string.IsNullOrEmpty(original)) key.DeleteValue(target.RegistryValueName, false);
                    else key.SetValue(target.RegistryValueName, original);
                }
                break;
            case IconTargetKind.Folder:
                RemoveFolderIcon(target.Path!);
                break;
            default:
                // A null icon gives the shortcut back its target's icon.
                ShortcutService.SetIcon(target.Path!, null);
                break;
        }
        ShellService.RefreshIcons();
    }

    public static string? ReadMachineShellIcon(string valueName) => ReadValue(Registry.LocalMachine, ShellIconsKey, valueName);

    /// <summary>
    /// Explorer reads desktop.ini only when it is hidden and system and the folder is marked
    /// system.
    /// </summary>
    public static void SetFolderIcon(string folder, string icon)
    {
        var ini = Path.Combine(folder, DesktopIni);
        IniFile.Write(ini, FolderSection, new() { ["IconResource"] = icon + ",0" });
        // IniFile.Write restores the attributes the file had before, so Hidden and System are
        // added afterwards. OR keeps any other attributes.
        File.SetAttributes(ini, File.GetAttributes(ini) | FileAttributes.Hidden | FileAttributes.System);
        File.SetAttributes(folder, File.GetAttributes(folder) | FileAttributes.System);
    }

    /// <summary>
    /// Removes the icon from desktop.ini, and the file once no other setting is left in it.
    /// </summary>
    public static void RemoveFolderIcon(string folder)
    {
        var ini = Path.Combine(folder, DesktopIni);
        // Without a desktop.ini there is nothing to remove.
        if (!File.Exists(ini)) return;
        IniFile.Write(ini, FolderSection, new() { ["IconResource"] = null });
        // Only key=value lines count, so a file left with just "[.ShellClassInfo]" is deleted. The
        // folder keeps its System attribute.
        if (!File.ReadLines(ini).Any(line => line.Contains('='))) File.Delete(ini);
    }

    static string? ReadValue(RegistryKey root, string subKey, string name)
    {
        using var key = root.OpenSubKey(subKey);
        // DoNotExpandEnvironmentNames returns %SystemRoot% as written. A missing key, or a value
        // that is not a string such as a DWORD, gives null.
        return key?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
    }
}
