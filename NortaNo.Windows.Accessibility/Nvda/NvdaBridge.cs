/*
 * Speaks text through NVDA via an INvdaControllerClient. Each Speak call checks that the client
 * loaded and that NVDA answers as running before any speech is sent, and logs why speech was
 * skipped or failed.
 */
using System.Diagnostics;
using NortaNo.Windows.Diagnostics;

namespace NortaNo.Windows.Accessibility.Nvda;

public sealed class NvdaBridge : INvdaBridge
{
    private readonly INvdaControllerClient controllerClient;
    private readonly IDiagnosticLog? log;

    public NvdaBridge(INvdaControllerClient controllerClient, IDiagnosticLog? log = null)
    {
        this.controllerClient = controllerClient;
        this.log = log;
    }

    public NvdaBridge(IDiagnosticLog? log = null)
        : this(new NvdaControllerClient(NvdaControllerClientOptions.Default, log), log)
    {
    }

    /// <summary>
    /// If the controller client could not load, this falls back to looking for a process named
    /// nvda. So it can be true while Speak still returns false.
    /// </summary>
    public bool IsNvdaRunning => controllerClient.IsAvailable
        ? controllerClient.TestIfRunning()
        : Process.GetProcessesByName("nvda").Length > 0;

    public bool Speak(string text, bool interrupt = true)
    {
        if (!controllerClient.IsAvailable)
        {
            log?.Warning("NVDA controller client is unavailable.");
            return false;
        }

        if (!controllerClient.TestIfRunning())
        {
            log?.Info("NVDA controller client reports NVDA is not running.");
            return false;
        }

        // Stops NVDA's current speech before the new text is sent.
        if (interrupt)
        {
            controllerClient.CancelSpeech();
        }

        var succeeded = controllerClient.SpeakText(text);
        if (!succeeded)
        {
            log?.Warning($"NVDA speech failed for text: {LogPrivacy.Text(text)}");
        }

        return succeeded;
    }
}
