/*
 * Speaks text asynchronously through one SpeechSynthesizer kept for the object's life. With
 * interrupt set, it first cancels speech that is playing or queued. The two caught exception types
 * are logged instead of thrown.
 */
using System.Speech.Synthesis;
using NortaNo.Windows.Diagnostics;

namespace NortaNo.Windows.Accessibility.Speech;

/// <summary>
/// Windows speech through System.Speech's synthesizer, for when NVDA cannot speak.
/// </summary>
public sealed class SapiWindowsSpeechSink(IDiagnosticLog? log = null) : IDisposable
{
    private readonly SpeechSynthesizer synthesizer = new();

    public void Speak(string text, bool interrupt)
    {
        try
        {
            if (interrupt)
            {
                synthesizer.SpeakAsyncCancelAll();
            }

            // Without interrupt, SpeakAsync queues this text behind earlier speech.
            synthesizer.SpeakAsync(text);
        }
        catch (Exception exception) when (exception is InvalidOperationException or PlatformNotSupportedException)
        {
            log?.Error(exception, "Windows speech failed.");
        }
    }

    public void Dispose() => synthesizer.Dispose();
}
