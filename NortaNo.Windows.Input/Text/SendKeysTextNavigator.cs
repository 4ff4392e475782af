using NortaNo.Windows.Diagnostics;
using WinFormsSendKeys = System.Windows.Forms.SendKeys;

namespace NortaNo.Windows.Input.Text;

/// <summary>
/// Moves the caret by sending editing keys to the focused window. Word and paragraph moves rely on
/// the target honoring Ctrl+arrow.
/// </summary>
public sealed class SendKeysTextNavigator(IDiagnosticLog? log = null) : ITextNavigator
{
    private readonly IDiagnosticLog? _log = log;

    public bool MovePreviousCharacter() => Send("{LEFT}");

    public bool MoveNextCharacter() => Send("{RIGHT}");

    public bool MovePreviousWord() => Send("^{LEFT}");

    public bool MoveNextWord() => Send("^{RIGHT}");

    public bool MoveLeft(int characterCount)
    {
        // Zero or negative counts return false without moving.
        return characterCount <= 0 ? false : SendRepeated("{LEFT}", characterCount);
    }

    public bool MoveRight(int characterCount)
    {
        return characterCount <= 0 ? false : SendRepeated("{RIGHT}", characterCount);
    }

    public bool MovePreviousLine() => Send("{UP}");

    public bool MoveNextLine() => Send("{DOWN}");

    public bool MovePreviousParagraph() => Send("^{UP}");

    public bool MoveNextParagraph() => Send("^{DOWN}");

    private bool Send(string keys)
    {
        try
        {
            WinFormsSendKeys.SendWait(keys);
            return true;
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.Threading.ThreadStateException)
        {
            _log?.Error(exception, $"Navigation send failed: {keys}");
            return false;
        }
    }

    /// <summary>
    /// Sends one key at a time with a short pause between them. It stops at the first failure, so
    /// the caret may have moved part way.
    /// </summary>
    private bool SendRepeated(string keys, int count)
    {
        for (var index = 0; index < count; index++)
        {
            if (!Send(keys))
            {
                return false;
            }

            Thread.Sleep(2);
        }

        return true;
    }
}
