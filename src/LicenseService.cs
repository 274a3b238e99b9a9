/*
 * Loads, checks and stores a signed license code that is bound to one machine. A code is two
 * base64url parts joined by a dot: a JSON payload and an ECDSA signature over it, which is checked
 * with SHA-256 against the embedded public key. Validate is the one gate that sets Current. It
 * clears Current first and sets it only when the signature, product and machine id all match. Load
 * tries several file locations in order and copies the first valid code to the main path, while
 * Activate validates a supplied code and saves it there.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace IconChanger2026;

internal static class LicenseService
{
    private const string Product = "IconChanger2026Pro";

    private const string PublicKey = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEpKGRVwGQ2K3+62D1bHzCN6Vi0Eld\nhX4GNreykou2VE8tHdJqyKpPpAZWX7ulrXu3femGMEx662XoRRwOlhprfw==\n-----END PUBLIC KEY-----";

    /// <summary>
    /// Main location: Load checks it first, and both Load and Activate write here.
    /// </summary>
    private static readonly string LicensePath = Path.Combine(AppPaths.LicenseRoot, "license.icplicense");

    /// <summary>
    /// When the environment variable is set, its value replaces the default legacy location.
    /// </summary>
    private static readonly string LegacyLicensePath = Environment.GetEnvironmentVariable("ICONCHANGER_LEGACY_LICENSE_PATH")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Bradavel IT-Beratung", "IconChanger2026Pro", "license.icplicense");

    private static readonly string PortableLicensePath = Path.Combine(AppContext.BaseDirectory, "Data", "License", "license.icplicense");

    private static readonly string AdjacentLicensePath = Path.Combine(AppContext.BaseDirectory, "license.icplicense");

    public static string InstallationId
    {
        get
        {
            string machineId;
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography");
                // A missing key or value falls back to the machine name, as does any registry read
                // error below.
                machineId = key?.GetValue("MachineGuid") as string ?? Environment.MachineName;
            }
            catch
            {
                machineId = Environment.MachineName;
            }

            // Trimming and upper-casing make the id independent of case and spacing; only the
            // first 24 hex characters (12 of the 32 hash bytes) are kept after the fixed prefix.
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes("IconChanger2026Pro|" + machineId.Trim().ToUpperInvariant()));
            return "ICP-" + Convert.ToHexString(hash).Substring(0, 24);
        }
    }

    public static ProLicense? Current { get; private set; }

    public static bool IsActivated => Current is not null;

    public static bool Load()
    {
        // Clearing first means a Load that finds nothing leaves no license from an earlier call.
        Current = null;
        // Distinct drops duplicate paths, for example when the environment variable points at the
        // main path, and keeps the listed order.
        var candidates = new[] { LicensePath, LegacyLicensePath, PortableLicensePath, AdjacentLicensePath }
            .Distinct(StringComparer.OrdinalIgnoreCase);

        foreach (var path in candidates)
        {
            // Any exception for one path skips that path and moves on to the next candidate.
            try
            {
                if (!File.Exists(path))
                {
                    continue;
                }

                var code = File.ReadAllText(path, Encoding.UTF8).Trim();
                // A successful Validate has already set Current, so the loop can return straight
                // after it.
                if (!Validate(code, out _))
                {
                    continue;
                }

                // Copying a license found elsewhere to the main path lets later Loads find it
                // first, and a failed copy is ignored because the license is already active.
                if (!path.Equals(LicensePath, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(LicensePath)!);
                        File.WriteAllText(LicensePath, code, Encoding.UTF8);
                    }
                    catch
                    {
                    }
                }

                return true;
            }
            catch
            {
            }
        }

        Current = null;
        return false;
    }

    /// <summary>
    /// On any failure this returns false and puts the exception message in error; on success error
    /// is empty.
    /// </summary>
    public static bool Validate(string code, out string error)
    {
        Current = null;
        try
        {
            // Exactly one dot is allowed, so "a.b.c" splits into three parts and is rejected.
            var parts = code.Trim().Split('.', StringSplitOptions.None);
            if (parts.Length != 2)
            {
                throw new InvalidDataException("Der Freischaltcode hat ein ungültiges Format.");
            }

            var payload = FromBase64Url(parts[0]);
            var signature = FromBase64Url(parts[1]);

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(PublicKey);
            // The signature is checked over the raw payload bytes before any JSON is parsed.
            if (!ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256))
            {
                throw new CryptographicException("Die digitale Signatur ist ungültig.");
            }

            var license = JsonSerializer.Deserialize<ProLicense>(payload);
            if (license is null)
            {
                throw new InvalidDataException("Die Lizenzdaten sind unvollständig.");
            }

            if (!string.Equals(license.Product, Product, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Die Lizenz gehört nicht zu IconChanger 2026 Pro.");
            }

            // Matching ignores case, so a lower-case hex MachineId in the payload still matches
            // the upper-case InstallationId.
            if (!string.Equals(license.MachineId, InstallationId, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Die Lizenz wurde für einen anderen Computer ausgestellt.");
            }

            Current = license;
            error = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    public static bool Activate(string code, out string error)
    {
        if (!Validate(code, out error))
        {
            return false;
        }

        // This line runs only after a successful validation, so an invalid code never overwrites
        // the stored license.
        Directory.CreateDirectory(Path.GetDirectoryName(LicensePath)!);
        File.WriteAllText(LicensePath, code.Trim(), Encoding.UTF8);
        return true;
    }

    /// <summary>
    /// Returns the trimmed text in the same way Load reads codes, so the result can be passed
    /// straight to Activate.
    /// </summary>
    public static string ReadLicenseFile(string path)
    {
        return File.ReadAllText(path, Encoding.UTF8).Trim();
    }

    private static byte[] FromBase64Url(string value)
    {
        // Maps the URL-safe alphabet back to standard base64.
        value = value.Replace('-', '+').Replace('_', '/');
        // Restores the stripped padding: a 10-character value gets (4 - 2) % 4 = 2 '=' signs, and
        // a length that is a multiple of 4 gets none.
        value += new string('=', (4 - value.Length % 4) % 4);
        return Convert.FromBase64String(value);
    }
}
