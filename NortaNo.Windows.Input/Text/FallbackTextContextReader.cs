using NortaNo.Windows.Input.Focus;

namespace NortaNo.Windows.Input.Text;

/// <summary>
/// Asks each reader in constructor order and returns the first usable answer; order the array from
/// most preferred to last resort. An empty array makes every method return null.
/// </summary>
public sealed class FallbackTextContextReader(params ITextContextReader[] readers) : ITextContextReader
{
    private readonly ITextContextReader[] _readers = readers;

    public TextContextSnapshot? GetSnapshot(FocusedControlInfo focusedControl)
    {
        return FirstReference(reader => reader.GetSnapshot(focusedControl));
    }

    public char? GetCharacterBeforeCaret(FocusedControlInfo focusedControl)
    {
        return FirstValue(reader => reader.GetCharacterBeforeCaret(focusedControl));
    }

    public char? GetCharacterAtCaret(FocusedControlInfo focusedControl)
    {
        return FirstValue(reader => reader.GetCharacterAtCaret(focusedControl));
    }

    public string? GetWordAtCaret(FocusedControlInfo focusedControl)
    {
        return FirstText(reader => reader.GetWordAtCaret(focusedControl));
    }

    public string? GetForwardWordMovementText(FocusedControlInfo focusedControl)
    {
        return FirstText(reader => reader.GetForwardWordMovementText(focusedControl));
    }

    public string? GetCurrentWord(FocusedControlInfo focusedControl)
    {
        return FirstText(reader => reader.GetCurrentWord(focusedControl));
    }

    public string? GetCurrentLine(FocusedControlInfo focusedControl)
    {
        return FirstText(reader => reader.GetCurrentLine(focusedControl));
    }

    public string? GetCurrentParagraph(FocusedControlInfo focusedControl)
    {
        return FirstText(reader => reader.GetCurrentParagraph(focusedControl));
    }

    public string? GetDocumentText(FocusedControlInfo focusedControl)
    {
        return FirstText(reader => reader.GetDocumentText(focusedControl));
    }

    /// <summary>
    /// A reader that throws is skipped, not fatal, so one failing method never blocks the later
    /// ones. A null character means "try the next reader".
    /// </summary>
    private char? FirstValue(Func<ITextContextReader, char?> read)
    {
        foreach (var reader in _readers)
        {
            char? value;
            try
            {
                value = read(reader);
            }
            catch
            {
                continue;
            }

            if (value.HasValue)
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Empty strings count as no answer here, so a reader returning "" falls through to the next
    /// one. If all readers return "" or null, the result is null, never "".
    /// </summary>
    private string? FirstText(Func<ITextContextReader, string?> read)
    {
        foreach (var reader in _readers)
        {
            string? text;
            try
            {
                text = read(reader);
            }
            catch
            {
                continue;
            }

            if (!string.IsNullOrEmpty(text))
            {
                return text;
            }
        }

        return null;
    }

    /// <summary>
    /// Only null falls through; any non-null object, even a snapshot with empty text, stops the
    /// search.
    /// </summary>
    private T? FirstReference<T>(Func<ITextContextReader, T?> read)
        where T : class
    {
        foreach (var reader in _readers)
        {
            T? value;
            try
            {
                value = read(reader);
            }
            catch
            {
                continue;
            }

            if (value is not null)
            {
                return value;
            }
        }

        return null;
    }
}
