/*
 * The constructor lays out the window, adds the two development buttons only when
 * DevelopmentLicensing.IsEnabled, and wires each button to a method. PairAsync and
 * RefreshLicenseAsync share the closing token, so closing the window cancels their requests and
 * delays. Both disable the network buttons through SetBusy while they run. Local pairing takes two
 * steps: PairLocally stores a code and enables Approve, and ApproveLocally uses that code to name
 * a signed development licence.
 */
using NortaNo.Windows.Core.Licensing;

namespace NortaNo.Windows.App;

/// <summary>
/// Pairs this device with the NortaNo server: saves the server's licence trust, shows the pairing
/// code and where to approve it, polls until the pairing is approved, expired or rejected, and
/// installs an approved licence. Refresh asks the server to renew the saved licence. Every outcome
/// and error is shown in the window. Only while development licences are enabled can it also pair
/// locally, signing a development licence for this device.
/// </summary>
internal sealed class ActivationWindow : Form
{
    /// <summary>
    /// PairAsync waits this long before every poll, including the first.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    private readonly NortaNoLicenseManager licenseManager;
    private readonly DevelopmentLicenseAuthority licenseAuthority;
    private readonly INortaNoActivationClient activationClient;
    private readonly ILicenseTrustStore licenseTrustStore;
    private readonly IDeviceIdentityProvider deviceIdentityProvider;
    private readonly IPairingCodeGenerator pairingCodeGenerator;
    /// <summary>
    /// Cancelled when the form closes; both network methods then stop quietly without touching the
    /// labels.
    /// </summary>
    private readonly CancellationTokenSource closing = new();
    /// <summary>
    /// A maximum height of 0 sets no height limit, so with AutoSize the text wraps at 420 pixels
    /// and the label grows downward.
    /// </summary>
    private readonly Label statusLabel = new() { AutoSize = true, MaximumSize = new Size(420, 0) };
    private readonly Label codeLabel = new() { AutoSize = true };
    private readonly Label addressLabel = new() { AutoSize = true, MaximumSize = new Size(420, 0) };
    private readonly Button pairButton = new() { AutoSize = true, Text = "Pair with NortaNo" };
    private readonly Button refreshButton = new() { AutoSize = true, Text = "Refresh license" };
    private readonly Button approveLocallyButton = new() { AutoSize = true, Text = "Approve", Enabled = false };
    /// <summary>
    /// Null until PairLocally runs; Approve stays disabled until then.
    /// </summary>
    private string? localPairingCode;

    public ActivationWindow(
        NortaNoLicenseManager licenseManager,
        DevelopmentLicenseAuthority licenseAuthority,
        INortaNoActivationClient activationClient,
        ILicenseTrustStore licenseTrustStore,
        IDeviceIdentityProvider deviceIdentityProvider,
        IPairingCodeGenerator pairingCodeGenerator)
    {
        this.licenseManager = licenseManager;
        this.licenseAuthority = licenseAuthority;
        this.activationClient = activationClient;
        this.licenseTrustStore = licenseTrustStore;
        this.deviceIdentityProvider = deviceIdentityProvider;
        this.pairingCodeGenerator = pairingCodeGenerator;
        Text = "Activate NortaNo Windows";
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        var closeButton = new Button { AutoSize = true, Text = "Close", DialogResult = DialogResult.Cancel };
        var layout = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, Padding = new Padding(12) };
        layout.Controls.AddRange([statusLabel, codeLabel, addressLabel, pairButton, refreshButton]);
        if (DevelopmentLicensing.IsEnabled)
        {
            var pairLocallyButton = new Button { AutoSize = true, Text = "Pair on this computer" };
            pairLocallyButton.Click += (_, _) => PairLocally();
            approveLocallyButton.Click += (_, _) => ApproveLocally();
            layout.Controls.AddRange([pairLocallyButton, approveLocallyButton]);
        }

