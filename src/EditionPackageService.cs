/*
 * Writes and reads zip packages of icon assignments. Export collects catalog entries whose icon
 * files exist and stores each icon once, under a name taken from its content hash. It then appends
 * a JSON manifest and an HMAC-SHA256 signature of the manifest's exact bytes. Inspect checks
 * archive limits and entry names, then verifies that signature before parsing, then checks format
 * and edition. It matches each assignment to a known target or a shortcut on disk, and extracts
 * and re-hashes only the icons it keeps.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace IconChanger2026;

internal static class EditionPackageService
{
    const string Product = "IconChanger2026", CurrentEdition = "Pro", SignatureEntry = "signature.bin";
    const int CurrentEditionRank = 2;
    static readonly byte[] PackageKey = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=");

    public static void Export(string zipPath, string name, string description, bool builderMode = false)
    {
        // Entries whose icon file is gone are dropped without notice; the existence check uses the
        // path with any trailing ",index" removed.
        var entries = (builderMode ? PackageCatalog.BuilderAll() : PackageCatalog.All()).Where(x => File.Exists(NormalizeIconPath(x.IconPath))).ToList();
        if (entries.Count == 0) throw new InvalidOperationException("Es sind keine exportierbaren Icon-Zuordnungen vorhanden.");
        using var file = File.Create(zipPath);
        using var zip = new ZipArchive(file, ZipArchiveMode.Create);
        var assignments = new List<PackageEntry>();
        var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in entries)
        {
            var path = NormalizeIconPath(item.IconPath);
            // The 64-digit hex SHA-256 of the icon bytes; the member name uses its first 24
            // digits, so entries pointing at identical icon content share one member.
            string hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
            string member = "icons/" + hash[..24] + ".ico";
            // The set ignores case, so a member already written is not added again, while every
            // assignment still records it.
            if (written.Add(member)) zip.CreateEntryFromFile(path, member, CompressionLevel.Optimal);
            assignments.Add(new PackageEntry(item.Id, item.Kind, item.Name, item.Locator, member, hash, item.TargetPath, item.AppUserModelId));
        }
        // The values written here must pass ValidateManifest on import: format version 2, the
        // product constant, and a rank matching the edition name.
        WriteManifest(zip, new PackageManifest(2, Product, CurrentEdition, CurrentEditionRank, name, description, DateTime.UtcNow, assignments));
    }

    public static (PackageManifest manifest, List<PackageImportItem> items) Inspect(string zipPath, IEnumerable<IconTarget> targets)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        ValidateArchive(zip);
        var manifestBytes = ReadEntry(zip, "profile.json");
        var signature = ReadEntry(zip, SignatureEntry);
        // The HMAC of the raw manifest bytes is compared in constant time before any JSON is
        // parsed, so a manifest saved again with different formatting fails even with unchanged
        // content.
        if (!CryptographicOperations.FixedTimeEquals(Sign(manifestBytes), signature)) throw new InvalidDataException("Die Paketsignatur ist ungültig. Das Paket wurde verändert oder stammt nicht von IconChanger 2026.");
        var manifest = JsonSerializer.Deserialize<PackageManifest>(manifestBytes) ?? throw new InvalidDataException("Das Paket ist ungültig.");
        ValidateManifest(manifest);
        // Each call creates a new folder under Root\Imported named by a fresh GUID, even when no
        // assignment matches.
        string folder = Path.Combine(PackageCatalog.Root, "Imported", Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder);
        var ts = targets.ToList(); var rows = new List<PackageImportItem>();
        foreach (var e in manifest.Assignments)
        {
            // Ids are compared with ==, so case matters here, unlike the catalog's own lookups.
            var target = ts.FirstOrDefault(x => x.Id == e.Id);
            string? shortcut = null;
            if (e.Kind is "Shortcut" or "TaskbarShortcut")
            {
                string expanded = PackageCatalog.Expand(e.Locator);
                if (File.Exists(expanded)) shortcut = expanded;
                else if (e.Kind == "TaskbarShortcut") shortcut = TaskbarShortcutService.Find(e.Name, e.TargetPath, e.AppUserModelId);
            }
            // An assignment with neither a matching target nor a shortcut file is skipped, and its
            // icon is not extracted.
            if (target is null && shortcut is null) continue;
            string icon = ExtractIcon(zip, e, folder); rows.Add(new PackageImportItem(e, icon, target, shortcut));
        }
        return (manifest, rows);
    }

    static string ExtractIcon(ZipArchive zip, PackageEntry entry, string folder)
    {
        var member = zip.GetEntry(entry.IconFile) ?? throw new InvalidDataException($"Icondatei {entry.IconFile} fehlt.");
        // Only the file-name part is used, so the icon lands directly in the import folder
        // whatever directory the member name holds.
        string path = Path.Combine(folder, Path.GetFileName(entry.IconFile));
        using (var source = member.Open()) using (var target = File.Create(path)) source.CopyTo(target);
        // The file as written is hashed and compared, ignoring case, with the manifest's full
        // hash; a mismatch ends the import with an exception.
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))), entry.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Die Icon-Prüfsumme stimmt nicht.");
        return path;
    }

    static void WriteManifest(ZipArchive zip, PackageManifest manifest)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(manifest, new JsonSerializerOptions { WriteIndented = true });
        using (var manifestEntry = zip.CreateEntry("profile.json", CompressionLevel.Optimal).Open()) manifestEntry.Write(bytes);
        // Written after profile.json and stored uncompressed; it holds the HMAC of the same bytes
        // written to the manifest.
        using var signatureEntry = zip.CreateEntry(SignatureEntry, CompressionLevel.NoCompression).Open(); signatureEntry.Write(Sign(bytes));
    }

    static void ValidateManifest(PackageManifest manifest)
    {
        // Unknown edition names map to 0. Example: "Ultra" with EditionRank 3 passes the check
        // below but fails the next one, because 3 exceeds CurrentEditionRank 2; "Light" with rank
        // 1 passes both.
        int rank = manifest.Edition switch { "Light" => 1, CurrentEdition => CurrentEditionRank, "Ultra" => 3, "Hyper" => 4, "InternalBeta" => 5, _ => 0 };
        if (manifest.FormatVersion != 2 || manifest.Product != Product || rank == 0 || manifest.EditionRank != rank) throw new InvalidDataException("Das IconChanger-Paketformat oder die Editionsangabe ist ungültig.");
        if (manifest.EditionRank > CurrentEditionRank) throw new InvalidDataException($"Ein {manifest.Edition}-Paket kann mit IconChanger 2026 {CurrentEdition} nicht geladen werden.");
    }

    static void ValidateArchive(ZipArchive zip)
    {
        // Length is the uncompressed size, so this caps extracted data at 200,000,000 bytes over
        // at most 5,000 entries.
        if (zip.Entries.Count > 5000 || zip.Entries.Sum(x => x.Length) > 200_000_000) throw new InvalidDataException("Das Paket ist zu groß.");
        foreach (var entry in zip.Entries)
            if (entry.FullName.Contains("..", StringComparison.Ordinal) || Path.IsPathRooted(entry.FullName) || entry.FullName.Contains(':')) throw new InvalidDataException("Unsicherer Pfad im Paket.");
    }

    static byte[] ReadEntry(ZipArchive zip, string name)
    {
        var entry = zip.GetEntry(name) ?? throw new InvalidDataException(name + " fehlt.");
        if (entry.Length > 10_000_000) throw new InvalidDataException(name + " ist zu groß.");
        using var input = entry.Open(); using var result = new MemoryStream(); input.CopyTo(result); return result.ToArray();
    }
    static byte[] Sign(byte[] bytes) { using var hmac = new HMACSHA256(PackageKey); return hmac.ComputeHash(bytes); }
    static string NormalizeIconPath(string value)
    {
        // Text after the last comma is dropped whenever that comma sits past index 1, numeric or
        // not: "\"C:\i\a.ico\",0" becomes C:\i\a.ico once the quotes are trimmed.
        int index = value.LastIndexOf(',');
        return index > 1 ? value[..index].Trim('"') : value.Trim('"');
    }
}
