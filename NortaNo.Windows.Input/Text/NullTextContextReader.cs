using NortaNo.Windows.Input.Focus;

namespace NortaNo.Windows.Input.Text;

/// <summary>
/// Always reports nothing. As the last reader in a fallback chain it makes every query end in null.
/// </summary>
public sealed class NullTextContextReader : ITextContextReader
{
    public TextContextSnapshot? GetSnapshot(FocusedControlInfo focusedControl)
    {
        return null;
    }

    public char? GetCharacterBeforeCaret(FocusedControlInfo focusedControl)
    {
        return null;
    }

    public char? GetCharacterAtCaret(FocusedControlInfo focusedControl)
    {
        return null;
    }

    public string? GetWordAtCaret(FocusedControlInfo focusedControl)
    {
        return null;
    }

    public string? GetForwardWordMovementText(FocusedControlInfo focusedControl)
    {
        return null;
    }

    public string? GetCurrentWord(FocusedControlInfo focusedControl)
    {
        return null;
    }

    public string? GetCurrentLine(FocusedControlInfo focusedControl)
    {
        return null;
    }

    public string? GetCurrentParagraph(FocusedControlInfo focusedControl)
    {
        return null;
    }

    public string? GetDocumentText(FocusedControlInfo focusedControl)
    {
        return null;
    }
}
