using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using NortaNo.Windows.Diagnostics;

namespace NortaNo.Windows.Accessibility.Nvda;

/// <summary>
/// Installs the NortaNo Windows NVDA add-on by asking NVDA itself to do it.
///
/// A user never runs an installer for this: the add-on lives beside the Windows
/// app and has to land in NVDA's add-on store. The request goes through NVDA's
/// headless sibling <c>nvda_slave.exe</c>, which needs a running NVDA — so NVDA
/// is started first if it is not running, and the request is retried while
/// NVDA is not yet ready to accept it.
///
/// nvda_slave does not report whether the package was actually installed, so
/// "NVDA accepted the request" is all this can know.
///
/// This type does no process or file work itself. It drives an
/// <see cref="INvdaAddonEnvironment"/> and classifies what it reports, which is
/// why the policy can be tested without a real NVDA.
/// </summary>
public sealed class NvdaAddonInstaller
{
    /// <summary>
    /// How long to give nvda_slave per attempt.
    ///
    /// A timed-out attempt is treated like an accepted one, since the request
    /// may still have reached NVDA.
    /// </summary>
    public static readonly TimeSpan SlaveTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Pause between nvda_slave attempts while NVDA is still starting up.
    /// </summary>
    public static readonly TimeSpan SlaveRetryDelay = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Upper bound on nvda_slave attempts for one install request.
    ///
    /// NVDA may still be starting when it is first asked. Twenty one-second
    /// waits cover a slow start; if NVDA still has not accepted by then, that
    /// is reported as NVDA not being ready.
    /// </summary>
    public const int MaxSlaveAttempts = 20;

    /// <summary>
    /// Appended to the add-on folder name to find the copy NVDA has staged but not yet activated;
    /// it is only read here, never written.
    /// </summary>
    private const string PendingInstallSuffix = ".pendingInstall";

    private readonly NvdaAddonPaths paths;
    private readonly INvdaAddonEnvironment environment;
    private readonly NvdaAddonRequestLedger? ledger;
    private readonly IDiagnosticLog? log;

    public NvdaAddonInstaller(NvdaAddonPaths paths, INvdaAddonEnvironment environment, NvdaAddonRequestLedger? ledger = null, IDiagnosticLog? log = null)
    {
        this.paths = paths;
        this.environment = environment;
        this.ledger = ledger;
        this.log = log;
    }

    /// <summary>Wires a real installer for the current user.</summary>
    public static NvdaAddonInstaller CreateDefault(string appBaseDirectory, IDiagnosticLog? log = null)
    {
        var paths = NvdaAddonPaths.ForCurrentUser(appBaseDirectory);
        return new NvdaAddonInstaller(
            paths,
            new SystemNvdaAddonEnvironment(paths.NvdaExePath ?? string.Empty, log),
            new NvdaAddonRequestLedger(NvdaAddonRequestLedger.DefaultFilePath),
            log);
    }

    /// <summary>What the add-on store holds now, without changing anything.</summary>
    public NvdaAddonAssessment Assess()
    {
        if (paths.NvdaExePath is null)
        {
            return new NvdaAddonAssessment(NvdaAddonState.NvdaNotInstalled, null, null, null);
        }

        // Read before the store so a missing or unreadable bundle reports BundleMissing rather
        // than treating the add-on as outdated against nothing.
        var bundle = ReadBundleManifest();
        if (bundle is null)
        {
            return new NvdaAddonAssessment(NvdaAddonState.BundleMissing, null, null, null);
        }

        var active = ReadInstalledVersion(bundle.Name);
        var pending = ReadInstalledVersion(bundle.Name + PendingInstallSuffix);

        // An active copy at or above the bundled version wins over a pending one; a pending copy
        // counts only if the active one is absent or older. Example: active 1.2, pending 1.3,
        // bundled 1.3 gives PendingRestart.
        var state = active is not null && CompareVersions(active, bundle.Version) >= 0
            ? NvdaAddonState.UpToDate
            : pending is not null && CompareVersions(pending, bundle.Version) >= 0
                ? NvdaAddonState.PendingRestart
                : active is null ? NvdaAddonState.AddonMissing : NvdaAddonState.AddonOutdated;

        return new NvdaAddonAssessment(state, bundle.Name, bundle.Version, active);
    }

    /// <summary>
    /// Starts NVDA and installs the bundled add-on if it is missing or out of
    /// date. Always returns a result the user can act on.
    /// </summary>
    public NvdaAddonInstallResult EnsureInstalled() => Install(Assess());

