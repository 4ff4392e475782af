namespace NortaNo.Windows.Input.Text;

/// <summary>
/// Every movement reports failure and moves nothing.
/// </summary>
public sealed class NullTextNavigator : ITextNavigator
{
    public bool MovePreviousCharacter() => false;

    public bool MoveNextCharacter() => false;

    public bool MovePreviousWord() => false;

    public bool MoveNextWord() => false;

    public bool MoveLeft(int characterCount) => false;

    public bool MoveRight(int characterCount) => false;

    public bool MovePreviousLine() => false;

    public bool MoveNextLine() => false;

    public bool MovePreviousParagraph() => false;

    public bool MoveNextParagraph() => false;
}
