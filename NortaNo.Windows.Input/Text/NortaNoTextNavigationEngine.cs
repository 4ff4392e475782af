/*
 * Turns braille cursor commands into a caret target and a spoken message for a snapshot of text,
 * moving by character or by word. Two fields carry state between calls: which backward command
 * last previewed, so that a first backward press only speaks what lies before the caret, and a
 * pending boundary pause, so that crossing a line edge takes two presses, one that announces the
 * edge and one that crosses it. Navigate sends each command to its Move method. Each Move method
 * first asks TryResolveLineBoundaryBeforeMove whether the caret sits on a line edge, then computes
 * a target with the word or character helpers, and Result clamps it into the text. A pause matches
 * only on a later call whose snapshot caret equals the caret it was armed with.
 */
using NortaNo.Windows.Core.Commands;
using NortaNo.Windows.Core.Speech;

namespace NortaNo.Windows.Input.Text;

public sealed class NortaNoTextNavigationEngine
{
    /// <summary>
    /// Only MovePreviousCharacter and MovePreviousWord set this; any forward move sets it to None,
    /// so the next backward press previews again.
    /// </summary>
    private BrailleCommand previewCommand;
    /// <summary>
    /// The line edge announced by the previous press and waiting to be crossed, or null when none
    /// is armed; moves to other positions clear it.
    /// </summary>
    private BoundaryPause? pendingBoundaryPause;

    /// <summary>
    /// Clears both fields, so the next backward press previews again and no armed line edge
    /// survives. Navigate calls it on empty text and the Move methods call it at document edges.
    /// </summary>
    public void Reset()
    {
        this.previewCommand = BrailleCommand.None;
        this.pendingBoundaryPause = null;
    }

    /// <summary>
    /// Returns null for any command other than the four moves; every non-null result has Handled
    /// set to true.
    /// </summary>
    public TextNavigationResult? Navigate(BrailleCommand command, TextContextSnapshot snapshot)
    {
        // With no text the caret clamps to 0, so backward moves report the start and forward moves
        // the end, both at target 0.
        if (string.IsNullOrEmpty(snapshot.Text))
        {
            this.Reset();
            return command switch
            {
                BrailleCommand.MovePreviousCharacter or BrailleCommand.MovePreviousWord => Result(snapshot, 0, "Start of document.", SpeechEventKind.Text),
                BrailleCommand.MoveNextCharacter or BrailleCommand.MoveNextWord => Result(snapshot, 0, "End of document.", SpeechEventKind.Text),
                _ => null
            };
        }

        return command switch
        {
            BrailleCommand.MovePreviousCharacter => this.MovePreviousCharacter(snapshot),
            BrailleCommand.MoveNextCharacter => this.MoveNextCharacter(snapshot),
            BrailleCommand.MovePreviousWord => this.MovePreviousWord(snapshot),
            BrailleCommand.MoveNextWord => this.MoveNextWord(snapshot),
            _ => null
        };
    }

