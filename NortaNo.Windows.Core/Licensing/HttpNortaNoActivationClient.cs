/*
 * Calls the NortaNo licensing service over HTTP to fetch the license public key, start a device
 * pairing session, poll that session and refresh a saved license. Every call throws
 * HttpRequestException on a non-success status. All paths are relative, so the injected HttpClient
 * needs a BaseAddress. Request and response bodies use the shared license JSON options.
 */
using System.Net.Http.Json;
using System.Reflection;

namespace NortaNo.Windows.Core.Licensing;

public sealed class HttpNortaNoActivationClient : INortaNoActivationClient
{
    public HttpNortaNoActivationClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<NortaNoLicenseTrust> GetLicenseTrustAsync(CancellationToken cancellationToken)
    {
        var response = await _httpClient.GetAsync(
            "api/blw/licenses/public-key",
            cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // A JSON null body counts as a failure here, unlike in the poll call.
        return await response.Content.ReadFromJsonAsync<NortaNoLicenseTrust>(
            NortaNoLicenseJson.Options,
            cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("NortaNo returned an empty license public key.");
    }

    public async Task<PairingSession> CreatePairingSessionAsync(string deviceId, CancellationToken cancellationToken)
    {
        var response = await _httpClient.PostAsJsonAsync(
            "api/blw/pairing-sessions",
            new CreatePairingSessionRequest(deviceId, ThisAssemblyVersion()),
            NortaNoLicenseJson.Options,
            cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<PairingSession>(
            NortaNoLicenseJson.Options,
            cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("NortaNo returned an empty pairing session.");
    }

    public async Task<PairingPollResult> PollPairingSessionAsync(
        string pairingCode,
        string deviceId,
        CancellationToken cancellationToken)
    {
        // Both values are escaped, so a code or id containing characters such as '/' or '&' cannot
        // change the path or query.
        var response = await _httpClient.GetAsync(
            $"api/blw/pairing-sessions/{Uri.EscapeDataString(pairingCode)}?deviceId={Uri.EscapeDataString(deviceId)}",
            cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<PairingPollResult>(
            NortaNoLicenseJson.Options,
            cancellationToken).ConfigureAwait(false)
            ?? new PairingPollResult(PairingStatus.Pending, null, "Waiting for approval.");
    }

    public async Task<SignedNortaNoLicense?> RefreshLicenseAsync(
        SignedNortaNoLicense currentLicense,
        CancellationToken cancellationToken)
    {
        var response = await _httpClient.PostAsJsonAsync(
            "api/blw/licenses/refresh",
            currentLicense,
            NortaNoLicenseJson.Options,
            cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // A JSON null body comes back as null, which the nullable return passes straight to the
        // caller.
        return await response.Content.ReadFromJsonAsync<SignedNortaNoLicense>(
            NortaNoLicenseJson.Options,
            cancellationToken).ConfigureAwait(false);
    }

    private static string ThisAssemblyVersion()
    {
        var assembly = typeof(HttpNortaNoActivationClient).Assembly;
        // Prefers the informational version, then the assembly version, and falls back to "0.0.0"
        // when neither is present.
        return assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString()
            ?? "0.0.0";
    }

    private HttpClient _httpClient;

    private sealed record CreatePairingSessionRequest(string DeviceId, string AppVersion);
}
