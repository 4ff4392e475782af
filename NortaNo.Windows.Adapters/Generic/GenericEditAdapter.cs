/*
 * Carries out braille commands in a generic editable, non-secure control. Text is typed through
 * the text injector, the caret is moved through the text navigator, and the text context reader
 * supplies the snapshots, words and characters that come back as SpeechEvent results. Each
 * navigation command first tries a route based on a snapshot of the text: the navigation engine,
 * or this class's own word scanning. If no snapshot is available, it falls back to a native
 * navigator move followed by reader queries. Three pieces of state link the calls: the word being
 * typed, a one-shot preview command that makes the first backward press only speak, and a pending
 * boundary pause that makes a repeated press cross a line edge. CanHandle must run first, because
 * it records the focused control that every reader call uses and it clears this state whenever the
 * focus changes.
 */
using System;
using NortaNo.Windows.Core.Commands;
using NortaNo.Windows.Core.Speech;
using NortaNo.Windows.Diagnostics;
using NortaNo.Windows.Input.Focus;
using NortaNo.Windows.Input.Text;

namespace NortaNo.Windows.Adapters.Generic;

/// <summary>
/// State lives in plain fields with no locking, so one instance follows a single sequence of
/// commands for whichever control CanHandle last recorded.
/// </summary>
public sealed class GenericEditAdapter : IApplicationAdapter
{
    /// <summary>
    /// Records which command announced a line edge, at which caret and with which message. Only a
    /// repeat of that same command at that same caret with that same message crosses the edge
    /// instead of announcing it again.
    /// </summary>
    private readonly record struct BoundaryPause(BrailleCommand Command, int Caret, string Message);

    /// <summary>
    /// Result of scanning snapshot text for one word step: the caret index to move to, what to say,
    /// and the kind of unit, which decides whether the speech goes out as a Line event or as the
    /// caller's kind.
    /// </summary>
    private readonly record struct NavigationUnit(int Target, string Speech, NavigationUnitKind Kind);

    /// <summary>
    /// MoveToSnapshotUnit sends LineBoundary and DocumentBoundary units as SpeechEventKind.Line
    /// speech. The other kinds use the kind the caller passes.
    /// </summary>
    private enum NavigationUnitKind
    {
        Word = 0,
        Blank = 1,
        Character = 2,
        LineBoundary = 3,
        DocumentBoundary = 4
    }

    /// <summary>
    /// Not replaced when null, unlike the reader and navigator, so typing always needs a real
    /// injector.
    /// </summary>
    private readonly ITextInjector textInjector;
    private readonly IDiagnosticLog log;
    private readonly ITextContextReader textContextReader;
    private readonly ITextNavigator textNavigator;
    /// <summary>
    /// Created and owned by this adapter, and reset by ClearNavigationPreview whenever an edit or a
    /// line or paragraph move happens.
    /// </summary>
    private readonly NortaNoTextNavigationEngine textNavigationEngine;

    /// <summary>
    /// Null until CanHandle runs. Every Read* helper returns null while it is null, which sends
    /// every navigation command to its fallback speech.
    /// </summary>
    private FocusedControlInfo focusedControl;
    /// <summary>
    /// Set by the first MovePreviousCharacter or MovePreviousWord press, so that press only speaks
    /// without moving. It is None after edits, forward moves and line crossings, so the next
    /// backward press previews again.
    /// </summary>
    private BrailleCommand navigationPreviewCommand;
    /// <summary>
    /// Set when a line start or end is announced, and consumed or cleared by the next navigation
    /// step.
    /// </summary>
    private BoundaryPause? pendingBoundaryPause;
    /// <summary>
    /// Letters typed since the last whitespace, caret move or focus change. It is spoken when Space
    /// or Enter completes it, and it tells Backspace which character it removes.
    /// </summary>
    private string currentTypedWord;
    /// <summary>
    /// Starts empty, so the first CanHandle call always counts as a focus change.
    /// </summary>
    private string focusSignature;

    public GenericEditAdapter(
        ITextInjector textInjector,
        ITextContextReader textContextReader = null,
        ITextNavigator textNavigator = null,
        IDiagnosticLog log = null)
    {
        this.textInjector = textInjector;
        this.log = log;
        // Null objects stand in for missing services, so later calls never need null checks on the
        // reader or navigator.
        this.textContextReader = textContextReader ?? new NullTextContextReader();
        this.textNavigator = textNavigator ?? new NullTextNavigator();
        this.textNavigationEngine = new NortaNoTextNavigationEngine();
        this.currentTypedWord = string.Empty;
        this.focusSignature = string.Empty;
    }

    public string Name => "Generic Edit Control";

    public bool CanHandle(FocusedControlInfo focusedControl)
    {
        // Built from the handle, process, control type and both flags, and compared ordinally. For
        // example, the same window turning read-only changes the IsEditable part and so counts as
        // a new focus, which drops the typed word and any preview or pause.
        var signature =
            $"{focusedControl.WindowHandle}:{focusedControl.ProcessName}:{focusedControl.ControlType}:{focusedControl.IsEditable}:{focusedControl.IsSecure}";
        if (!string.Equals(this.focusSignature, signature, StringComparison.Ordinal))
        {
            this.focusSignature = signature;
            this.currentTypedWord = string.Empty;
            this.ClearNavigationPreview();
        }

        // Stored even when the signature is unchanged or the control is refused, so reader calls
        // always query the latest info object.
        this.focusedControl = focusedControl;
        // Secure controls are refused even when they are editable.
        return focusedControl.IsEditable && !focusedControl.IsSecure;
    }

    public AdapterCommandResult InsertText(string text)
    {
        // Any insertion ends preview mode, any pending pause and the engine's state, so the next
        // move starts fresh.
        this.ClearNavigationPreview();
        if (!this.textInjector.InsertText(text))
        {
            return new AdapterCommandResult(false, "Text insertion failed.", true);
        }

        // Tracking happens only after the injection succeeds, so a failed insert leaves the typed
        // word as it was.
        this.TrackInsertedText(text);
        return new AdapterCommandResult(true);
    }

