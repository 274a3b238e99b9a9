/*
 * Checks LicenseService and LicenseRequestService against the temporary folders that TestRoot sets
 * up. Wrong activation codes and a malformed stored license must leave the service unactivated. A
 * license request yields a JSON request file and a mail draft that carries it. LicenseFile is
 * where an activated license would be stored, so its absence shows that nothing was saved.
 */
using System.IO;
using System.Net.Mail;
using System.Text;
using System.Text.Json;
using Xunit;

namespace IconChanger2026.Tests;

public class LicenseTests
{
    static readonly string LicenseFile = Path.Combine(AppPaths.LicenseRoot, "license.icplicense");

    /// <summary>
    /// Both an empty code and a dotted two-part code that is not a valid license must be refused
    /// with a message.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("eyJQcm9kdWN0IjoiSWNvbkNoYW5nZXIyMDI2UHJvIn0.c2lnbmF0dXJl")]
    public void ActivateRefusesWrongCodeAndStoresNothing(string code)
    {
        Assert.False(LicenseService.Activate(code, out var error));

        Assert.NotEmpty(error);
        Assert.False(LicenseService.IsActivated);
        Assert.False(File.Exists(LicenseFile));
    }

    [Fact]
    public void LoadRefusesStoredFileThatIsNoValidLicense()
    {
        Directory.CreateDirectory(AppPaths.LicenseRoot);
        // The stored text has the dotted shape but is not a license, so Load returns false and the
        // file is deleted afterwards.
        File.WriteAllText(LicenseFile, "not.alicense");
        try
        {
            Assert.False(LicenseService.Load());
            Assert.False(LicenseService.IsActivated);
        }
        finally { File.Delete(LicenseFile); }
    }

    [Fact]
    public void RequestWritesRequestFileAndDraftWithIt()
    {
        var folder = TestRoot.NewFolder();

        // The name contains CR LF, and the request file replaces each of the two characters with a
        // space.
        var (requestFile, draftFile) = LicenseRequestService.Create("Erika Muster\r\nGmbH", "erika@example.org", english: true, openDraft: false, outputFolder: folder);

        using var request = JsonDocument.Parse(File.ReadAllText(requestFile));
        Assert.Equal(LicenseService.InstallationId, request.RootElement.GetProperty("MachineId").GetString());
        Assert.Equal("Erika Muster  GmbH", request.RootElement.GetProperty("CustomerName").GetString());
        Assert.Equal("en", request.RootElement.GetProperty("Language").GetString());
        var draft = File.ReadAllText(draftFile);
        Assert.Contains("From: erika@example.org\r\n", draft);
        Assert.Contains("X-Unsent: 1", draft);
        // The draft must carry the request file's bytes as Base64 with line breaks, in the same
        // layout that Convert produces.
        Assert.Contains(Convert.ToBase64String(File.ReadAllBytes(requestFile), Base64FormattingOptions.InsertLineBreaks), draft);
    }

    [Fact]
    public void RequestWithBadAddressWritesNothing()
    {
        var folder = Path.Combine(TestRoot.NewFolder(), "request");

        // The address is rejected with a FormatException or a subtype of it before the output
        // folder is created.
        Assert.ThrowsAny<FormatException>(() => LicenseRequestService.Create("Erika", "no address", false, false, folder));

        Assert.False(Directory.Exists(folder));
    }
}
