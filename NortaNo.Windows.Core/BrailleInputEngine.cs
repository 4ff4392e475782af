using NortaNo.Windows.Core.Chords;
using NortaNo.Windows.Core.Sessions;
using NortaNo.Windows.Core.Translation;

namespace NortaNo.Windows.Core;

/// <summary>
/// Feeds keys to the chord state machine and turns each completed chord into a Unicode braille
/// cell (U+2800 plus one bit per dot) or an action for the session buffer. Starts in UEB
/// grade 1.
/// </summary>
public sealed class BrailleInputEngine
{
    private const char BlankBrailleCell = '\u2800';
    private readonly IChordStateMachine chordStateMachine;
    private readonly BrailleSessionBuffer buffer;

    public BrailleInputEngine(IChordStateMachine chordStateMachine, IBrailleTranslator translator)
    {
        this.chordStateMachine = chordStateMachine;
        buffer = new BrailleSessionBuffer(translator, BrailleCode.Ueb, BrailleGrade.Grade1);
    }

    public BrailleCode Code => buffer.Code;

    public BrailleGrade Grade => buffer.Grade;

    public BrailleInputResult KeyDown(BrailleKey key, DateTimeOffset timestamp) => Apply(chordStateMachine.KeyDown(key, timestamp));

    public BrailleInputResult KeyUp(BrailleKey key, DateTimeOffset timestamp) => Apply(chordStateMachine.KeyUp(key, timestamp));

    public void Reset(ChordResetReason reason)
    {
        chordStateMachine.Reset(reason);
        buffer.Reset();
    }

    /// <summary>
    /// Drops the half-built chord and the pending word or token but keeps the typed cells.
    /// </summary>
    public void CancelPendingInput(ChordResetReason reason)
    {
        chordStateMachine.Reset(reason);
        buffer.ClearPendingInput();
    }

    public void SetTranslationProfile(BrailleCode code, BrailleGrade grade, string? tableName = null)
    {
        chordStateMachine.Reset(ChordResetReason.Manual);
        buffer.SetTranslationProfile(code, grade, tableName);
    }

    public (string Text, int Index) GetVisibleTextAndIndex() => buffer.GetVisibleTextAndIndex();

    public void SetBrailleCursorFromVisibleIndex(int visibleIndex) => buffer.SetBrailleCursorFromVisibleIndex(visibleIndex);

    private BrailleInputResult Apply(ChordTransitionResult transition)
    {
        var suppress = transition.ShouldSuppressPhysicalKey;
        var diagnostic = transition.DiagnosticMessage ?? string.Empty;
        var chord = transition.CompletedChord;
        return chord?.Kind switch
        {
            BrailleChordKind.Character when chord.IsCharacter => buffer.InsertCell(ToCell(chord.Dots), suppress, diagnostic),
            BrailleChordKind.Backspace => buffer.Backspace(suppress, diagnostic),
            BrailleChordKind.Enter => buffer.Enter(suppress, diagnostic),
            BrailleChordKind.Space => buffer.Space(suppress, diagnostic),
            _ => BrailleInputResult.Empty(suppress, diagnostic)
        };
    }

    private static char ToCell(IEnumerable<BrailleDot> dots) =>
        (char)(BlankBrailleCell + dots.Sum(dot => 1 << ((int)dot - 1)));
}
