/*
 * Lets the user activate a license bound to this computer by showing
 * LicenseService.InstallationId, taking an activation code that is typed in or loaded from a
 * .icplicense file, and passing it to LicenseService.Activate. When english is true, the
 * constructor replaces the texts set by InitializeComponent with English ones. A second dialog for
 * requesting a license can be opened from this one.
 */
using System.Windows;
using Microsoft.Win32;

namespace IconChanger2026;

public partial class ActivationWindow : Window
{
    /// <summary>
    /// Chooses the language of the file filter and of the request window opened later.
    /// </summary>
    private readonly bool _english;

    public ActivationWindow(bool english)
    {
        InitializeComponent();
        _english = english;
        InstallationIdBox.Text = LicenseService.InstallationId;

        if (english)
        {
            Title = "Activate Pro";
            TitleText.Text = "Activate Pro license";
            InfoText.Text = "The license is valid for this computer only. Paste the activation code or load the license file.";
            InstallationIdLabel.Text = "Installation ID";
            CodeLabel.Text = "Activation code";
            LoadFileButton.Content = "Load license file …";
            RequestButton.Content = "Request license …";
            CancelButton.Content = "Cancel";
            ActivateButton.Content = "Activate";
        }
    }

    private void LoadFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = (_english ? "License file" : "Lizenzdatei") + " (*.icplicense)|*.icplicense"
        };
        // ShowDialog returns null or false when the user cancels, and then nothing changes.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        try
        {
            // A loaded file only fills CodeBox, so the user still has to click Activate. A read
            // error goes to StatusText, and a successful read clears any earlier message.
            CodeBox.Text = LicenseService.ReadLicenseFile(dialog.FileName);
            StatusText.Text = string.Empty;
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    private void Request_Click(object sender, RoutedEventArgs e)
    {
        // Setting Owner keeps the request window modal over this one and centred on it.
        new LicenseRequestWindow(_english) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Setting DialogResult closes the window. On failure it stays open with LicenseService's
    /// message in StatusText.
    /// </summary>
    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        if (LicenseService.Activate(CodeBox.Text, out var error))
        {
            DialogResult = true;
        }
        else
        {
            StatusText.Text = error;
        }
    }
}
