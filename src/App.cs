using System.Windows;

namespace IconChanger2026;

public class App : Application
{
    /// <summary>
    /// A helper command or --console-self-test runs with no window and gives the exit code;
    /// anything else starts the window.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        if (AppCommands.Run(args) is { } exitCode)
        {
            return exitCode;
        }
        var app = new App();
        LicenseService.Load();
        return app.Run(new MainWindow());
    }
}
