/*
 * Drives the NVDA integration through the add-on installer, the launcher, the files shared with
 * the add-on and speech routing, with StandInDesktop and StandInNvda as fields. The installer
 * tests build a bundle zip by hand and check the whole path: assessment, the approval request, the
 * ledger of requested versions, the staged copy and its promotion. The speech test runs one
 * SpeechCoordinator across NVDA stopping, so both routes are taken by the same instance. Both
 * fixtures are made fresh for each test and disposed in reverse order.
 */
using System.IO.Compression;
using System.Text.Json;
using NortaNo.Windows.Accessibility.Nvda;
using NortaNo.Windows.Accessibility.Speech;
using NortaNo.Windows.Core.Speech;
using NortaNo.Windows.Diagnostics;
using Xunit;

namespace NortaNo.Windows.Tests.Accessibility;

public sealed class NvdaTests : IDisposable
{
    private readonly StandInDesktop desktop = new();
    private readonly StandInNvda nvda = new();

    public void Dispose()
    {
        nvda.Dispose();
        desktop.Dispose();
    }

    [Fact]
    public void InstallerRequestsTheAddOnOnceAndReadsWhatNvdaStaged()
    {
        var appDirectory = Path.Combine(desktop.Folder, "app");
        Directory.CreateDirectory(appDirectory);
        var installer = NvdaAddonInstaller.CreateDefault(appDirectory);
        // The app directory is still empty, so there is no bundle file yet.
        Assert.Equal(NvdaAddonState.BundleMissing, installer.EnsureInstalled().Assessment.State);

        // The bundle holds only manifest.ini; the version is quoted, and the ledger check below
        // expects 1.2.0 without the quotes.
        using (var bundle = ZipFile.Open(Path.Combine(appDirectory, NvdaAddonPaths.BundleFileName), ZipArchiveMode.Create))
        using (var manifest = new StreamWriter(bundle.CreateEntry("manifest.ini").Open()))
            manifest.Write("name = nortanoWindows\nversion = \"1.2.0\"\n");

        // Now the bundle exists but no add-on does, so the installer asks NVDA for approval: NVDA
        // must be running, the ledger must hold 1.2.0 and the manifest must be staged under
        // nortanoWindows.pendingInstall.
        var requested = installer.EnsureInstalled();
        Assert.Equal((NvdaAddonState.AddonMissing, NvdaAddonInstallOutcome.ApprovalRequested), (requested.Assessment.State, requested.Outcome));
        Assert.True(StandInNvda.IsRunning);
        Assert.Equal("1.2.0", new NvdaAddonRequestLedger(NvdaAddonRequestLedger.DefaultFilePath).LastRequestedVersion());
        var addons = NvdaAddonPaths.ForCurrentUser(appDirectory).AddonsDirectory;
        Assert.True(File.Exists(Path.Combine(addons, "nortanoWindows.pendingInstall", "manifest.ini")));
        // A staged copy with no active one counts as PendingRestart, not AddonMissing.
        Assert.Equal(NvdaAddonState.PendingRestart, installer.Assess().State);

        // NVDA restarted: the staged copy became the active one.
        Directory.Move(Path.Combine(addons, "nortanoWindows.pendingInstall"), Path.Combine(addons, "nortanoWindows"));
        Assert.Equal(NvdaAddonState.UpToDate, installer.Assess().State);

        Directory.Delete(Path.Combine(addons, "nortanoWindows"), recursive: true);
        // The add-on is missing again, but the ledger still records 1.2.0 as requested, so
        // EnsureInstalledOnce does nothing and says so.
        var quiet = installer.EnsureInstalledOnce();
        Assert.Equal(NvdaAddonInstallOutcome.NothingToDo, quiet.Outcome);
        Assert.Equal("The NortaNo Windows NVDA add-on install was already requested for this version.", quiet.Message);
    }