    /// <summary>
    /// The first press describes the character just before the caret without moving; later presses
    /// move one left and describe the character before the new caret. With "abc" and caret 3: the
    /// first press speaks 'c' at 3, then the caret goes to 2 speaking 'b', to 1 speaking 'a', and
    /// to 0 with "Start of document.".
    /// </summary>
    private TextNavigationResult MovePreviousCharacter(TextContextSnapshot snapshot)
    {
        var caret = ClampCaret(snapshot);
        if (this.previewCommand != BrailleCommand.MovePreviousCharacter)
        {
            this.previewCommand = BrailleCommand.MovePreviousCharacter;
            this.pendingBoundaryPause = null;
            // A newline just before the caret is spoken now and armed as a pause, so the next
            // press crosses it in TryResolveLineBoundaryBeforeMove.
            if (caret > 0 && snapshot.Text[caret - 1] == '\n')
                this.pendingBoundaryPause = new BoundaryPause(BrailleCommand.MovePreviousCharacter, caret, "Previous line.");
            return caret > 0
                ? CharacterResult(snapshot, caret, snapshot.Text[caret - 1], backward: true)
                : Result(snapshot, caret, "Start of document.", SpeechEventKind.Text);
        }

        // On later presses the caret may already stand on a line edge; the helper then announces
        // or crosses it, and no character move happens.
        var boundaryBeforeMove = this.TryResolveLineBoundaryBeforeMove(BrailleCommand.MovePreviousCharacter, snapshot, direction: -1);
        if (boundaryBeforeMove is not null)
            return boundaryBeforeMove;

        if (caret <= 0)
        {
            this.Reset();
            return Result(snapshot, caret, "Start of document.", SpeechEventKind.Text);
        }

        var target = caret - 1;
        this.ClearBoundaryPause();
        // Landing on index 0 reports the document start, since no character lies before it to
        // describe.
        if (target <= 0)
        {
            this.Reset();
            return Result(snapshot, 0, "Start of document.", SpeechEventKind.Text);
        }

        // Arriving at the first column after a newline says "Start of line." instead of the
        // character.
        var edgeArrival = this.TryResolveLineEdgeArrival(BrailleCommand.MovePreviousCharacter, snapshot, target, direction: -1);
        if (edgeArrival is not null)
            return edgeArrival;

        return CharacterResult(snapshot, target, snapshot.Text[target - 1], backward: true);
    }

    /// <summary>
    /// Forward moves have no preview: the caret moves one right and the character just passed over,
    /// text[target - 1], is spoken. With "ab" and caret 0 the target is 1 and 'a' is spoken.
    /// </summary>
    private TextNavigationResult MoveNextCharacter(TextContextSnapshot snapshot)
    {
        this.previewCommand = BrailleCommand.None;
        var caret = ClampCaret(snapshot);
        var boundaryBeforeMove = this.TryResolveLineBoundaryBeforeMove(BrailleCommand.MoveNextCharacter, snapshot, direction: 1);
        if (boundaryBeforeMove is not null)
            return boundaryBeforeMove;

        if (caret >= snapshot.Text.Length)
        {
            this.Reset();
            return Result(snapshot, caret, "End of document.", SpeechEventKind.Text);
        }

        var target = caret + 1;
        this.ClearBoundaryPause();
        // Stopping right before a newline on a line with text says "End of line." and arms the
        // pause, so the next forward press passes the newline with "Next line.".
        var edgeArrival = this.TryResolveLineEdgeArrival(BrailleCommand.MoveNextCharacter, snapshot, target, direction: 1);
        if (edgeArrival is not null)
            return edgeArrival;

        return CharacterResult(snapshot, target, snapshot.Text[target - 1], backward: false);
    }

