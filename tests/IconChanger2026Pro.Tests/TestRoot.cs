using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// The tests share the data folder, the console and environment variables.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IconChanger2026.Tests;

/// <summary>
/// Points the data folder and the legacy license path into a fresh temporary folder before any
/// class of the app reads them.
/// </summary>
internal static class TestRoot
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "iconchanger-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("ICONCHANGER_TEST_ROOT", Path.Combine(Folder, "Data"));
        Environment.SetEnvironmentVariable("ICONCHANGER_LEGACY_LICENSE_PATH", Path.Combine(Folder, "legacy.icplicense"));
    }

    public static string NewFolder()
    {
        var folder = Path.Combine(Folder, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
