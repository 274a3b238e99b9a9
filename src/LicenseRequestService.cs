/*
 * Builds a license request for the Pro edition. The customer's name and email are cleaned and
 * checked, then a JSON request file is written to a per-request folder. An .eml draft with that
 * file attached is written beside it and opened. LicenseRequestService.Create does this work, and
 * LicenseRequestWindow collects the input, calls it, and shows any exception's message in its
 * status text.
 */
using System.IO;
using System.Net.Mail;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace IconChanger2026;

internal sealed record LicenseRequest(
    int FormatVersion,
    string Product,
    string Edition,
    string RequestId,
    string MachineId,
    DateTime CreatedUtc,
    string CustomerName,
    string CustomerEmail,
    string Language,
    string AppVersion);

internal sealed record LicenseRequestSettings(string RecipientEmail);

internal static class LicenseRequestService
{
    private const string Product = "IconChanger2026Pro";
    private const string Edition = "Pro";
    private const string Extension = ".icprequest";
    private const string DefaultRecipient = "lizenz@bradavel-it.example";

    public static (string RequestFile, string DraftFile) Create(
        string customerName,
        string customerEmail,
        bool english,
        bool openDraft = true,
        string? outputFolder = null)
    {
        customerName = Clean(customerName);
        customerEmail = Clean(customerEmail);
        // Constructing a MailAddress and discarding it checks the format; a bad address throws
        // before any file is written.
        _ = new MailAddress(customerEmail);

        // The recipient comes from an optional settings file next to the executable, or else the
        // built-in address, and is checked the same way.
        var recipient = LoadRecipient();
        _ = new MailAddress(recipient);

        // Format "D" gives 36 characters with hyphens, and file names use the first eight, e.g.
        // "3f2a9c1e-..." gives "3f2a9c1e".
        var requestId = Guid.NewGuid().ToString("D");
        var request = new LicenseRequest(
            1,
            Product,
            Edition,
            requestId,
            LicenseService.InstallationId,
            DateTime.UtcNow,
            customerName,
            customerEmail,
            english ? "en" : "de",
            DisplayVersion());

        // Without an outputFolder, each request gets its own folder named by its id, so repeated
        // requests do not overwrite one another.
        var folder = outputFolder ?? Path.Combine(
            AppPaths.LicenseRoot,
            "LicenseRequests",
            requestId);
        Directory.CreateDirectory(folder);

        var requestFile = Path.Combine(
            folder,
            $"IconChanger-{Edition}-{request.MachineId}-{requestId[..8]}{Extension}");

        File.WriteAllText(
            requestFile,
            JsonSerializer.Serialize(request, new JsonSerializerOptions { WriteIndented = true }),
            new UTF8Encoding(false));

        var draftFile = Path.Combine(folder, $"IconChanger-{Edition}-Lizenzanfrage-{requestId[..8]}.eml");

        var subject = $"IconChanger 2026 Pro – Lizenzanfrage – {request.MachineId}";

        var body = english
            ? "Dear Bradavel IT-Beratung,\r\n\r\n" +
              $"I would like to request a license for IconChanger 2026 {Edition}.\r\n\r\n" +
              $"Customer: {customerName}\r\n" +
              $"Email: {customerEmail}\r\n" +
              $"Installation ID: {request.MachineId}\r\n" +
              $"Request ID: {requestId}\r\n\r\n" +
              "The machine-readable request file is attached.\r\n"
            : "Guten Tag,\r\n\r\n" +
              $"ich möchte eine Lizenz für IconChanger 2026 {Edition} anfordern.\r\n\r\n" +
              $"Kunde: {customerName}\r\n" +
              $"E-Mail: {customerEmail}\r\n" +
              $"Installations-ID: {request.MachineId}\r\n" +
              $"Vorgangs-ID: {requestId}\r\n\r\n" +
              "Die maschinenlesbare Anforderungsdatei befindet sich im Anhang.\r\n";

        // WriteDraft reads requestFile back to attach it, so this call must come after the file is
        // written above.
        WriteDraft(draftFile, recipient, customerEmail, subject, body, requestFile, "application/json");

        if (openDraft)
            OpenDraft(draftFile);

        return (requestFile, draftFile);
    }

    private static string LoadRecipient()
    {
        try
        {
            var settingsFile = Path.Combine(AppContext.BaseDirectory, "license-request-settings.json");
            if (File.Exists(settingsFile))
            {
                // A missing file, a null result or a null RecipientEmail falls back to the
                // default, and any read or parse exception is swallowed below with the same
                // outcome.
                return JsonSerializer.Deserialize<LicenseRequestSettings>(File.ReadAllText(settingsFile))?
                    .RecipientEmail?.Trim() ?? DefaultRecipient;
            }
        }
        catch { }

        return DefaultRecipient;
    }