    /// <summary>
    /// The first backward word press speaks the whole word before or touching the caret, including
    /// its attached punctuation, without moving; later presses step with ResolvePreviousWordUnit. A
    /// character preview does not count, because previewCommand must equal MovePreviousWord.
    /// </summary>
    private TextNavigationResult MovePreviousWord(TextContextSnapshot snapshot)
    {
        var caret = ClampCaret(snapshot);
        // At caret 0 no preview is given. The helper answers "Start of line." and then "Start of
        // document." when the first line has text, otherwise "Start of document." at once.
        if (caret <= 0)
        {
            var boundaryBeforeMove = this.TryResolveLineBoundaryBeforeMove(BrailleCommand.MovePreviousWord, snapshot, direction: -1);
            if (boundaryBeforeMove is not null)
                return boundaryBeforeMove;

            this.Reset();
            return Result(snapshot, caret, "Start of document.", SpeechEventKind.Text);
        }

        if (this.previewCommand != BrailleCommand.MovePreviousWord)
        {
            this.previewCommand = BrailleCommand.MovePreviousWord;
            this.pendingBoundaryPause = null;
            var currentWord = FindWordBeforeOrTouching(snapshot.Text, caret);
            // Both outcomes are spoken as Navigation, including "No previous word.".
            return currentWord is { } current
                ? Result(snapshot, caret, NormalizeUnitWord(snapshot.Text[current.Start..current.End]), SpeechEventKind.Navigation)
                : Result(snapshot, caret, "No previous word.", SpeechEventKind.Navigation);
        }

        var boundary = this.TryResolveLineBoundaryBeforeMove(BrailleCommand.MovePreviousWord, snapshot, direction: -1);
        if (boundary is not null)
            return boundary;

        if (caret <= 0)
        {
            this.Reset();
            return Result(snapshot, caret, "Start of document.", SpeechEventKind.Text);
        }

        // The target may be a word start, a word end or a newline index; see
        // ResolvePreviousWordUnit for the order in which these are reached.
        var unit = ResolvePreviousWordUnit(snapshot.Text, caret);
        if (unit is null)
        {
            this.Reset();
            return Result(snapshot, caret, "No previous word.", SpeechEventKind.Navigation);
        }

        return UnitResult(BrailleCommand.MovePreviousWord, snapshot, unit.Value, SpeechEventKind.Navigation);
    }

    /// <summary>
    /// Each press moves one whole unit: a word with its trailing punctuation, a run of blanks, a
    /// single other character, or a newline on a blank line. Edges of lines with text are handled
    /// first by the boundary helper.
    /// </summary>
    private TextNavigationResult MoveNextWord(TextContextSnapshot snapshot)
    {
        this.previewCommand = BrailleCommand.None;
        var caret = ClampCaret(snapshot);
        var boundaryBeforeMove = this.TryResolveLineBoundaryBeforeMove(BrailleCommand.MoveNextWord, snapshot, direction: 1);
        if (boundaryBeforeMove is not null)
            return boundaryBeforeMove;

        if (caret >= snapshot.Text.Length)
        {
            this.Reset();
            return Result(snapshot, caret, "End of document.", SpeechEventKind.Text);
        }

        var unit = ResolveNextWordUnit(snapshot.Text, caret);
        if (unit is null)
        {
            this.Reset();
            return Result(snapshot, caret, "No next word.", SpeechEventKind.Navigation);
        }

        return UnitResult(BrailleCommand.MoveNextWord, snapshot, unit.Value, SpeechEventKind.Navigation);
    }

    /// <summary>
    /// Arms a pause only for "Start of line." and "End of line." units, at the clamped target, so
    /// the same command pressed again at that caret crosses the line. Line and document boundaries
    /// are spoken as Text; words, blanks and characters use fallbackKind.
    /// </summary>
    private TextNavigationResult UnitResult(BrailleCommand command, TextContextSnapshot snapshot, NavigationUnit unit, SpeechEventKind fallbackKind)
    {
        this.ClearBoundaryPause();
        if (unit.Speech is "Start of line." or "End of line.")
            this.pendingBoundaryPause = new BoundaryPause(command, Math.Clamp(unit.Target, 0, snapshot.Text.Length), unit.Speech);
        var speechKind = unit.Kind is NavigationUnitKind.LineBoundary or NavigationUnitKind.DocumentBoundary
            ? SpeechEventKind.Text
            : fallbackKind;

        return Result(snapshot, unit.Target, unit.Speech, speechKind);
    }

