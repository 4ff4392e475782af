/*
 * Persists license and trust data, verifies RS256 license signatures, creates pairing codes and
 * derives a stable device id. StoredRsaLicenseSignatureVerifier reads the trust record from an
 * ILicenseTrustStore, checks its algorithm and key id, then hands the public key to
 * RsaLicenseSignatureVerifier, which does the cryptographic check. Both file stores return null
 * rather than throwing when the file is absent or cannot be read or decoded. The device id is a
 * SHA-256 hash of machine, user and app identifiers.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace NortaNo.Windows.Core.Licensing;


public sealed record PairingSession(
    string PairingCode,
    string DeviceId,
    DateTimeOffset ExpiresAt,
    Uri VerificationUri);

public sealed class PlainFileLicenseTrustStore(string path) : ILicenseTrustStore
{
    public NortaNoLicenseTrust? Load()
    {
        if (!File.Exists(path))
            return null;

        try
        {
            // IO, access and JSON errors all yield null, the same as a missing file, so callers
            // cannot tell a corrupt file from an absent one.
            return JsonSerializer.Deserialize<NortaNoLicenseTrust>(File.ReadAllText(path), NortaNoLicenseJson.Options);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public void Save(NortaNoLicenseTrust trust)
    {
        // The parent directory is created first so the write does not fail on a new profile; "."
        // stands in when the directory name is null.
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
        File.WriteAllText(path, JsonSerializer.Serialize(trust, NortaNoLicenseJson.Options));
    }

    public void Clear()
    {
        if (File.Exists(path))
            File.Delete(path);
    }
}

public sealed class ProtectedFileLicenseStore(string path, ILicenseSecretProtector protector) : ILicenseStore
{
    public SignedNortaNoLicense? Load()
    {
        if (!File.Exists(path))
            return null;

        try
        {
            var protectedBytes = File.ReadAllBytes(path);
            // The protector must undo exactly what Save applied; a failure here surfaces as
            // CryptographicException and is caught below.
            var json = Encoding.UTF8.GetString(protector.Unprotect(protectedBytes));
            return JsonSerializer.Deserialize<SignedNortaNoLicense>(json, NortaNoLicenseJson.Options);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            return null;
        }
    }

    public void Save(SignedNortaNoLicense license)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
        var json = JsonSerializer.Serialize(license, NortaNoLicenseJson.Options);
        // This is Load in reverse: serialize, encode as UTF-8, protect, then write the raw bytes.
        var protectedBytes = protector.Protect(Encoding.UTF8.GetBytes(json));
        File.WriteAllBytes(path, protectedBytes);
    }

    public void Clear()
    {
        if (File.Exists(path))
            File.Delete(path);
    }
}

public sealed class RsaLicenseSignatureVerifier(string publicKeyPem, string expectedKeyId) : ILicenseSignatureVerifier
{
    public bool Verify(SignedNortaNoLicense license)
    {
        // The cheap ordinal string checks run before any cryptography, so a wrong algorithm or key
        // id is rejected without parsing the key.
        if (!string.Equals(license.Algorithm, "RS256", StringComparison.Ordinal) ||
            !string.Equals(license.KeyId, expectedKeyId, StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(license.PayloadJson) ||
            string.IsNullOrWhiteSpace(license.Signature))
            return false;

        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem);
            var payloadBytes = Encoding.UTF8.GetBytes(license.PayloadJson);
            // A malformed Base64 signature throws FormatException and a bad PEM throws
            // ArgumentException or CryptographicException, so each of these ends as false.
            var signatureBytes = Convert.FromBase64String(license.Signature);
            // The signature covers the exact UTF-8 bytes of PayloadJson, so any reformatting of
            // that JSON, even whitespace, fails verification.
            return rsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception exception) when (exception is ArgumentException or CryptographicException or FormatException)
        {
            return false;
        }
    }
}

public sealed class SecurePairingCodeGenerator : IPairingCodeGenerator
{
    public string GenerateCode()
    {
        // The upper bound is exclusive, giving 0 to 999999; for example 42017 formats as
        // "042-017".
        var number = RandomNumberGenerator.GetInt32(0, 1_000_000);
        return $"{number / 1000:000}-{number % 1000:000}";
    }
}


public sealed record SignedNortaNoLicense(
    string PayloadJson,
    string Signature,
    string Algorithm,
    string KeyId);

public sealed class StoredRsaLicenseSignatureVerifier(ILicenseTrustStore trustStore) : ILicenseSignatureVerifier
{
    public bool Verify(SignedNortaNoLicense license)
    {
        var trust = trustStore.Load();
        // Trust is reloaded on each call, so a replaced or cleared trust record takes effect on
        // the next verification; with no record, every license is rejected.
        if (trust is null ||
            !string.Equals(trust.Algorithm, "RS256", StringComparison.Ordinal) ||
            !string.Equals(license.KeyId, trust.KeyId, StringComparison.Ordinal))
            return false;

        // The trust's own key id is passed as the expected id, so the inner verifier repeats the
        // key id match.
        return new RsaLicenseSignatureVerifier(trust.PublicKeyPem, trust.KeyId).Verify(license);
    }
}

public sealed class SystemClock : ISystemClock
{
    public static SystemClock Instance { get; } = new();

    private SystemClock()
    {
    }

    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}

public sealed class UnavailableLicenseSignatureVerifier : ILicenseSignatureVerifier
{
    public static UnavailableLicenseSignatureVerifier Instance { get; } = new();

    private UnavailableLicenseSignatureVerifier()
    {
    }

    /// <summary>
    /// Every license is rejected, whatever its contents.
    /// </summary>
    public bool Verify(SignedNortaNoLicense license) => false;
}


public sealed class WindowsDeviceIdentityProvider : IDeviceIdentityProvider
{
    public string GetDeviceId()
    {
        var values = new[]
        {
            ReadMachineGuid(),
            ReadUserSid() ?? Environment.UserName,
            "NortaNoWindows"
        };
        // Blank parts are dropped before joining with "|"; for example, guid, SID and the constant
        // give "guid|sid|NortaNoWindows".
        var joined = string.Join("|", values.Where(part => !string.IsNullOrWhiteSpace(part)));
        // SHA-256 yields 32 bytes, so the id is 64 lowercase hex characters, and the same inputs
        // give the same id on every run.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(joined))).ToLowerInvariant();
    }

    /// <summary>
    /// Null where the platform cannot give the user's SID, so the user name stands in for it.
    /// </summary>
    private static string? ReadUserSid()
    {
        try
        {
            return System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value;
        }
        catch (NotImplementedException)
        {
            return null;
        }
    }

    private static string ReadMachineGuid()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        // Falls back to the machine name when the registry key or its MachineGuid value is
        // missing.
        return key?.GetValue("MachineGuid")?.ToString() ?? Environment.MachineName;
    }
}