    public AdapterCommandResult ReplacePreviousText(int previousCharacterCount, string replacementText)
    {
        this.ClearNavigationPreview();
        // A negative count is rejected before any key is sent.
        if (previousCharacterCount < 0)
        {
            return new AdapterCommandResult(false, "Invalid replacement length.", true);
        }

        // Sends one Backspace key per character. If a key fails part way, the earlier deletions
        // have already happened and the tracked word is left untrimmed. For a count of 3, a
        // tracked word "hello" becomes "he"; a count larger than the word leaves it empty.
        for (var index = 0; index < previousCharacterCount; index++)
        {
            if (!this.textInjector.Backspace())
            {
                return new AdapterCommandResult(false, "Text replacement failed.", true);
            }
        }

        // Only the replaced characters leave the tracked word; its earlier letters stay.
        this.currentTypedWord = this.currentTypedWord[..Math.Max(0, this.currentTypedWord.Length - previousCharacterCount)];

        // An empty replacement is a pure deletion, so no insert call is made.
        if (replacementText.Length == 0)
        {
            return new AdapterCommandResult(true);
        }

        if (!this.textInjector.InsertText(replacementText))
        {
            return new AdapterCommandResult(false, "Text replacement failed.", true);
        }

        // The replacement joins what remains of the word. For example, "he" plus "llo" tracks
        // "hello" again.
        this.TrackInsertedText(replacementText);
        return new AdapterCommandResult(true);
    }

    public AdapterCommandResult ExecuteCommand(BrailleCommand command)
    {
        // Line and paragraph moves always go through the native navigator and then speak the
        // current line or paragraph. The word-reading and practice commands work only from
        // snapshots and report Unavailable when there is no snapshot or the text is empty.
        // ReadDocument speaks the whole text, or "No text." when it is blank.
        return command switch
        {
            BrailleCommand.Backspace => this.Backspace(),
            BrailleCommand.Enter => this.Enter(),
            BrailleCommand.Space => this.Space(),
            BrailleCommand.MovePreviousCharacter => this.MovePreviousCharacter(),
            BrailleCommand.MoveNextCharacter => this.MoveNextCharacter(),
            BrailleCommand.MovePreviousWord => this.MovePreviousWord(),
            BrailleCommand.MoveNextWord => this.MoveNextWord(),
            BrailleCommand.MovePreviousLine => this.NavigateClearingPreview(this.textNavigator.MovePreviousLine, this.TryPreviousPhysicalLine, "No previous line."),
            BrailleCommand.MoveNextLine => this.NavigateClearingPreview(this.textNavigator.MoveNextLine, this.TryNextPhysicalLine, "No next line."),
            BrailleCommand.MovePreviousParagraph => this.NavigateClearingPreview(this.textNavigator.MovePreviousParagraph, this.TryPreviousParagraph, "No previous paragraph."),
            BrailleCommand.MoveNextParagraph => this.NavigateClearingPreview(this.textNavigator.MoveNextParagraph, this.TryNextParagraph, "No next paragraph."),
            BrailleCommand.ReadPreviousWord or BrailleCommand.PracticeCurrentWord => this.TryPreviewPreviousWordFromSnapshot() ?? Unavailable(command),
            BrailleCommand.PracticeCurrentOrPreviousWord => this.TryMovePreviousWordFromSnapshot() ?? Unavailable(command),
            BrailleCommand.PracticeCurrentOrNextWord => this.TryMoveNextWordFromSnapshot() ?? Unavailable(command),
            BrailleCommand.ReadDocument => this.SpeakTextUnit(this.ReadFocused(reader => reader.GetDocumentText), SpeechEventKind.Text, "No text."),
            _ => Unavailable(command)
        };
    }

    private static AdapterCommandResult Unavailable(BrailleCommand command)
    {
        return new AdapterCommandResult(false, $"{command} is not available in this control.", true);
    }

    private AdapterCommandResult Backspace()
    {
        this.ClearNavigationPreview();
        // The deleted character is taken from the tracked word, not from the control, and it is
        // read before the key is sent. When nothing is tracked, the speech is the generic
        // "deleted" and the tracked word stays empty, since the removed character is unknown.
        var deletedCharacter = this.GetTypedCharacterBeforeCaret();
        if (!this.textInjector.Backspace())
        {
            return new AdapterCommandResult(false, "Backspace failed.", true);
        }

        if (deletedCharacter is { } character)
        {
            this.TrackDeletedCharacter(character);
        }
        else
        {
            this.currentTypedWord = string.Empty;
        }

        // DescribeDeletedCharacter is used only when the character came from the tracked word.
        var speech = deletedCharacter is null
            ? "deleted"
            : NortaNoSpeechFormatter.DescribeDeletedCharacter(deletedCharacter.Value);
        return new AdapterCommandResult(
            true,
            Speech: new SpeechEvent(speech, SpeechEventKind.Deleted));
    }

    private AdapterCommandResult Enter()
    {
        this.ClearNavigationPreview();
        // The word is cleared before Enter is sent, so it resets even if Enter fails. The
        // injector's result becomes the success flag, and a non-blank word is spoken either way.
        var completedWord = NortaNoSpeechFormatter.NormalizeWordWithAttachedPunctuation(this.currentTypedWord);
        this.currentTypedWord = string.Empty;

        if (!string.IsNullOrWhiteSpace(completedWord))
        {
            return new AdapterCommandResult(
                this.textInjector.Enter(),
                Speech: new SpeechEvent(completedWord, SpeechEventKind.Word));
        }

        return new AdapterCommandResult(this.textInjector.Enter());
    }

    private AdapterCommandResult Space()
    {
        this.ClearNavigationPreview();
        // Unlike Enter, a failed space returns early and keeps the tracked word for a later
        // attempt.
        if (!this.textInjector.InsertText(" "))
        {
            return new AdapterCommandResult(false, "Space failed.", true);
        }

        var completedWord = NortaNoSpeechFormatter.NormalizeWordWithAttachedPunctuation(this.currentTypedWord);
        this.currentTypedWord = string.Empty;

        if (!string.IsNullOrWhiteSpace(completedWord))
        {
            return new AdapterCommandResult(
                true,
                Speech: new SpeechEvent(completedWord, SpeechEventKind.Word));
        }

        return new AdapterCommandResult(true);
    }