    /// <summary>
    /// Handles a caret that already sits on a line edge, in two presses. The first press arms a
    /// pause for this command, caret and message and speaks it without moving. The second press,
    /// with the same command and caret, clears the pause and previewCommand and crosses. Only lines
    /// with non-blank text get these pauses. Returns null, clearing any pause, when no edge
    /// applies. With "ab\ncd", caret 2 and a forward move, the first press says "End of line." at 2
    /// and the second moves to 3 with "Next line.".
    /// </summary>
    private TextNavigationResult? TryResolveLineBoundaryBeforeMove(BrailleCommand command, TextContextSnapshot snapshot, int direction)
    {
        var text = snapshot.Text;
        var caret = ClampCaret(snapshot);
        var line = FindLineRange(text, caret);
        // Caret directly after a newline with MovePreviousCharacter: crossing moves to caret - 1,
        // onto the newline itself.
        if (direction < 0 && command == BrailleCommand.MovePreviousCharacter && caret > 0 && caret == line.Start && text[caret - 1] == '\n')
        {
            if (this.IsPendingBoundary(command, caret, "Previous line."))
            {
                this.previewCommand = BrailleCommand.None;
                this.ClearBoundaryPause();
                return Result(snapshot, caret - 1, "Previous line.", SpeechEventKind.Text);
            }

            this.pendingBoundaryPause = new BoundaryPause(command, caret, "Previous line.");
            return Result(snapshot, caret, "Previous line.", SpeechEventKind.Text);
        }

        // MovePreviousCharacter reaches this branch only at caret 0, since any other line start
        // follows a newline and is taken above. The crossing goes to caret - 1, the end of the
        // previous line, or at caret 0 only reports the document start.
        if (direction < 0 && caret == line.Start && HasSpeakableLineText(text, line))
        {
            if (this.IsPendingBoundary(command, caret, "Start of line."))
            {
                this.previewCommand = BrailleCommand.None;
                this.ClearBoundaryPause();
                if (caret > 0)
                    return Result(snapshot, caret - 1, "Previous line.", SpeechEventKind.Text);

                return Result(snapshot, caret, "Start of document.", SpeechEventKind.Text);
            }

            this.pendingBoundaryPause = new BoundaryPause(command, caret, "Start of line.");
            return Result(snapshot, caret, "Start of line.", SpeechEventKind.Text);
        }

        // Covers a line end before a newline and the end of the text. The crossing passes the
        // newline to caret + 1, or at the text end reports "End of document." while the caret
        // stays put.
        if (direction > 0 && caret == line.End && HasSpeakableLineText(text, line))
        {
            if (this.IsPendingBoundary(command, caret, "End of line."))
            {
                this.previewCommand = BrailleCommand.None;
                this.ClearBoundaryPause();
                if (caret < text.Length)
                    return Result(snapshot, caret + 1, "Next line.", SpeechEventKind.Text);

                return Result(snapshot, caret, "End of document.", SpeechEventKind.Text);
            }

            this.pendingBoundaryPause = new BoundaryPause(command, caret, "End of line.");
            return Result(snapshot, caret, "End of line.", SpeechEventKind.Text);
        }

        // Reached at a document edge whose line is blank or empty, so no line pause is armed
        // there.
        if (direction < 0 && caret <= 0)
        {
            this.Reset();
            return Result(snapshot, caret, "Start of document.", SpeechEventKind.Text);
        }

        if (direction > 0 && caret >= text.Length)
        {
            this.Reset();
            return Result(snapshot, caret, "End of document.", SpeechEventKind.Text);
        }

        // Drops a pause armed at some other position so that it cannot match a later press.
        this.ClearBoundaryPause();
        return null;
    }

    /// <summary>
    /// Checks where a character move landed. If it is the first column after a newline, or just
    /// before a newline, on a line with text, the method speaks the edge instead of the character
    /// and arms a pause. Otherwise it returns null and the caller speaks the character.
    /// </summary>
    private TextNavigationResult? TryResolveLineEdgeArrival(BrailleCommand command, TextContextSnapshot snapshot, int target, int direction)
    {
        var clampedTarget = Math.Clamp(target, 0, snapshot.Text.Length);
        var line = FindLineRange(snapshot.Text, clampedTarget);
        if (!HasSpeakableLineText(snapshot.Text, line))
            return null;

        if (direction < 0 && clampedTarget == line.Start && clampedTarget > 0 && snapshot.Text[clampedTarget - 1] == '\n')
        {
            // Armed as "Previous line." so the next press crosses the newline, as after a preview.
            this.pendingBoundaryPause = new BoundaryPause(command, clampedTarget, "Previous line.");
            return Result(snapshot, clampedTarget, "Start of line.", SpeechEventKind.Text);
        }

        if (direction > 0 && clampedTarget == line.End && clampedTarget < snapshot.Text.Length && snapshot.Text[clampedTarget] == '\n')
        {
            this.pendingBoundaryPause = new BoundaryPause(command, clampedTarget, "End of line.");
            return Result(snapshot, clampedTarget, "End of line.", SpeechEventKind.Text);
        }

        return null;
    }

