/*
 * Holds one shortcut card. Name, Path, TargetPath and AppUserModelId are fixed when the card is
 * created, while the setters of Icon and DropHint raise PropertyChanged so that bound views update
 * after a later change.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace IconChanger2026;

/// <summary>
/// One .lnk or .url card. Icon and DropHint change after creation and notify like IconTarget.
/// </summary>
public sealed class ShortcutItem : INotifyPropertyChanged
{
    public required string Name { get; init; }
    public required string Path { get; init; }
    public string? TargetPath { get; init; }
    public string? AppUserModelId { get; init; }

    private ImageSource? _icon;
    public ImageSource? Icon { get => _icon; set { _icon = value; Notify(); } }

    private string _dropHint = "";
    public string DropHint { get => _dropHint; set { _dropHint = value; Notify(); } }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling setter's name, so the Icon setter raises the event for
    /// "Icon".
    /// </summary>
    private void Notify([CallerMemberName] string? property = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}
