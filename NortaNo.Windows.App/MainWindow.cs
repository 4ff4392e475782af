/*
 * Builds a single-column window whose texts are read from the Braille input controller and the
 * licence manager, and rereads them after every change. The remaining constructor arguments are
 * only passed on to a new ActivationWindow each time Activate is pressed.
 */
using NortaNo.Windows.Core.Licensing;
using NortaNo.Windows.Runtime.Modes;

namespace NortaNo.Windows.App;

/// <summary>
/// Shows whether Braille input is on, with a button that toggles it (Enter presses it), and the
/// licence status, with a button that opens the activation window.
/// </summary>
internal sealed class MainWindow : Form
{
    private readonly BrailleInputModeController controller;
    private readonly NortaNoLicenseManager licenseManager;
    private readonly Label inputLabel = new() { AutoSize = true };
    private readonly Button inputButton = new() { AutoSize = true };
    private readonly Label licenseLabel = new() { AutoSize = true, MaximumSize = new Size(420, 0) };
    private readonly Button activateButton = new() { AutoSize = true, Text = "Activate..." };

    public MainWindow(
        BrailleInputModeController controller,
        NortaNoLicenseManager licenseManager,
        DevelopmentLicenseAuthority licenseAuthority,
        INortaNoActivationClient activationClient,
        ILicenseTrustStore licenseTrustStore,
        IDeviceIdentityProvider deviceIdentityProvider,
        IPairingCodeGenerator pairingCodeGenerator,
        IAppPaths appPaths)
    {
        this.controller = controller;
        this.licenseManager = licenseManager;
        Text = "NortaNo Windows";
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        var layout = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            Padding = new Padding(12)
        };
        layout.Controls.AddRange([inputLabel, inputButton, licenseLabel, activateButton]);
        Controls.Add(layout);
        AcceptButton = inputButton;
        inputButton.Click += (_, _) =>
        {
            // Toggle runs first and Refresh second, so the label and button text show the new
            // state.
            controller.Toggle();
            Refresh();
        };
        activateButton.Click += (_, _) =>
        {
            using ActivationWindow activationWindow = new(
                licenseManager,
                licenseAuthority,
                activationClient,
                licenseTrustStore,
                deviceIdentityProvider,
                pairingCodeGenerator);
            // ShowDialog blocks until the dialog closes; the licence text is then read again in
            // case activation changed it.
            activationWindow.ShowDialog(this);
            Refresh();
        };
        Refresh();
    }

    /// <summary>
    /// Overriding Control.Refresh means every Refresh call, including one from outside this class,
    /// rereads both states before base.Refresh redraws the form.
    /// </summary>
    public override void Refresh()
    {
        inputLabel.Text = controller.IsEnabled ? "Braille input is on." : "Braille input is off.";
        inputButton.Text = controller.IsEnabled ? "Disable Braille input" : "Enable Braille input";
        licenseLabel.Text = licenseManager.GetStatus().Message;
        base.Refresh();
    }
}
