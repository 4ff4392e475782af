/*
 * Declares the licensing contracts: device identity, protecting and unprotecting byte data,
 * signature checking, storage of a signed license and of a trust record, a clock, pairing-code
 * generation and an async activation client. Nothing here is implemented.
 */
using Microsoft.Win32;

namespace NortaNo.Windows.Core.Licensing;

public interface IDeviceIdentityProvider
{
    public string GetDeviceId();
}

public interface ILicenseSecretProtector
{
    public byte[] Protect(byte[] data);

    public byte[] Unprotect(byte[] protectedData);
}

public interface ILicenseSignatureVerifier
{
    /// <summary>
    /// Gives only a bool, with no reason for a failure.
    /// </summary>
    public bool Verify(SignedNortaNoLicense license);
}

public interface ILicenseStore
{
    /// <summary>
    /// The result is nullable, so callers must handle null.
    /// </summary>
    public SignedNortaNoLicense? Load();

    public void Save(SignedNortaNoLicense license);

    public void Clear();
}

public interface ILicenseTrustStore
{
    public NortaNoLicenseTrust Load();

    public void Save(NortaNoLicenseTrust trust);

    public void Clear();
}

/// <summary>
/// Callers get the current time through this interface, so another clock can stand in.
/// </summary>
public interface ISystemClock
{
    public DateTimeOffset UtcNow { get; }
}

public enum PairingStatus
{
    Pending,
    Approved,
    Expired,
    Rejected
}

public interface IPairingCodeGenerator
{
    public string GenerateCode();
}

public interface INortaNoActivationClient
{
    public Task<NortaNoLicenseTrust> GetLicenseTrustAsync(CancellationToken cancellationToken);

    public Task<PairingSession> CreatePairingSessionAsync(string deviceId, CancellationToken cancellationToken);

    public Task<PairingPollResult> PollPairingSessionAsync(string pairingCode, string deviceId, CancellationToken cancellationToken);

    /// <summary>
    /// The result may be null, which callers must handle.
    /// </summary>
    public Task<SignedNortaNoLicense?> RefreshLicenseAsync(SignedNortaNoLicense currentLicense, CancellationToken cancellationToken);
}
