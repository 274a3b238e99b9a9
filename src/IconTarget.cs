/*
 * Describes one icon the app can change, with fixed German and English texts and a location given
 * as a file path or a registry key and value name. SetLanguage copies the chosen language's texts
 * into change-notifying properties so listeners see the new wording. Until it is first called,
 * those properties stay empty.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace IconChanger2026;

public sealed class IconTarget : INotifyPropertyChanged
{
    public required string Id { get; init; }
    public required IconTargetKind Kind { get; init; }
    public required string GermanName { get; init; }
    public required string EnglishName { get; init; }
    public string GermanDetail { get; init; } = "";
    public string EnglishDetail { get; init; } = "";
    public string? Path { get; init; }
    public string? RegistrySubKey { get; init; }
    public string RegistryValueName { get; init; } = "";

    private string _name = "";
    /// <summary>
    /// Each setter raises PropertyChanged under its own name through CallerMemberName, even when
    /// the new value equals the old one.
    /// </summary>
    public string Name { get => _name; private set { _name = value; Notify(); } }

    private string _detail = "";
    public string Detail { get => _detail; private set { _detail = value; Notify(); } }

    private string _dropHint = "";
    public string DropHint { get => _dropHint; private set { _dropHint = value; Notify(); } }

    private string _resetLabel = "";
    public string ResetLabel { get => _resetLabel; private set { _resetLabel = value; Notify(); } }

    private string _resetToolTip = "";
    public string ResetToolTip { get => _resetToolTip; private set { _resetToolTip = value; Notify(); } }

    private ImageSource? _icon;
    /// <summary>
    /// Unlike the text properties, Icon has a public setter, so outside code can swap the image and
    /// notify listeners.
    /// </summary>
    public ImageSource? Icon { get => _icon; set { _icon = value; Notify(); } }

    public void SetLanguage(bool english)
    {
        Name = english ? EnglishName : GermanName;
        Detail = english ? EnglishDetail : GermanDetail;
        DropHint = english ? "Drop new icon here" : "Neues Icon hier ablegen";
        ResetLabel = english ? "Windows default" : "Windows-Standard";

        ResetToolTip = english
            ? "Restore this icon to the Windows default."
            : "Dieses Icon auf den Windows-Standard zurücksetzen.";
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Notify([CallerMemberName] string? property = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}
