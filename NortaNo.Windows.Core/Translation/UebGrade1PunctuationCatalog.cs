/*
 * Holds a fixed table of punctuation and symbol entries and looks them up by their braille cell
 * string. Each entry pairs printed text and a spoken name with its dot numbers and the matching
 * Unicode braille characters. TryGetText and TryGetSymbol find an exact match. IsPrefix tells
 * whether a partial cell string could still grow into a longer entry.
 */
namespace NortaNo.Windows.Core.Translation;

/// <summary>
/// DotSequence writes each cell's dot numbers, with cells separated by hyphens. BrailleSequence
/// holds the same cells as Unicode braille characters, one per cell, and is the only lookup key.
/// </summary>
public sealed record UebGrade1PunctuationSymbol(string Text, string Name, string DotSequence, string BrailleSequence);

public static class UebGrade1PunctuationCatalog
{
    /// <summary>
    /// Printed text repeats across entries with different braille, as with quotation mark, slash,
    /// square brackets, "-" and dash. Lookups therefore go only from braille to text. Every search
    /// scans this list in order, and the first match wins.
    /// </summary>
    public static IReadOnlyList<UebGrade1PunctuationSymbol> Symbols { get; } =
    [
        new(",", "comma", "2", "⠂"),
        new(";", "semicolon", "23", "⠆"),
        new(":", "colon", "25", "⠒"),
        new(".", "full stop", "256", "⠲"),
        new("!", "exclamation mark", "235", "⠖"),
        new("?", "question mark", "236", "⠦"),
        new("'", "apostrophe", "3", "⠄"),
        new("\"", "quotation mark", "356", "⠴"),
        new("-", "hyphen", "36", "⠤"),
        new("/", "slash", "34", "⠌"),
        new("(", "open bracket", "5-126", "⠐⠣"),
        new(")", "close bracket", "5-345", "⠐⠜"),
        new("[", "open square bracket", "46-126", "⠨⠣"),
        new("]", "close square bracket", "46-345", "⠨⠜"),
        new("%", "percent", "46-356", "⠨⠴"),
        new("_", "underscore", "46-36", "⠨⠤"),
        new("+", "plus", "5-235", "⠐⠖"),
        new("-", "minus", "5-36", "⠐⠤"),
        new("×", "multiply", "5-236", "⠐⠦"),
        new("÷", "divide", "5-34", "⠐⠌"),
        new("=", "equals", "5-2356", "⠐⠶"),
        new("*", "asterisk", "5-35", "⠐⠔"),
        new("\"", "quotation mark", "5-2", "⠐⠂"),
        new("@", "at sign", "4-1", "⠈⠁"),
        new("&", "ampersand", "4-12346", "⠈⠯"),
        new("~", "tilde", "4-35", "⠈⠔"),
        new("£", "pound sign", "4-123", "⠈⠇"),
        new("$", "dollar sign", "4-234", "⠈⠎"),
        new("€", "euro sign", "4-15", "⠈⠑"),
        new("[", "open square bracket", "4-46-126", "⠈⠨⠣"),
        new("]", "close square bracket", "4-46-345", "⠈⠨⠜"),
        new("†", "dagger", "4-6-1456", "⠈⠠⠹"),
        new("‡", "double dagger", "4-6-12456", "⠈⠠⠻"),
        new("/", "slash", "456-34", "⠸⠌"),
        new("\\", "backslash", "456-16", "⠸⠡"),
        new("•", "bullet", "456-256", "⠸⠲"),
        new("™", "trademark", "45-2345", "⠘⠞"),
        new("®", "registered trademark", "45-1235", "⠘⠗"),
        new("©", "copyright", "45-14", "⠘⠉"),
        new("°", "degrees", "45-245", "⠘⠚"),
        new("§", "section sign", "45-234", "⠘⠎"),
        new("¶", "paragraph sign", "45-1234", "⠘⠏"),
        new("‘", "open single quote", "6-236", "⠠⠦"),
        new("’", "close single quote", "6-356", "⠠⠴"),
        new("“", "open double quote", "45-236", "⠘⠦"),
        new("”", "close double quote", "45-356", "⠘⠴"),
        new("«", "open angle quote", "456-236", "⠸⠦"),
        new("»", "close angle quote", "456-356", "⠸⠴"),
        new("\"", "nonspecific quotation mark", "6-2356", "⠠⠶"),
        new("—", "dash", "6-36", "⠠⠤"),
        new("—", "dash", "5-6-36", "⠐⠠⠤"),
        new("…", "ellipsis", "256-256-256", "⠲⠲⠲")
    ];

    public static bool TryGetText(string brailleSequence, out string text)
    {
        // Compares the whole string ordinally. On a miss, text is set to empty and false is
        // returned.
        var symbol = Symbols.FirstOrDefault(item => string.Equals(item.BrailleSequence, brailleSequence, StringComparison.Ordinal));
        text = symbol?.Text ?? string.Empty;
        return symbol is not null;
    }

    public static bool TryGetSymbol(string brailleSequence, out UebGrade1PunctuationSymbol? symbol)
    {
        symbol = Symbols.FirstOrDefault(item => string.Equals(item.BrailleSequence, brailleSequence, StringComparison.Ordinal));
        return symbol is not null;
    }

    /// <summary>
    /// Returns true when some strictly longer entry starts with the given cells; for example "⠐" is
    /// a prefix of the two-cell open bracket. A complete symbol can also be a prefix: "⠲" is the
    /// full stop, yet IsPrefix is true because the three-cell ellipsis starts with it. An empty
    /// string returns true, since every entry starts with it.
    /// </summary>
    public static bool IsPrefix(string brailleSequence)
    {
        return Symbols.Any(item =>
            item.BrailleSequence.Length > brailleSequence.Length &&
            item.BrailleSequence.StartsWith(brailleSequence, StringComparison.Ordinal));
    }
}
