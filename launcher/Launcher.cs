/*
 * Starts the bundled application host from the launcher's folder against a private runtime in its
 * Runtime subfolder, forwarding each argument re-quoted. Runtime-location variables are set on
 * this process before the start so the hidden child inherits them. The lone argument
 * --launcher-self-test instead runs the host with --console-self-test and returns its exit code.
 * Failures show a message box, or in self-test write an error file and exit 99.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

internal static class Launcher
{
    const string AppHost = "IconChanger2026Pro.App.exe";
    const string Product = "IconChanger 2026 Pro";

    [STAThread]
    static void Main(string[] args)
    {
        try
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string dotnetRoot = Path.Combine(baseDir, "Runtime");
            string hostPath = Path.Combine(baseDir, AppHost);
            // Missing either piece fails here, before any variables are set or a process starts.
            if (!Directory.Exists(Path.Combine(dotnetRoot, "host", "fxr")) || !File.Exists(hostPath))
                throw new FileNotFoundException("Private runtime or application host is missing.");
            // Self-test needs exactly one argument; if other arguments come with it, every
            // argument is forwarded unchanged.
            bool selfTest = args.Length == 1 && args[0] == "--launcher-self-test";
            StringBuilder argumentBuilder = new StringBuilder();
            if (selfTest) argumentBuilder.Append(Quote("--console-self-test"));
            else foreach (string arg in args)
            {
                if (argumentBuilder.Length > 0) argumentBuilder.Append(' ');
                argumentBuilder.Append(Quote(arg));
            }
            ProcessStartInfo psi = new ProcessStartInfo(hostPath, argumentBuilder.ToString());
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.WorkingDirectory = baseDir;
            // Multilevel lookup 0 keeps the host from searching globally installed runtimes.
            Environment.SetEnvironmentVariable("DOTNET_ROOT", dotnetRoot, EnvironmentVariableTarget.Process);
            Environment.SetEnvironmentVariable("DOTNET_ROOT_X64", dotnetRoot, EnvironmentVariableTarget.Process);
            Environment.SetEnvironmentVariable("DOTNET_MULTILEVEL_LOOKUP", "0", EnvironmentVariableTarget.Process);
            if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("WINDIR")))
                Environment.SetEnvironmentVariable("WINDIR", Environment.GetEnvironmentVariable("SystemRoot"), EnvironmentVariableTarget.Process);
            Process process = Process.Start(psi);
            if (process == null) throw new InvalidOperationException("Application process could not be started.");
            if (selfTest)
            {
                // Only self-test waits; a normal launch lets the launcher exit at once.
                process.WaitForExit();
                Environment.Exit(process.ExitCode);
            }
        }
        catch (Exception ex)
        {
            if (args.Length == 1 && args[0] == "--launcher-self-test")
            {
                // A failed write is ignored so exit code 99 is still reported.
                try { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher-self-test-error.txt"), ex.ToString()); }
                catch { }
                Environment.Exit(99);
                return;
            }
            MessageBox.Show("Die Anwendung konnte nicht gestartet werden.\r\n\r\nThe application could not be started.\r\n\r\n" + ex.Message, Product, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Backslashes count only before a quote: a run there doubles plus one (a\"b becomes "a\\\"b"),
    /// and a trailing run doubles before the closing quote (C:\d\ becomes "C:\d\\"). An empty value
    /// gives "".
    /// </summary>
    static string Quote(string value)
    {
        StringBuilder quoted = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char c in value)
        {
            if (c == '\\') { backslashes++; continue; }
            quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
            quoted.Append(c);
            backslashes = 0;
        }
        quoted.Append('\\', backslashes * 2).Append('"');
        return quoted.ToString();
    }
}