    private static void WriteDraft(
        string path,
        string to,
        string from,
        string subject,
        string body,
        string attachment,
        string contentType)
    {
        // Base64 never contains hyphens, so a boundary made of dashes and a random 32-digit GUID
        // cannot occur inside either encoded part.
        var boundary = "----IconChanger-" + Guid.NewGuid().ToString("N");
        var filename = Path.GetFileName(attachment);

        // Base64 with line breaks every 76 characters keeps MIME lines short and carries non-ASCII
        // text such as umlauts unchanged.
        var encodedBody = Convert.ToBase64String(Encoding.UTF8.GetBytes(body), Base64FormattingOptions.InsertLineBreaks);
        var encodedAttachment = Convert.ToBase64String(File.ReadAllBytes(attachment), Base64FormattingOptions.InsertLineBreaks);

        // X-Unsent: 1 asks mail clients that honor it to open the file as an editable, unsent
        // message. The Date uses the RFC 1123 "R" format.
        var draft =
            $"To: {Header(to)}\r\n" +
            $"From: {Header(from)}\r\n" +
            $"Subject: {Header(subject)}\r\n" +
            $"Date: {DateTimeOffset.Now:R}\r\n" +
            "X-Unsent: 1\r\n" +
            "MIME-Version: 1.0\r\n" +
            $"Content-Type: multipart/mixed; boundary=\"{boundary}\"\r\n" +
            "\r\n" +
            $"--{boundary}\r\n" +
            "Content-Type: text/plain; charset=utf-8\r\n" +
            "Content-Transfer-Encoding: base64\r\n" +
            "\r\n" +
            $"{encodedBody}\r\n" +
            $"--{boundary}\r\n" +
            $"Content-Type: {contentType}; name=\"{filename}\"\r\n" +
            $"Content-Disposition: attachment; filename=\"{filename}\"\r\n" +
            "Content-Transfer-Encoding: base64\r\n" +
            "\r\n" +
            $"{encodedAttachment}\r\n" +
            $"--{boundary}--\r\n";

        File.WriteAllText(path, draft, new UTF8Encoding(false));
    }

    private static void OpenDraft(string draft)
    {
        try
        {
            // Shell execution opens the .eml with its associated program. If that fails, Explorer
            // opens with the file selected; an exception from that fallback is not caught here.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(draft) { UseShellExecute = true });
        }
        catch
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "explorer.exe",
                $"/select,\"{draft}\"")
            {
                UseShellExecute = true
            });
        }
    }

    private static string DisplayVersion()
    {
        // A missing assembly version becomes 1.0, and Build is -1 when undefined, so Math.Max
        // turns 1.0 into "1.0.0".
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0);
        return $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
    }

    /// <summary>
    /// Trims, then turns line breaks into spaces, e.g. a name typed as "Ann" and "Lee" on two lines
    /// becomes "Ann  Lee" with two spaces.
    /// </summary>
    private static string Clean(string value) =>
        value.Trim().Replace("\r", " ").Replace("\n", " ");

    /// <summary>
    /// Header values pass through Clean so none can end its header line and start another.
    /// </summary>
    private static string Header(string value) =>
        Clean(value);
}

public partial class LicenseRequestWindow : Window
{
    /// <summary>
    /// Kept for Create_Click, which passes the language choice to the request and its messages.
    /// </summary>
    private readonly bool _english;

    public LicenseRequestWindow(bool english)
    {
        InitializeComponent();
        _english = english;

        // Only the English branch sets these texts; otherwise the ones from InitializeComponent
        // stay.
        if (english)
        {
            Title = "Request Pro license";
            TitleText.Text = "Prepare license request";
            InfoText.Text = "The app creates an email with the request file attached. Review it and send it using your default mail program.";
            NameLabel.Text = "Name / company";
            EmailLabel.Text = "Email address";
            CancelButton.Content = "Cancel";
            CreateButton.Content = "Prepare email";
        }

        CancelButton.ToolTip = english
            ? "Close without creating a request."
            : "Fenster schließen, ohne eine Anfrage zu erstellen.";

        CreateButton.ToolTip = english
            ? "Create the request file and prepared email."
            : "Anforderungsdatei und vorbereitete E-Mail erstellen.";
    }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var (requestFile, _) = LicenseRequestService.Create(
                CustomerNameBox.Text,
                CustomerEmailBox.Text,
                _english);

            MessageBox.Show(
                _english
                    ? "The email draft was created.\n\nRequest file:\n" + requestFile
                    : "Der E-Mail-Entwurf wurde erstellt.\n\nAnforderungsdatei:\n" + requestFile,
                Title,
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // Setting DialogResult closes the dialog. On any exception, such as an invalid email
            // format, the window stays open with the message in StatusText.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }
}
