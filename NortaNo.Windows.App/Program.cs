/*
 * Starts the tray-resident Braille input app as a single instance per Windows session, builds its
 * services, and runs the Windows Forms message loop until the user exits or the session ends. Main
 * routes every key press and release from a low-level keyboard hook to a
 * BrailleInputModeController, which sits on top of a focus tracker, the NVDA and SAPI speech
 * paths, and per-application text adapters. The licensing objects are built separately and passed,
 * with the controller, to TrayApplicationContext. That context owns the tray menu, a one-second
 * NVDA heartbeat timer, and the main and activation windows, and it posts background add-on check
 * results back to the UI thread.
 */
using System;
using System.IO;
using System.Threading;
using NortaNo.Windows.Accessibility.Nvda;
using NortaNo.Windows.Accessibility.Speech;
using NortaNo.Windows.Adapters;
using NortaNo.Windows.Adapters.Browsers;
using NortaNo.Windows.Adapters.Generic;
using NortaNo.Windows.Adapters.Resolution;
using NortaNo.Windows.Adapters.WhatsApp;
using NortaNo.Windows.Core;
using NortaNo.Windows.Core.Chords;
using NortaNo.Windows.Core.Licensing;
using NortaNo.Windows.Core.Translation;
using NortaNo.Windows.Runtime;
using NortaNo.Windows.Runtime.Input;
using NortaNo.Windows.Runtime.Modes;
using NortaNo.Windows.Diagnostics;
using NortaNo.Windows.Input.Focus;
using NortaNo.Windows.Input.Keyboard;
using NortaNo.Windows.Input.Security;
using NortaNo.Windows.Input.Text;

namespace NortaNo.Windows.App;

internal static class Program
{
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current logon session, so another user session can
    /// run its own copy.
    /// </summary>
    private const string SingleInstanceMutexName = "Local\\NortaNoWindows.SingleInstance";

