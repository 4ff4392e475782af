/*
 * Tries NVDA first for every non-blank speech event and uses Windows speech only as the fallback,
 * logging each fallback with the event's kind. Blank or whitespace-only text is dropped before
 * either route is tried.
 */
using NortaNo.Windows.Accessibility.Nvda;
using NortaNo.Windows.Core.Speech;
using NortaNo.Windows.Diagnostics;

namespace NortaNo.Windows.Accessibility.Speech;

public interface ISpeechCoordinator
{
    void Publish(SpeechEvent speechEvent);
}

public sealed record SpeechCoordinatorOptions
{
    public static SpeechCoordinatorOptions Default { get; } = new();
}

/// <summary>
/// Speaks through NVDA when it runs and takes the speech, otherwise through Windows speech.
/// </summary>
public sealed class SpeechCoordinator(
    INvdaBridge nvdaBridge,
    SapiWindowsSpeechSink windowsSpeechSink,
    SpeechCoordinatorOptions options,
    IDiagnosticLog? log = null) : ISpeechCoordinator
{
    private readonly SpeechCoordinatorOptions _options = options;

    public void Publish(SpeechEvent speechEvent)
    {
        if (string.IsNullOrWhiteSpace(speechEvent.Text))
        {
            return;
        }

        // IsNvdaRunning is checked first, so Speak is not called while NVDA is down. A false from
        // Speak falls through to Windows speech below.
        if (nvdaBridge.IsNvdaRunning && nvdaBridge.Speak(speechEvent.Text, speechEvent.Interrupt))
        {
            return;
        }

        log?.Info($"Speaking {speechEvent.Kind} through Windows speech.");
        windowsSpeechSink.Speak(speechEvent.Text, speechEvent.Interrupt);
    }
}
