/*
 * Turns braille cell input into text edits and speech events for one editing session. Every
 * keystroke first edits the cell buffer at the cursor, then takes a path chosen by code and grade.
 * UEB grade 2 keeps the current word pending and re-shows it on each cell. UEB grade 1 holds
 * punctuation and indicator tokens until they resolve, and other profiles translate each cell
 * alone. Space and Enter end a pending grade 1 token and commit a grade 2 word. Cursor mapping
 * re-translates buffer prefixes, so it costs one translation per prefix tried.
 */
using NortaNo.Windows.Core.Commands;
using NortaNo.Windows.Core.Speech;
using NortaNo.Windows.Core.Translation;
using System.Text;

namespace NortaNo.Windows.Core.Sessions;

/// <summary>
/// Holds typed braille cells as the source of truth; visible text is always re-derived by
/// translating them, and the pending fields only shape per-keystroke output in UEB grade 1 and
/// grade 2.
/// </summary>
public sealed class BrailleSessionBuffer
{
    private readonly IBrailleTranslator translator;
    /// <summary>
    /// All cells of the session, including the space and newline cells that Space and Enter insert;
    /// GetVisibleTextAndIndex translates it whole.
    /// </summary>
    private readonly StringBuilder brailleText = new();
    private BrailleCode code;
    private BrailleGrade grade;
    private string? tableName;
    /// <summary>
    /// Grade 1 token state: the cells typed since the token began, the text already emitted for
    /// them, and a symbol name to speak instead of a described character. ClearPendingGrade1Token
    /// resets all three together.
    /// </summary>
    private string pendingGrade1Braille = string.Empty;
    private string pendingGrade1VisibleText = string.Empty;
    private string? pendingGrade1SpeechText;
    /// <summary>
    /// Grade 2 word state: the cells since the last space or enter, their reading under the fixed
    /// grade 1 table, and the text currently shown for the word. The length of the shown text tells
    /// the host how many characters to replace on the next update.
    /// </summary>
    private string pendingGrade2Braille = string.Empty;
    private string pendingGrade2LiteralText = string.Empty;
    private string pendingGrade2VisibleText = string.Empty;

    public BrailleSessionBuffer(IBrailleTranslator translator, BrailleCode code, BrailleGrade grade, string? tableName = null)
    {
        this.translator = translator;
        this.code = code;
        this.grade = grade;
        this.tableName = tableName;
    }

    public BrailleCode Code => code;

    public BrailleGrade Grade => grade;

    public string? TableName => tableName;

    public string BrailleText => brailleText.ToString();

    /// <summary>
    /// Insertion point in the cell buffer, from 0 to its length; InsertBraille and
    /// DeletePreviousBrailleCell move it with each edit.
    /// </summary>
    public int BrailleCursor { get; private set; }

    /// <summary>
    /// Empties the cells, the cursor and the pending state but keeps the current translation
    /// profile.
    /// </summary>
    public void Reset()
    {
        brailleText.Clear();
        BrailleCursor = 0;
        ClearPendingInput();
    }

    public void ClearPendingInput()
    {
        ClearPendingGrade1Token();
        ClearPendingGrade2Word();
    }

    /// <summary>
    /// Translates the whole buffer for the text and the cells before the cursor for the index, so
    /// the index is the length of the prefix's translation, clamped to the full text. For example,
    /// cells translating to "cat" with a two-cell prefix translating to "ca" give ("cat", 2).
    /// </summary>
    public (string Text, int Index) GetVisibleTextAndIndex()
    {
        var text = translator.Translate(new TranslationRequest(brailleText.ToString(), code, grade, tableName)).Text ?? string.Empty;
        var safeBrailleCursor = Math.Clamp(BrailleCursor, 0, brailleText.Length);
        var prefix = brailleText.ToString(0, safeBrailleCursor);
        var visibleIndex = Math.Clamp((translator.Translate(new TranslationRequest(prefix, code, grade, tableName)).Text ?? string.Empty).Length, 0, text.Length);
        return (text, visibleIndex);
    }

