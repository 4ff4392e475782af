/*
 * Contract for feeding key events in order and clearing chord state.
 */
namespace NortaNo.Windows.Core.Chords;

public interface IChordStateMachine
{
    ChordTransitionResult KeyDown(BrailleKey key, DateTimeOffset timestamp);
    ChordTransitionResult KeyUp(BrailleKey key, DateTimeOffset timestamp);
    void Reset(ChordResetReason reason);
}
