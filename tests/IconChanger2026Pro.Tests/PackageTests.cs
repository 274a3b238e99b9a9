/*
 * Round-trips an icon package through EditionPackageService and checks that PackageCatalog leaves
 * an unreadable catalog alone. The export test records one target in the catalog, exports it,
 * inspects the package against the same target list, then edits profile.json inside the zip and
 * expects Inspect to refuse it. The catalog test writes truncated JSON and expects both Record and
 * Remove to throw without rewriting the file.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using Xunit;

namespace IconChanger2026.Tests;

public class PackageTests
{
    [Fact]
    public void ExportedPackageIsInspectedAndChangedPackageRefused()
    {
        var folder = TestRoot.NewFolder();
        var icon = Path.Combine(folder, "pc.ico");
        // The content matters only as bytes, which are compared after the round trip.
        File.WriteAllBytes(icon, [0, 0, 1, 0, 42]);
        var target = new IconTarget { Id = "shell:ThisPC", Kind = IconTargetKind.ShellRegistry, GermanName = "Dieser PC", EnglishName = "This PC", RegistrySubKey = "Software\\x" };
        // MainWindow records an icon location with its index.
        PackageCatalog.Record(target, icon + ",0");
        var package = Path.Combine(folder, "icons.icpack");

        EditionPackageService.Export(package, "Mein Paket", "Test");
        // Inspect maps package items back to the targets passed in, so the item refers to the same
        // IconTarget instance.
        var (manifest, items) = EditionPackageService.Inspect(package, [target]);

        Assert.Equal("Mein Paket", manifest.Name);
        var item = Assert.Single(items);
        Assert.Same(target, item.Target);
        Assert.Equal(File.ReadAllBytes(icon), File.ReadAllBytes(item.IconPath));

        // Only the package name in profile.json is changed, yet Inspect must throw
        // InvalidDataException, so any edit after export is refused.
        using (var zip = ZipFile.Open(package, ZipArchiveMode.Update))
        {
            var entry = zip.GetEntry("profile.json")!;
            string text;
            using (var reader = new StreamReader(entry.Open())) text = reader.ReadToEnd();
            entry.Delete();
            using var writer = new StreamWriter(zip.CreateEntry("profile.json").Open());
            writer.Write(text.Replace("Mein Paket", "Sein Paket"));
        }
        Assert.Throws<InvalidDataException>(() => EditionPackageService.Inspect(package, [target]));
        // Clears the recorded target so the shared catalog does not carry it into later tests.
        PackageCatalog.Remove(target.Id);
    }

    [Fact]
    public void UnreadableCatalogIsNeitherOverwrittenNorEmptied()
    {
        var file = Path.Combine(PackageCatalog.Root, "package-catalog.json");
        Directory.CreateDirectory(PackageCatalog.Root);
        // A truncated JSON array makes the catalog unreadable; both calls throw, and the file text
        // stays exactly as written.
        File.WriteAllText(file, "[{\"Id\":");
        var target = new IconTarget { Id = "type:.txt", Kind = IconTargetKind.FileType, GermanName = ".txt", EnglishName = ".txt" };

        Assert.Throws<JsonException>(() => PackageCatalog.Record(target, "txt.ico"));
        Assert.Throws<JsonException>(() => PackageCatalog.Remove(target.Id));
        Assert.Equal("[{\"Id\":", File.ReadAllText(file));
        File.Delete(file);
    }
}