    /// <summary>
    /// Scans cursors from 0 upward and returns the first one whose prefix translates to at least
    /// visibleIndex characters. An index inside a multi-character translation therefore maps to
    /// just after the cell producing it: one cell giving "the" maps index 1 to cursor 1. Negative
    /// indexes give 0, and indexes past the text give the buffer length.
    /// </summary>
    public int MapVisibleIndexToBrailleCursor(int visibleIndex)
    {
        var safeVisibleIndex = Math.Max(0, visibleIndex);
        var braille = brailleText.ToString();
        for (var cursor = 0; cursor <= braille.Length; cursor++)
        {
            var prefix = braille[..cursor];
            var visiblePrefixLength = (translator.Translate(new TranslationRequest(prefix, code, grade, tableName)).Text ?? string.Empty).Length;
            if (visiblePrefixLength >= safeVisibleIndex)
            {
                return cursor;
            }
        }

        return braille.Length;
    }

    public void SetBrailleCursorFromVisibleIndex(int visibleIndex)
    {
        var mappedCursor = MapVisibleIndexToBrailleCursor(visibleIndex);
        BrailleCursor = Math.Clamp(mappedCursor, 0, brailleText.Length);
    }

    /// <summary>
    /// Sets the new profile and then calls Reset, so the buffer, cursor and pending state start
    /// empty under it.
    /// </summary>
    public void SetTranslationProfile(BrailleCode nextCode, BrailleGrade nextGrade, string? nextTableName = null)
    {
        code = nextCode;
        grade = nextGrade;
        tableName = nextTableName;
        Reset();
    }

    /// <summary>
    /// The cell is stored before routing, so the buffer holds it even when the grade 1 or grade 2
    /// path shows nothing yet. Any other profile translates the lone cell and speaks the result.
    /// </summary>
    public BrailleInputResult InsertCell(char cell, bool suppress, string diagnostic)
    {
        InsertBraille(cell);
        if (ShouldBufferGrade2())
        {
            return BufferGrade2Cell(cell, suppress, diagnostic);
        }

        if (ShouldBufferGrade1Token())
        {
            return BufferGrade1Cell(cell, suppress, diagnostic);
        }

        var translation = translator.Translate(new TranslationRequest(cell.ToString(), code, grade, tableName));
        return new BrailleInputResult(
            translation.Text,
            BrailleCommand.None,
            new SpeechEvent(translation.Text, SpeechEventKind.Character),
            suppress,
            diagnostic);
    }

    /// <summary>
    /// Deletes from the pending grade 2 word or grade 1 token when one has cells. Otherwise it
    /// removes the cell before the cursor, which does nothing at position 0, and asks the host for
    /// a Backspace.
    /// </summary>
    public BrailleInputResult Backspace(bool suppress, string diagnostic)
    {
        if (ShouldBufferGrade2() && pendingGrade2Braille.Length > 0)
        {
            return DeletePendingGrade2Cell(suppress, diagnostic);
        }

        if (ShouldBufferGrade1Token() && pendingGrade1Braille.Length > 0)
        {
            return DeletePendingGrade1Cell(suppress, diagnostic);
        }

        DeletePreviousBrailleCell();
        return new BrailleInputResult(null, BrailleCommand.Backspace, new SpeechEvent("backspace", SpeechEventKind.Deletion), suppress, diagnostic);
    }

    /// <summary>
    /// The newline cell is stored first. In grade 2 the pending word, which does not include that
    /// cell, is committed with a newline appended, and "enter" is spoken instead of the word.
    /// </summary>
    public BrailleInputResult Enter(bool suppress, string diagnostic)
    {
        InsertBraille('\n');
        ClearPendingGrade1Token();
        if (ShouldBufferGrade2())
        {
            return CommitPendingGrade2Word("\n", new SpeechEvent("enter", SpeechEventKind.Navigation), suppress, diagnostic);
        }

        return new BrailleInputResult(null, BrailleCommand.Enter, new SpeechEvent("enter", SpeechEventKind.Navigation), suppress, diagnostic);
    }

