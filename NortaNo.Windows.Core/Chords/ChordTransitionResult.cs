/*
 * Outcome of one key event: an optional chord, a suppression flag and a diagnostic.
 */
namespace NortaNo.Windows.Core.Chords;

public sealed record ChordTransitionResult(
    BrailleChord? CompletedChord,
    bool ShouldSuppressPhysicalKey,
    string? DiagnosticMessage = null);
