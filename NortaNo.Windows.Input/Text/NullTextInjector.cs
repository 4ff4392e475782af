namespace NortaNo.Windows.Input.Text;

/// <summary>
/// Every operation reports failure and sends no input.
/// </summary>
public sealed class NullTextInjector : ITextInjector
{
    public bool InsertText(string text) => false;

    public bool Backspace() => false;

    public bool Enter() => false;
}