        layout.Controls.Add(closeButton);
        Controls.Add(layout);
        // Escape presses Close, whose DialogResult ends the modal dialog.
        CancelButton = closeButton;
        statusLabel.Text = licenseManager.GetStatus().Message;
        // Both methods catch the exceptions from their network calls, so those do not escape these
        // async event handlers.
        pairButton.Click += async (_, _) => await PairAsync();
        refreshButton.Click += async (_, _) => await RefreshLicenseAsync();
        FormClosed += (_, _) => closing.Cancel();
    }

    internal async Task PairAsync()
    {
        SetBusy(true);
        try
        {
            statusLabel.Text = "Contacting NortaNo...";
            // The licence trust is saved before a session is created, and it stays saved if
            // pairing fails afterwards.
            licenseTrustStore.Save(await activationClient.GetLicenseTrustAsync(closing.Token));
            // The same device id is sent when the session is created and with every poll.
            var deviceId = deviceIdentityProvider.GetDeviceId();
            var session = await activationClient.CreatePairingSessionAsync(deviceId, closing.Token);
            codeLabel.Text = $"Pairing code: {session.PairingCode}";
            addressLabel.Text = $"Approve this device at {session.VerificationUri}";
            statusLabel.Text = "Waiting for approval.";
            // Any status other than approved, expired or rejected keeps polling until the
            // session's expiry time passes, an error occurs or the window closes.
            while (true)
            {
                await Task.Delay(PollInterval, closing.Token);
                var poll = await activationClient.PollPairingSessionAsync(session.PairingCode, deviceId, closing.Token);
                if (poll.Status == PairingStatus.Approved)
                {
                    // The label shows the message that Install returns for the received licence.
                    statusLabel.Text = poll.License is null
                        ? "NortaNo approved this device but sent no license."
                        : licenseManager.Install(poll.License).Message;
                    return;
                }

                // The local clock check ends the loop even if the server keeps returning another
                // status. If ExpiresAt is 120 seconds after the session starts, the first poll
                // taken at or after second 120 stops the loop.
                if (poll.Status is PairingStatus.Expired or PairingStatus.Rejected || DateTimeOffset.UtcNow >= session.ExpiresAt)
                {
                    // The server's message wins. Without one, only a rejection gets its own text,
                    // and every other stop is reported as an expired code.
                    statusLabel.Text = poll.Message ?? (poll.Status == PairingStatus.Rejected
                        ? "NortaNo rejected the pairing."
                        : "The pairing code expired. Pair again for a new code.");
                    return;
                }
            }
        }
        catch (OperationCanceledException) when (closing.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            statusLabel.Text = Describe(exception);
        }
        finally
        {
            SetBusy(false);
        }
    }

    internal async Task RefreshLicenseAsync()
    {
        // With no saved licence, no request is made and the buttons are never disabled.
        var savedLicense = licenseManager.GetSavedLicense();
        if (savedLicense is null)
        {
            statusLabel.Text = "There is no saved license to refresh.";
            return;
        }

        SetBusy(true);
        try
        {
            var refreshed = await activationClient.RefreshLicenseAsync(savedLicense, closing.Token);
            // A null answer means nothing is installed; only a returned licence reaches Install.
            statusLabel.Text = refreshed is null
                ? "NortaNo issued no new license."
                : licenseManager.Install(refreshed).Message;
        }
        catch (OperationCanceledException) when (closing.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            statusLabel.Text = Describe(exception);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// A request that never got an answer carries the network failure inside it; a refusal by the
    /// server does not.
    /// </summary>
    private static string Describe(Exception exception) => exception switch
    {
        HttpRequestException { InnerException: { } inner } => $"The NortaNo server cannot be reached: {inner.Message}",
        HttpRequestException => $"The NortaNo server refused the request: {exception.Message}",
        TaskCanceledException => "The NortaNo server did not answer in time.",
        _ => $"Activation failed: {exception.Message}"
    };

    private void PairLocally()
    {
        // Each press makes a fresh code, replaces any earlier one and enables Approve.
        localPairingCode = pairingCodeGenerator.GenerateCode();
        codeLabel.Text = $"Pairing code: {localPairingCode}";
        addressLabel.Text = "Development pairing on this computer: choose Approve to finish.";
        approveLocallyButton.Enabled = true;
    }

    private void ApproveLocally()
    {
        var now = DateTimeOffset.UtcNow;
        // The licence id joins development- with the local code. The licence runs 30 days from now
        // and carries all five listed features.
        var license = new NortaNoLicense(
            1,
            $"development-{localPairingCode}",
            Environment.UserName,
            NortaNoLicensePlan.Unknown,
            deviceIdentityProvider.GetDeviceId(),
            now,
            now.AddDays(30),
            [NortaNoLicenseFeature.Typing, NortaNoLicenseFeature.Speech, NortaNoLicenseFeature.Navigation, NortaNoLicenseFeature.UebGrade1, NortaNoLicenseFeature.UebGrade2]);
        // The licence is signed by the development authority before Install. Approve is then
        // disabled, so another local licence needs a new code first.
        statusLabel.Text = licenseManager.Install(licenseAuthority.Sign(license)).Message;
        approveLocallyButton.Enabled = false;
    }

    private void SetBusy(bool busy)
    {
        // Only the two network buttons are toggled; the development buttons stay usable during a
        // network request.
        pairButton.Enabled = !busy;
        refreshButton.Enabled = !busy;
    }
}