    [STAThread]
    private static void Main()
    {
        using Mutex singleInstanceMutex = new(
            initiallyOwned: true,
            name: SingleInstanceMutexName,
            createdNew: out bool createdNew);
        // createdNew is false when another process already holds a mutex of this name, and then
        // initiallyOwned has no effect. The app shows a notice and leaves, and the using statement
        // closes the handle.
        if (!createdNew)
        {
            MessageBox.Show(
                "NortaNo Windows is already running.",
                "NortaNo Windows",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        ApplicationConfiguration.Initialize();
        // Installed explicitly before any service is built, because CreateController and the
        // TrayApplicationContext constructor both capture SynchronizationContext.Current. Without
        // this line, Current could still be null at that point, and their posts would not reach
        // the UI thread.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        IAppPaths appPaths = new AppPaths();
        using LowLevelKeyboardHook keyboardHook = new();
        using WindowsFocusTracker focusTracker = new();
        // Runs before CreateLog creates a log on the same path.
        LogPrivacyMigration.ScrubLegacyLogsOnce(appPaths.LogPath);
        IDiagnosticLog log = CreateLog(appPaths);
        log.Info("NortaNo Windows starting.");
        NvdaLauncher.EnsureRunning(log);
        NvdaAddonInstaller nvdaAddonInstaller = NvdaAddonInstaller.CreateDefault(AppContext.BaseDirectory, log);
        IDeviceIdentityProvider deviceIdentityProvider = new WindowsDeviceIdentityProvider();
        ILicenseSecretProtector licenseSecretProtector = new DpapiLicenseSecretProtector();
        // This authority is also used by the verifier below and by the activation UI, so all three
        // work with the same key path and protector.
        DevelopmentLicenseAuthority licenseAuthority = new(
            appPaths.DevelopmentLicenseKeyPath,
            licenseSecretProtector);
        PlainFileLicenseTrustStore licenseTrustStore = new(appPaths.LicenseTrustPath);
        ILicenseSignatureVerifier signatureVerifier = LicenseVerifiers.Create(
            licenseTrustStore,
            licenseAuthority,
            DevelopmentLicensing.IsEnabled);
        NortaNoLicenseManager licenseManager = CreateLicenseManager(
            appPaths,
            deviceIdentityProvider,
            signatureVerifier);
        NortaNoLicenseValidationResult licenseStatus = licenseManager.GetStatus();
        log.Info($"License status: {licenseStatus.State}. {licenseStatus.Message}");
        // The controller must exist before the hook callback below is assigned and before Start is
        // called, so no key event arrives without a handler.
        BrailleInputModeController controller = CreateController(focusTracker, log);
        // The hook passes each key event together with a down/up flag, and the controller's
        // boolean answer becomes the hook's ShouldSuppress result for that key.
        keyboardHook.ShouldSuppress = (input, isKeyDown) => isKeyDown
            ? controller.HandleKeyDown(input)
            : controller.HandleKeyUp(input);
        focusTracker.Start();
        keyboardHook.Start();
        log.Info("Keyboard hook and focus tracker started.");
        // Disposed when Main ends, after the message loop, so the tray tears down what it owns.
        using TrayApplicationContext trayApplicationContext = new(
            controller,
            keyboardHook,
            focusTracker,
            licenseManager,
            licenseAuthority,
            CreateActivationClient(NortaNoServerOptions.FromEnvironment()),
            licenseTrustStore,
            deviceIdentityProvider,
            new SecurePairingCodeGenerator(),
            nvdaAddonInstaller,
            appPaths,
            log);
        // Blocks on this STA thread until ExitThread is called from the Exit menu item or on
        // session end.
        Application.Run(trayApplicationContext);
        // A mutex has to be released by the thread that owns it. This call runs on Main's thread
        // after the loop ends, and then the using declarations dispose the tray context, focus
        // tracker, keyboard hook and mutex in reverse order.
        singleInstanceMutex.ReleaseMutex();
    }

    private static BrailleInputModeController CreateController(
        IFocusTracker focusTracker,
        IDiagnosticLog log)
    {
        SendInputTextInjector textInjector = new(log);
        // Two readers are given in this order to the fallback reader. The same instance is shared
        // by all three adapters and by the controller.
        FallbackTextContextReader textContextReader = new(
            new UiAutomationTextContextReader(log),
            new KeyboardClipboardTextContextReader(log));
        SendKeysTextNavigator textNavigator = new(log);
        // All adapters share the one injector, navigator and context reader created above, and the
        // resolver receives them in this order.
        IApplicationAdapter[] adapters =
        [
            new BrowserEditAdapter(textInjector, textNavigator, log, textContextReader),
            new WhatsAppAdapter(textInjector, textNavigator, log, textContextReader),
            new GenericEditAdapter(
                textInjector,
                textContextReader,
                textNavigator,
                log)
        ];
        // Shared by the speech coordinator and the lambda below, which reads IsNvdaRunning afresh
        // on every call.
        NvdaBridge nvdaBridge = new(log);
        return new BrailleInputModeController(
            new BrailleInputEngine(
                new BrailleChordStateMachine(),
                new LibLouisBrailleTranslator()),
            focusTracker,
            new SecureFieldDetector(),
            new ApplicationAdapterResolver(adapters),
            new SpeechCoordinator(
                nvdaBridge,
                new SapiWindowsSpeechSink(log),
                SpeechCoordinatorOptions.Default,
                log),
            textContextReader,
            new SynchronizationContextInputActionDispatcher(SynchronizationContext.Current),
            new FileNvdaInputModeStatePublisher(log),
            new FileNvdaBridgeHeartbeatReader(log),
            () => nvdaBridge.IsNvdaRunning,
            log);
    }

    private static IDiagnosticLog CreateLog(IAppPaths appPaths)
    {
        return new FileDiagnosticLog(appPaths.LogPath, FileDiagnosticLog.DefaultMaxBytes);
    }

    private static NortaNoLicenseManager CreateLicenseManager(
        IAppPaths appPaths,
        IDeviceIdentityProvider deviceIdentityProvider,
        ILicenseSignatureVerifier signatureVerifier)
    {
        ProtectedFileLicenseStore store = new(
            appPaths.LicensePath,
            new DpapiLicenseSecretProtector());
        NortaNoLicenseValidator validator = new(
            signatureVerifier,
            deviceIdentityProvider);
        return new NortaNoLicenseManager(store, validator);
    }

    private static INortaNoActivationClient CreateActivationClient(NortaNoServerOptions options)
    {
        // BaseAddress lets the activation client use relative request URIs. Any request that takes
        // longer than 20 seconds fails with a timeout.
        HttpClient httpClient = new()
        {
            BaseAddress = options.BaseUri,
            Timeout = TimeSpan.FromSeconds(20)
        };
        return new HttpNortaNoActivationClient(httpClient);
    }
}

/// <summary>
/// Owns the tray icon and everything the tray menu drives for the app's lifetime. All menu handlers
/// and the timer run on the UI thread, and background work reaches the UI through uiContext.
/// </summary>
internal sealed class TrayApplicationContext : ApplicationContext
{
    private readonly BrailleInputModeController controller;
    private readonly LowLevelKeyboardHook keyboardHook;
    private readonly IFocusTracker focusTracker;
    private readonly NortaNoLicenseManager licenseManager;
    private readonly DevelopmentLicenseAuthority licenseAuthority;
    private readonly INortaNoActivationClient activationClient;
    private readonly ILicenseTrustStore licenseTrustStore;
    private readonly IDeviceIdentityProvider deviceIdentityProvider;
    private readonly IPairingCodeGenerator pairingCodeGenerator;
    private readonly NvdaAddonInstaller nvdaAddonInstaller;
    private readonly SynchronizationContext uiContext;
    private readonly IAppPaths appPaths;
    private readonly IDiagnosticLog log;
    private readonly System.Windows.Forms.NotifyIcon notifyIcon;
    private readonly ToolStripMenuItem toggleItem;
    private readonly ToolStripMenuItem licenseItem;
    private readonly ToolStripMenuItem uebGrade1Item;
    /// <summary>
    /// A Windows Forms timer, so each tick runs on the UI thread.
    /// </summary>
    private readonly System.Windows.Forms.Timer nvdaBridgeHeartbeatTimer;
    private MainWindow? mainWindow;

    public TrayApplicationContext(
        BrailleInputModeController controller,
        LowLevelKeyboardHook keyboardHook,
        IFocusTracker focusTracker,
        NortaNoLicenseManager licenseManager,
        DevelopmentLicenseAuthority licenseAuthority,
        INortaNoActivationClient activationClient,
        ILicenseTrustStore licenseTrustStore,
        IDeviceIdentityProvider deviceIdentityProvider,
        IPairingCodeGenerator pairingCodeGenerator,
        NvdaAddonInstaller nvdaAddonInstaller,
        IAppPaths appPaths,
        IDiagnosticLog log)
    {
        this.controller = controller;
        this.keyboardHook = keyboardHook;
        this.focusTracker = focusTracker;
        this.licenseManager = licenseManager;
        this.licenseAuthority = licenseAuthority;
        this.activationClient = activationClient;
        this.licenseTrustStore = licenseTrustStore;
        this.deviceIdentityProvider = deviceIdentityProvider;
        this.pairingCodeGenerator = pairingCodeGenerator;
        this.nvdaAddonInstaller = nvdaAddonInstaller;
        // Main creates this object after installing the Windows Forms context. The base
        // SynchronizationContext fallback posts to the thread pool instead of the UI thread.
        uiContext = SynchronizationContext.Current ?? new SynchronizationContext();
        this.appPaths = appPaths;
        this.log = log;
        toggleItem = new ToolStripMenuItem(
            "Enable Braille input",
            null,
            ToggleInputMode);
        // Display-only and disabled. Its text is set here and then refreshed only after the
        // activation dialog closes.
        licenseItem = new ToolStripMenuItem(FormatLicenseStatus(licenseManager.GetStatus()))
        {
            Enabled = false
        };
        // CheckOnClick is false, so the check mark changes only through UpdateGradeItems, which
        // reads the grade back from the controller.
        uebGrade1Item = new ToolStripMenuItem(
            "UEB Grade 1",
            null,
            (_, _) => SetGrade(BrailleGrade.Grade1))
        {
            CheckOnClick = false
        };
        notifyIcon = new NotifyIcon
        {
            Text = "NortaNo Windows",
            Icon = LoadApplicationIcon(),
            Visible = true,
            ContextMenuStrip = new ContextMenuStrip()
        };
        notifyIcon.DoubleClick += (_, _) => ShowMainWindow();
        notifyIcon.ContextMenuStrip.Items.Add("Open NortaNo Windows", null, (_, _) => ShowMainWindow());
        notifyIcon.ContextMenuStrip.Items.Add(toggleItem);
        notifyIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
        notifyIcon.ContextMenuStrip.Items.Add("Activate...", null, (_, _) => ShowActivationWindow());
        notifyIcon.ContextMenuStrip.Items.Add(licenseItem);
        notifyIcon.ContextMenuStrip.Items.Add("Install NVDA add-on", null, (_, _) => RunNvdaAddonInstall(manual: true));
        notifyIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
        notifyIcon.ContextMenuStrip.Items.Add(uebGrade1Item);
        notifyIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
        notifyIcon.ContextMenuStrip.Items.Add("Exit", null, (_, _) => ExitThread());
        UpdateToggleText();
        UpdateGradeItems();
        nvdaBridgeHeartbeatTimer = new System.Windows.Forms.Timer
        {
            Interval = 1000
        };
        // Each second the controller refreshes its NVDA input mode state.
        nvdaBridgeHeartbeatTimer.Tick += (_, _) => controller.RefreshNvdaInputModeState();
        nvdaBridgeHeartbeatTimer.Start();
        keyboardHook.LaunchHotkeyPressed += HandleLaunchHotkey;
        // Logoff/shutdown must end our message loop, otherwise Windows waits out its
        // kill timeout for this process and Setup hits a locked file.
        Microsoft.Win32.SystemEvents.SessionEnding += HandleSessionEnding;
        // The automatic startup check uses EnsureInstalledOnce, while the menu item uses
        // EnsureInstalled.
        RunNvdaAddonInstall(manual: false);
    }

    private void HandleSessionEnding(object? sender, Microsoft.Win32.SessionEndingEventArgs e)
    {
        log.Info($"SessionEnding received (reason: {e.Reason}) - exiting so Setup/Windows can close this app cleanly.");
        ExitThread();
    }

    // manual: an explicit tray-menu request — reports every outcome.
    private void RunNvdaAddonInstall(bool manual)
    {
        // The installer runs on a thread-pool thread so the UI thread stays responsive. The task
        // is discarded, so every exception is caught and logged here rather than lost.
        _ = Task.Run(() =>
        {
            try
            {
                NvdaAddonInstallResult result = manual
                    ? nvdaAddonInstaller.EnsureInstalled()
                    : nvdaAddonInstaller.EnsureInstalledOnce();
                log.Info($"NVDA add-on check ({(manual ? "tray" : "startup")}): {result.Assessment.State} -> {result.Outcome}.");
                // A tray request reports every outcome. The startup check reports only Installed,
                // Replaced or RemovedObsolete, so for example AlreadyInstalled at startup is only
                // logged.
                bool report = manual ||
                              result.Outcome is NvdaAddonInstallOutcome.Installed or
                                  NvdaAddonInstallOutcome.Replaced or
                                  NvdaAddonInstallOutcome.RemovedObsolete;
                if (report)
                {
                    // The balloon and speech must run on the UI thread, so the announcement is
                    // posted there.
                    uiContext.Post(_ => AnnounceNvdaAddonResult(result), null);
                }
            }
            catch (Exception exception)
            {
                log.Error(exception, "NVDA add-on check failed.");
            }
        });
    }

    private void AnnounceNvdaAddonResult(NvdaAddonInstallResult result)
    {
        notifyIcon.ShowBalloonTip(
            10_000,
            "NortaNo Windows",
            result.Message,
            ToolTipIcon.Info);
        // An AlreadyInstalled result, which only a tray request reaches, shows the balloon for 10
        // seconds but is not spoken.
        if (result.Outcome != NvdaAddonInstallOutcome.AlreadyInstalled)
        {
            controller.Speak(result.Message);
        }
    }

    private void HandleLaunchHotkey(object? sender, EventArgs eventArgs)
    {
        // The hotkey only ever turns input off directly. When input is off, it opens the main
        // window, and the spoken prompt tells the user to enable input from there.
        if (controller.IsEnabled)
        {
            controller.Toggle();
            controller.Speak("Braille input off.");
            UpdateToggleText();
            mainWindow?.Refresh();
            return;
        }

        NvdaLauncher.EnsureRunning(log);
        ShowMainWindow();
        controller.Speak("Welcome to NortaNo Windows. Press Enter to enable Braille input.");
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // SystemEvents is static and holds a reference to this handler, so it is detached
            // first.
            Microsoft.Win32.SystemEvents.SessionEnding -= HandleSessionEnding;
            controller.Disable();
            mainWindow?.Dispose();
            // Hiding the icon before disposing it removes it from the notification area
            // immediately.
            notifyIcon.Visible = false;
            notifyIcon.Dispose();
            nvdaBridgeHeartbeatTimer.Stop();
            nvdaBridgeHeartbeatTimer.Dispose();
            keyboardHook.Dispose();
            focusTracker.Stop();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// After a toggle, both the tray text and an open main window are refreshed so they match the
    /// controller's state.
    /// </summary>
    private void ToggleInputMode(object? sender, EventArgs eventArgs)
    {
        controller.Toggle();
        UpdateToggleText();
        mainWindow?.Refresh();
    }

    private void UpdateToggleText()
    {
        toggleItem.Text = controller.IsEnabled
            ? "Disable Braille input"
            : "Enable Braille input";
    }

    private void SetGrade(BrailleGrade grade)
    {
        // A null tableName is passed together with UEB and the chosen grade, and the menu check is
        // then re-read from the controller.
        controller.SetTranslationProfile(BrailleCode.Ueb, grade, tableName: null);
        UpdateGradeItems();
    }

    private void UpdateGradeItems()
    {
        uebGrade1Item.Checked = controller.Grade == BrailleGrade.Grade1;
    }

    private void ShowMainWindow()
    {
        // A closed modeless form is disposed, so a new window is built whenever there is none or
        // the old one was closed.
        if (mainWindow is null || mainWindow.IsDisposed)
        {
            mainWindow = new MainWindow(
                controller,
                licenseManager,
                licenseAuthority,
                activationClient,
                licenseTrustStore,
                deviceIdentityProvider,
                pairingCodeGenerator,
                appPaths);
        }

        mainWindow.Show();
        // Restores the window if it was minimized, and Activate then brings it to the front.
        mainWindow.WindowState = FormWindowState.Normal;
        mainWindow.Activate();
    }

    private void ShowActivationWindow()
    {
        using ActivationWindow activationWindow = new(
            licenseManager,
            licenseAuthority,
            activationClient,
            licenseTrustStore,
            deviceIdentityProvider,
            pairingCodeGenerator);
        // Modal, and owned by the main window when one exists (a null owner is accepted). When the
        // dialog closes, the license menu text is refreshed.
        activationWindow.ShowDialog(mainWindow);
        licenseItem.Text = FormatLicenseStatus(licenseManager.GetStatus());
    }

    private static Icon LoadApplicationIcon()
    {
        string iconPath = Path.Combine(AppContext.BaseDirectory, "Resources", "nortano.ico");
        if (File.Exists(iconPath))
        {
            return new Icon(iconPath);
        }

        // Fallback order: the bundled icon file, then the executable's associated icon, then the
        // stock application icon.
        return Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
    }

    private static string FormatLicenseStatus(NortaNoLicenseValidationResult status)
    {
        // Any state other than Active gets the suffix appended, so a message such as "No license."
        // becomes "No license. Dev access enabled."
        if (status.State != NortaNoLicenseState.Active)
        {
            return status.Message + " Dev access enabled.";
        }

        return status.Message;
    }
}

/// <summary>
/// File locations used at startup: the log and its scrub, the protected license store, the trust
/// store, and the development license key. The tray context also passes this object on to
/// MainWindow.
/// </summary>
internal interface IAppPaths
{
    string LogPath { get; }

    string LicensePath { get; }

    string LicenseTrustPath { get; }

    string DevelopmentLicenseKeyPath { get; }
}