    private AdapterCommandResult MovePreviousCharacter()
    {
        // The snapshot route comes first, and if it handles the command nothing below runs. On the
        // native route, the first press only previews the character before the caret. Later
        // presses check for a line-edge pause, move one character, and then announce either a
        // line-edge arrival or the character now before the caret.
        var snapshotResult = this.TryNavigateFromSnapshot(BrailleCommand.MovePreviousCharacter);
        if (snapshotResult is not null)
        {
            return snapshotResult;
        }

        // Preview step: the caret stays put and the preview command is recorded, so the next
        // identical press takes the moving branch.
        if (this.navigationPreviewCommand != BrailleCommand.MovePreviousCharacter)
        {
            this.navigationPreviewCommand = BrailleCommand.MovePreviousCharacter;
            var speech = this.SpeakNavigationCharacter(
                this.ReadFocusedCharacter(reader => reader.GetCharacterBeforeCaret),
                "Start of document.",
                backward: true);
            return speech;
        }

        // For example, with the caret at the start of a non-blank line that is not the first, this
        // press says "Start of line." and records a pause. The same press again crosses to the end
        // of the previous line.
        var boundaryPause = this.TryHandleLineBoundaryBeforeMove(
            BrailleCommand.MovePreviousCharacter,
            direction: -1);
        if (boundaryPause is not null)
        {
            return boundaryPause;
        }

        if (!this.textNavigator.MovePreviousCharacter())
        {
            return new AdapterCommandResult(false, "Start of document.", true);
        }

        // A real move breaks the link between the tracked word and the caret, so the tracked word
        // is cleared.
        this.currentTypedWord = string.Empty;
        // Clearing the pause after a real move stops an old pause from matching a later caret.
        this.ClearBoundaryPause();
        var lineEdge = this.TrySpeakLineEdgeArrival(direction: -1, BrailleCommand.MovePreviousCharacter);
        if (lineEdge is not null)
        {
            return lineEdge;
        }

        return this.SpeakNavigationCharacter(
            this.ReadFocusedCharacter(reader => reader.GetCharacterBeforeCaret),
            "Start of document.",
            backward: true);
    }

    private AdapterCommandResult MoveNextCharacter()
    {
        // Forward moves have no preview step. Clearing the preview command makes the next backward
        // press preview again.
        var snapshotResult = this.TryNavigateFromSnapshot(BrailleCommand.MoveNextCharacter);
        if (snapshotResult is not null)
        {
            return snapshotResult;
        }

        this.ClearNavigationPreviewCommand();
        var boundaryPause = this.TryHandleLineBoundaryBeforeMove(
            BrailleCommand.MoveNextCharacter,
            direction: 1);
        if (boundaryPause is not null)
        {
            return boundaryPause;
        }

        if (!this.textNavigator.MoveNextCharacter())
        {
            return new AdapterCommandResult(false, "End of document.", true);
        }

        this.currentTypedWord = string.Empty;
        this.ClearBoundaryPause();
        var lineEdge = this.TrySpeakLineEdgeArrival(direction: 1, BrailleCommand.MoveNextCharacter);
        if (lineEdge is not null)
        {
            return lineEdge;
        }

        // After a forward move, the character at the caret is spoken, which is the next one that
        // will be passed.
        return this.SpeakNavigationCharacter(
            this.ReadFocusedCharacter(reader => reader.GetCharacterAtCaret),
            "End of document.",
            backward: false);
    }

    private AdapterCommandResult MovePreviousWord()
    {
        // Same preview pattern as MovePreviousCharacter, but there is no line-edge check before
        // the move, only the arrival check after it. GetCurrentWord is asked first and
        // GetWordAtCaret is the fallback.
        var snapshotResult = this.TryNavigateFromSnapshot(BrailleCommand.MovePreviousWord);
        if (snapshotResult is not null)
        {
            return snapshotResult;
        }

        if (this.navigationPreviewCommand != BrailleCommand.MovePreviousWord)
        {
            this.navigationPreviewCommand = BrailleCommand.MovePreviousWord;

            var word = this.ReadFocused(reader => reader.GetCurrentWord)
                       ?? this.ReadFocused(reader => reader.GetWordAtCaret);
            return this.SpeakTextUnit(word, SpeechEventKind.Word, "No previous word.", formatWord: true);
        }

        if (!this.textNavigator.MovePreviousWord())
        {
            return new AdapterCommandResult(false, "No previous word.", true);
        }

        this.currentTypedWord = string.Empty;
        this.ClearBoundaryPause();
        var lineEdge = this.TrySpeakLineEdgeArrival(direction: -1, BrailleCommand.MovePreviousWord);
        if (lineEdge is not null)
        {
            return lineEdge;
        }

        var newWord = this.ReadFocused(reader => reader.GetCurrentWord)
                      ?? this.ReadFocused(reader => reader.GetWordAtCaret);
        return this.SpeakTextUnit(newWord, SpeechEventKind.Word, "No previous word.", formatWord: true);
    }

    private AdapterCommandResult MoveNextWord()
    {
        // This reverses the reader order of MovePreviousWord: GetWordAtCaret first, then
        // GetCurrentWord.
        var snapshotResult = this.TryNavigateFromSnapshot(BrailleCommand.MoveNextWord);
        if (snapshotResult is not null)
        {
            return snapshotResult;
        }

        this.ClearNavigationPreviewCommand();
        if (!this.textNavigator.MoveNextWord())
        {
            return new AdapterCommandResult(false, "No next word.", true);
        }

        this.currentTypedWord = string.Empty;
        this.ClearBoundaryPause();

        var word = this.ReadFocused(reader => reader.GetWordAtCaret)
                   ?? this.ReadFocused(reader => reader.GetCurrentWord);
        // After the native word move, one trailing punctuation character at the caret is stepped
        // over and added to the speech. For example, with the caret before "," after "hello", the
        // caret moves past the comma and the adapter speaks "hello,".
        var punctuationSuffix = this.MoveAcrossAttachedTrailingPunctuationAfterNativeWordMove();

        return this.SpeakNavigationWordWithAttachedPunctuation(
            word,
            punctuationSuffix,
            "No next word.");
    }

