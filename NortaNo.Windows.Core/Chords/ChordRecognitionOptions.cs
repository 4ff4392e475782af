/*
 * Chord recognition tuning; the defaults suppress keys and reset stuck keys after 1.5 s.
 */
namespace NortaNo.Windows.Core.Chords;

public sealed record ChordRecognitionOptions(
    TimeSpan StuckKeyTimeout,
    bool SuppressBrailleKeys)
{
    public static ChordRecognitionOptions Default { get; } = new(
        StuckKeyTimeout: TimeSpan.FromMilliseconds(1500),
        SuppressBrailleKeys: true);
}
