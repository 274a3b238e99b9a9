// Stand-in for the published app host IconChanger2026Pro.App.exe, so that the launcher can be run
// under Mono, where the WPF app and its private Windows runtime cannot. It writes the arguments it
// received, one a line, then the DOTNET_ROOT it inherited, to apphost-received.txt beside it. For
// --console-self-test its exit code says whether DOTNET_ROOT holds host/fxr, as the real host needs.
using System;
using System.IO;
using System.Linq;

internal static class AppHost
{
    static int Main(string[] args)
    {
        string dotnetRoot = Environment.GetEnvironmentVariable("DOTNET_ROOT") ?? "";
        File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "apphost-received.txt"),
            args.Concat(new[] { "DOTNET_ROOT=" + dotnetRoot }));
        if (args.Length == 1 && args[0] == "--console-self-test")
            return Directory.Exists(Path.Combine(dotnetRoot, "host", "fxr")) ? 0 : 1;
        return 0;
    }
}
