/*
 * Turns single characters and raw text into short English phrases for speech. Characters become
 * names such as "comma", "capital A" or "number 5", and a variant adds "deleted". Words and lines
 * are cleaned of extra whitespace, and null comes back when nothing is left. Both describe methods
 * share the SymbolNames table, and the two word normalizers differ only in whether punctuation at
 * the ends is stripped.
 */
namespace NortaNo.Windows.Core.Speech;

public static class NortaNoSpeechFormatter
{
    /// <summary>
    /// Keys are exact chars for punctuation, math, currency and typographic marks. Letters and
    /// digits are not keys, so they fall through to the later checks.
    /// </summary>
    private static readonly IReadOnlyDictionary<char, string> SymbolNames = new Dictionary<char, string>
    {
        ['.'] = "full stop",
        [','] = "comma",
        [';'] = "semicolon",
        [':'] = "colon",
        ['!'] = "exclamation mark",
        ['?'] = "question mark",
        ['\''] = "apostrophe",
        ['"'] = "quotation mark",
        ['('] = "open bracket",
        [')'] = "close bracket",
        ['['] = "open square bracket",
        [']'] = "close square bracket",
        ['{'] = "open brace",
        ['}'] = "close brace",
        ['-'] = "minus",
        ['_'] = "underscore",
        ['/'] = "slash",
        ['\\'] = "backslash",
        ['@'] = "at sign",
        ['#'] = "hash",
        ['$'] = "dollar sign",
        ['%'] = "percent",
        ['&'] = "ampersand",
        ['*'] = "asterisk",
        ['+'] = "plus",
        ['='] = "equals",
        ['<'] = "less than",
        ['>'] = "greater than",
        ['~'] = "tilde",
        ['−'] = "minus",
        ['–'] = "dash",
        ['—'] = "dash",
        ['×'] = "multiply",
        ['÷'] = "divide",
        ['±'] = "plus minus",
        ['∓'] = "minus plus",
        ['√'] = "square root",
        ['∞'] = "infinity",
        ['≈'] = "approximately equal",
        ['≠'] = "not equal",
        ['≤'] = "less than or equal to",
        ['≥'] = "greater than or equal to",
        ['∑'] = "summation",
        ['∏'] = "product",
        ['π'] = "pi",
        ['°'] = "degrees",
        ['•'] = "bullet",
        ['£'] = "pound sign",
        ['€'] = "euro sign",
        ['†'] = "dagger",
        ['‡'] = "double dagger",
        ['™'] = "trademark",
        ['®'] = "registered trademark",
        ['©'] = "copyright",
        ['§'] = "section sign",
        ['¶'] = "paragraph sign",
        ['‘'] = "open single quote",
        ['’'] = "close single quote",
        ['“'] = "open double quote",
        ['”'] = "close double quote",
        ['«'] = "open angle quote",
        ['»'] = "close angle quote",
        ['…'] = "ellipsis"
    };

    /// <summary>
    /// Checks run in a fixed order and the first match wins: space, newline, digit, symbol table,
    /// uppercase letter, then the raw character. So 'A' gives "capital A", but 'a' and any other
    /// unmatched character are returned as themselves. With includeBlank false, a space gives an
    /// empty string.
    /// </summary>
    public static string DescribeCharacter(char character, bool includeBlank = true)
    {
        if (character == ' ')
        {
            return includeBlank ? "blank" : string.Empty;
        }

        if (character is '\n' or '\r')
        {
            return "new line";
        }

        if (char.IsDigit(character))
        {
            return $"number {character}";
        }

        if (SymbolNames.TryGetValue(character, out var symbolName))
        {
            return symbolName;
        }

        if (char.IsLetter(character) && char.IsUpper(character))
        {
            return $"capital {character}";
        }

        return character.ToString();
    }

    /// <summary>
    /// Follows DescribeCharacter with " deleted" appended, except that letters of either case
    /// become "letter x deleted" and carry no "capital" prefix.
    /// </summary>
    public static string DescribeDeletedCharacter(char character)
    {
        if (character == ' ')
        {
            return "blank deleted";
        }

        if (character is '\n' or '\r')
        {
            return "new line deleted";
        }

        if (char.IsDigit(character))
        {
            return $"number {character} deleted";
        }

        if (SymbolNames.TryGetValue(character, out var symbolName))
        {
            return $"{symbolName} deleted";
        }

        if (char.IsLetter(character))
        {
            return $"letter {character} deleted";
        }

        // Only characters that are not a space, newline, digit, table symbol or letter reach this
        // line. DescribeCharacter then returns the character itself, so a tab gives the tab
        // followed by " deleted".
        return $"{DescribeCharacter(character)} deleted";
    }

    public static string? NormalizeWord(string? word)
    {
        // A null separator splits on any whitespace and RemoveEmptyEntries drops the gaps, so "
        // big   dog " collapses to "big dog". Null input is treated as empty.
        var normalized = string.Join(' ', (word ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return null;
        }

        // Strips only the listed marks from both ends, so apostrophes and hyphens stay, and
        // "(hello)," gives "hello". A word made only of such marks, like "?!", passes the blank
        // check and comes back as an empty string.
        return normalized.Trim().Trim(GetWordTrimCharacters());
    }

    public static string? NormalizeWordWithAttachedPunctuation(string? word)
    {
        // Same whitespace collapsing as NormalizeWord, but punctuation at the ends is kept, so
        // "(hello)," stays "(hello),".
        var normalized = string.Join(' ', (word ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized.Trim();
    }

    /// <summary>
    /// Unlike the word methods, inner runs of whitespace are kept and only the ends are trimmed.
    /// Empty or all-whitespace input gives null.
    /// </summary>
    public static string? NormalizeLine(string? line)
    {
        var normalized = (line ?? string.Empty).Trim();
        return normalized.Length == 0 ? null : normalized;
    }

    private static char[] GetWordTrimCharacters()
    {
        return ['.', ',', ';', ':', '!', '?', '"', '(', ')', '[', ']', '{', '}'];
    }
}
