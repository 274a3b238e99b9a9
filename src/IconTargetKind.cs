using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;

namespace IconChanger2026;

/// <summary>
/// Kinds of places whose icon the tool can change.
/// </summary>
public enum IconTargetKind
{
    ShellRegistry,
    MachineShellIcon,
    Folder,
    Shortcut,
    FileType
}
