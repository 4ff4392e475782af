/*
 * Assembles the tray as Program.Main does, calling Program's private helpers through CallProgram,
 * then clicks its menu items and types keys on StandInDesktop. The constructor starts the focus
 * tracker and the keyboard hook and routes key events to the braille controller, then waits until
 * the background add-on check has logged before any test runs. Each test works through the notify
 * icon's context menu, found by item text, and the open forms; Dispose tears everything down,
 * including forms left open.
 */
using System.IO.Compression;
using System.Reflection;
using NortaNo.Windows.Accessibility.Nvda;
using NortaNo.Windows.App;
using NortaNo.Windows.Core.Licensing;
using NortaNo.Windows.Diagnostics;
using NortaNo.Windows.Input.Focus;
using NortaNo.Windows.Input.Keyboard;
using NortaNo.Windows.Runtime.Modes;
using Xunit;

namespace NortaNo.Windows.Tests.App;

/// <summary>
/// The tray joined as Program.Main joins it, on this thread's Windows Forms message queue.
/// </summary>
public sealed class TrayTests : IDisposable
{
    /// <summary>
    /// The same three-key chord as in the program start tests.
    /// </summary>
    private const string LaunchHotkey = "down 0x11\ndown 0x12\ndown 0x4E\nup 0x4E\nup 0x12\nup 0x11";
    private readonly StandInDesktop desktop = new();
    private readonly StandInNvda nvda = new();
    private readonly LowLevelKeyboardHook keyboardHook = new();
    private readonly WindowsFocusTracker focusTracker = new();
    private readonly BrailleInputModeController controller;
    private readonly TrayApplicationContext tray;
    private readonly NotifyIcon notifyIcon;

    public TrayTests()
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        IAppPaths appPaths = new AppPaths();
        File.Delete(appPaths.LogPath);
        IDiagnosticLog log = new FileDiagnosticLog(appPaths.LogPath);
        var appDirectory = Path.Combine(desktop.Folder, "app");
        Directory.CreateDirectory(appDirectory);
        // An unquoted version here, unlike the installer test in NvdaTests.
        using (var bundle = ZipFile.Open(Path.Combine(appDirectory, NvdaAddonPaths.BundleFileName), ZipArchiveMode.Create))
        using (var manifest = new StreamWriter(bundle.CreateEntry("manifest.ini").Open()))
            manifest.Write("name = nortanoWindows\nversion = 2.0.0\n");

        var deviceIdentityProvider = new WindowsDeviceIdentityProvider();
        var licenseAuthority = new DevelopmentLicenseAuthority(appPaths.DevelopmentLicenseKeyPath, new DpapiLicenseSecretProtector());
        var licenseTrustStore = new PlainFileLicenseTrustStore(appPaths.LicenseTrustPath);
        // Program's own helpers build the licence manager, the controller and the activation
        // client, so the tray is joined with the objects Main makes.
        var licenseManager = (NortaNoLicenseManager)CallProgram(
            "CreateLicenseManager",
            appPaths,
            deviceIdentityProvider,
            LicenseVerifiers.Create(licenseTrustStore, licenseAuthority, DevelopmentLicensing.IsEnabled));
        controller = (BrailleInputModeController)CallProgram("CreateController", focusTracker, log);
        // The hook asks the controller about each key going down or up, and the answer decides
        // whether the key is suppressed.
        keyboardHook.ShouldSuppress = (input, isKeyDown) => isKeyDown ? controller.HandleKeyDown(input) : controller.HandleKeyUp(input);
        focusTracker.Start();
        keyboardHook.Start();
        tray = new TrayApplicationContext(
            controller,
            keyboardHook,
            focusTracker,
            licenseManager,
            licenseAuthority,
            (INortaNoActivationClient)CallProgram("CreateActivationClient", NortaNoServerOptions.FromEnvironment()),
            licenseTrustStore,
            deviceIdentityProvider,
            new SecurePairingCodeGenerator(),
            NvdaAddonInstaller.CreateDefault(appDirectory, log),
            appPaths,
            log);
        // The startup add-on check runs in the background; it ends before the test goes on.
        StandInDesktop.Pump(() => File.ReadAllText(appPaths.LogPath).Contains("NVDA add-on check (startup)"));
        // Read by reflection to reach the context menu, which the tests use.
        notifyIcon = (NotifyIcon)typeof(TrayApplicationContext).GetField("notifyIcon", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(tray)!;
    }

    public void Dispose()
    {
        tray.Dispose();
        keyboardHook.Dispose();
        focusTracker.Dispose();
        // Disposes windows a test left open, such as the main window, so none carry into the next
        // test.
        foreach (var form in Application.OpenForms.Cast<Form>().ToArray())
            form.Dispose();
        nvda.Dispose();
        desktop.Dispose();
    }