    /// <summary>
    /// As <see cref="EnsureInstalled"/>, but does nothing when a request for
    /// this version is already on record.
    ///
    /// This is the cold-start path. A request can sit unanswered for a long
    /// time, and without the ledger the next cold start would send another
    /// one, which is how an approval dialog ends up repeating.
    /// </summary>
    public NvdaAddonInstallResult EnsureInstalledOnce()
    {
        var assessment = Assess();
        // Only a needed install is suppressed; a version string equal to the recorded one,
        // compared ordinally, means the request was already sent, so "1.3" and "1.3.0" count as
        // different.
        if (NeedsInstall(assessment) &&
            ledger is not null &&
            string.Equals(ledger.LastRequestedVersion(), assessment.BundledVersion, StringComparison.Ordinal))
        {
            return Describe(NvdaAddonInstallOutcome.NothingToDo, assessment);
        }

        return Install(assessment);
    }

    private NvdaAddonInstallResult Install(NvdaAddonAssessment assessment)
    {
        if (!NeedsInstall(assessment))
        {
            return Describe(NvdaAddonInstallOutcome.NothingToDo, assessment);
        }

        // NvdaExePath is non-null here, because a null path yields NvdaNotInstalled, which
        // NeedsInstall rejects.
        var nvdaDirectory = Path.GetDirectoryName(paths.NvdaExePath) ?? string.Empty;
        var slaveExe = Path.Combine(nvdaDirectory, "nvda_slave.exe");
        if (!File.Exists(slaveExe))
        {
            log?.Info($"nvda_slave.exe not found beside {paths.NvdaExePath}; cannot install the NVDA add-on.");
            return Describe(NvdaAddonInstallOutcome.NvdaHelperMissing, assessment);
        }

        // A failed start ends the attempt without touching the ledger, so the next cold start
        // tries again.
        if (!environment.IsNvdaRunning())
        {
            if (!environment.TryStartNvda())
            {
                return Describe(NvdaAddonInstallOutcome.NvdaCouldNotStart, assessment);
            }
        }

        // nvda_slave can fail while NVDA is still starting, so it is retried
        // rather than trusted on the first try.
        for (var attempt = 1; attempt <= MaxSlaveAttempts; attempt++)
        {
            // Any result other than the three handled cases falls through to the delay and is
            // retried.
            switch (environment.RunSlaveInstall(slaveExe, paths.BundlePath, SlaveTimeout))
            {
                case NvdaSlaveResult.Accepted:
                case NvdaSlaveResult.TimedOut:
                    // Recorded even though NVDA's answer is not known yet.
                    ledger?.Record(assessment.BundledVersion!);
                    log?.Info($"Asked NVDA to install the NortaNo Windows add-on {assessment.BundledVersion} (attempt {attempt}).");
                    return Describe(NvdaAddonInstallOutcome.ApprovalRequested, assessment);
                // Not retried, since a helper that cannot be launched will not start on a later
                // attempt either.
                case NvdaSlaveResult.CouldNotStart:
                    return Describe(NvdaAddonInstallOutcome.NvdaHelperMissing, assessment);
            }

            // Waits after every attempt, including the last, so an exhausted run takes about
            // twenty times the retry delay plus each attempt's run time.
            environment.Delay(SlaveRetryDelay);
        }

        // The ledger is left untouched here, so a later cold start will ask again.
        log?.Info($"NVDA never accepted the add-on install request after {MaxSlaveAttempts} attempts.");
        return Describe(NvdaAddonInstallOutcome.NvdaNotReady, assessment);
    }

    /// <summary>
    /// Whether the add-on is missing or older than the bundled one.
    /// </summary>
    private static bool NeedsInstall(NvdaAddonAssessment assessment) => assessment.State is
        NvdaAddonState.AddonMissing or
        NvdaAddonState.AddonOutdated;

    private static NvdaAddonInstallResult Describe(NvdaAddonInstallOutcome outcome, NvdaAddonAssessment assessment)
    {
        // NothingToDo falls through to the assessment's state; the last arm covers a needed
        // install that EnsureInstalledOnce skipped because of the ledger.
        var guidance = outcome switch
        {
            NvdaAddonInstallOutcome.ApprovalRequested =>
                "NVDA is asking you to approve the NortaNo Windows add-on. Approve it, then restart NVDA when it offers.",

            NvdaAddonInstallOutcome.NvdaCouldNotStart =>
                "NortaNo Windows could not start NVDA to install its add-on. Start NVDA, then choose Install NVDA add-on from the NortaNo Windows tray menu.",
            NvdaAddonInstallOutcome.NvdaNotReady =>
                "NVDA did not respond to the add-on install request. Make sure NVDA is running, then choose Install NVDA add-on from the NortaNo Windows tray menu.",
            NvdaAddonInstallOutcome.NvdaHelperMissing =>
                "This NVDA installation is missing nvda_slave.exe, so the add-on could not be installed automatically.",

            _ => assessment.State switch
            {
                NvdaAddonState.NvdaNotInstalled => "NVDA is not installed, so the NortaNo Windows add-on is not needed.",
                NvdaAddonState.BundleMissing => "This copy of NortaNo Windows does not include the NVDA add-on.",
                NvdaAddonState.PendingRestart => "The NortaNo Windows NVDA add-on is approved. Restart NVDA to finish installing it.",
                NvdaAddonState.UpToDate => "The NortaNo Windows NVDA add-on is up to date.",
                _ => "The NortaNo Windows NVDA add-on install was already requested for this version."
            }
        };

        return new NvdaAddonInstallResult(outcome, assessment, guidance);
    }

