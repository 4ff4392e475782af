/*
 * Holds the trust data for the license public key and the validation result, and validates a saved
 * signed license. The checks run in a fixed order: signature, JSON parse, schema version, device
 * match, then expiry. Validation returns at the first check that fails. The signature is checked
 * before parsing, so JSON that has not been verified is never deserialized. Results for a wrong
 * device or an expired license still carry the parsed license, while earlier failures carry none.
 * Only the Activated result allows access.
 */
using System.Text.Json;

namespace NortaNo.Windows.Core.Licensing;

public sealed record NortaNoLicenseTrust(
    string PublicKeyPem,
    string KeyId,
    string Algorithm);

public sealed record NortaNoLicenseValidationResult(
    NortaNoLicenseState State,
    NortaNoLicense? License,
    string Message,
    bool IsAccessAllowed)
{
    /// <summary>
    /// One shared instance, returned whenever no license is present.
    /// </summary>
    public static NortaNoLicenseValidationResult Unlicensed { get; } =
        new(NortaNoLicenseState.Unlicensed, null, "NortaNo Windows is not activated.", false);
}

public sealed class NortaNoLicenseValidator
{
    public NortaNoLicenseValidator(
        ILicenseSignatureVerifier signatureVerifier,
        IDeviceIdentityProvider deviceIdentityProvider,
        ISystemClock? clock = null)
    {
        _signatureVerifier = signatureVerifier;
        _deviceIdentityProvider = deviceIdentityProvider;
        // Without an injected clock, SystemClock.Instance supplies the current time.
        _clock = clock ?? SystemClock.Instance;
    }

    public NortaNoLicenseValidationResult Validate(SignedNortaNoLicense? signedLicense)
    {
        if (signedLicense is null)
        {
            return NortaNoLicenseValidationResult.Unlicensed;
        }

        if (!_signatureVerifier.Verify(signedLicense))
        {
            return new NortaNoLicenseValidationResult(
                NortaNoLicenseState.Unlicensed,
                null,
                "The saved NortaNo Windows license could not be verified.",
                false);
        }

        NortaNoLicense? license;
        try
        {
            license = JsonSerializer.Deserialize<NortaNoLicense>(
                signedLicense.PayloadJson,
                NortaNoLicenseJson.Options);
        }
        catch (JsonException)
        {
            return new NortaNoLicenseValidationResult(
                NortaNoLicenseState.Unlicensed,
                null,
                "The saved NortaNo Windows license is unreadable.",
                false);
        }

        // Only schema version 1 is accepted; a payload that parses to null, such as the literal
        // null, is rejected too.
        if (license is null || license.SchemaVersion != 1)
        {
            return new NortaNoLicenseValidationResult(
                NortaNoLicenseState.Unlicensed,
                null,
                "The saved NortaNo Windows license is not supported.",
                false);
        }

        var deviceId = _deviceIdentityProvider.GetDeviceId();
        // The comparison is ordinal, so device ids that differ only in letter case do not match.
        if (!string.Equals(license.DeviceId, deviceId, StringComparison.Ordinal))
        {
            return new NortaNoLicenseValidationResult(
                NortaNoLicenseState.InvalidDevice,
                license,
                "This NortaNo Windows license belongs to another device.",
                false);
        }

        // The expiry boundary is exclusive: a license whose ExpiresAt equals the current instant
        // already counts as expired.
        if (license.ExpiresAt <= _clock.UtcNow)
        {
            return new NortaNoLicenseValidationResult(
                NortaNoLicenseState.Expired,
                license,
                "The NortaNo Windows license has expired.",
                false);
        }

        return new NortaNoLicenseValidationResult(
            NortaNoLicenseState.Activated,
            license,
            $"NortaNo Windows is activated until {license.ExpiresAt:yyyy-MM-dd}.",
            true);
    }

    private ILicenseSignatureVerifier _signatureVerifier;

    private IDeviceIdentityProvider _deviceIdentityProvider;

    private readonly ISystemClock _clock;
}