    [Fact]
    public void TheToggleItemSwitchesBrailleTyping()
    {
        Item("Enable Braille input").PerformClick();
        Assert.True(controller.IsEnabled);
        Assert.NotNull(Item("Disable Braille input"));
        // With input enabled, the chord is typed as braille: the field gets "a" and it is spoken.
        desktop.Chord(0x46);
        StandInDesktop.Pump(() => desktop.Text == "a" && desktop.Speech.Contains("a"));

        Item("Disable Braille input").PerformClick();
        // With input off, the key reaches the field as typed, giving "aj".
        desktop.Chord(0x4A);
        StandInDesktop.Pump(() => desktop.Text == "aj");
    }

    [Fact]
    public void TheLaunchHotkeyOpensTheWindowOrTurnsInputOff()
    {
        desktop.Keys(LaunchHotkey);
        StandInDesktop.Pump(() => desktop.Speech.Contains("Welcome to NortaNo Windows. Press Enter to enable Braille input."));
        var mainWindow = Application.OpenForms.OfType<MainWindow>().Single();
        Assert.True(mainWindow.Visible);
        // The welcome window's accept button turns input on.
        mainWindow.AcceptButton!.PerformClick();
        Assert.True(controller.IsEnabled);

        // While input is on, the hotkey turns it off instead of opening the window again.
        desktop.Keys(LaunchHotkey);
        StandInDesktop.Pump(() => desktop.Speech.Contains("Braille input off."));
        Assert.False(controller.IsEnabled);
        Assert.NotNull(Item("Enable Braille input"));
        Assert.Contains("Braille input is off.", Labels(mainWindow));
    }

    [Fact]
    public void MenuItemsShowSelectInstallActivateAndExit()
    {
        // The fifth item shows licence status; the tray text adds dev access, while the main
        // window shows only "not activated".
        var licenseItem = notifyIcon.ContextMenuStrip.Items[4];
        Assert.Equal("NortaNo Windows is not activated. Dev access enabled.", licenseItem.Text);

        Item("Open NortaNo Windows").PerformClick();
        var mainWindow = Application.OpenForms.OfType<MainWindow>().Single();
        Assert.Equal(["Braille input is off.", "NortaNo Windows is not activated."], Labels(mainWindow));

        var grade1 = (ToolStripMenuItem)Item("UEB Grade 1");
        grade1.PerformClick();
        Assert.True(grade1.Checked);
        Assert.Contains("UEB grade 1 selected", desktop.Speech);

        // The startup check has asked for the add-on already; undone, the tray item asks again.
        StandInDesktop.Pump(() => File.Exists(NvdaAddonRequestLedger.DefaultFilePath));
        // Removing the ledger and the staged copy lets the tray item request the add-on again.
        File.Delete(NvdaAddonRequestLedger.DefaultFilePath);
        Directory.Delete(Path.Combine(NvdaAddonPaths.ForCurrentUser(desktop.Folder).AddonsDirectory, "nortanoWindows.pendingInstall"), recursive: true);
        Item("Install NVDA add-on").PerformClick();
        StandInDesktop.Pump(() => desktop.Speech.Contains("NVDA is asking you to approve the NortaNo Windows add-on. Approve it, then restart NVDA when it offers."));
        Assert.True(StandInNvda.IsRunning);

        // Activate... returns only once its window closes, so the close is posted first and runs
        // when the window pumps messages.
        SynchronizationContext.Current!.Post(_ => Application.OpenForms.OfType<ActivationWindow>().Single().Close(), null);
        Item("Activate...").PerformClick();
        Assert.Empty(Application.OpenForms.OfType<ActivationWindow>());
        Assert.Equal("NortaNo Windows is not activated. Dev access enabled.", licenseItem.Text);

        Item("Exit").PerformClick();
        tray.Dispose();
        // Exit hides the icon and disposes the main window; a new hook then starts after the old
        // one is gone.
        Assert.False(notifyIcon.Visible);
        Assert.True(mainWindow.IsDisposed);
        using var nextHook = new LowLevelKeyboardHook();
        nextHook.Start();
    }

    /// <summary>Calls one of Program's own helpers, which join the program's parts.</summary>
    internal static object CallProgram(string name, params object[] arguments) =>
        typeof(MainWindow).Assembly.GetType("NortaNo.Windows.App.Program")!
            .GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, arguments)!;

    /// <summary>
    /// Single fails the test if no item or more than one item has this text.
    /// </summary>
    private ToolStripItem Item(string text) =>
        notifyIcon.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(item => item.Text == text);

    /// <summary>
    /// Label texts of the window's first child control, in control order.
    /// </summary>
    private static string[] Labels(Control window) =>
        window.Controls[0].Controls.OfType<Label>().Select(label => label.Text).ToArray();

}