    /// <summary>
    /// Returns null when no snapshot exists or the engine declines the command, and callers then
    /// use the native route. The engine picks the target and the speech. This method only moves the
    /// caret and reports the result. If the target equals the current caret, no move is made but
    /// the speech is still returned. A failed move returns the engine's speech as the failure
    /// message.
    /// </summary>
    private AdapterCommandResult TryNavigateFromSnapshot(BrailleCommand command)
    {
        var snapshot = this.ReadFocusedSnapshot();
        if (snapshot is null)
        {
            return null;
        }

        var navigation = this.textNavigationEngine.Navigate(command, snapshot);
        if (navigation is null)
        {
            return null;
        }

        var currentCaret = this.ClampCaret(snapshot);
        // The speech text passes through LogPrivacy.Text before it is logged.
        this.log?.Info(
            $"Snapshot navigation {command}: caret={currentCaret}, target={navigation.TargetCaret}, speech={LogPrivacy.Text(navigation.Speech)}.");

        if (navigation.TargetCaret != currentCaret)
        {
            if (!this.MoveToCaret(snapshot, navigation.TargetCaret))
            {
                return new AdapterCommandResult(false, navigation.Speech, true);
            }
        }

        // The typed word is cleared even when the caret did not move.
        this.currentTypedWord = string.Empty;
        return new AdapterCommandResult(
            true,
            Speech: new SpeechEvent(navigation.Speech, navigation.SpeechKind));
    }

    /// <summary>
    /// Null or empty text means the reader had no character there, so the fallback, such as "Start
    /// of document.", is spoken as a Line event. Only the first character counts, and either '\r'
    /// or '\n' is announced as a line change in the direction of travel.
    /// </summary>
    private AdapterCommandResult SpeakNavigationCharacter(string text, string fallback, bool backward)
    {
        if (string.IsNullOrEmpty(text))
        {
            return new AdapterCommandResult(true, Speech: new SpeechEvent(fallback, SpeechEventKind.Line));
        }

        var character = text[0];
        var isLineBreak = character == '\n' || character == '\r';
        var announcement = isLineBreak
            ? backward ? "previous line" : "next line"
            : NortaNoSpeechFormatter.DescribeCharacter(character);

        return new AdapterCommandResult(
            true,
            Speech: new SpeechEvent(announcement, SpeechEventKind.Character));
    }

    /// <summary>
    /// A blank text falls back to the fallback string. Only the first format flag that is set
    /// applies, checked in the order character, word, line. The word and line formatters receive
    /// the raw text and fall back when they return null. Character formatting is skipped for empty
    /// text, which keeps the fallback.
    /// </summary>
    private AdapterCommandResult SpeakTextUnit(
        string text,
        SpeechEventKind kind,
        string fallback,
        bool formatCharacter = false,
        bool formatWord = false,
        bool formatLine = false)
    {
        var value = string.IsNullOrWhiteSpace(text) ? fallback : text;
        if (formatCharacter && !string.IsNullOrEmpty(text))
        {
            value = NortaNoSpeechFormatter.DescribeCharacter(text[0]);
        }
        else if (formatWord)
        {
            value = NortaNoSpeechFormatter.NormalizeWord(text) ?? fallback;
        }
        else if (formatLine)
        {
            value = NortaNoSpeechFormatter.NormalizeLine(text) ?? fallback;
        }

        return new AdapterCommandResult(true, Speech: new SpeechEvent(value, kind));
    }

    private AdapterCommandResult SpeakNavigationWordWithAttachedPunctuation(
        string word,
        string punctuationSuffix,
        string fallback)
    {
        // The suffix is added only when the normalized word is not blank. Otherwise null goes to
        // the formatter and the fallback is spoken. For example, "hello" and "." become the input
        // "hello.".
        var normalizedWord = NortaNoSpeechFormatter.NormalizeWord(word);
        var combined = NortaNoSpeechFormatter.NormalizeWordWithAttachedPunctuation(
                string.IsNullOrWhiteSpace(normalizedWord) ? null : normalizedWord + punctuationSuffix)
            ?? fallback;

        return new AdapterCommandResult(true, Speech: new SpeechEvent(combined, SpeechEventKind.Word));
    }

    private string MoveAcrossAttachedTrailingPunctuationAfterNativeWordMove()
    {
        var suffix = string.Empty;
        // Only a single character at the caret is checked, so a run such as "?!" is crossed by one
        // character only.
        var currentCharacter = this.ReadFocusedCharacter(reader => reader.GetCharacterAtCaret);
        if (!string.IsNullOrEmpty(currentCharacter) && IsAttachedTrailingPunctuation(currentCharacter[0]))
        {
            // The suffix is kept only if the caret actually moved past it.
            if (this.textNavigator.MoveNextCharacter())
            {
                suffix = currentCharacter[0].ToString();
            }
        }

        if (suffix.Length > 0)
        {
            this.log?.Info($"Native word navigation finished attached punctuation suffix {LogPrivacy.Text(suffix)}.");
        }

        return suffix;
    }

    /// <summary>
    /// Speaks the word before or touching the caret without moving. For example, with "say hi." and
    /// the caret at 7, the scan skips '.' back to "hi" and includes the period, giving the span 4
    /// to 7, which is spoken as "hi.".
    /// </summary>
    private AdapterCommandResult TryPreviewPreviousWordFromSnapshot()
    {
        var snapshot = this.ReadFocusedSnapshot();
        if (snapshot is null || string.IsNullOrEmpty(snapshot.Text))
        {
            return null;
        }

        var caret = this.ClampCaret(snapshot);
        var word = FindWordBeforeOrTouching(snapshot.Text, caret);
        if (word is null)
        {
            // Having no word still counts as success, and the message is spoken as Word speech.
            return new AdapterCommandResult(true, Speech: new SpeechEvent("No previous word.", SpeechEventKind.Word));
        }

        return this.SpeakTextUnit(
            snapshot.Text[word.Value.start..word.Value.end],
            SpeechEventKind.Word,
            "No previous word.",
            formatWord: true);
    }

