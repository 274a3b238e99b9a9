using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Media;

namespace IconChanger2026;

internal static class ShortcutService
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct ShellFileInfo
    {
        public IntPtr Icon;
        public int IconIndex;
        public uint Attributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string DisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string TypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr SHGetFileInfo(string path, uint attributes, ref ShellFileInfo info, uint size, uint flags);

    const uint ShgfiIcon = 0x100, ShgfiUseFileAttributes = 0x10, FileAttributeNormal = 0x80;

    /// <summary>
    /// The icon Explorer shows for the file or folder. A path that does not exist, such as
    /// "file.txt", gives the icon of its file type.
    /// </summary>
    public static ImageSource? GetShellIcon(string path)
    {
        var info = new ShellFileInfo();
        var flags = ShgfiIcon | (File.Exists(path) || Directory.Exists(path) ? 0 : ShgfiUseFileAttributes);
        return SHGetFileInfo(path, FileAttributeNormal, ref info, (uint)Marshal.SizeOf<ShellFileInfo>(), flags) != IntPtr.Zero && info.Icon != IntPtr.Zero
            ? ShellService.ToImageSource(info.Icon)
            : null;
    }

    /// <summary>
    /// The icon that the shortcut names itself, or null when it names none.
    /// </summary>
    public static ImageSource? GetAssignedIcon(string path)
    {
        if (!path.EndsWith(".url", StringComparison.OrdinalIgnoreCase))
            return ShellService.GetIconFromLocation(TaskbarShortcutService.GetWshProperty(path, "IconLocation"));
        var file = IniFile.Read(path, "InternetShortcut", "IconFile");
        return string.IsNullOrWhiteSpace(file) ? null
            : ShellService.GetIconFromLocation(file + "," + (IniFile.Read(path, "InternetShortcut", "IconIndex") ?? "0"));
    }

    /// <summary>
    /// Points the shortcut at the first icon of the file; null gives it back the icon of its
    /// target. A .lnk goes through WScript.Shell, a .url through IconFile and IconIndex.
    /// </summary>
    public static void SetIcon(string shortcut, string? icon)
    {
        if (shortcut.EndsWith(".url", StringComparison.OrdinalIgnoreCase))
        {
            IniFile.Write(shortcut, "InternetShortcut", new() { ["IconFile"] = icon, ["IconIndex"] = icon is null ? null : "0" });
            return;
        }
        var shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("WScript.Shell is not available.");
        object? shell = null, link = null;
        try
        {
            shell = Activator.CreateInstance(shellType);
            link = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, [shortcut])!;
            link.GetType().InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, [(icon ?? "") + ",0"]);
            link.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
        }
        finally
        {
            TaskbarShortcutService.Release(link);
            TaskbarShortcutService.Release(shell);
        }
    }
}
