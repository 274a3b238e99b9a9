/*
 * Covers AppSettingsStore, PackageCatalog and OriginalValueStore on the shared data folder.
 * Settings survive a save and a load, and a broken settings.json loads as defaults. Catalog
 * entries are found by target Id regardless of case and are gone after Remove. OriginalValueStore
 * keeps only the first value captured for each Id and copies an icon under the data folder into
 * Undo, so later changes to that icon do not alter the saved original.
 */
using System.IO;
using Xunit;

namespace IconChanger2026.Tests;

public class StoreTests
{
    static IconTarget Target(string id) => new()
    {
        Id = id,
        Kind = IconTargetKind.MachineShellIcon,
        GermanName = "Ordner",
        EnglishName = "Folder",
        RegistryValueName = "3"
    };

    [Fact]
    public void SettingsRoundTripAndBrokenFileGivesDefaults()
    {
        AppSettingsStore.Save(new AppSettings { ThemeIndex = 2, LanguageIndex = 1, IncludeSubfolders = true, LastShortcutFolder = "/tmp/links" });

        var loaded = AppSettingsStore.Load();
        Assert.Equal((2, 1, true, "/tmp/links"), (loaded.ThemeIndex, loaded.LanguageIndex, loaded.IncludeSubfolders, loaded.LastShortcutFolder));

        // Invalid JSON makes Load fall back to default values instead of throwing.
        File.WriteAllText(Path.Combine(AppPaths.DataRoot, "settings.json"), "{ broken");
        var defaults = AppSettingsStore.Load();
        Assert.Equal((0, -1, false, ""), (defaults.ThemeIndex, defaults.LanguageIndex, defaults.IncludeSubfolders, defaults.LastShortcutFolder));
    }

    [Fact]
    public void AssignmentIsRecordedFoundAndRemoved()
    {
        var target = Target("machine:assignment");

        PackageCatalog.Record(target, "C:\\Icons\\a.ico,0");
        // The Id differs from the recorded one only in case, yet Contains finds it.
        Assert.True(PackageCatalog.Contains(Target("MACHINE:Assignment")));
        Assert.Equal("C:\\Icons\\a.ico,0", PackageCatalog.GetIconPath(target));

        PackageCatalog.Remove(target.Id);
        Assert.False(PackageCatalog.Contains(target));
        Assert.Null(PackageCatalog.GetIconPath(target));
    }

    [Fact]
    public void FirstCapturedOriginalIsKeptAndAnIconInDataFolderIsCopiedAside()
    {
        var icons = Path.Combine(AppPaths.DataRoot, "Icons");
        Directory.CreateDirectory(icons);
        var ours = Path.Combine(icons, "ours.ico");
        File.WriteAllText(ours, "first");

        OriginalValueStore.Capture("machine:29", ours + ",2");
        // The second capture for the same Id is ignored, so the first value wins.
        OriginalValueStore.Capture("machine:29", "C:\\Windows\\other.ico,0");
        File.WriteAllText(ours, "second");

        var original = OriginalValueStore.Get("machine:29")!;
        Assert.EndsWith(",2", original);
        Assert.StartsWith(Path.Combine(AppPaths.DataRoot, "Undo"), original);
        // UndoSupport.IconPath gives the file part of the stored location, and the copy still
        // holds the first content after the data-folder icon was overwritten.
        Assert.Equal("first", File.ReadAllText(UndoSupport.IconPath(original)));

        OriginalValueStore.Capture("machine:4", null);
        Assert.Equal("", OriginalValueStore.Get("machine:4"));
        // An Id that was never captured gives null, which tells it apart from a captured null.
        Assert.Null(OriginalValueStore.Get("machine:8"));
    }
}