    /// <summary>
    /// All three parts must match, messages compared ordinally, so a pause armed by
    /// MovePreviousCharacter never completes a MovePreviousWord press at the same caret.
    /// </summary>
    private bool IsPendingBoundary(BrailleCommand command, int caret, string message)
    {
        return this.pendingBoundaryPause is { } pause
            && pause.Command == command
            && pause.Caret == caret
            && string.Equals(pause.Message, message, StringComparison.Ordinal);
    }

    private static TextNavigationResult CharacterResult(TextContextSnapshot snapshot, int target, char character, bool backward)
    {
        // '\r' and '\n' are spoken as a line change instead of going to the formatter, and with
        // kind Text instead of Character.
        var speech = character is '\r' or '\n'
            ? backward ? "previous line" : "next line"
            : NortaNoSpeechFormatter.DescribeCharacter(character, includeBlank: true);
        return Result(snapshot, target, speech, character is '\r' or '\n' ? SpeechEventKind.Text : SpeechEventKind.Character);
    }

    /// <summary>
    /// Clamps the target into 0..Text.Length, so callers may pass caret - 1 or caret + 1 without
    /// bounds checks.
    /// </summary>
    private static TextNavigationResult Result(TextContextSnapshot snapshot, int target, string speech, SpeechEventKind speechKind)
    {
        return new TextNavigationResult(
            Handled: true,
            TargetCaret: Math.Clamp(target, 0, snapshot.Text.Length),
            Speech: speech,
            SpeechKind: speechKind);
    }

    private static int ClampCaret(TextContextSnapshot snapshot)
    {
        return Math.Clamp(snapshot.CaretIndex, 0, snapshot.Text.Length);
    }

    /// <summary>
    /// Start is the index after the previous '\n' and End is the index of the next '\n' or the text
    /// length; a '\r' before '\n' stays inside the line. With "ab\ncd", caret 2 gives (0, 2) and
    /// caret 3 gives (3, 5). At caret 0 with text starting with "\n" the result is (1, 0).
    /// </summary>
    private static (int Start, int End) FindLineRange(string text, int caret)
    {
        var clampedCaret = Math.Clamp(caret, 0, text.Length);
        // Searching from caret - 1 makes a newline at the caret belong to the line it ends, not
        // the one it starts.
        var lineStart = text.LastIndexOf('\n', Math.Max(0, clampedCaret - 1));
        lineStart = lineStart < 0 ? 0 : lineStart + 1;
        var lineEnd = text.IndexOf('\n', clampedCaret);
        lineEnd = lineEnd < 0 ? text.Length : lineEnd;
        return (lineStart, lineEnd);
    }

    private static bool HasSpeakableLineText(string text, (int Start, int End) line)
    {
        // The End > Start test also rejects an inverted range; whitespace-only lines, a lone '\r'
        // included, count as blank.
        return line.End > line.Start && !string.IsNullOrWhiteSpace(text[line.Start..line.End]);
    }

