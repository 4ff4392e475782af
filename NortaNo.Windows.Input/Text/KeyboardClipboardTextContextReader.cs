using System.Runtime.InteropServices;
using NortaNo.Windows.Diagnostics;
using NortaNo.Windows.Input.Focus;
using WinFormsClipboard = System.Windows.Forms.Clipboard;
using WinFormsDataObject = System.Windows.Forms.IDataObject;
using WinFormsSendKeys = System.Windows.Forms.SendKeys;

namespace NortaNo.Windows.Input.Text;

/// <summary>
/// Reads text by selecting with keystrokes and copying to the clipboard, then moves the caret back
/// and puts the old clipboard contents back. It sends keys to whatever window has focus, so focus
/// must not change during a call.
/// </summary>
public sealed class KeyboardClipboardTextContextReader(IDiagnosticLog? log = null) : ITextContextReader
{
    private readonly IDiagnosticLog? _log = log;

    public TextContextSnapshot? GetSnapshot(FocusedControlInfo focusedControl)
    {
        return CaptureSnapshotPreservingCaret();
    }

    public char? GetCharacterBeforeCaret(FocusedControlInfo focusedControl)
    {
        var text = CaptureSelection("+{LEFT}", "{RIGHT}");
        return string.IsNullOrEmpty(text) ? null : text[0];
    }

    public char? GetCharacterAtCaret(FocusedControlInfo focusedControl)
    {
        var text = CaptureSelection("+{RIGHT}", "{LEFT}");
        return string.IsNullOrEmpty(text) ? null : text[0];
    }

    public string? GetWordAtCaret(FocusedControlInfo focusedControl)
    {
        return CaptureSelection("^+{RIGHT}", "{LEFT}");
    }

    public string? GetForwardWordMovementText(FocusedControlInfo focusedControl)
    {
        return CaptureSelection("^+{RIGHT}", "{LEFT}");
    }

    public string? GetCurrentWord(FocusedControlInfo focusedControl)
    {
        return CaptureSelection("^+{LEFT}", "{RIGHT}");
    }

    public string? GetCurrentLine(FocusedControlInfo focusedControl)
    {
        return CaptureCurrentLinePreservingCaret();
    }

    public string? GetCurrentParagraph(FocusedControlInfo focusedControl)
    {
        // Copied in two halves from the caret, each selection collapsing back to the caret.
        var text = CaptureSelection("^+{UP}", "{RIGHT}") + CaptureSelection("^+{DOWN}", "{LEFT}");
        return text.Length == 0 ? null : text;
    }

    public string? GetDocumentText(FocusedControlInfo focusedControl)
    {
        var text = CaptureSelection("^+{HOME}", "{RIGHT}") + CaptureSelection("^+{END}", "{LEFT}");
        return text.Length == 0 ? null : text;
    }

    /// <summary>
    /// Order matters: the clipboard is saved before any keys are sent, and cleared before copying
    /// so that stale text is never read as the selection. The restore keys collapse the selection
    /// to the side the caret started from; with nothing selected (at an edge of the document) they
    /// are not sent, since they would move the caret.
    /// </summary>
    private string? CaptureSelection(string selectKeys, string restoreKeys)
    {
        WinFormsDataObject? previousClipboard = null;
        var selectionSent = false;

        try
        {
            previousClipboard = SaveClipboard();
            WinFormsSendKeys.SendWait(selectKeys);
            selectionSent = true;
            // Short pauses give the target application time to apply the selection and fill the
            // clipboard before the next step.
            Thread.Sleep(25);
            WinFormsClipboard.Clear();
            WinFormsSendKeys.SendWait("^c");
            Thread.Sleep(25);

            var text = WinFormsClipboard.ContainsText() ? WinFormsClipboard.GetText() : null;
            if (!string.IsNullOrEmpty(text))
            {
                WinFormsSendKeys.SendWait(restoreKeys);
            }

            RestoreClipboard(previousClipboard);
            return string.IsNullOrEmpty(text) ? null : text;
        }
        catch (Exception exception) when (IsRecoverableClipboardError(exception))
        {
            _log?.Error(exception, "Keyboard clipboard text read failed.");
            // The selection is collapsed even when the clipboard failed, so the next key does not
            // type over it.
            if (selectionSent)
            {
                WinFormsSendKeys.SendWait(restoreKeys);
            }

            RestoreClipboard(previousClipboard);
            return null;
        }
    }

