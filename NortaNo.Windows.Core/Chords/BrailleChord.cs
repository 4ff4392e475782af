/*
 * Immutable chord result: its kind, pressed dots, and the time span it covered.
 */
namespace NortaNo.Windows.Core.Chords;

public sealed record BrailleChord(
    BrailleChordKind Kind,
    IReadOnlyCollection<BrailleDot> Dots,
    DateTimeOffset StartedAt,
    DateTimeOffset CompletedAt)
{
    public bool IsCharacter => Kind == BrailleChordKind.Character && Dots.Count > 0;
}
