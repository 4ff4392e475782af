using NortaNo.Windows.Core.Speech;
using NortaNo.Windows.Input.Focus;

namespace NortaNo.Windows.Input.Text;

/// <summary>
/// Types into the focused control; each member returns false when the input could not be sent.
/// </summary>
public interface ITextInjector
{
    bool InsertText(string text);

    bool Backspace();

    bool Enter();
}

/// <summary>
/// Moves the caret of the focused control; each member returns false when the move could not be
/// sent.
/// </summary>
public interface ITextNavigator
{
    bool MovePreviousCharacter();

    bool MoveNextCharacter();

    bool MovePreviousWord();

    bool MoveNextWord();

    bool MoveLeft(int characterCount);

    bool MoveRight(int characterCount);

    bool MovePreviousLine();

    bool MoveNextLine();

    bool MovePreviousParagraph();

    bool MoveNextParagraph();
}

/// <summary>
/// Reads the text around the caret of the focused control; null means nothing could be read.
/// </summary>
public interface ITextContextReader
{
    TextContextSnapshot? GetSnapshot(FocusedControlInfo focusedControl);

    char? GetCharacterBeforeCaret(FocusedControlInfo focusedControl);

    char? GetCharacterAtCaret(FocusedControlInfo focusedControl);

    string? GetWordAtCaret(FocusedControlInfo focusedControl);

    string? GetForwardWordMovementText(FocusedControlInfo focusedControl);

    string? GetCurrentWord(FocusedControlInfo focusedControl);

    string? GetCurrentLine(FocusedControlInfo focusedControl);

    string? GetCurrentParagraph(FocusedControlInfo focusedControl);

    string? GetDocumentText(FocusedControlInfo focusedControl);
}

/// <summary>
/// TargetCaret is where the caret should go and Speech what to say there.
/// </summary>
public sealed record TextNavigationResult(bool Handled, int TargetCaret, string Speech, SpeechEventKind SpeechKind);