    /// <summary>
    /// Works like Enter with a space, but passes no fallback speech, so a committed grade 2 word is
    /// spoken as a whole word.
    /// </summary>
    public BrailleInputResult Space(bool suppress, string diagnostic)
    {
        InsertBraille(' ');
        ClearPendingGrade1Token();
        if (ShouldBufferGrade2())
        {
            return CommitPendingGrade2Word(" ", null, suppress, diagnostic);
        }

        return new BrailleInputResult(null, BrailleCommand.Space, null, suppress, diagnostic);
    }

    /// <summary>
    /// At or past the end it appends and snaps the cursor to the new length, which also repairs a
    /// cursor beyond the buffer; otherwise it inserts at the cursor and steps past the new cell.
    /// </summary>
    private void InsertBraille(char cell)
    {
        if (BrailleCursor >= brailleText.Length)
        {
            brailleText.Append(cell);
            BrailleCursor = brailleText.Length;
            return;
        }

        brailleText.Insert(BrailleCursor, cell);
        BrailleCursor++;
    }

    private void DeletePreviousBrailleCell()
    {
        if (BrailleCursor <= 0 || brailleText.Length == 0)
        {
            return;
        }

        brailleText.Remove(BrailleCursor - 1, 1);
        BrailleCursor--;
    }

    /// <summary>
    /// Re-translates the whole pending word on every cell: once with the fixed grade 1 table for a
    /// literal reading, and once in grade 2 with the session table or the default. The previous
    /// shown length goes back with the result, so the host replaces the old pending text instead of
    /// appending to it.
    /// </summary>
    private BrailleInputResult BufferGrade2Cell(char cell, bool suppress, string diagnostic)
    {
        var previousVisibleText = pendingGrade2VisibleText;
        pendingGrade2Braille += cell;
        pendingGrade2LiteralText = translator.Translate(new TranslationRequest(
            pendingGrade2Braille,
            code,
            BrailleGrade.Grade1,
            "en-ueb-g1.ctb")).Text;
        var recommendation = translator.Translate(new TranslationRequest(
            pendingGrade2Braille,
            code,
            BrailleGrade.Grade2,
            tableName ?? "en-ueb-g2.ctb")).Text;
        pendingGrade2VisibleText = ResolveGrade2VisibleText(pendingGrade2LiteralText, recommendation);
        return new BrailleInputResult(
            pendingGrade2VisibleText,
            BrailleCommand.None,
            ResolveGrade2CellSpeech(previousVisibleText, pendingGrade2VisibleText, pendingGrade2LiteralText, recommendation),
            suppress,
            diagnostic,
            previousVisibleText.Length);
    }