    private AdapterCommandResult TryMovePreviousWordFromSnapshot()
    {
        var snapshot = this.ReadFocusedSnapshot();
        if (snapshot is null || string.IsNullOrEmpty(snapshot.Text))
        {
            return null;
        }

        // The boundary check reuses this snapshot. A second press at a line start therefore
        // crosses to the previous line before any word scanning happens.
        var boundaryPause = this.TryHandleLineBoundaryBeforeMove(
            BrailleCommand.MovePreviousWord,
            direction: -1,
            snapshot);
        if (boundaryPause is not null)
        {
            return boundaryPause;
        }

        var caret = this.ClampCaret(snapshot);
        if (caret <= 0)
        {
            return new AdapterCommandResult(false, "Start of document.", true);
        }

        // Null means the scan ended on something that is not a word.
        var unit = ResolvePreviousWordUnit(snapshot.Text, caret);
        if (unit is null)
        {
            return new AdapterCommandResult(false, "No previous word.", true);
        }

        return this.MoveToSnapshotUnit(
            BrailleCommand.MovePreviousWord,
            snapshot,
            unit.Value,
            SpeechEventKind.Word);
    }

    private AdapterCommandResult TryMoveNextWordFromSnapshot()
    {
        var snapshot = this.ReadFocusedSnapshot();
        if (snapshot is null || string.IsNullOrEmpty(snapshot.Text))
        {
            return null;
        }

        var boundaryPause = this.TryHandleLineBoundaryBeforeMove(
            BrailleCommand.MoveNextWord,
            direction: 1,
            snapshot);
        if (boundaryPause is not null)
        {
            return boundaryPause;
        }

        var caret = this.ClampCaret(snapshot);
        if (caret >= snapshot.Text.Length)
        {
            return new AdapterCommandResult(false, "End of document.", true);
        }

        var unit = ResolveNextWordUnit(snapshot.Text, caret);
        if (unit is null)
        {
            return new AdapterCommandResult(false, "No next word.", true);
        }

        return this.MoveToSnapshotUnit(
            BrailleCommand.MoveNextWord,
            snapshot,
            unit.Value,
            SpeechEventKind.Word);
    }

    private AdapterCommandResult MoveToSnapshotUnit(
        BrailleCommand command,
        TextContextSnapshot snapshot,
        NavigationUnit unit,
        SpeechEventKind kind)
    {
        // A failed move is still accepted when the caret already sits on the target.
        if (!this.MoveToCaret(snapshot, unit.Target) && unit.Target != this.ClampCaret(snapshot))
        {
            return new AdapterCommandResult(false, unit.Speech, true);
        }

        this.currentTypedWord = string.Empty;
        this.ClearBoundaryPause();

        // The match is on the exact speech text. A unit that announces a line start or end records
        // a pause at its clamped target, so repeating the same command there crosses the line in
        // TryHandleLineBoundaryBeforeMove.
        if (unit.Speech is "Start of line." or "End of line.")
        {
            this.pendingBoundaryPause = new BoundaryPause
            {
                Command = command,
                Caret = Math.Clamp(unit.Target, 0, snapshot.Text.Length),
                Message = unit.Speech
            };
        }

        return new AdapterCommandResult(
            true,
            Speech: new SpeechEvent(unit.Speech, unit.Kind is NavigationUnitKind.LineBoundary or NavigationUnitKind.DocumentBoundary ? SpeechEventKind.Line : kind));
    }

    private bool MoveToCaret(TextContextSnapshot snapshot, int target)
    {
        // Both ends are clamped to the snapshot and the move is relative. After a short blocking
        // wait, the text is read again to check the landing. That check is skipped, returning
        // true, when there is no new snapshot, the text changed, or the caret sits exactly at its
        // start or at the target. A miss of 1 to 3 characters is corrected; a larger miss is
        // logged and accepted. For example, with start 10 and target 20, MoveRight(10) lands at
        // 18, so MoveRight(2) corrects it. A landing at 5 gives a correction of 15, which is only
        // logged.
        var start = this.ClampCaret(snapshot);
        var end = Math.Clamp(target, 0, snapshot.Text.Length);
        var delta = end - start;
        if (delta == 0)
        {
            return true;
        }

        if (!this.MoveByDelta(delta))
        {
            return false;
        }

        System.Threading.Thread.Sleep(15);
        var afterSnapshot = this.ReadFocusedSnapshot();
        if (afterSnapshot is null ||
            !string.Equals(afterSnapshot.Text, snapshot.Text, StringComparison.Ordinal) ||
            afterSnapshot.CaretIndex == start ||
            afterSnapshot.CaretIndex == end)
        {
            return true;
        }

        var correction = end - this.ClampCaret(afterSnapshot);
        if (correction == 0)
        {
            return true;
        }

        if (Math.Abs(correction) > 3)
        {
            this.log?.Warning(
                $"Snapshot navigation landed far from target. requested={end}, actual={afterSnapshot.CaretIndex}, correction={correction}.");
            return true;
        }

        this.log?.Info(
            $"Correcting snapshot navigation landing. requested={end}, actual={afterSnapshot.CaretIndex}, correction={correction}.");
        // The correction's result becomes the method's result, and it is not checked again.
        return this.MoveByDelta(correction);
    }

    private bool MoveByDelta(int delta)
    {
        if (delta == 0)
        {
            return true;
        }

        // The sign picks the direction and the magnitude is the key count. For example, -3 becomes
        // MoveLeft(3).
        return delta >= 0
            ? this.textNavigator.MoveRight(delta)
            : this.textNavigator.MoveLeft(-delta);
    }

