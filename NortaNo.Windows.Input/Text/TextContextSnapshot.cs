namespace NortaNo.Windows.Input.Text;

/// <summary>
/// CaretIndex is a character offset into Text, from 0 to Text.Length.
/// </summary>
public sealed record TextContextSnapshot(string Text, int CaretIndex)
{
    public static TextContextSnapshot Empty { get; } = new(string.Empty, 0);
}
