/*
 * Adapter that claims focus in the Word process; its text and command operations all return an
 * unhandled result with a message flagged to be spoken.
 */
using NortaNo.Windows.Core.Commands;
using NortaNo.Windows.Input.Focus;

namespace NortaNo.Windows.Adapters.Word;

public sealed class WordAdapter : IApplicationAdapter
{
    public string Name => "Microsoft Word";

    /// <summary>
    /// Requires the whole process name to equal WINWORD, ignoring case; a name that merely contains
    /// it does not match.
    /// </summary>
    public bool CanHandle(FocusedControlInfo focusedControl)
    {
        return focusedControl.ProcessName.Equals("WINWORD", StringComparison.OrdinalIgnoreCase);
    }

    public AdapterCommandResult InsertText(string text)
    {
        return new AdapterCommandResult(false, "Word adapter is not implemented yet.", true);
    }

    public AdapterCommandResult ReplacePreviousText(int previousCharacterCount, string replacementText)
    {
        return new AdapterCommandResult(false, "Word adapter is not implemented yet.", true);
    }

    public AdapterCommandResult ExecuteCommand(BrailleCommand command)
    {
        return new AdapterCommandResult(false, "Word command adapter is not implemented yet.", true);
    }
}
