/*
 * Builds an install folder from the built launcher and the AppHost program, copied under the app
 * host's name, runs the launcher with mono and reads back the file that program writes. Output
 * climbs from the test binaries until it finds a launcher folder, then picks the net48 build for
 * the test assembly's own configuration. Install can create Runtime/host/fxr, which decides
 * whether the launcher treats the private runtime as present. The tests check exit codes, that
 * awkward arguments arrive unchanged and that DOTNET_ROOT points at the Runtime folder.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

namespace IconChanger2026.Tests;

/// <summary>
/// Runs the launcher under Mono in a folder of its own, with the app host stand-in beside it.
/// </summary>
public class LauncherTests
{
    static string Output(string project, string exe)
    {
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "launcher"))) root = Path.GetDirectoryName(root)!;
        // The configuration name compiled into the test assembly selects the matching bin
        // subfolder of the other projects.
        var configuration = typeof(LauncherTests).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()!.Configuration;
        return Path.Combine(root, project, "bin", configuration, "net48", exe);
    }

    static string Install(bool runtime)
    {
        var folder = TestRoot.NewFolder();
        File.Copy(Output("launcher", "IconChanger2026Pro.exe"), Path.Combine(folder, "IconChanger2026Pro.exe"));
        File.Copy(Output(Path.Combine("stubs", "AppHost"), "IconChanger2026Pro.App.exe"), Path.Combine(folder, "IconChanger2026Pro.App.exe"));
        if (runtime) Directory.CreateDirectory(Path.Combine(folder, "Runtime", "host", "fxr"));
        return folder;
    }

    static int Launch(string folder, params string[] args)
    {
        // Each argument goes into ArgumentList as its own item, so .NET does the quoting and the
        // launcher must pass exactly these strings on.
        var start = new ProcessStartInfo("mono") { UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(folder, "IconChanger2026Pro.exe"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Waits at most 60 seconds, so a hanging launcher fails the test instead of blocking the
        // run.
        Assert.True(process.WaitForExit(60_000));
        return process.ExitCode;
    }

    /// <summary>
    /// The launcher does not wait for the app, so the stand-in's record is awaited.
    /// </summary>
    static string[] Received(string folder)
    {
        var file = Path.Combine(folder, "apphost-received.txt");
        // Polls up to 300 times at 100 ms, about 30 seconds, then waits another 200 ms, since the
        // file can appear before WriteAllLines has finished.
        for (var i = 0; i < 300 && !File.Exists(file); i++) Thread.Sleep(100);
        Thread.Sleep(200);
        return File.ReadAllLines(file);
    }

    [Fact]
    public void SelfTestWithoutRuntimeExits99AndWritesError()
    {
        var folder = Install(runtime: false);

        // Without Runtime/host/fxr the launcher exits with 99, writes its error file and starts
        // nothing, so no record file appears.
        Assert.Equal(99, Launch(folder, "--launcher-self-test"));

        Assert.Contains("Private runtime or application host is missing.", File.ReadAllText(Path.Combine(folder, "launcher-self-test-error.txt")));
        Assert.False(File.Exists(Path.Combine(folder, "apphost-received.txt")));
    }

    [Fact]
    public void ArgumentsArriveUnchangedWithPrivateRuntime()
    {
        var folder = Install(runtime: true);
        // A space, embedded quotes, a backslash before a quote and a trailing backslash each
        // exercise a different case of command-line quoting.
        string[] args = ["C:\\Users\\Erika Muster\\Desktop\\Mail.lnk", "say \"hi\"", "a\\\"b", "C:\\Icons\\"];

        Assert.Equal(0, Launch(folder, args));

        // The record holds the arguments first and then the DOTNET_ROOT line, which must name the
        // install's Runtime folder.
        Assert.Equal([.. args, "DOTNET_ROOT=" + Path.Combine(folder, "Runtime")], Received(folder));
    }

    [Fact]
    public void SelfTestPassesOnlyConsoleSelfTestAndReturnsAppExitCode()
    {
        var folder = Install(runtime: true);

        // The app receives only --console-self-test, and its exit code comes back through the
        // launcher; it is 0 because Runtime/host/fxr exists.
        Assert.Equal(0, Launch(folder, "--launcher-self-test"));

        Assert.Equal(["--console-self-test", "DOTNET_ROOT=" + Path.Combine(folder, "Runtime")], Received(folder));
    }
}