    /// <summary>
    /// With no open token, a cell that is a full catalog symbol is emitted at once, a cell that
    /// starts a symbol opens a token and emits nothing, and any other cell is translated alone.
    /// With an open token, the cell is added and the whole token is re-translated.
    /// </summary>
    private BrailleInputResult BufferGrade1Cell(char cell, bool suppress, string diagnostic)
    {
        // The symbol check runs before the prefix check, so a cell that is both is emitted
        // immediately.
        if (pendingGrade1Braille.Length == 0 && UebGrade1PunctuationCatalog.TryGetSymbol(cell.ToString(), out var singleSymbol))
        {
            return new BrailleInputResult(
                singleSymbol.Text,
                BrailleCommand.None,
                new SpeechEvent(singleSymbol.Name, SpeechEventKind.Character),
                suppress,
                diagnostic);
        }

        if (pendingGrade1Braille.Length == 0 && UebGrade1PunctuationCatalog.IsPrefix(cell.ToString()))
        {
            pendingGrade1Braille = cell.ToString();
            pendingGrade1VisibleText = string.Empty;
            pendingGrade1SpeechText = null;
            return BrailleInputResult.Empty(suppress, diagnostic);
        }

        if (pendingGrade1Braille.Length == 0)
        {
            var rawText = translator.Translate(new TranslationRequest(
                cell.ToString(),
                code,
                BrailleGrade.Grade1,
                tableName ?? "en-ueb-g1.ctb")).Text;
            return new BrailleInputResult(
                rawText,
                BrailleCommand.None,
                string.IsNullOrEmpty(rawText) ? null : new SpeechEvent(NortaNoSpeechFormatter.DescribeCharacter(rawText[^1], includeBlank: true), SpeechEventKind.Character),
                suppress,
                diagnostic);
        }

        var previousVisibleText = pendingGrade1VisibleText;
        pendingGrade1SpeechText = null;
        pendingGrade1Braille += cell;
        var nextVisibleText = translator.Translate(new TranslationRequest(
            pendingGrade1Braille,
            code,
            BrailleGrade.Grade1,
            tableName ?? "en-ueb-g1.ctb")).Text;
        // A complete catalog symbol overrides the translator's text and supplies the spoken name;
        // a token that is still a prefix shows nothing yet.
        if (UebGrade1PunctuationCatalog.TryGetSymbol(pendingGrade1Braille, out var symbol))
        {
            nextVisibleText = symbol.Text;
            pendingGrade1SpeechText = symbol.Name;
        }
        else if (UebGrade1PunctuationCatalog.IsPrefix(pendingGrade1Braille))
        {
            nextVisibleText = string.Empty;
        }

        // Only the change from the previous token text is emitted, since earlier characters were
        // already sent. For example, "a" to "ab" emits "b", and a rewrite from "ab" to "c" emits
        // "c".
        var appendedText = ResolveInsertedTextDifference(previousVisibleText, nextVisibleText) ?? string.Empty;
        pendingGrade1VisibleText = nextVisibleText;
        // The name is read before the token may be cleared, so a completed symbol is still spoken
        // by name.
        var semanticSpeech = pendingGrade1SpeechText;
        if (!ShouldKeepGrade1Pending(pendingGrade1Braille, pendingGrade1VisibleText))
        {
            ClearPendingGrade1Token();
        }

        return new BrailleInputResult(
            appendedText,
            BrailleCommand.None,
            string.IsNullOrEmpty(appendedText) ? null : new SpeechEvent(semanticSpeech ?? NortaNoSpeechFormatter.DescribeCharacter(appendedText[^1], includeBlank: true), SpeechEventKind.Character),
            suppress,
            diagnostic);
    }

    /// <summary>
    /// An empty word still emits the boundary text with the fallback speech. Otherwise the full
    /// word is translated in grade 2 and, with the boundary appended, replaces the characters shown
    /// for it; a shown "ab" gives replaceCount 2.
    /// </summary>
    private BrailleInputResult CommitPendingGrade2Word(string boundaryText, SpeechEvent? fallbackSpeech, bool suppress, string diagnostic)
    {
        if (pendingGrade2Braille.Length == 0)
        {
            return new BrailleInputResult(boundaryText, BrailleCommand.None, fallbackSpeech, suppress, diagnostic);
        }

        var replaceCount = pendingGrade2VisibleText.Length;
        var committedText = translator.Translate(new TranslationRequest(
            pendingGrade2Braille,
            code,
            BrailleGrade.Grade2,
            tableName ?? "en-ueb-g2.ctb")).Text;
        ClearPendingGrade2Word();
        var speech = fallbackSpeech ?? new SpeechEvent(committedText, SpeechEventKind.Word);
        return new BrailleInputResult(committedText + boundaryText, BrailleCommand.None, speech, suppress, diagnostic, replaceCount);
    }

