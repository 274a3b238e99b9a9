/*
 * Replaces icons on shortcut files and, once the license reports activation, on Windows system,
 * app and file-type targets. Startup reads the saved settings and applies theme and language. On
 * Loaded it lists .lnk and .url files from the last folder and, when activated, fills three target
 * lists from background loads. Dropping one image file onto a card converts it to an .ico under
 * the app data folder and applies it in-process; when Windows denies access it reruns this
 * executable elevated with a command-line verb. Theme, language, subfolder choice and folder are
 * written back through SaveSettings, which does nothing until the constructor finishes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

namespace IconChanger2026;

public partial class MainWindow : Window
{
    /// <summary>
    /// Extensions accepted for dropped images. The comparer lets ".PNG" match as well as ".png",
    /// because ValidImage looks up Path.GetExtension directly.
    /// </summary>
    private static readonly HashSet<string> Images = new(StringComparer.OrdinalIgnoreCase)
    {
        ".ico", ".png", ".jpg", ".jpeg", ".bmp", ".gif"
    };

    /// <summary>
    /// Set by LanguageSelector_SelectionChanged: index 1 makes T return English, and anything else
    /// returns German.
    /// </summary>
    private bool _english;
    /// <summary>
    /// Set once all three target lists are filled. It stops LoadAdvancedTargets from appending the
    /// same targets twice, and it gates the Reset all button and the status text.
    /// </summary>
    private bool _advancedLoaded;

    /// <summary>
    /// The getters are public for data binding, because the window is its own DataContext.
    /// </summary>
    public ObservableCollection<ShortcutItem> Shortcuts { get; } = [];
    public ObservableCollection<IconTarget> SystemTargets { get; } = [];
    public ObservableCollection<IconTarget> AppTargets { get; } = [];
    public ObservableCollection<IconTarget> FileTypeTargets { get; } = [];
    /// <summary>
    /// Folder whose shortcuts are listed. LoadFolder assigns it only for a folder that exists, and
    /// it is saved as LastShortcutFolder.
    /// </summary>
    private string _currentFolder = string.Empty;
    /// <summary>
    /// While this is true, SaveSettings returns at once, so selector values set during construction
    /// cannot overwrite stored settings before all of them are read.
    /// </summary>
    private bool _initializing = true;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = this;
        CopyrightText.Text = "Version " + DisplayVersion() + " · © 2026 Contoso Consulting · Pro";
        var settings = AppSettingsStore.Load();
        // Only indices 0 (follow Windows), 1 (light) and 2 (dark) are valid; any other stored
        // value falls back to following Windows.
        ThemeSelector.SelectedIndex = settings.ThemeIndex is >= 0 and <= 2 ? settings.ThemeIndex : 0;
        // Index 0 is German and 1 is English. A stored 0 or 1 wins; otherwise a German UI culture
        // picks 0 and every other culture picks 1, so a first run on French Windows shows English.
        LanguageSelector.SelectedIndex = settings.LanguageIndex is 0 or 1 ? settings.LanguageIndex :
            CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? 0 : 1;
        IncludeSubfoldersCheckBox.IsChecked = settings.IncludeSubfolders;
        // A stored folder that no longer exists falls back to the user's desktop.
        _currentFolder = Directory.Exists(settings.LastShortcutFolder)
            ? settings.LastShortcutFolder
            : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // Saving is allowed only from here on, after every saved value has been pushed into the
        // controls.
        _initializing = false;
        ApplyTheme();
        ApplyLanguage();
        UpdateLicenseUi();
        // The title bar can only follow the theme once the window has its handle.
        SourceInitialized += (_, _) => ApplyTheme();
        // SystemEvents is static and keeps a reference to this handler, so the handler is removed
        // again when the window closes.
        SystemEvents.UserPreferenceChanged += SystemPreferenceChanged;
        Closed += (_, _) =>
        {
            // Saving on close stores the last state even if no selection changed.
            SaveSettings();
            SystemEvents.UserPreferenceChanged -= SystemPreferenceChanged;
        };
        Loaded += async (_, _) =>
        {
            // Shortcuts load on Loaded rather than in the constructor, so
            // IncludeSubfolders_Changed, which waits for IsLoaded, does not trigger a second scan.
            LoadFolder(_currentFolder);
            if (LicenseService.IsActivated)
            {
                // Without activation the Pro lists stay empty until Activation_Click succeeds.
                await LoadAdvancedTargets();
            }
        };
    }

    private static string DisplayVersion()
    {
        // Falls back to 1.0.0 when the assembly carries no version.
        var version = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
        // Version.Build is -1 when only major and minor are set, so new Version(2, 3) is shown as
        // 2.3.0 instead of 2.3.-1.
        return $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
    }

    /// <summary>
    /// Picks the German or the English text of a pair depending on _english.
    /// </summary>
    private string T(string de, string en) => _english ? en : de;

    private void SaveSettings()
    {
        // Skips writes during construction; see _initializing.
        if (_initializing)
        {
            return;
        }
        AppSettingsStore.Save(new AppSettings
        {
            ThemeIndex = ThemeSelector.SelectedIndex,
            LanguageIndex = LanguageSelector.SelectedIndex,
            IncludeSubfolders = IncludeSubfoldersCheckBox.IsChecked == true,
            LastShortcutFolder = _currentFolder
        });
    }

    private void LanguageSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Switching the language reapplies every localized text at once, including items already
        // in the lists.
        _english = LanguageSelector.SelectedIndex == 1;
        ApplyLanguage();
        SaveSettings();
    }

    private void ThemeSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplyTheme();
        SaveSettings();
    }

    private void SystemPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        // Only the follow-Windows theme reacts to Windows preference changes. The event may arrive
        // on another thread, so the theme is reapplied through the dispatcher.
        if (ThemeSelector.SelectedIndex == 0)
        {
            Dispatcher.BeginInvoke(ApplyTheme);
        }
    }

    private static bool WindowsUsesDarkApps()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // Dark only when the value exists as an integer equal to 0; a missing key or value
            // means light.
            return key?.GetValue("AppsUseLightTheme") is int lightTheme && lightTheme == 0;
        }
        catch
        {
            // Any registry failure is treated as a light Windows theme.
            return false;
        }
    }

    private void ApplyTheme()
    {
        // Guards calls made before the named controls exist.
        if (ThemeSelector is null)
        {
            return;
        }
        // Index 2 forces dark, index 0 asks Windows, and index 1 stays light.
        var dark = ThemeSelector.SelectedIndex == 2 ||
            (ThemeSelector.SelectedIndex == 0 && WindowsUsesDarkApps());
        var colors = dark ? new Dictionary<string, string>
        {
            ["Page"] = "#111318",
            ["Ink"] = "#F2F4F7",
            ["Muted"] = "#A6ADBB",
            ["Accent"] = "#D64A5E",
            ["Card"] = "#1B1E25",
            ["Line"] = "#3B3F4A",
            ["Header"] = "#271014",
            ["HeaderSub"] = "#F0BBC3",
            ["HeaderMeta"] = "#C77F8A",
            ["Notice"] = "#2B191D",
            ["NoticeLine"] = "#583039",
            ["NoticeInk"] = "#F3B4BE",
            ["IconTile"] = "#302126",
            ["DropArea"] = "#2C2024",
            ["DropLine"] = "#75404A",
            ["DropInk"] = "#F1B7C0",
            ["TabInactiveInk"] = "#667085",
            ["TabActiveInk"] = "#FFFFFF"
        } : new Dictionary<string, string>
        {
            ["Page"] = "#F2F4F7",
            ["Ink"] = "#172033",
            ["Muted"] = "#667085",
            ["Accent"] = "#B42336",
            ["Card"] = "#FFFFFF",
            ["Line"] = "#E0E4EA",
            ["Header"] = "#341117",
            ["HeaderSub"] = "#F1BCC4",
            ["HeaderMeta"] = "#D58C98",
            ["Notice"] = "#FFF0F2",
            ["NoticeLine"] = "#F2C8CE",
            ["NoticeInk"] = "#7D1E2D",
            ["IconTile"] = "#FFF3F4",
            ["DropArea"] = "#FFF7F8",
            ["DropLine"] = "#E5AAB3",
            ["DropInk"] = "#8F2637",
            ["TabInactiveInk"] = "#667085",
            ["TabActiveInk"] = "#FFFFFF"
        };
        foreach (var (name, value) in colors)
        {
            // Brushes are replaced by key in the application-wide resources. ResetBorder reads the
            // same keys back, so after a theme switch it restores the new colors.
            Application.Current.Resources[name] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
        }
        WindowTitleBar.Apply(this, dark);
    }

    private void ApplyLanguage()
    {
        // Returns when the controls are not created yet, as in ApplyTheme.
        if (SubtitleText is null)
        {
            return;
        }
        SubtitleText.Text = T("Shortcut- und Windows-Systemicons verwalten",
                              "Manage shortcut and Windows system icons");
        // Labels such as "System" and "Shortcuts" are the same in both languages.
        SystemThemeItem.Content = "System";
        LightThemeItem.Content = T("Hell", "Light");
        DarkThemeItem.Content = T("Dunkel", "Dark");
        ShortcutsTab.Header = "Shortcuts";
        SystemTab.Header = "System";
        AppsTab.Header = T("Installierte Apps", "Installed apps");
        FileTypesTab.Header = T("Dateityp-Icons", "File type icons");
        IncludeSubfoldersCheckBox.Content = T("Unterordner einbeziehen", "Include subfolders");
        PublicDesktopButton.Content = T("Öffentlicher Desktop", "Public desktop");
        RefreshButton.Content = T("Neu laden", "Refresh");
        ChooseFolderButton.Content = T("Ordner auswählen", "Choose folder");
        EmptyTitle.Text = T("Keine Verknüpfungen gefunden", "No shortcuts found");
        EmptyDescription.Text = T("Wähle einen Ordner mit .lnk- oder .url-Dateien aus.",
                                  "Choose a folder containing .lnk or .url files.");
        ResetAllButton.Content = T("Alles zurücksetzen", "Reset all");
        FormatsText.Text = T("Unterstützt: ICO, PNG, JPG, BMP, GIF", "Supported: ICO, PNG, JPG, BMP, GIF");
        ActivationButton.ToolTip = T("Die maschinengebundene Pro-Lizenz aktivieren.", "Activate the machine-bound Pro license.");
        ResetAllButton.ToolTip = T("Alle geänderten Icons auf den Windows-Standard zurücksetzen.", "Restore all changed icons to Windows defaults.");
        ChooseFolderButton.ToolTip = T("Einen Ordner mit Verknüpfungen auswählen.", "Select a folder containing shortcuts.");
        PublicDesktopButton.ToolTip = T("Verknüpfungen des öffentlichen Desktops anzeigen.", "Show shortcuts from the Public Desktop.");
        RefreshButton.ToolTip = T("Den ausgewählten Ordner erneut einlesen.", "Reload the selected folder.");
        ThemeSelector.ToolTip = T("Darstellung der App auswählen.", "Choose the app theme.");
        LanguageSelector.ToolTip = T("Sprache der Benutzeroberfläche auswählen.", "Choose the interface language.");
        IncludeSubfoldersCheckBox.ToolTip = T("Auch Verknüpfungen in Unterordnern suchen.", "Also find shortcuts in subfolders.");
        // Existing cards keep their own hint text, so each one is rewritten here.
        foreach (var shortcut in Shortcuts)
        {
            shortcut.DropHint = T("Icon hier ablegen", "Drop icon here");
        }
        foreach (var target in SystemTargets.Concat(AppTargets).Concat(FileTypeTargets))
        {
            target.SetLanguage(_english);
        }
        // The license texts and the status line are localized too, so both are rebuilt; this also
        // replaces whatever message StatusText showed last.
        UpdateLicenseUi();
        UpdateStatus();
    }

    private void UpdateLicenseUi()
    {
        if (ActivationButton is null)
        {
            return;
        }
        // Pro tabs are usable only while activated; Reset all also waits for the targets to be
        // loaded.
        var active = LicenseService.IsActivated;
        SystemTab.IsEnabled = active;
        AppsTab.IsEnabled = active;
        FileTypesTab.IsEnabled = active;
        ResetAllButton.IsEnabled = active && _advancedLoaded;
        ActivationButton.Content = T("Pro aktivieren", "Activate Pro");
        ActivationButton.IsEnabled = !active;
        ActivationButton.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
        InfoText.Text = active
            ? T("Pro ist unbefristet aktiviert. Bilddatei auf einen Eintrag ziehen.", "Pro is permanently activated. Drop an image onto an entry.")
            : T("Shortcuts sind frei nutzbar. System-, App- und Dateityp-Icons erfordern eine Pro-Aktivierung.", "Shortcuts are available without activation. System, app and file-type icons require Pro activation.");
        string? tooltip = active ? null : T("Pro-Aktivierung erforderlich", "Pro activation required");
        // A null tooltip removes the hint from all three tabs once activated.
        SystemTab.ToolTip = AppsTab.ToolTip = FileTypesTab.ToolTip = tooltip;
    }

    private async void Activation_Click(object sender, RoutedEventArgs e)
    {
        var window = new ActivationWindow(_english)
        {
            Owner = this
        };
        // Cancelling activation leaves the UI untouched; only a true dialog result refreshes the
        // license state and loads the Pro lists.
        if (window.ShowDialog() != true)
        {
            return;
        }
        UpdateLicenseUi();
        await LoadAdvancedTargets();
    }

    private async Task LoadAdvancedTargets()
    {
        // Loading twice would append every target again, and without activation nothing is loaded.
        if (_advancedLoaded || !LicenseService.IsActivated)
        {
            return;
        }
        StatusText.Text = T("Windows-Icons werden geladen …", "Loading Windows icons …");
        try
        {
            // The three loads run in parallel on the thread pool. If any of them throws, WhenAll
            // rethrows and the catch shows the error.
            var systemTask = Task.Run(TargetService.LoadSystemTargets);
            var appsTask = Task.Run(TargetService.LoadAppTargets);
            var typesTask = Task.Run(TargetService.LoadFileTypeTargets);
            await Task.WhenAll(systemTask, appsTask, typesTask);
            // Results are added after the await, back on the UI thread, because the bound
            // collections must change there. Add also resolves each target's current icon.
            foreach (var target in systemTask.Result) Add(SystemTargets, target);
            foreach (var target in appsTask.Result) Add(AppTargets, target);
            foreach (var target in typesTask.Result) Add(FileTypeTargets, target);
            // Set only after every list is filled, so a load that throws before this point leaves
            // the flag false and a later call tries again.
            _advancedLoaded = true;
            UpdateLicenseUi();
            UpdateStatus();
        }
        catch (Exception ex)
        {
            ShowError(T("Die Windows-Icons konnten nicht vollständig geladen werden.",
                        "Windows icons could not be loaded completely."), ex);
        }
    }

    /// <summary>
    /// Resolves the icon shown for a target. It uses the path recorded in PackageCatalog; for a
    /// target the catalog knows but has no path for, it uses the icon currently set in Windows and
    /// records that path.
    /// </summary>
    private void Add(ObservableCollection<IconTarget> items, IconTarget target)
    {
        target.SetLanguage(_english);
        var assigned = PackageCatalog.GetIconPath(target);
        if (string.IsNullOrWhiteSpace(assigned) && PackageCatalog.Contains(target))
        {
            assigned = TargetService.CurrentIconPath(target);
            if (!string.IsNullOrWhiteSpace(assigned))
            {
                PackageCatalog.Record(target, assigned);
            }
        }
        if (!string.IsNullOrWhiteSpace(assigned))
        {
            // Icon locations use "path,index", and a bare path gets index 0. So C:\Data\a.ico
            // becomes C:\Data\a.ico,0, while C:\Icons\lib.dll,4 stays as it is. When the icon
            // cannot be read, the target keeps the icon it already had.
            target.Icon = ShellService.GetIconFromLocation(assigned.Contains(',') ? assigned : assigned + ",0") ??
                         target.Icon;
        }
        items.Add(target);
    }

    private void ChooseFolder_Click(object sender, RoutedEventArgs e)
    {
        // An empty initial directory lets the dialog choose its own start when the saved folder is
        // gone.
        using var dialog = new Forms.FolderBrowserDialog
        {
            Description = T("Ordner mit Verknüpfungen auswählen", "Choose a folder containing shortcuts"),
            UseDescriptionForTitle = true,
            InitialDirectory = Directory.Exists(_currentFolder) ? _currentFolder : string.Empty,
            ShowNewFolderButton = false
        };
        // Cancel keeps the current list.
        if (dialog.ShowDialog() == Forms.DialogResult.OK)
        {
            LoadFolder(dialog.SelectedPath);
        }
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => LoadFolder(_currentFolder);

    private void IncludeSubfolders_Changed(object sender, RoutedEventArgs e)
    {
        // Before Loaded the first scan has not happened yet, so a checkbox change then does not
        // rescan.
        if (IsLoaded && Directory.Exists(_currentFolder))
        {
            LoadFolder(_currentFolder);
        }
    }

    private void PublicDesktop_Click(object sender, RoutedEventArgs e)
    {
        var folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
        if (Directory.Exists(folder))
        {
            LoadFolder(folder);
        }
        else
        {
            StatusText.Text = T("Der öffentliche Desktop wurde nicht gefunden.",
                                "The public desktop was not found.");
        }
    }

    private void LoadFolder(string folder)
    {
        // A missing folder is ignored, and the current list and folder stay as they were.
        if (!Directory.Exists(folder))
        {
            return;
        }
        _currentFolder = folder;
        FolderPathText.Text = folder;
        // The list is cleared before scanning, so a failed scan leaves it partly filled or empty.
        Shortcuts.Clear();
        try
        {
            var includeSubfolders = IncludeSubfoldersCheckBox.IsChecked == true;
            // Sorting is by file name only, so with subfolders b\App.lnk comes before a\Zip.lnk.
            foreach (var filePath in EnumerateShortcutFilesSafe(folder, includeSubfolders)
                         .OrderBy(Path.GetFileNameWithoutExtension, StringComparer.CurrentCultureIgnoreCase))
            {
                // With subfolders the name keeps the relative path, so equal file names stay
                // distinct: root C:\Links and file C:\Links\Tools\Git.lnk give Tools\Git. The
                // shortcut's assigned icon is preferred, and when there is none the shell icon is
                // used.
                Shortcuts.Add(new ShortcutItem
                {
                    Name = includeSubfolders
                        ? Path.ChangeExtension(Path.GetRelativePath(folder, filePath), null)
                        : Path.GetFileNameWithoutExtension(filePath),
                    Path = filePath,
                    Icon = ShortcutService.GetAssignedIcon(filePath) ??
                           ShortcutService.GetShellIcon(filePath),
                    DropHint = T("Icon hier ablegen", "Drop icon here")
                });
            }
            // Exactly one of the empty message and the list is visible.
            EmptyState.Visibility = Shortcuts.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            ShortcutList.Visibility = Shortcuts.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            UpdateStatus();
        }
        catch (Exception ex)
        {
            ShowError(T("Der Ordner konnte nicht gelesen werden.", "The folder could not be read."), ex);
        }
        // Runs even after a failed scan, so the folder that was tried is stored.
        SaveSettings();
    }

    /// <summary>
    /// Walks folders depth-first with an explicit stack and yields paths lazily. The caller sorts,
    /// so the visit order does not matter.
    /// </summary>
    private static IEnumerable<string> EnumerateShortcutFilesSafe(string root, bool recursive)
    {
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            string[] files;
            // A folder that cannot be listed contributes no files instead of ending the whole
            // walk.
            try { files = Directory.GetFiles(current); }
            catch { files = []; }
            foreach (var file in files)
            {
                // Only .lnk and .url files count, in any letter case.
                if (file.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ||
                    file.EndsWith(".url", StringComparison.OrdinalIgnoreCase))
                {
                    yield return file;
                }
            }
            // Without recursion only the root is read.
            if (!recursive)
            {
                continue;
            }
            string[] directories;
            try { directories = Directory.GetDirectories(current); }
            catch { directories = []; }
            foreach (var directory in directories)
            {
                pending.Push(directory);
            }
        }
    }

    /// <summary>
    /// Accepts only a drop of exactly one file or folder path. Two or more files give null, so
    /// nothing is highlighted or applied.
    /// </summary>
    private static string? DroppedFile(DragEventArgs e) =>
        e.Data.GetDataPresent(DataFormats.FileDrop) &&
        e.Data.GetData(DataFormats.FileDrop) is string[] { Length: 1 } files ? files[0] : null;

    /// <summary>
    /// Requires an existing file with one of the extensions in Images; a folder path fails
    /// File.Exists.
    /// </summary>
    private static bool ValidImage(string? path) =>
        path is not null && File.Exists(path) && Images.Contains(Path.GetExtension(path));

    private void Card_DragEnter(object sender, DragEventArgs e)
    {
        // The border is highlighted only when the drop would be accepted.
        e.Effects = ValidImage(DroppedFile(e)) ? DragDropEffects.Copy : DragDropEffects.None;
        Highlight(sender, e.Effects == DragDropEffects.Copy);
        e.Handled = true;
    }

    private void Card_DragLeave(object sender, DragEventArgs e) => ResetBorder(sender);

    private void Card_DragOver(object sender, DragEventArgs e)
    {
        // Effects must be set on every DragOver as well. Handling the event stops it from bubbling
        // to Window_DragOver, which accepts only folders and would refuse image files.
        e.Effects = ValidImage(DroppedFile(e)) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Card_Drop(object sender, DragEventArgs e)
    {
        // The highlight is cleared first, whether or not the drop is used.
        ResetBorder(sender);
        var source = DroppedFile(e);
        // Only a Border whose DataContext is a ShortcutItem can receive the icon.
        if (!ValidImage(source) || sender is not Border { DataContext: ShortcutItem item })
        {
            return;
        }
        try
        {
            var dir = Path.Combine(AppPaths.DataRoot, "ShortcutIcons");
            Directory.CreateDirectory(dir);
            // The file name is the first 16 hex characters of the SHA-256 of the shortcut path.
            // Dropping again on the same shortcut therefore overwrites its earlier icon, while
            // other shortcuts get their own files.
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(item.Path))).Substring(0, 16);
            var target = Path.Combine(dir, hash + ".ico");
            IcoConverter.CreateIcon(source, target);
            // Applies in-process first and asks for elevation only when access is denied.
            SetShortcutWithElevation(item.Path, target);
            // The shell refresh runs before the card reads its icon back from the new file; if
            // that read gives nothing, the shell icon is shown.
            ShellService.RefreshIcons();
            item.Icon = ShellService.GetIconFromLocation(target + ",0") ?? ShortcutService.GetShellIcon(item.Path);
            StatusText.Text = T($"Icon von „{item.Name}“ wurde ersetzt.",
                                $"The icon for “{item.Name}” was replaced.");
        }
        catch (Exception ex)
        {
            ShowError(T("Das Shortcut-Icon konnte nicht ersetzt werden.",
                        "The shortcut icon could not be replaced."), ex);
        }
    }

    private void Card_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Only a double-click opens the shortcut through the shell, and launch errors are ignored.
        if (e.ClickCount == 2 && sender is Border { DataContext: ShortcutItem item })
        {
            try { Process.Start(new ProcessStartInfo(item.Path) { UseShellExecute = true }); }
            catch { }
        }
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        var path = DroppedFile(e);
        // The window accepts a single dropped folder and lists its shortcuts.
        e.Effects = path is not null && Directory.Exists(path) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        var path = DroppedFile(e);
        if (path is not null && Directory.Exists(path))
        {
            // Switches to the Shortcuts tab so the newly loaded list is visible.
            MainTabs.SelectedItem = ShortcutsTab;
            LoadFolder(path);
        }
    }

    internal void Target_DragEnter(object sender, DragEventArgs e)
    {
        // Same as Card_DragEnter, but Pro targets also need activation.
        e.Effects = LicenseService.IsActivated && ValidImage(DroppedFile(e)) ? DragDropEffects.Copy : DragDropEffects.None;
        Highlight(sender, e.Effects == DragDropEffects.Copy);
        e.Handled = true;
    }

    internal void Target_DragLeave(object sender, DragEventArgs e) => ResetBorder(sender);

    internal void Target_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = LicenseService.IsActivated && ValidImage(DroppedFile(e)) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    internal async void Target_Drop(object sender, DragEventArgs e)
    {
        ResetBorder(sender);
        // Activation is checked again at drop time, because the drag handlers only set the drag
        // effect.
        if (!LicenseService.IsActivated)
        {
            return;
        }
        var source = DroppedFile(e);
        if (!ValidImage(source) || sender is not Border { DataContext: IconTarget target })
        {
            return;
        }
        try
        {
            var dir = Path.Combine(AppPaths.DataRoot, "Icons");
            Directory.CreateDirectory(dir);
            // Icon files are named from the hash of the target Id, in an Icons folder separate
            // from shortcut icons, so each target reuses a single file.
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(target.Id))).Substring(0, 16);
            var icon = Path.Combine(dir, hash + ".ico");
            // The conversion runs on the thread pool, and the await returns to the UI thread for
            // the remaining steps.
            await Task.Run(() => IcoConverter.CreateIcon(source, icon));
            ApplyWithElevation(target, icon, false);
            // Recorded only after applying succeeded, so Add finds the path after the next load.
            PackageCatalog.Record(target, icon);
            target.Icon = ShellService.GetIconFromLocation(icon + ",0");
            StatusText.Text = T($"Icon für „{target.Name}“ gespeichert.",
                                $"Icon for “{target.Name}” saved.");
        }
        catch (Exception ex)
        {
            ShowError(T("Das Icon konnte nicht geändert werden.", "The icon could not be changed."), ex);
        }
    }

    internal void Reset_Click(object sender, RoutedEventArgs e)
    {
        // The sender must be a Button bound to an IconTarget; anything else is ignored.
        if (!LicenseService.IsActivated || sender is not Button { DataContext: IconTarget target })
        {
            return;
        }
        try
        {
            ApplyWithElevation(target, null, true);
            // The catalog entry is removed only after the reset succeeded.
            PackageCatalog.Remove(target.Id);
            StatusText.Text = T($"Windows-Standard für „{target.Name}“ wiederhergestellt.",
                                $"Windows default for “{target.Name}” restored.");
        }
        catch (Exception ex)
        {
            ShowError(T("Der Windows-Standard konnte nicht wiederhergestellt werden.",
                        "The Windows default could not be restored."), ex);
        }
    }

    private async void ResetAll_Click(object sender, RoutedEventArgs e)
    {
        if (!LicenseService.IsActivated)
        {
            return;
        }
        // A target counts as changed when TargetService reports it as managed or PackageCatalog
        // has a record for it. The confirmation shows this count.
        var managed = SystemTargets.Concat(AppTargets).Concat(FileTypeTargets)
            .Where(target => TargetService.IsManaged(target) || PackageCatalog.Contains(target)).ToList();
        if (managed.Count == 0)
        {
            MessageBox.Show(T("Keine von Pro verwalteten Änderungen gefunden.",
                              "No changes managed by Pro were found."), Title);
            return;
        }
        if (MessageBox.Show(T($"{managed.Count} Icons auf Windows-Standard zurücksetzen?",
                             $"Reset {managed.Count} icons to Windows defaults?"),
                Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }
        // Disabled during the run so a second click cannot start an overlapping reset.
        ResetAllButton.IsEnabled = false;
        var failed = 0;
        var elevated = new List<IconTarget>();
        var machineElevated = new List<IconTarget>();
        // Resets run off the UI thread, and each target is tried once.
        await Task.Run(() =>
        {
            foreach (var target in managed)
            {
                // Access denial is sorted by kind instead of being counted as a failure. Denied
                // shortcuts are gathered so one elevated process can reset them together, and
                // denied machine shell icons each get their own elevated run. Any other failure,
                // including denial for other kinds, is only counted.
                try { TargetService.Reset(target); PackageCatalog.Remove(target.Id); }
                catch (Exception ex) when (target.Kind == IconTargetKind.Shortcut && AccessDenied(ex)) { elevated.Add(target); }
                catch (Exception ex) when (target.Kind == IconTargetKind.MachineShellIcon && AccessDenied(ex)) { machineElevated.Add(target); }
                catch { failed++; }
            }
        });
        if (elevated.Count > 0)
        {
            // One elevation covers all gathered shortcuts. If it fails, every one of them counts
            // as failed and stays in the catalog.
            try { ResetShortcutsElevated(elevated); foreach (var target in elevated) PackageCatalog.Remove(target.Id); }
            catch { failed += elevated.Count; }
        }
        foreach (var target in machineElevated)
        {
            try { ApplyWithElevation(target, null, true); PackageCatalog.Remove(target.Id); }
            catch { failed++; }
        }
        // For example, 2 plain failures plus a failed batch of 3 shortcuts report 5 icons.
        StatusText.Text = failed == 0
            ? T("Alle verwalteten Icons wurden zurückgesetzt.", "All managed icons were reset.")
            : T($"{failed} Icons konnten nicht zurückgesetzt werden.",
                $"{failed} icons could not be reset.");
        // Re-enabled whether or not any resets failed.
        ResetAllButton.IsEnabled = true;
    }

    private void UpdateStatus()
    {
        if (StatusText is null)
        {
            return;
        }
        // For example, 12 shortcuts and 40 targets read "12 shortcuts · 40 Pro targets"; before
        // loading, only the shortcut count shows.
        StatusText.Text = _advancedLoaded
            ? T($"{Shortcuts.Count} Shortcuts · {SystemTargets.Count + AppTargets.Count + FileTypeTargets.Count} Pro-Ziele",
                $"{Shortcuts.Count} shortcuts · {SystemTargets.Count + AppTargets.Count + FileTypeTargets.Count} Pro targets")
            : T($"{Shortcuts.Count} Shortcuts · Pro nicht aktiviert", $"{Shortcuts.Count} shortcuts · Pro not activated");
    }

    private static void Highlight(object sender, bool enabled)
    {
        // Only accepted drags are highlighted, in a fixed color that does not follow the theme.
        // Refused drags leave the border as it is.
        if (enabled && sender is Border border)
        {
            border.BorderBrush = new SolidColorBrush(Color.FromRgb(180, 35, 54));
            border.BorderThickness = new Thickness(2);
        }
    }

    private static void ResetBorder(object sender)
    {
        if (sender is Border border)
        {
            // Restores the current theme's brushes from the application resources, along with the
            // 1-pixel thickness.
            border.BorderBrush = Application.Current.Resources["Line"] as Brush;
            border.BorderThickness = new Thickness(1);
            border.Background = Application.Current.Resources["Card"] as Brush;
        }
    }

    private static bool AccessDenied(Exception ex)
    {
        // Treats UnauthorizedAccessException and the listed Win32 and COM error codes as access
        // denial. It follows InnerException recursively, so a wrapper whose inner cause is a
        // denial matches too.
        return ex is UnauthorizedAccessException ||
            ex is System.ComponentModel.Win32Exception { NativeErrorCode: 5 } ||
            ex is COMException { ErrorCode: -2147024891 } ||
            ex.InnerException is not null && AccessDenied(ex.InnerException);
    }

    private static void SetShortcutWithElevation(string shortcut, string icon)
    {
        // On denial this reruns the program elevated with the set-icon command and both paths;
        // other errors propagate to the caller.
        try { ShortcutService.SetIcon(shortcut, icon); }
        catch (Exception ex) when (AccessDenied(ex)) { RunElevated("--set-icon", shortcut, icon); }
    }

    private static void ApplyWithElevation(IconTarget target, string? icon, bool reset)
    {
        // Machine shell icons, folders and all other kinds each take their own path, and only
        // machine shell icons, folders and shortcuts fall back to elevation.
        if (target.Kind == IconTargetKind.MachineShellIcon)
        {
            if (!reset)
            {
                // Before setting, the current machine value is passed to
                // OriginalValueStore.Capture under the target Id. That is the same Id the elevated
                // reset receives.
                OriginalValueStore.Capture(target.Id, TargetService.ReadMachineShellIcon(target.RegistryValueName));
            }
            try
            {
                if (reset) TargetService.Reset(target); else TargetService.Apply(target, icon!);
            }
            catch (Exception ex) when (AccessDenied(ex))
            {
                // The elevated arguments differ by direction: a reset passes the Id and the value
                // name, and a set passes the value name and the icon path.
                RunElevated(reset ? "--reset-machine-shell-icon" : "--set-machine-shell-icon",
                    reset ? target.Id : target.RegistryValueName,
                    reset ? target.RegistryValueName : icon!);
            }
            return;
        }
        if (target.Kind is IconTargetKind.Folder)
        {
            try
            {
                if (reset) TargetService.RemoveFolderIcon(target.Path);
                else TargetService.SetFolderIcon(target.Path, icon!);
                // The refresh runs only after an in-process change; the elevated branch does not
                // call it here.
                ShellService.RefreshIcons();
            }
            catch (Exception ex) when (AccessDenied(ex))
            {
                // For a reset the icon is null, so RunElevated adds only the command and the
                // folder.
                RunElevated(reset ? "--reset-folder-icon" : "--set-folder-icon", target.Path, icon);
            }
            return;
        }
        try
        {
            // For the remaining kinds, elevation applies only to shortcuts; a denied change to any
            // other kind reaches the caller's error handling.
            if (reset) TargetService.Reset(target); else TargetService.Apply(target, icon!);
        }
        catch (Exception ex) when (target.Kind == IconTargetKind.Shortcut && AccessDenied(ex))
        {
            RunElevated(reset ? "--reset-shortcut" : "--set-shortcut-icon", target.Path, icon);
        }
    }

    private static void RunElevated(string command, string path, string? icon)
    {
        // The helper reruns the current executable, so its path must be known.
        var executable = Environment.ProcessPath ?? throw new InvalidOperationException("Application path is unavailable.");
        var start = new ProcessStartInfo
        {
            FileName = executable,
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden
        };
        // When the app is hosted by dotnet.exe, the app's own assembly path must come first, or
        // the host would receive the command instead.
        if (Path.GetFileName(executable).Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase))
        {
            start.ArgumentList.Add(Assembly.GetEntryAssembly()?.Location ?? throw new InvalidOperationException("Application path is unavailable."));
        }
        // Arguments go through ArgumentList, so paths with spaces reach the helper as single
        // arguments without manual quoting.
        start.ArgumentList.Add(command);
        start.ArgumentList.Add(path);
        if (icon != null)
        {
            start.ArgumentList.Add(icon);
        }
        // The runas verb shows the Windows elevation prompt, and this call then blocks until the
        // helper exits.
        using var process = Process.Start(start) ?? throw new InvalidOperationException("Elevation helper could not start.");
        process.WaitForExit();
        // Any non-zero exit code becomes UnauthorizedAccessException, so callers report it like a
        // denied change.
        if (process.ExitCode != 0)
        {
            throw new UnauthorizedAccessException("Windows denied the change.");
        }
    }

    private static void ResetShortcutsElevated(List<IconTarget> targets)
    {
        // A GUID in N format (32 hex digits) keeps each manifest name unique.
        var manifest = Path.Combine(AppPaths.DataRoot, "reset-" + Guid.NewGuid().ToString("N") + ".txt");
        Directory.CreateDirectory(AppPaths.DataRoot);
        // Writes one shortcut path per line. The helper gets only this file's path instead of
        // every shortcut path, so a single prompt covers all of them.
        File.WriteAllLines(manifest, targets.Select(x => x.Path));
        RunElevated("--reset-shortcuts-file", manifest, null);
    }

    private void ShowError(string message, Exception ex)
    {
        // The message stays in the status line after the dialog closes, while the dialog adds the
        // exception text after a blank line.
        StatusText.Text = message;
        MessageBox.Show(message + "\n\n" + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