    private TextContextSnapshot? CaptureSnapshotPreservingCaret()
    {
        WinFormsDataObject? previousClipboard = null;

        try
        {
            previousClipboard = SaveClipboard();
            WinFormsSendKeys.SendWait("^+{HOME}");
            Thread.Sleep(25);
            WinFormsClipboard.Clear();
            WinFormsSendKeys.SendWait("^c");
            Thread.Sleep(25);
            var beforeCaret = WinFormsClipboard.ContainsText() ? WinFormsClipboard.GetText() : string.Empty;
            // With nothing before the caret there is no selection to collapse, so the extra Right
            // is skipped.
            if (!string.IsNullOrEmpty(beforeCaret))
            {
                WinFormsSendKeys.SendWait("{RIGHT}");
            }

            WinFormsSendKeys.SendWait("^a");
            Thread.Sleep(25);
            WinFormsClipboard.Clear();
            WinFormsSendKeys.SendWait("^c");
            Thread.Sleep(25);
            var documentText = WinFormsClipboard.ContainsText() ? WinFormsClipboard.GetText() : string.Empty;
            // Left collapses the select-all to the document start, then the caret walks right by
            // the normalized prefix length. For example, "ab\r\ncd" before the caret normalizes to
            // "ab\ncd", giving 5 steps.
            WinFormsSendKeys.SendWait("{LEFT}");
            var caretIndex = Clean(beforeCaret) is { } cleanedBeforeCaret ? cleanedBeforeCaret.Length : 0;
            if (caretIndex > 0)
            {
                WinFormsSendKeys.SendWait(caretIndex == 1 ? "{RIGHT}" : $"{{RIGHT {caretIndex}}}");
            }

            RestoreClipboard(previousClipboard);
            var cleanedDocument = Clean(documentText) ?? string.Empty;
            // The caret is clamped because the prefix and the whole document come from two
            // separate copies and may disagree.
            return new TextContextSnapshot(cleanedDocument, Math.Clamp(caretIndex, 0, cleanedDocument.Length));
        }
        catch (Exception exception) when (IsRecoverableClipboardError(exception))
        {
            _log?.Error(exception, "Keyboard clipboard snapshot read failed.");
            RestoreClipboard(previousClipboard);
            return null;
        }
    }

    private string? CaptureCurrentLinePreservingCaret()
    {
        WinFormsDataObject? previousClipboard = null;

        try
        {
            previousClipboard = SaveClipboard();
            WinFormsSendKeys.SendWait("+{HOME}");
            Thread.Sleep(25);
            WinFormsClipboard.Clear();
            WinFormsSendKeys.SendWait("^c");
            Thread.Sleep(25);
            var beforeCaret = WinFormsClipboard.ContainsText() ? WinFormsClipboard.GetText() : string.Empty;
            // Right collapses the Shift+Home selection back to the caret; Home then Shift+End
            // selects the whole line.
            WinFormsSendKeys.SendWait("{RIGHT}");
            WinFormsSendKeys.SendWait("{HOME}+{END}");
            Thread.Sleep(25);
            WinFormsClipboard.Clear();
            WinFormsSendKeys.SendWait("^c");
            Thread.Sleep(25);

            var line = WinFormsClipboard.ContainsText() ? WinFormsClipboard.GetText() : null;
            WinFormsSendKeys.SendWait("{HOME}");
            // Steps use the raw clipboard length with no newline normalization, unlike the
            // snapshot path.
            var horizontalStepsToRestoreCaret = beforeCaret.Length;
            if (horizontalStepsToRestoreCaret > 0)
            {
                WinFormsSendKeys.SendWait($"{{RIGHT {horizontalStepsToRestoreCaret}}}");
            }

            RestoreClipboard(previousClipboard);
            return string.IsNullOrEmpty(line) ? null : line;
        }
        catch (Exception exception) when (IsRecoverableClipboardError(exception))
        {
            _log?.Error(exception, "Keyboard clipboard line read failed.");
            RestoreClipboard(previousClipboard);
            return null;
        }
    }

    /// <summary>
    /// The object that GetDataObject returns reads the live clipboard, which the later clear
    /// empties, so each of its formats is copied into a data object of our own.
    /// </summary>
    private static WinFormsDataObject? SaveClipboard()
    {
        var current = WinFormsClipboard.GetDataObject();
        if (current is null)
        {
            return null;
        }

        var saved = new System.Windows.Forms.DataObject();
        foreach (var format in current.GetFormats(autoConvert: false))
        {
            if (current.GetData(format, autoConvert: false) is { } data)
            {
                saved.SetData(format, autoConvert: false, data);
            }
        }

        return saved;
    }

    /// <summary>
    /// Copy is true so the restored data stays on the clipboard after this process exits. A null
    /// saved object means the clipboard ends up cleared.
    /// </summary>
    private void RestoreClipboard(WinFormsDataObject? previousClipboard)
    {
        try
        {
            if (previousClipboard is null)
            {
                WinFormsClipboard.Clear();
            }
            else
            {
                WinFormsClipboard.SetDataObject(previousClipboard, copy: true);
            }
        }
        catch (Exception exception) when (IsRecoverableClipboardError(exception))
        {
            _log?.Error(exception, "Clipboard restore failed.");
        }
    }

    /// <summary>
    /// Only these exception types are caught; any other exception propagates, and the clipboard is
    /// not restored.
    /// </summary>
    private static bool IsRecoverableClipboardError(Exception exception)
    {
        return exception is InvalidOperationException or ThreadStateException or ExternalException;
    }

    /// <summary>
    /// Turns CRLF and lone CR into LF, so "a\r\nb\rc" becomes "a\nb\nc". Empty or null gives null.
    /// </summary>
    private static string? Clean(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        var normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
        return normalized.Length == 0 ? null : normalized;
    }
}