    private AdapterCommandResult TryHandleLineBoundaryBeforeMove(
        BrailleCommand command,
        int direction,
        TextContextSnapshot existingSnapshot = null)
    {
        // Returns null to let the caller move, and a result when it handled the press itself.
        // Document edges always fail and clear the pause. At a line start going back, or at a line
        // end going forward, on a non-blank line, the first press records a pause and announces
        // the edge. A matching repeat moves one character across the newline. For example, with
        // "ab\ncd" and the caret at 3, the line is 3 to 5. The first press says "Start of line.";
        // the second moves to 2 and says "Previous line.".
        var snapshot = existingSnapshot ?? this.ReadFocusedSnapshot();
        if (snapshot is null || string.IsNullOrEmpty(snapshot.Text))
        {
            this.ClearBoundaryPause();
            return null;
        }

        var text = snapshot.Text;
        var caret = this.ClampCaret(snapshot);

        if (direction < 0 && caret <= 0)
        {
            this.ClearBoundaryPause();
            return new AdapterCommandResult(false, "Start of document.", true);
        }

        if (direction > 0 && caret >= text.Length)
        {
            this.ClearBoundaryPause();
            return new AdapterCommandResult(false, "End of document.", true);
        }

        var line = FindLineRange(text, caret);
        // The caret > 0 check keeps the first line from pausing, because its start is the document
        // start that was handled above.
        if (direction < 0 && caret == line.start && caret > 0 && HasSpeakableLineText(text, line))
        {
            if (this.IsPendingBoundary(command, caret, "Start of line."))
            {
                // The preview command is reset after crossing, so the next MovePreviousCharacter
                // press previews again.
                var movedPastBoundary = this.MoveToCaret(snapshot, caret - 1);
                this.ClearNavigationPreviewCommand();
                this.ClearBoundaryPause();
                if (!movedPastBoundary)
                {
                    return new AdapterCommandResult(false, "Previous line.", true);
                }

                return new AdapterCommandResult(
                    true,
                    Speech: new SpeechEvent("Previous line.", SpeechEventKind.Line));
            }

            this.pendingBoundaryPause = new BoundaryPause
            {
                Command = command,
                Caret = caret,
                Message = "Start of line."
            };
            return new AdapterCommandResult(
                true,
                Speech: new SpeechEvent("Start of line.", SpeechEventKind.Line));
        }

        // Blank lines and the last line's end never pause, so moves pass straight through them.
        if (direction > 0 && caret == line.end && caret < text.Length && HasSpeakableLineText(text, line))
        {
            if (this.IsPendingBoundary(command, caret, "End of line."))
            {
                var movedPastBoundary = this.MoveToCaret(snapshot, caret + 1);
                this.ClearNavigationPreviewCommand();
                this.ClearBoundaryPause();
                if (!movedPastBoundary)
                {
                    return new AdapterCommandResult(false, "Next line.", true);
                }

                return new AdapterCommandResult(
                    true,
                    Speech: new SpeechEvent("Next line.", SpeechEventKind.Line));
            }

            this.pendingBoundaryPause = new BoundaryPause
            {
                Command = command,
                Caret = caret,
                Message = "End of line."
            };
            return new AdapterCommandResult(
                true,
                Speech: new SpeechEvent("End of line.", SpeechEventKind.Line));
        }

        // Any other position clears the pause, so an unrelated move restarts the two-press
        // sequence.
        this.ClearBoundaryPause();
        return null;
    }

    private bool IsPendingBoundary(BrailleCommand command, int caret, string message)
    {
        // All three parts must match. A different command or caret means the next press announces
        // again instead of crossing.
        return this.pendingBoundaryPause is { } pause &&
               pause.Command == command &&
               pause.Caret == caret &&
               string.Equals(pause.Message, message, StringComparison.Ordinal);
    }

    private int ClampCaret(TextContextSnapshot snapshot)
    {
        // For example, a reported caret of 50 in 20 characters of text becomes 20, and -1 becomes
        // 0.
        return Math.Clamp(snapshot.CaretIndex, 0, snapshot.Text.Length);
    }

    private static (int start, int end) FindLineRange(string text, int caret)
    {
        // The search backward starts at caret - 1, so a caret just after a newline belongs to the
        // following line. For example, with "ab\ncd" and the caret at 3, the range is 3 to 5; with
        // the caret at 2, the range is 0 to 2. A '\r' before '\n' stays inside the range.
        var safeCaret = Math.Clamp(caret, 0, text.Length);
        var lineStart = text.LastIndexOf('\n', Math.Max(0, safeCaret - 1));
        lineStart = lineStart < 0 ? 0 : lineStart + 1;

        var lineEnd = text.IndexOf('\n', safeCaret);
        lineEnd = lineEnd < 0 ? text.Length : lineEnd;
        return (lineStart, lineEnd);
    }

    private static bool HasSpeakableLineText(string text, (int start, int end) line)
    {
        // Lines holding only whitespace are not speakable, so no pause happens on them.
        return line.end > line.start && !string.IsNullOrWhiteSpace(text[line.start..line.end]);
    }

    private static NavigationUnit? ResolveNextWordUnit(string text, int caret)
    {
        // Sorts by the character at the caret. A newline steps one character and says "Next
        // line.". A run of whitespace, stopped at a newline, becomes "blank". Word characters plus
        // attached punctuation become a word. Any other single character is described. For
        // example, with "hi, there" and the caret at 0, the target is 3 and the speech is "hi,".
        // From caret 3, the space runs to 4 and the speech is "blank".
        if (caret < 0 || caret >= text.Length)
        {
            return null;
        }

        var current = text[caret];
        if (current == '\n')
        {
            return new NavigationUnit { Target = caret + 1, Speech = "Next line.", Kind = NavigationUnitKind.LineBoundary };
        }

        if (char.IsWhiteSpace(current))
        {
            var end = caret;
            // '\r' counts as whitespace, so in "\r\n" the blank run stops at the '\n' and the next
            // step says "Next line.".
            while (end < text.Length && text[end] != '\n' && char.IsWhiteSpace(text[end]))
            {
                end++;
            }

            return new NavigationUnit { Target = end, Speech = "blank", Kind = NavigationUnitKind.Blank };
        }

        if (IsWordCharacter(current))
        {
            var end = caret;
            while (end < text.Length && IsWordCharacter(text[end]))
            {
                end++;
            }

            end = IncludeAttachedTrailingPunctuation(text, end);
            return new NavigationUnit
            {
                Target = end,
                Speech = NormalizeUnitWord(text[caret..end]),
                Kind = NavigationUnitKind.Word
            };
        }

        return new NavigationUnit
        {
            Target = caret + 1,
            Speech = NortaNoSpeechFormatter.DescribeCharacter(current),
            Kind = NavigationUnitKind.Character
        };
    }

