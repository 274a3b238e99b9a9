/*
 * Tests TargetService, ShortcutService and TaskbarShortcutService on real files in fresh folders.
 * A folder icon goes into desktop.ini and comes out again. An icon from the data folder's Icons
 * directory counts as managed, while one in an existing desktop.ini pointing elsewhere does not.
 * Removal keeps other keys and the UTF-16 encoding. Clearing a .url icon removes only the
 * InternetShortcut section's icon keys. Taskbar lookup is redirected by an environment variable
 * and returns a shortcut only when exactly one name matches.
 */
using System.IO;
using System.Text;
using Xunit;

namespace IconChanger2026.Tests;

public class TargetTests
{
    static IconTarget FolderTarget(string folder) => new()
    {
        Id = "folder:Test",
        Kind = IconTargetKind.Folder,
        GermanName = "Test",
        EnglishName = "Test",
        Path = folder
    };

    [Fact]
    public void FolderIconIsSetAndResetThroughDesktopIni()
    {
        var folder = TestRoot.NewFolder();
        var target = FolderTarget(folder);
        // The icon file need not exist; only its path is written.
        var icon = Path.Combine(AppPaths.DataRoot, "Icons", "folder.ico");

        TargetService.SetFolderIcon(folder, icon);
        // CurrentIconPath reports the location with its index appended, here ,0.
        Assert.Equal(icon + ",0", TargetService.CurrentIconPath(target));
        Assert.True(TargetService.IsManaged(target));

        TargetService.RemoveFolderIcon(folder);
        Assert.Null(TargetService.CurrentIconPath(target));
        Assert.False(TargetService.IsManaged(target));
        // With no other settings in it, desktop.ini is gone after the icon is removed.
        Assert.False(File.Exists(Path.Combine(folder, "desktop.ini")));
    }

    [Fact]
    public void FolderIconKeepsOtherSettingsAndEncodingOfDesktopIni()
    {
        var folder = TestRoot.NewFolder();
        var ini = Path.Combine(folder, "desktop.ini");
        // Encoding.Unicode writes UTF-16 little-endian with a byte order mark, and the last check
        // expects that mark to survive the rewrite.
        File.WriteAllText(ini, "[.ShellClassInfo]\r\nLocalizedResourceName=@%SystemRoot%\\system32\\shell32.dll,-21770\r\nIconResource=C:\\Windows\\old.ico,3\r\n", Encoding.Unicode);

        TargetService.SetFolderIcon(folder, "C:\\Icons\\new.ico");
        Assert.Equal("C:\\Icons\\new.ico,0", TargetService.CurrentIconPath(FolderTarget(folder)));
        Assert.False(TargetService.IsManaged(FolderTarget(folder)));

        TargetService.RemoveFolderIcon(folder);
        // Only the IconResource line goes; the section header and LocalizedResourceName remain in
        // their order.
        Assert.Equal(["[.ShellClassInfo]", "LocalizedResourceName=@%SystemRoot%\\system32\\shell32.dll,-21770"], File.ReadAllLines(ini));
        Assert.Equal(Encoding.Unicode.GetPreamble(), File.ReadAllBytes(ini)[..2]);
    }

    [Fact]
    public void UrlShortcutIconIsResetAndOtherLinesStay()
    {
        var shortcut = Path.Combine(TestRoot.NewFolder(), "Site.url");
        // IconFile under [Other] must survive, because only the InternetShortcut section is
        // cleaned.
        File.WriteAllText(shortcut, "[InternetShortcut]\r\nURL=https://example.org/\r\nIconFile=C:\\Icons\\site.ico\r\nIconIndex=0\r\n[Other]\r\nIconFile=keep\r\n", Encoding.Latin1);

        // A null icon removes IconFile and IconIndex instead of writing them empty.
        ShortcutService.SetIcon(shortcut, null);

        Assert.Equal(["[InternetShortcut]", "URL=https://example.org/", "[Other]", "IconFile=keep"], File.ReadAllLines(shortcut));
    }

    [Fact]
    public void TaskbarShortcutIsFoundOnlyByUniqueMatch()
    {
        var folder = TestRoot.NewFolder();
        // The variable redirects the search folder, and finally clears it so later tests see the
        // usual location.
        Environment.SetEnvironmentVariable("ICONCHANGER_TASKBAR_TEST_ROOT", folder);
        try
        {
            File.WriteAllText(Path.Combine(folder, "Editor.lnk"), "");
            File.WriteAllText(Path.Combine(folder, "Browser.lnk"), "");
            // The lookup ignores case, so editor finds Editor.lnk, while Mail matches no file.
            Assert.Equal(Path.Combine(folder, "Editor.lnk"), TaskbarShortcutService.Find("editor", null, null));
            Assert.Null(TaskbarShortcutService.Find("Mail", null, null));

            // Two names that differ only in case score the same: the match is ambiguous.
            File.WriteAllText(Path.Combine(folder, "EDITOR.lnk"), "");
            Assert.Null(TaskbarShortcutService.Find("editor", null, null));
        }
        finally { Environment.SetEnvironmentVariable("ICONCHANGER_TASKBAR_TEST_ROOT", null); }
    }
}