    private BundleManifest? ReadBundleManifest()
    {
        try
        {
            if (!File.Exists(paths.BundlePath))
            {
                return null;
            }

            using var archive = ZipFile.OpenRead(paths.BundlePath);
            var entry = archive.GetEntry("manifest.ini");
            if (entry is null)
            {
                return null;
            }

            using var reader = new StreamReader(entry.Open());
            var fields = ParseManifest(reader.ReadToEnd());
            // Both name and version are required; a manifest missing either is treated as no
            // bundle at all.
            return fields.TryGetValue("name", out var name) && fields.TryGetValue("version", out var version)
                ? new BundleManifest(name, version)
                : null;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            log?.Info($"Could not read the bundled NVDA add-on at {paths.BundlePath}: {exception.Message}");
            return null;
        }
    }

    private string? ReadInstalledVersion(string folderName)
    {
        try
        {
            var manifest = Path.Combine(paths.AddonsDirectory, folderName, "manifest.ini");
            if (!File.Exists(manifest))
            {
                return null;
            }

            var fields = ParseManifest(File.ReadAllText(manifest));
            return fields.TryGetValue("version", out var version) ? version : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static Dictionary<string, string> ParseManifest(string text)
    {
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Splitting on '\n' leaves any '\r' on the line end, which the Trim below removes.
        foreach (var rawLine in text.Split('\n'))
        {
            var separator = rawLine.IndexOf('=');
            // Skips lines without '=' and lines starting with it, since an empty key is
            // meaningless.
            if (separator <= 0)
            {
                continue;
            }

            var key = rawLine[..separator].Trim();
            // Surrounding quotes are stripped after trimming, so version = "1.3" reads as 1.3.
            var value = rawLine[(separator + 1)..].Trim().Trim('"');
            // The first occurrence of a key wins; later duplicates are ignored.
            fields.TryAdd(key, value);
        }

        return fields;
    }

    private static int CompareVersions(string left, string right)
    {
        // Numeric comparison, so "1.10" is newer than "1.9".
        if (Version.TryParse(left, out var leftVersion) && Version.TryParse(right, out var rightVersion))
        {
            return leftVersion.CompareTo(rightVersion);
        }

        // When either side does not parse, anything but an exact match counts as older, so an
        // unparseable installed version is always reinstalled.
        return string.Equals(left, right, StringComparison.Ordinal) ? 0 : -1;
    }

    private sealed record BundleManifest(string Name, string Version);
}

/// <summary>
/// Remembers which add-on version an install request was already made for.
///
/// Without this, every NortaNo cold start while an approval is pending
/// asks NVDA again, NVDA's approval dialog comes back, and one user action
/// quietly turns into several dialogs. The ledger makes cold starts quiet once
/// a request is on record.
///
/// <see cref="DefaultFilePath"/> lives under LocalApplicationData rather than
/// in NVDA's own tree.
/// </summary>
public sealed class NvdaAddonRequestLedger
{
    private readonly string filePath;

    public NvdaAddonRequestLedger(string filePath)
    {
        this.filePath = filePath;
    }

    /// <summary>The user-local location shared by every install of this product.</summary>
    public static string DefaultFilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "NortaNoWindows",
        "nvda-addon-request.json");

    /// <summary>The version a request was last made for, or null if there is none.</summary>
    public string? LastRequestedVersion()
    {
        try
        {
            if (!File.Exists(filePath))
            {
                return null;
            }

            var entry = JsonSerializer.Deserialize<Entry>(File.ReadAllText(filePath));
            // A file holding JSON null yields null, which counts as no request on record.
            return entry?.RequestedVersion;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public void Record(string version)
    {
        try
        {
            // The directory is created first because the write fails when a folder is missing.
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            File.WriteAllText(
                filePath,
                JsonSerializer.Serialize(new Entry(version, DateTimeOffset.UtcNow)));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Losing the record costs only a repeated install prompt, which is
            // never worth failing the request over.
        }
    }

    /// <summary>
    /// The timestamp is nullable so a file written without it still deserializes.
    /// </summary>
    internal sealed record Entry(string RequestedVersion, DateTimeOffset? RequestedAtUtc);
}