    /// <summary>
    /// Captures the last literal character before trimming, so the speech names what was removed;
    /// the buffer cell deleted is the one before the cursor. Once the word is empty, both readings
    /// are empty and no translation runs.
    /// </summary>
    private BrailleInputResult DeletePendingGrade2Cell(bool suppress, string diagnostic)
    {
        var previousVisibleText = pendingGrade2VisibleText;
        char? deletedLiteralCharacter = pendingGrade2LiteralText.Length > 0
            ? pendingGrade2LiteralText[^1]
            : null;
        DeletePreviousBrailleCell();
        pendingGrade2Braille = pendingGrade2Braille[..^1];
        pendingGrade2LiteralText = pendingGrade2Braille.Length == 0
            ? string.Empty
            : translator.Translate(new TranslationRequest(
                pendingGrade2Braille,
                code,
                BrailleGrade.Grade1,
                "en-ueb-g1.ctb")).Text;
        var recommendation = pendingGrade2Braille.Length == 0
            ? string.Empty
            : translator.Translate(new TranslationRequest(
                pendingGrade2Braille,
                code,
                BrailleGrade.Grade2,
                tableName ?? "en-ueb-g2.ctb")).Text;
        pendingGrade2VisibleText = ResolveGrade2VisibleText(pendingGrade2LiteralText, recommendation);
        var speech = deletedLiteralCharacter.HasValue
            ? NortaNoSpeechFormatter.DescribeDeletedCharacter(deletedLiteralCharacter.Value)
            : "deleted";
        return new BrailleInputResult(pendingGrade2VisibleText, BrailleCommand.None, new SpeechEvent(speech, SpeechEventKind.Deletion), suppress, diagnostic, previousVisibleText.Length);
    }

    private BrailleInputResult DeletePendingGrade1Cell(bool suppress, string diagnostic)
    {
        DeletePreviousBrailleCell();
        var previousVisibleText = pendingGrade1VisibleText;
        // The token loses only its last cell, so a capital indicator before it still applies to
        // the next cell; an empty token counts as a prefix and shows nothing.
        pendingGrade1Braille = pendingGrade1Braille[..^1];
        pendingGrade1VisibleText = UebGrade1PunctuationCatalog.IsPrefix(pendingGrade1Braille)
            ? string.Empty
            : translator.Translate(new TranslationRequest(pendingGrade1Braille, code, BrailleGrade.Grade1, tableName ?? "en-ueb-g1.ctb")).Text;
        // A token that had shown no text gives the host nothing to remove, so it gets speech only;
        // otherwise a Backspace command removes the character already emitted.
        if (previousVisibleText.Length == 0)
        {
            return new BrailleInputResult(null, BrailleCommand.None, new SpeechEvent("deleted", SpeechEventKind.Deletion), suppress, diagnostic);
        }

        return new BrailleInputResult(null, BrailleCommand.Backspace, new SpeechEvent("backspace", SpeechEventKind.Deletion), suppress, diagnostic);
    }

    private bool ShouldBufferGrade2()
    {
        return code == BrailleCode.Ueb && grade == BrailleGrade.Grade2;
    }

    private bool ShouldBufferGrade1Token()
    {
        return code == BrailleCode.Ueb && grade == BrailleGrade.Grade1;
    }

    private void ClearPendingGrade1Token()
    {
        pendingGrade1Braille = string.Empty;
        pendingGrade1VisibleText = string.Empty;
        pendingGrade1SpeechText = null;
    }

    private void ClearPendingGrade2Word()
    {
        pendingGrade2Braille = string.Empty;
        pendingGrade2LiteralText = string.Empty;
        pendingGrade2VisibleText = string.Empty;
    }

