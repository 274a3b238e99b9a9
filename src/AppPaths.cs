using System.IO;

namespace IconChanger2026;

/// <summary>
/// The per-user data folder. ICONCHANGER_TEST_ROOT, which PackageCatalog reads too, points it
/// elsewhere.
/// </summary>
internal static class AppPaths
{
    public static string DataRoot { get; } = Environment.GetEnvironmentVariable("ICONCHANGER_TEST_ROOT")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IconChanger2026Pro");

    public static string LicenseRoot { get; } = Path.Combine(DataRoot, "License");
}