    private static NavigationUnit? ResolvePreviousWordUnit(string text, int caret)
    {
        // For example, with "foo bar" and the caret at 6, the touching word is 4 to 7, so the
        // target is 4 and the speech describes the space before it. With the caret at 4, no word
        // is touched, the blank is skipped back to "foo", and the target is 3, the end of that
        // word.
        if (caret <= 0 || caret > text.Length)
        {
            return null;
        }

        var currentLine = FindLineRange(text, caret);
        var wordBeforeCaret = FindWordBeforeOrTouching(text, caret);
        // The caret is inside or right after a word, so it jumps to that word's start.
        if (wordBeforeCaret is { } word && caret > word.start)
        {
            // A word that begins its line becomes "Start of line.", which makes MoveToSnapshotUnit
            // record a pause for the next press.
            if (word.start == currentLine.start)
            {
                return new NavigationUnit { Target = word.start, Speech = "Start of line.", Kind = NavigationUnitKind.LineBoundary };
            }

            return new NavigationUnit
            {
                Target = word.start,
                Speech = DescribePositionBeforeCaret(text, word.start),
                Kind = NavigationUnitKind.Word
            };
        }

        // Otherwise, blanks on this line are skipped backward.
        var index = Math.Min(caret, text.Length) - 1;
        while (index >= 0 && text[index] != '\n' && char.IsWhiteSpace(text[index]))
        {
            index--;
        }

        if (index >= 0 && text[index] == '\n')
        {
            // The target is the newline itself, which is the end of the previous line.
            return new NavigationUnit { Target = index, Speech = "Previous line.", Kind = NavigationUnitKind.LineBoundary };
        }

        // Blanks are passed too, so punctuation standing alone between blanks (" = ") is crossed.
        while (index >= 0 && !IsWordCharacter(text[index]) && text[index] != '\n')
        {
            index--;
        }

        if (index < 0)
        {
            return new NavigationUnit { Target = 0, Speech = "Start of document.", Kind = NavigationUnitKind.DocumentBoundary };
        }

        if (text[index] == '\n')
        {
            return new NavigationUnit { Target = index, Speech = "Previous line.", Kind = NavigationUnitKind.LineBoundary };
        }

        if (!IsWordCharacter(text[index]))
        {
            return null;
        }

        // The word's start is found only for the speech. The target stays at the word's end.
        var start = index;
        while (start > 0 && IsWordCharacter(text[start - 1]))
        {
            start--;
        }

        return new NavigationUnit
        {
            Target = index + 1,
            Speech = NormalizeUnitWord(text[start..(index + 1)]),
            Kind = NavigationUnitKind.Word
        };
    }

    private static (int start, int end)? FindWordBeforeOrTouching(string text, int caret)
    {
        // Steps back over punctuation but stops at whitespace or a newline, so a word separated
        // from the caret by a space is not found. The span returned covers the whole word,
        // including characters after the caret and trailing punctuation. For example, with "can't
        // stop." and the caret at 11, the span is 6 to 11.
        var index = Math.Min(Math.Max(caret, 0), text.Length) - 1;
        while (index >= 0 && text[index] != '\n' && !IsWordCharacter(text[index]) && !char.IsWhiteSpace(text[index]))
        {
            index--;
        }

        if (index < 0 || !IsWordCharacter(text[index]))
        {
            return null;
        }

        var start = index;
        while (start > 0 && IsWordCharacter(text[start - 1]))
        {
            start--;
        }

        var end = index + 1;
        while (end < text.Length && IsWordCharacter(text[end]))
        {
            end++;
        }

        end = IncludeAttachedTrailingPunctuation(text, end);
        return (start, end);
    }

    private static string DescribePositionBeforeCaret(string text, int caret)
    {
        // Only the character just before the index is described, not the word that follows it.
        if (caret <= 0)
        {
            return "Start of document.";
        }

        var character = text[caret - 1];
        if (character == '\n')
        {
            return "Previous line.";
        }

        return NortaNoSpeechFormatter.DescribeCharacter(character);
    }

    private static string NormalizeUnitWord(string text)
    {
        // The trimmed raw text is used when the formatter returns null.
        return NortaNoSpeechFormatter.NormalizeWordWithAttachedPunctuation(text) ?? text.Trim();
    }

    private static bool IsWordCharacter(char value)
    {
        // Apostrophes and hyphens keep forms like "don't" and "well-known" as one word.
        return char.IsLetterOrDigit(value) || value == '\'' || value == '-';
    }

    private static int IncludeAttachedTrailingPunctuation(string text, int end)
    {
        while (end < text.Length && IsAttachedTrailingPunctuation(text[end]))
        {
            end++;
        }

        return end;
    }

    private static bool IsAttachedTrailingPunctuation(char value)
    {
        // Anything that is neither a letter, a digit nor whitespace counts, such as ',' '.' ')'
        // '!' and other symbols.
        return !char.IsLetterOrDigit(value) &&
               !char.IsWhiteSpace(value) &&
               value != '\r' &&
               value != '\n';
    }

    private static AdapterCommandResult Navigate(
        Func<bool> move,
        Func<AdapterCommandResult> speakAfterMove,
        string failureMessage)
    {
        // Speech is read only after a successful move, so failures never query the reader.
        if (!move())
        {
            return new AdapterCommandResult(false, failureMessage, true);
        }

        return speakAfterMove();
    }

    private AdapterCommandResult NavigateClearingPreview(
        Func<bool> move,
        Func<AdapterCommandResult> speakAfterMove,
        string failureMessage)
    {
        // Line and paragraph moves always reset every preview and pause before moving.
        this.ClearNavigationPreview();
        return Navigate(move, speakAfterMove, failureMessage);
    }

