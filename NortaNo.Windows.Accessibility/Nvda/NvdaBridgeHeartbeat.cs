namespace NortaNo.Windows.Accessibility.Nvda;

/// <summary>
/// A liveness sample reported by the NortaNo Windows bridge inside NVDA.
///
/// <para>
/// <see cref="Suppressing"/> is not a repetition of
/// <see cref="INvdaBridge.IsNvdaRunning"/>: process presence says NVDA is up,
/// while this reports what the bridge inside NVDA is doing.
/// </para>
/// </summary>
public sealed record NvdaBridgeHeartbeat(
    DateTimeOffset TimestampUtc,
    bool Suppressing,
    string? AddonVersion = null,
    int? NvdaPid = null,
    int? PollIntervalMs = null,
    bool AppSleep = false);