    /// <summary>
    /// Returns the unit that starts at the caret. With "don't, x" and caret 0 the word covers d, o,
    /// n, the apostrophe and t, then takes the comma as attached punctuation, giving target 6 and
    /// the normalized "don't,".
    /// </summary>
    private static NavigationUnit? ResolveNextWordUnit(string text, int caret)
    {
        if (caret < 0 || caret >= text.Length)
            return null;

        var character = text[caret];
        // MoveNextWord only reaches a newline here when the current line is blank, because the
        // boundary helper takes the edge of a line with text first.
        if (character == '\n')
            return new NavigationUnit(caret + 1, "Next line.", NavigationUnitKind.LineBoundary);

        if (char.IsWhiteSpace(character))
        {
            var whitespaceEnd = caret;
            // Blank runs stop at a newline so that a line change stays its own unit.
            while (whitespaceEnd < text.Length && text[whitespaceEnd] != '\n' && char.IsWhiteSpace(text[whitespaceEnd]))
                whitespaceEnd++;

            return new NavigationUnit(whitespaceEnd, "blank", NavigationUnitKind.Blank);
        }

        if (IsWordCharacter(character))
        {
            var end = caret;
            while (end < text.Length && IsWordCharacter(text[end]))
                end++;
            end = IncludeAttachedTrailingPunctuation(text, end);

            return new NavigationUnit(end, NormalizeUnitWord(text[caret..end]), NavigationUnitKind.Word);
        }

        // Symbols not attached to a word are passed one character at a time.
        return new NavigationUnit(caret + 1, NortaNoSpeechFormatter.DescribeCharacter(character, includeBlank: true), NavigationUnitKind.Character);
    }

    /// <summary>
    /// Walks back over blanks and punctuation to the previous word, stopping at a newline. Null
    /// when the caret is out of range, 0 included.
    /// </summary>
    private static NavigationUnit? ResolvePreviousWordUnit(string text, int caret)
    {
        if (caret <= 0 || caret > text.Length)
            return null;

        var line = FindLineRange(text, caret);
        var currentWord = FindWordBeforeOrTouching(text, caret);
        // When the caret is inside or just after a word, possibly with punctuation between, the
        // step goes to the word start. At a line start this becomes a "Start of line." boundary,
        // which UnitResult arms. Otherwise the character before the word is spoken. With "ab cd"
        // and caret 5 the target is 3 and the space at index 2 is described.
        if (currentWord is { } current && caret > current.Start)
        {
            if (current.Start == line.Start)
                return new NavigationUnit(current.Start, "Start of line.", NavigationUnitKind.LineBoundary);

            return new NavigationUnit(current.Start, DescribePositionBeforeCaret(text, current.Start), NavigationUnitKind.Word);
        }

        // Otherwise walk back over blanks on this line. Continuing the example at caret 3: index 2
        // is a blank and index 1 is 'b'.
        var tokenEnd = Math.Min(caret, text.Length) - 1;
        while (tokenEnd >= 0 && text[tokenEnd] != '\n' && char.IsWhiteSpace(text[tokenEnd]))
            tokenEnd--;

        // The target is the newline index, the end of the previous line; no pause is armed for it.
        if (tokenEnd >= 0 && text[tokenEnd] == '\n')
            return new NavigationUnit(tokenEnd, "Previous line.", NavigationUnitKind.LineBoundary);

        // Blanks are passed too, so punctuation standing alone between blanks (" = ") is crossed.
        while (tokenEnd >= 0 && !IsWordCharacter(text[tokenEnd]) && text[tokenEnd] != '\n')
            tokenEnd--;

        // No word character lies before the caret on this line back to the text start, so the
        // caret jumps to 0.
        if (tokenEnd < 0)
            return new NavigationUnit(0, "Start of document.", NavigationUnitKind.DocumentBoundary);

        if (text[tokenEnd] == '\n')
            return new NavigationUnit(tokenEnd, "Previous line.", NavigationUnitKind.LineBoundary);

        // Now that the walk passes blanks, only a word character is left here; otherwise the
        // caller would answer "No previous word.".
        if (!IsWordCharacter(text[tokenEnd]))
            return null;

        // The caret lands on the end of the previous word and speaks that word; the next press,
        // now touching it, goes to its start. With "ab cd" and caret 3 the target is 2 and the
        // speech is "ab".
        var start = tokenEnd;
        while (start > 0 && IsWordCharacter(text[start - 1]))
            start--;

        return new NavigationUnit(tokenEnd + 1, NormalizeUnitWord(text[start..(tokenEnd + 1)]), NavigationUnitKind.Word);
    }
    /// <summary>
    /// Looks back from the caret over punctuation, but not over blanks or a newline, for a word
    /// character, then spans the whole word both ways plus attached trailing punctuation. Returns
    /// null when a blank, a newline or the text start comes first. With "hi, there" and caret 3,
    /// the comma is skipped, 'i' is found and the span is (0, 3).
    /// </summary>
    private static (int Start, int End)? FindWordBeforeOrTouching(string text, int caret)
    {
        var tokenEnd = Math.Min(Math.Max(caret, 0), text.Length) - 1;
        while (tokenEnd >= 0 && text[tokenEnd] != '\n' && !IsWordCharacter(text[tokenEnd]) && !char.IsWhiteSpace(text[tokenEnd]))
            tokenEnd--;

        if (tokenEnd < 0 || !IsWordCharacter(text[tokenEnd]))
            return null;

        var start = tokenEnd;
        while (start > 0 && IsWordCharacter(text[start - 1]))
            start--;

        var end = tokenEnd + 1;
        while (end < text.Length && IsWordCharacter(text[end]))
            end++;
        end = IncludeAttachedTrailingPunctuation(text, end);

        return (start, end);
    }

