// Stand-in for the Windows-only System.Speech assembly (not a speech engine): the synthesizer
// appends each thing it says as one line to the stand-in desktop's transcript, the file "speech"
// in the folder named by NORTANO_DESKTOP.
namespace System.Speech.Synthesis;

public class Prompt
{
    internal Prompt(string text)
    {
        Text = text;
    }

    internal string Text { get; }
}

public sealed class SpeechSynthesizer : IDisposable
{
    private static readonly object TranscriptLock = new();

    public Prompt SpeakAsync(string textToSpeak)
    {
        var folder = Environment.GetEnvironmentVariable("NORTANO_DESKTOP") ?? ".";
        lock (TranscriptLock)
        {
            File.AppendAllText(Path.Combine(folder, "speech"), textToSpeak.Replace('\n', ' ') + "\n");
        }

        return new Prompt(textToSpeak);
    }

    /// <summary>Each line is written whole at once, so nothing is left to cancel.</summary>
    public void SpeakAsyncCancelAll()
    {
    }

    public void Dispose()
    {
    }
}
