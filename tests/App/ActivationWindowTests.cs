/*
 * Drives ActivationWindow against StandInServer through HttpNortaNoActivationClient, with trust,
 * key and licence files in a fresh temporary folder. The constructor joins the licence manager as
 * the program does, and each test builds its window through the Window factory, then pumps
 * messages until the window's task ends and reads the window's labels. Pairing, refreshing and an
 * unreachable server are covered.
 */
using NortaNo.Windows.App;
using NortaNo.Windows.Core.Licensing;
using Xunit;

namespace NortaNo.Windows.Tests.App;

/// <summary>
/// The activation window over HttpNortaNoActivationClient, against the NortaNo server stand-in.
/// </summary>
public sealed class ActivationWindowTests : IDisposable
{
    /// <summary>
    /// A new GUID per test keeps the trust, key and licence files of separate tests apart; Dispose
    /// deletes the folder.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "nortano-activation-" + Guid.NewGuid().ToString("N"));
    private readonly StandInServer server = new();
    private readonly PlainFileLicenseTrustStore trustStore;
    private readonly DevelopmentLicenseAuthority authority;
    private readonly ProtectedFileLicenseStore licenseStore;
    private readonly NortaNoLicenseManager licenseManager;

    public ActivationWindowTests()
    {
        // Continuations awaited inside the window post back to this thread, so the tests must pump
        // messages for the tasks to finish.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        trustStore = new PlainFileLicenseTrustStore(Path.Combine(folder, "trust.json"));
        authority = new DevelopmentLicenseAuthority(Path.Combine(folder, "dev.key"), new DpapiLicenseSecretProtector());
        licenseStore = new ProtectedFileLicenseStore(Path.Combine(folder, "license.bin"), new DpapiLicenseSecretProtector());
        licenseManager = new NortaNoLicenseManager(
            licenseStore,
            new NortaNoLicenseValidator(LicenseVerifiers.Create(trustStore, authority, DevelopmentLicensing.IsEnabled), new WindowsDeviceIdentityProvider()));
    }

    public void Dispose()
    {
        server.Dispose();
        if (Directory.Exists(folder))
            Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public void PairingShowsTheCodeAndEndsUnapproved()
    {
        using var window = Window(server.Address);
        var pairing = window.PairAsync();
        // Texts gives the labels as status, pairing code and address, so index 1 is the code
        // label.
        StandInDesktop.Pump(() => Texts(window)[1].StartsWith("Pairing code: ", StringComparison.Ordinal));
        Assert.Matches(@"^Pairing code: \d{3}-\d{3}$", Texts(window)[1]);
        Assert.StartsWith($"Approve this device at {server.Address}pair/", Texts(window)[2]);
        // Pairing leaves the public key in the trust store before any approval.
        Assert.Contains("BEGIN PUBLIC KEY", trustStore.Load()!.PublicKeyPem);

        // Waits up to 20000 milliseconds for the code to expire; no licence may be saved then.
        StandInDesktop.Pump(() => pairing.IsCompleted, 20000);
        Assert.Equal("The pairing code expired without approval.", Texts(window)[0]);
        Assert.Equal(NortaNoLicenseState.Unlicensed, licenseManager.GetStatus().State);
    }

    [Fact]
    public void RefreshNeedsASavedLicenceAndTheServerRefusesIt()
    {
        using var window = Window(server.Address);
        var noLicence = window.RefreshLicenseAsync();
        StandInDesktop.Pump(() => noLicence.IsCompleted);
        Assert.Equal("There is no saved license to refresh.", Texts(window)[0]);

        var now = DateTimeOffset.UtcNow;
        // A licence signed by the development authority, issued now and valid for one day.
        licenseStore.Save(authority.Sign(new NortaNoLicense(1, "licence-1", "subject", NortaNoLicensePlan.PersonalAnnual, "device", now, now.AddDays(1), [])));
        var refresh = window.RefreshLicenseAsync();
        StandInDesktop.Pump(() => refresh.IsCompleted);
        Assert.StartsWith("The NortaNo server refused the request:", Texts(window)[0]);
        Assert.Contains("403", Texts(window)[0]);
    }

    [Fact]
    public void AnUnreachableServerIsShownNotThrown()
    {
        // Starting and disposing a server leaves an address nothing listens on.
        var closed = new StandInServer();
        var closedAddress = closed.Address;
        closed.Dispose();
        using var window = Window(closedAddress);

        var pairing = window.PairAsync();
        StandInDesktop.Pump(() => pairing.IsCompleted);
        Assert.StartsWith("The NortaNo server cannot be reached:", Texts(window)[0]);
    }

    /// <summary>
    /// Each window gets its own HttpClient whose BaseAddress is the server under test.
    /// </summary>
    private ActivationWindow Window(Uri serverAddress) => new(
        licenseManager,
        authority,
        new HttpNortaNoActivationClient(new HttpClient { BaseAddress = serverAddress }),
        trustStore,
        new WindowsDeviceIdentityProvider(),
        new SecurePairingCodeGenerator());

    /// <summary>The window's labels, in order: status, pairing code, address.</summary>
    private static string[] Texts(Control window) =>
        window.Controls[0].Controls.OfType<Label>().Select(label => label.Text).ToArray();

}
