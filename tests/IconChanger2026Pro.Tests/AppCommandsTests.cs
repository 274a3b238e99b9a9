/*
 * Drives AppCommands.Run with argument arrays and checks both its exit code and what it leaves on
 * disk or prints. A known command returns 0 on success and nonzero on failure, such as a Pro
 * command without a license or a missing argument, while anything it does not recognise returns
 * null so the window opens. Each test works in a fresh folder from TestRoot.
 */
using System.IO;
using Xunit;

namespace IconChanger2026.Tests;

public class AppCommandsTests
{
    [Fact]
    public void SetIconPointsUrlShortcutAtIcon()
    {
        var folder = TestRoot.NewFolder();
        var shortcut = Path.Combine(folder, "Site.url");
        File.WriteAllText(shortcut, "[InternetShortcut]\r\nURL=https://example.org/\r\n");
        var icon = Path.Combine(folder, "site.ico");

        // The icon file is never created here, so setting the icon depends only on its path.
        Assert.Equal(0, AppCommands.Run(["--set-icon", shortcut, icon]));

        Assert.Equal(icon, IniFile.Read(shortcut, "InternetShortcut", "IconFile"));
        // The index is written as 0 and the URL key stays, so the rewrite keeps keys it does not
        // own.
        Assert.Equal("0", IniFile.Read(shortcut, "InternetShortcut", "IconIndex"));
        Assert.Equal("https://example.org/", IniFile.Read(shortcut, "InternetShortcut", "URL"));
    }

    [Fact]
    public void ProCommandRefusesWithoutLicenseAndWritesNothing()
    {
        var folder = TestRoot.NewFolder();

        Assert.NotEqual(0, AppCommands.Run(["--set-folder-icon", folder, Path.Combine(folder, "x.ico")]));

        Assert.False(File.Exists(Path.Combine(folder, "desktop.ini")));
    }

    [Fact]
    public void CommandWithMissingArgumentFails()
    {
        Assert.NotEqual(0, AppCommands.Run(["--set-icon", Path.Combine(TestRoot.NewFolder(), "Site.url")]));
    }

    [Fact]
    public void OtherArgumentsStartTheWindow()
    {
        Assert.Null(AppCommands.Run([]));
        Assert.Null(AppCommands.Run(["C:\\Users\\Public\\Desktop"]));
    }

    [Fact]
    public void ConsoleSelfTestSucceedsOnFreshDataFolder()
    {
        var output = new StringWriter();
        // Output is captured so the installation ID and the Pro status line can be searched
        // afterwards.
        Console.SetOut(output);

        Assert.Equal(0, AppCommands.Run(["--console-self-test"]));

        Assert.True(Directory.Exists(AppPaths.DataRoot));
        Assert.Contains("Installation ID: " + LicenseService.InstallationId, output.ToString());
        Assert.Contains("Pro: not activated", output.ToString());
    }
}
