/*
 * Lists five icon target kinds, implicitly numbered 0 to 4 in order.
 */
namespace IconChanger2026;

public enum IconTargetKind
{
    /// <summary>
    /// Being 0, this is the default value.
    /// </summary>
    ShellRegistry,
    MachineShellIcon,
    Folder,
    Shortcut,
    FileType
}
