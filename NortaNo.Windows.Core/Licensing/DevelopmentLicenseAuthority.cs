/*
 * Signs and verifies licenses with an RSA key stored at a file path and encrypted by the injected
 * protector. Sign and Verify both get the key through LoadOrCreateKey. That method creates and
 * saves a new 2048-bit key when the file is missing or cannot be decrypted or imported, and every
 * license signed with the earlier key then stops verifying. Signatures use SHA-256 with PKCS#1
 * v1.5 padding over the payload's UTF-8 bytes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NortaNo.Windows.Core.Licensing;

public sealed class DevelopmentLicenseAuthority : ILicenseSignatureVerifier
{
    public const string Algorithm = "RS256";
    public const string KeyId = "nortano-windows-local-development";

    public DevelopmentLicenseAuthority(string privateKeyPath, ILicenseSecretProtector protector)
    {
        _privateKeyPath = privateKeyPath;
        _protector = protector;
    }

    public SignedNortaNoLicense Sign(NortaNoLicense license)
    {
        using var rsa = LoadOrCreateKey();
        // This exact serialized text is signed and also stored as PayloadJson, so Verify checks
        // the same bytes; reformatting the JSON later breaks the signature.
        var payloadJson = JsonSerializer.Serialize(license, NortaNoLicenseJson.Options);
        var payloadBytes = Encoding.UTF8.GetBytes(payloadJson);
        var signature = rsa.SignData(payloadBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return new SignedNortaNoLicense(payloadJson, Convert.ToBase64String(signature), Algorithm, KeyId);
    }

    public bool Verify(SignedNortaNoLicense license)
    {
        // These checks reject other algorithms or key ids, and blank fields, before any key file
        // is read or created.
        if (!string.Equals(license.Algorithm, Algorithm, StringComparison.Ordinal)
            || !string.Equals(license.KeyId, KeyId, StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(license.PayloadJson)
            || string.IsNullOrWhiteSpace(license.Signature))
        {
            return false;
        }

        try
        {
            using var rsa = LoadOrCreateKey();
            return rsa.VerifyData(
                Encoding.UTF8.GetBytes(license.PayloadJson),
                Convert.FromBase64String(license.Signature),
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);
        }
        catch (Exception exception) when (
            exception is CryptographicException
            or FormatException
            or IOException
            or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private RSA LoadOrCreateKey()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_privateKeyPath) ?? ".");

        if (File.Exists(_privateKeyPath))
        {
            try
            {
                var protectedKey = File.ReadAllBytes(_privateKeyPath);
                var privateKey = _protector.Unprotect(protectedKey);
                var importedRsa = RSA.Create();
                importedRsa.ImportPkcs8PrivateKey(privateKey, out _);
                return importedRsa;
            }
            catch (Exception exception) when (
                exception is CryptographicException
                or IOException
                or UnauthorizedAccessException)
            {
                // Removing the unreadable file lets the code below write a fresh key in its place.
                File.Delete(_privateKeyPath);
            }
        }

        var rsa = RSA.Create(2048);
        var key = rsa.ExportPkcs8PrivateKey();
        File.WriteAllBytes(_privateKeyPath, _protector.Protect(key));
        return rsa;
    }

    private string _privateKeyPath;

    private ILicenseSecretProtector _protector;
}