    [Fact]
    public void WithoutNvdaThereIsNothingToInstallOrStart()
    {
        // Not registered, NVDA is reported as not installed, and EnsureRunning then starts no
        // process.
        using var notInstalled = new StandInNvda(registered: false);
        var result = NvdaAddonInstaller.CreateDefault(desktop.Folder).EnsureInstalled();
        Assert.Equal((NvdaAddonState.NvdaNotInstalled, NvdaAddonInstallOutcome.NothingToDo), (result.Assessment.State, result.Outcome));

        NvdaLauncher.EnsureRunning();
        Assert.False(StandInNvda.IsRunning);
    }

    [Fact]
    public void LauncherStartsNvdaOnlyWhenItIsNotRunning()
    {
        NvdaLauncher.EnsureRunning();
        StandInDesktop.WaitUntil(() => StandInNvda.IsRunning);
        // Single throws if more than one nvda process exists, so it also checks that exactly one
        // was started.
        var first = System.Diagnostics.Process.GetProcessesByName("nvda").Single().Id;

        NvdaLauncher.EnsureRunning();
        // Gives a wrongly started second process time to appear before the count is taken again.
        Thread.Sleep(200);
        Assert.Equal(first, System.Diagnostics.Process.GetProcessesByName("nvda").Single().Id);
    }

    [Fact]
    public void StateReachesTheAddOnAndTheHeartbeatIsReadBack()
    {
        // Only nortaNoOwnsInput and focusProcessName are checked in the JSON, under camel-case
        // names.
        var state = new NvdaInputModeState(true, 42, DateTimeOffset.UtcNow, "notepad", "Edit", true, false);
        new FileNvdaInputModeStatePublisher().Publish(state);
        var written = JsonDocument.Parse(File.ReadAllText(FileNvdaInputModeStatePublisher.FilePath)).RootElement;
        Assert.True(written.GetProperty("nortaNoOwnsInput").GetBoolean());
        Assert.Equal("notepad", written.GetProperty("focusProcessName").GetString());

        var reader = new FileNvdaBridgeHeartbeatReader();
        // With no heartbeat file, Read gives null instead of throwing.
        File.Delete(FileNvdaBridgeHeartbeatReader.FilePath);
        Assert.Null(reader.Read());

        nvda.Start();
        StandInDesktop.WaitUntil(() => reader.Read() is not null);
        // A heartbeat written by the running NVDA must be at most three seconds old.
        Assert.InRange(DateTimeOffset.UtcNow - reader.Read()!.TimestampUtc, TimeSpan.Zero, TimeSpan.FromSeconds(3));

        nvda.Dispose();
        // A heartbeat that is not valid JSON also reads as null.
        File.WriteAllText(FileNvdaBridgeHeartbeatReader.FilePath, "{ not json");
        Assert.Null(reader.Read());
    }

    [Fact]
    public void SpeechGoesThroughNvdaWhileItRunsAndElseThroughWindowsSpeech()
    {
        var logPath = Path.Combine(desktop.Folder, "nortano.log");
        var log = new FileDiagnosticLog(logPath);
        nvda.Start();
        // NvdaBridge is tried first and SapiWindowsSpeechSink takes over when it fails; both
        // report to the same log file.
        var coordinator = new SpeechCoordinator(new NvdaBridge(log), new SapiWindowsSpeechSink(log), SpeechCoordinatorOptions.Default, log);
        coordinator.Publish(new SpeechEvent("hello", SpeechEventKind.Word));
        Assert.Equal(["hello"], desktop.Speech);
        // The controller client is loaded from NVDA's own folder, and while NVDA runs the log must
        // not mention the Windows speech route.
        Assert.Contains($"Loaded NVDA controller client from {Path.Combine(StandInNvda.Folder, "nvdaControllerClient64.dll")}.", File.ReadAllText(logPath));
        Assert.DoesNotContain("through Windows speech", File.ReadAllText(logPath));

        nvda.Dispose();
        // With NVDA gone the same coordinator still speaks, and the log names the event kind that
        // fell back.
        coordinator.Publish(new SpeechEvent("world", SpeechEventKind.Word));
        Assert.Equal(["hello", "world"], desktop.Speech);
        Assert.Contains("Speaking Word through Windows speech.", File.ReadAllText(logPath));
    }
}
