/*
 * Every query takes a new snapshot of whatever element has focus at the time of the call, turning
 * CRLF into LF in both the text and the caret count. Read clamps the caret into the text, applies
 * a selector, and turns an empty result into null, so callers get either text or null. The word
 * selectors use NextWordStart and PreviousWordStart, and the line selector searches for LF around
 * the caret.
 */
using System.Windows.Automation;
using System.Windows.Automation.Text;
using NortaNo.Windows.Diagnostics;
using NortaNo.Windows.Input.Focus;

namespace NortaNo.Windows.Input.Text;

/// <summary>
/// Reads the focused element's text and caret through its UI Automation TextPattern; words and lines
/// are cut from that snapshot, as Ctrl+Shift+arrows and Home/End would select them.
/// </summary>
public sealed class UiAutomationTextContextReader(IDiagnosticLog? log = null) : ITextContextReader
{
    private readonly IDiagnosticLog? _log = log;

    public TextContextSnapshot? GetSnapshot(FocusedControlInfo focusedControl)
    {
        try
        {
            if (AutomationElement.FocusedElement is not { } element ||
                !element.TryGetCurrentPattern(TextPattern.Pattern, out var pattern))
            {
                // No focused element or no TextPattern gives null, as do the two caught exception
                // types.
                return null;
            }

            var textPattern = (TextPattern)pattern;
            var document = textPattern.DocumentRange;
            var text = document.GetText(-1).Replace("\r\n", "\n");
            var selection = textPattern.GetSelection();
            // With an empty selection array, the caret is placed at the end of the text.
            if (selection.Length == 0)
            {
                return new TextContextSnapshot(text, text.Length);
            }

            // The caret is the length of the text from the document start to the selection start.
            var beforeCaret = document.Clone();
            // Moving the clone's end to the selection start leaves only the text before the caret.
            // For ab, CR LF, cd with the caret before c, the range reads ab plus CR LF, which
            // normalises to three characters; caret 3 is c in the normalised text.
            beforeCaret.MoveEndpointByRange(TextPatternRangeEndpoint.End, selection[0], TextPatternRangeEndpoint.Start);
            // The Min keeps the caret inside the snapshot if the text changed between the two
            // reads.
            return new TextContextSnapshot(text, Math.Min(text.Length, beforeCaret.GetText(-1).Replace("\r\n", "\n").Length));
        }
        catch (Exception exception) when (exception is ElementNotAvailableException or InvalidOperationException)
        {
            _log?.Error(exception, "UI Automation text read failed.");
            return null;
        }
    }

    public char? GetCharacterBeforeCaret(FocusedControlInfo focusedControl)
    {
        return GetSnapshot(focusedControl) is { } snapshot && snapshot.CaretIndex > 0
            ? snapshot.Text[snapshot.CaretIndex - 1]
            : null;
    }

    public char? GetCharacterAtCaret(FocusedControlInfo focusedControl)
    {
        return GetSnapshot(focusedControl) is { } snapshot && snapshot.CaretIndex < snapshot.Text.Length
            ? snapshot.Text[snapshot.CaretIndex]
            : null;
    }

    public string? GetWordAtCaret(FocusedControlInfo focusedControl)
    {
        // Runs from the caret to the next word start, trailing spaces included. In hello world
        // with the caret at 2, it gives llo followed by a space.
        return Read(focusedControl, (text, caret) => text[caret..NextWordStart(text, caret)]);
    }

    public string? GetForwardWordMovementText(FocusedControlInfo focusedControl)
    {
        return GetWordAtCaret(focusedControl);
    }

    public string? GetCurrentWord(FocusedControlInfo focusedControl)
    {
        // With the caret at the end of hello world, PreviousWordStart goes back to 6 and the
        // result is world.
        return Read(focusedControl, (text, caret) => text[PreviousWordStart(text, caret)..caret]);
    }

    public string? GetCurrentLine(FocusedControlInfo focusedControl)
    {
        return Read(focusedControl, (text, caret) =>
        {
            // For ab, LF, cd with the caret at 3, the newline at 2 starts the line at 3 and the
            // text end closes it, giving cd. With the caret at 2 no earlier newline is found,
            // giving ab.
            var previousNewline = text.LastIndexOf('\n', Math.Max(0, caret - 1));
            var start = previousNewline < 0 || previousNewline >= caret ? 0 : previousNewline + 1;
            var end = text.IndexOf('\n', caret);
            return text[start..(end < 0 ? text.Length : end)];
        });
    }

    public string? GetCurrentParagraph(FocusedControlInfo focusedControl)
    {
        return GetCurrentLine(focusedControl);
    }

    public string? GetDocumentText(FocusedControlInfo focusedControl)
    {
        return Read(focusedControl, (text, _) => text);
    }

    private string? Read(FocusedControlInfo focusedControl, Func<string, int, string> select)
    {
        var snapshot = GetSnapshot(focusedControl);
        var value = snapshot is null ? null : select(snapshot.Text, Math.Clamp(snapshot.CaretIndex, 0, snapshot.Text.Length));
        return string.IsNullOrEmpty(value) ? null : value;
    }

    private static int NextWordStart(string text, int caret)
    {
        var index = caret;
        while (index < text.Length && !char.IsWhiteSpace(text[index]))
            index++;
        // Only the space character is skipped after a word, so a tab or newline ends the move.
        while (index < text.Length && text[index] == ' ')
            index++;
        return index;
    }

    private static int PreviousWordStart(string text, int caret)
    {
        var index = caret;
        // Mirrors NextWordStart: spaces before the caret are stepped over first, then the word
        // itself.
        while (index > 0 && text[index - 1] == ' ')
            index--;
        while (index > 0 && !char.IsWhiteSpace(text[index - 1]))
            index--;
        return index;
    }
}