    /// <summary>
    /// A literal reading of at most one character gives way to a differing non-blank grade 2
    /// reading, so a one-cell contraction shows its word at once. From two literal characters on,
    /// the literal spelling is shown until the word commits. For example, literal "x" with
    /// recommendation "xyz" shows "xyz", while literal "xy" shows "xy".
    /// </summary>
    private static string ResolveGrade2VisibleText(string literalText, string recommendation)
    {
        if (!string.IsNullOrWhiteSpace(recommendation) &&
            !string.Equals(recommendation, literalText, StringComparison.Ordinal) &&
            literalText.Length <= 1)
        {
            return recommendation;
        }

        return literalText;
    }

    /// <summary>
    /// Applies the same test as ResolveGrade2VisibleText, so the contraction's word is spoken
    /// exactly when it is shown; otherwise the newly typed character is spoken.
    /// </summary>
    private static SpeechEvent? ResolveGrade2CellSpeech(string previousVisibleText, string nextVisibleText, string literalText, string recommendation)
    {
        if (!string.IsNullOrWhiteSpace(recommendation) &&
            !string.Equals(recommendation, literalText, StringComparison.Ordinal) &&
            literalText.Length <= 1)
        {
            return new SpeechEvent(recommendation, SpeechEventKind.Character);
        }

        return SpeakInsertedTextDifference(previousVisibleText, nextVisibleText, literalText);
    }

    /// <summary>
    /// Prefers the last literal character. Only when the literal reading is empty does it speak
    /// what was added past the previous text, and it returns nothing when the text did not grow.
    /// </summary>
    private static SpeechEvent? SpeakInsertedTextDifference(string previousText, string nextText, string literalText)
    {
        if (literalText.Length > 0)
        {
            return new SpeechEvent(literalText[^1].ToString(), SpeechEventKind.Character);
        }

        if (nextText.Length <= previousText.Length)
        {
            return null;
        }

        var inserted = nextText[previousText.Length..];
        if (string.IsNullOrEmpty(inserted))
        {
            return null;
        }

        return new SpeechEvent(inserted, SpeechEventKind.Character);
    }

    private static SpeechEvent? ResolveInsertedSpeech(string previousText, string nextText, string? semanticSpeech = null)
    {
        var inserted = ResolveInsertedTextDifference(previousText, nextText);
        return string.IsNullOrEmpty(inserted)
            ? null
            : new SpeechEvent(semanticSpeech ?? NortaNoSpeechFormatter.DescribeCharacter(inserted[^1], includeBlank: true), SpeechEventKind.Character);
    }

    /// <summary>
    /// Returns the added suffix when next extends previous, the last character of next when it
    /// changed in any other way, and null when the two are equal or next is empty. For example,
    /// "ab" to "abc" gives "c", and "ab" to "x" gives "x".
    /// </summary>
    private static string? ResolveInsertedTextDifference(string previousText, string nextText)
    {
        if (nextText.Length > previousText.Length &&
            nextText.StartsWith(previousText, StringComparison.Ordinal))
        {
            return nextText[previousText.Length..];
        }

        if (!string.Equals(previousText, nextText, StringComparison.Ordinal) && nextText.Length > 0)
        {
            return nextText[^1].ToString();
        }

        return null;
    }

    /// <summary>
    /// A token stays open while it is a catalog prefix, starts with either listed multi-cell
    /// sequence, or has produced no text. Tokens starting with those sequences stay open until
    /// Space, Enter or a reset clears them, so every later cell is translated together with them.
    /// </summary>
    private static bool ShouldKeepGrade1Pending(string braille, string visibleText)
    {
        if (UebGrade1PunctuationCatalog.IsPrefix(braille))
        {
            return true;
        }

        if (braille.StartsWith("⠠⠠⠠", StringComparison.Ordinal))
        {
            return true;
        }

        if (braille.StartsWith("⠠⠠", StringComparison.Ordinal))
        {
            return true;
        }

        return visibleText.Length == 0;
    }
}