    private void ClearNavigationPreview()
    {
        // This full reset also resets the engine. ClearNavigationPreviewCommand resets only the
        // preview and leaves the pause and the engine alone.
        this.navigationPreviewCommand = BrailleCommand.None;
        this.ClearBoundaryPause();
        this.textNavigationEngine.Reset();
    }

    private void ClearNavigationPreviewCommand()
    {
        this.navigationPreviewCommand = BrailleCommand.None;
    }

    private void ClearBoundaryPause()
    {
        this.pendingBoundaryPause = null;
    }

    private char? GetTypedCharacterBeforeCaret()
    {
        // This is the last typed character, or null when nothing has been typed since the last
        // reset.
        return this.currentTypedWord.Length > 0
            ? this.currentTypedWord[^1]
            : null;
    }

    private void TrackInsertedText(string text)
    {
        foreach (var character in text)
        {
            // Any whitespace, including '\r' and '\n', starts a new word. For example, inserting
            // "ab c" leaves "c" tracked.
            if (character == '\n' || character == '\r' || char.IsWhiteSpace(character))
            {
                this.currentTypedWord = string.Empty;
                continue;
            }

            this.currentTypedWord += character;
        }
    }

    private void TrackDeletedCharacter(char character)
    {
        // Deleting whitespace drops the whole tracked word. Deleting a letter trims one character.
        if (character == '\n' || character == '\r' || char.IsWhiteSpace(character))
        {
            this.currentTypedWord = string.Empty;
            return;
        }

        if (this.currentTypedWord.Length > 0)
        {
            this.currentTypedWord = this.currentTypedWord[..^1];
        }
    }

    /// <summary>
    /// The selector picks a reader method, such as reader =&gt; reader.GetCurrentWord. Any
    /// exception is swallowed as null, so a reader failure sounds the same as empty text and
    /// produces the fallback speech.
    /// </summary>
    private string ReadFocused(Func<ITextContextReader, Func<FocusedControlInfo, string>> selector)
    {
        if (this.focusedControl is null)
        {
            return null;
        }

        try
        {
            return selector(this.textContextReader)(this.focusedControl);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The character becomes a one-character string, so callers treat "no character" and a failed
    /// read alike.
    /// </summary>
    private string ReadFocusedCharacter(Func<ITextContextReader, Func<FocusedControlInfo, char?>> selector)
    {
        if (this.focusedControl is null)
        {
            return null;
        }

        char? value;
        try
        {
            value = selector(this.textContextReader)(this.focusedControl);
        }
        catch
        {
            return null;
        }

        return value?.ToString();
    }

    private AdapterCommandResult TrySpeakLineEdgeArrival(int direction, BrailleCommand command)
    {
        // After a native move, this works out the caret's line the same way FindLineRange does. If
        // the caret landed at the start or end of a non-blank line, it announces that edge and
        // records a pause, so repeating the same command crosses the line through
        // TryHandleLineBoundaryBeforeMove.
        var snapshot = this.ReadFocusedSnapshot();
        if (snapshot is null || string.IsNullOrEmpty(snapshot.Text))
        {
            return null;
        }

        var text = snapshot.Text;
        var caret = Math.Clamp(snapshot.CaretIndex, 0, text.Length);
        var lineStart = text.LastIndexOf('\n', Math.Max(0, caret - 1));
        lineStart = lineStart < 0 ? 0 : lineStart + 1;

        var lineEnd = text.IndexOf('\n', caret);
        lineEnd = lineEnd < 0 ? text.Length : lineEnd;

        if (lineEnd <= lineStart || string.IsNullOrWhiteSpace(text[lineStart..lineEnd]))
        {
            return null;
        }

        if (direction < 0 && caret == lineStart && caret > 0)
        {
            this.pendingBoundaryPause = new BoundaryPause
            {
                Command = command,
                Caret = caret,
                Message = "Start of line."
            };
            return new AdapterCommandResult(
                true,
                Speech: new SpeechEvent("Start of line.", SpeechEventKind.Line));
        }

        if (direction > 0 && caret == lineEnd && caret < text.Length)
        {
            this.pendingBoundaryPause = new BoundaryPause
            {
                Command = command,
                Caret = caret,
                Message = "End of line."
            };
            return new AdapterCommandResult(
                true,
                Speech: new SpeechEvent("End of line.", SpeechEventKind.Line));
        }

        return null;
    }

    private TextContextSnapshot ReadFocusedSnapshot()
    {
        if (this.focusedControl is null)
        {
            return null;
        }

        try
        {
            // Returns null when no control is focused or the reader throws. All snapshot routes
            // then step aside.
            return this.textContextReader.GetSnapshot(this.focusedControl);
        }
        catch
        {
            return null;
        }
    }

    private AdapterCommandResult TryPreviousPhysicalLine()
    {
        // The navigator has already moved, so the current line is the one arrived at. Both
        // directions read it the same way and differ only in the fallback text.
        var line = this.ReadFocused(reader => reader.GetCurrentLine);
        return this.SpeakTextUnit(
            line,
            SpeechEventKind.Line,
            "No previous line.",
            formatLine: true);
    }

    private AdapterCommandResult TryNextPhysicalLine()
    {
        var line = this.ReadFocused(reader => reader.GetCurrentLine);
        return this.SpeakTextUnit(line, SpeechEventKind.Line, "No next line.", formatLine: true);
    }

    private AdapterCommandResult TryPreviousParagraph()
    {
        var paragraph = this.ReadFocused(reader => reader.GetCurrentParagraph);
        // Paragraphs are spoken without formatting, unlike lines.
        return this.SpeakTextUnit(paragraph, SpeechEventKind.Line, "No previous paragraph.");
    }

    private AdapterCommandResult TryNextParagraph()
    {
        var paragraph = this.ReadFocused(reader => reader.GetCurrentParagraph);
        return this.SpeakTextUnit(paragraph, SpeechEventKind.Line, "No next paragraph.");
    }
}
