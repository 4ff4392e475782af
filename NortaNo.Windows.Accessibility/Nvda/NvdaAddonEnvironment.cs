/*
 * Holds the records and enums that describe NVDA's add-on situation, and the process work behind
 * it: finding nvda.exe through its App Paths registration, telling whether NVDA runs, starting it,
 * and running nvda_slave to hand it a package. Callers use INvdaAddonEnvironment, which
 * SystemNvdaAddonEnvironment fills with real processes and thread sleeps, so that work can be
 * swapped out. NvdaLauncher joins the registry lookup to that environment and makes one start
 * attempt per call, only when NVDA is installed and not already running.
 */
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Win32;
using NortaNo.Windows.Diagnostics;

namespace NortaNo.Windows.Accessibility.Nvda;

/// <summary>
/// NvdaExePath is null when NVDA is not installed; BundlePath is the add-on shipped with this
/// program.
/// </summary>
public sealed record NvdaAddonPaths(string? NvdaExePath, string AddonsDirectory, string BundlePath)
{
    public const string BundleFileName = "nortanoWindows.nvda-addon";

    /// <summary>
    /// nvda.exe as its installer registers it under App Paths, the add-ons folder of NVDA's user
    /// configuration, and the bundle beside this program.
    /// </summary>
    public static NvdaAddonPaths ForCurrentUser(string appBaseDirectory) => new(
        FindNvdaExe(),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "nvda", "addons"),
        Path.Combine(appBaseDirectory, BundleFileName));

    /// <summary>
    /// Reads the default value of the App Paths key under HKEY_LOCAL_MACHINE. A missing key, a
    /// value that is not a string, or a path whose file no longer exists all give null.
    /// </summary>
    internal static string? FindNvdaExe()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\nvda.exe");
        return key?.GetValue(null) is string path && File.Exists(path) ? path : null;
    }
}

public enum NvdaAddonState
{
    NvdaNotInstalled,
    BundleMissing,
    AddonMissing,
    AddonOutdated,
    PendingRestart,
    UpToDate
}

public sealed record NvdaAddonAssessment(
    NvdaAddonState State,
    string? AddonName,
    string? BundledVersion,
    string? InstalledVersion);

public enum NvdaAddonInstallOutcome
{
    NothingToDo,
    ApprovalRequested,
    NvdaCouldNotStart,
    NvdaNotReady,
    NvdaHelperMissing,
    Installed,
    Replaced,
    RemovedObsolete,
    AlreadyInstalled
}

public sealed record NvdaAddonInstallResult(
    NvdaAddonInstallOutcome Outcome,
    NvdaAddonAssessment Assessment,
    string Message);

public enum NvdaSlaveResult
{
    Accepted,
    Failed,
    TimedOut,
    CouldNotStart
}

/// <summary>
/// The process work the add-on installer asks for.
/// </summary>
public interface INvdaAddonEnvironment
{
    bool IsNvdaRunning();

    bool TryStartNvda();

    NvdaSlaveResult RunSlaveInstall(string slaveExePath, string bundlePath, TimeSpan timeout);

    void Delay(TimeSpan delay);
}

public sealed class SystemNvdaAddonEnvironment(string nvdaExePath, IDiagnosticLog? log = null) : INvdaAddonEnvironment
{
    /// <summary>
    /// Any process named nvda on this computer counts, whichever user started it.
    /// </summary>
    public bool IsNvdaRunning() => Process.GetProcessesByName("nvda").Length > 0;

    public bool TryStartNvda()
    {
        try
        {
            // Disposing the Process object only releases its handle, and NVDA keeps running. A
            // null return, which Process.Start gives when no new process was started, counts as
            // failure.
            using var process = Process.Start(nvdaExePath);
            return process is not null;
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            log?.Error(exception, "Could not start NVDA.");
            return false;
        }
    }

    /// <summary>
    /// nvda_slave's addons_installAddonPackage asks the running NVDA to install the package; exit
    /// code 0 means NVDA took the request.
    /// </summary>
    public NvdaSlaveResult RunSlaveInstall(string slaveExePath, string bundlePath, TimeSpan timeout)
    {
        Process? process;
        try
        {
            // The bundle path is quoted so that a path with spaces stays a single argument.
            process = Process.Start(new ProcessStartInfo(slaveExePath, $"addons_installAddonPackage \"{bundlePath}\"")
            {
                UseShellExecute = false
            });
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            log?.Error(exception, "Could not start nvda_slave.");
            return NvdaSlaveResult.CouldNotStart;
        }

        if (process is null)
        {
            return NvdaSlaveResult.CouldNotStart;
        }

        using (process)
        {
            // On timeout nvda_slave is not stopped; leaving the using block only releases this
            // object's handle.
            if (!process.WaitForExit((int)timeout.TotalMilliseconds))
            {
                return NvdaSlaveResult.TimedOut;
            }

            // Only exit code 0 counts as accepted; any other exit code gives Failed.
            return process.ExitCode == 0 ? NvdaSlaveResult.Accepted : NvdaSlaveResult.Failed;
        }
    }

    /// <summary>
    /// Blocks the calling thread for the whole delay.
    /// </summary>
    public void Delay(TimeSpan delay) => Thread.Sleep(delay);
}

public static class NvdaLauncher
{
    /// <summary>Starts NVDA when it is installed and not running.</summary>
    public static void EnsureRunning(IDiagnosticLog? log = null)
    {
        var nvdaExePath = NvdaAddonPaths.FindNvdaExe();
        if (nvdaExePath is null)
        {
            return;
        }

        var environment = new SystemNvdaAddonEnvironment(nvdaExePath, log);
        // A failed start is already logged by TryStartNvda; here only success is logged.
        if (!environment.IsNvdaRunning() && environment.TryStartNvda())
        {
            log?.Info("Started NVDA.");
        }
    }
}
