using System.IO;

namespace IconChanger2026;

/// <summary>
/// The commands that RunElevated and the launcher start the app with. Exit code 0 is success;
/// MainWindow reads any other code as a refusal.
/// </summary>
internal static class AppCommands
{
    /// <summary>
    /// Commands that MainWindow issues only while Pro is active; they refuse without a license.
    /// </summary>
    static readonly string[] ProCommands =
    [
        "--set-shortcut-icon", "--reset-shortcut", "--reset-shortcuts-file", "--set-machine-shell-icon",
        "--reset-machine-shell-icon", "--set-folder-icon", "--reset-folder-icon"
    ];

    /// <summary>
    /// Runs the command in args and returns its exit code, or null when args name no command.
    /// </summary>
    public static int? Run(string[] args)
    {
        var command = args.FirstOrDefault();
        if (command != "--console-self-test" && command != "--set-icon" && !ProCommands.Contains(command))
        {
            return null;
        }
        try
        {
            if (ProCommands.Contains(command) && !LicenseService.Load())
            {
                Console.Error.WriteLine("Pro is not activated on this computer.");
                return 3;
            }
            switch (command)
            {
                case "--console-self-test":
                    Directory.CreateDirectory(AppPaths.DataRoot);
                    AppSettingsStore.Load();
                    var active = LicenseService.Load();
                    Console.WriteLine("Data: " + AppPaths.DataRoot);
                    Console.WriteLine("Installation ID: " + LicenseService.InstallationId);
                    Console.WriteLine("Pro: " + (active ? "active" : "not activated"));
                    break;
                case "--set-icon":
                    ShortcutService.SetIcon(Argument(args, 1), Argument(args, 2));
                    break;
                case "--set-shortcut-icon":
                    TargetService.Apply(Target(IconTargetKind.Shortcut, Argument(args, 1)), Argument(args, 2));
                    break;
                case "--reset-shortcut":
                    TargetService.Reset(Target(IconTargetKind.Shortcut, Argument(args, 1)));
                    break;
                case "--reset-shortcuts-file":
                    foreach (var shortcut in File.ReadAllLines(Argument(args, 1)).Where(line => line.Length > 0))
                        TargetService.Reset(Target(IconTargetKind.Shortcut, shortcut));
                    break;
                case "--set-machine-shell-icon":
                    TargetService.Apply(Target(IconTargetKind.MachineShellIcon, Argument(args, 1), Argument(args, 1)), Argument(args, 2));
                    break;
                case "--reset-machine-shell-icon":
                    TargetService.Reset(Target(IconTargetKind.MachineShellIcon, Argument(args, 1), Argument(args, 2)));
                    break;
                case "--set-folder-icon":
                    TargetService.Apply(Target(IconTargetKind.Folder, Argument(args, 1)), Argument(args, 2));
                    break;
                default:
                    TargetService.Reset(Target(IconTargetKind.Folder, Argument(args, 1)));
                    break;
            }
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    static string Argument(string[] args, int index) =>
        index < args.Length && args[index].Length > 0 ? args[index] : throw new ArgumentException($"{args[0]}: argument {index} is missing.");

    /// <summary>
    /// The target a command names: a shortcut or folder by its path, a machine icon by its id and
    /// value name.
    /// </summary>
    static IconTarget Target(IconTargetKind kind, string id, string valueName = "") => new()
    {
        Id = id,
        Kind = kind,
        GermanName = id,
        EnglishName = id,
        Path = id,
        RegistryValueName = valueName
    };
}
