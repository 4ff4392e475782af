namespace NortaNo.Windows.Accessibility.Nvda;

public interface INvdaBridge
{
    bool IsNvdaRunning { get; }

    /// <summary>Returns false when NVDA could not take the speech.</summary>
    bool Speak(string text, bool interrupt = true);
}

/// <summary>
/// The NVDA controller client DLL's exports; every member is false while the DLL is not loaded.
/// </summary>
public interface INvdaControllerClient
{
    bool IsAvailable { get; }

    bool TestIfRunning();

    bool CancelSpeech();

    bool SpeakText(string text);
}

/// <summary>
/// The directories searched, in order, for the NVDA controller client DLL.
/// </summary>
public sealed record NvdaControllerClientOptions(IReadOnlyList<string> ProbeDirectories)
{
    /// <summary>This program's folder, then NVDA's installation folder when NVDA is installed.</summary>
    public static NvdaControllerClientOptions Default => new(
        new[] { AppContext.BaseDirectory, Path.GetDirectoryName(NvdaAddonPaths.FindNvdaExe() ?? string.Empty) }
            .Where(directory => !string.IsNullOrEmpty(directory))
            .ToArray()!);
}