    /// <summary>
    /// Describes what precedes a position: the document start, a line change, or the character
    /// through the formatter.
    /// </summary>
    private static string DescribePositionBeforeCaret(string text, int caret)
    {
        if (caret <= 0)
            return "Start of document.";

        var character = text[caret - 1];
        if (character == '\n')
            return "Previous line.";

        return NortaNoSpeechFormatter.DescribeCharacter(character, includeBlank: true);
    }

    private static string NormalizeUnitWord(string text)
    {
        // Uses the trimmed text when the formatter returns null.
        return NortaNoSpeechFormatter.NormalizeWordWithAttachedPunctuation(text) ?? text.Trim();
    }

    private static bool IsWordCharacter(char value)
    {
        // Apostrophe and hyphen count as word characters, so "don't" and "well-known" are single
        // words.
        return char.IsLetterOrDigit(value) || value is '\'' or '-';
    }

    private static int IncludeAttachedTrailingPunctuation(string text, int end)
    {
        while (end < text.Length && IsAttachedTrailingPunctuation(text[end]))
            end++;

        return end;
    }

    private static bool IsAttachedTrailingPunctuation(char value)
    {
        // Any symbol that is not a letter, digit, whitespace or line break counts, so a word
        // followed by ".)" takes both characters.
        return !char.IsLetterOrDigit(value) && !char.IsWhiteSpace(value) && value is not '\r' and not '\n';
    }

    private void ClearBoundaryPause()
    {
        this.pendingBoundaryPause = null;
    }

    /// <summary>
    /// The command, caret and message of an armed line edge, compared as a whole in
    /// IsPendingBoundary.
    /// </summary>
    private readonly record struct BoundaryPause(
        BrailleCommand Command,
        int Caret,
        string Message);

    /// <summary>
    /// A word step's caret target, speech and kind; the kind decides whether UnitResult speaks it
    /// as Text.
    /// </summary>
    private readonly record struct NavigationUnit(
        int Target,
        string Speech,
        NavigationUnitKind Kind);

    /// <summary>
    /// Only LineBoundary and DocumentBoundary change the speech kind; the other kinds use the
    /// caller's fallback.
    /// </summary>
    private enum NavigationUnitKind
    {
        Word,
        Blank,
        Character,
        LineBoundary,
        DocumentBoundary
    }
}
