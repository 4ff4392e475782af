/*
 * Fallback adapter that matches no control and answers every operation with an unhandled result
 * and a spoken message that no editable target is available.
 */
using NortaNo.Windows.Core.Commands;
using NortaNo.Windows.Input.Focus;

namespace NortaNo.Windows.Adapters.Resolution;

public sealed class NullApplicationAdapter : IApplicationAdapter
{
    public string Name => "None";

    /// <summary>
    /// Always false, so the resolver reaches this adapter only as its fallback and never through
    /// matching.
    /// </summary>
    public bool CanHandle(FocusedControlInfo focusedControl)
    {
        return false;
    }

    public AdapterCommandResult InsertText(string text)
    {
        return new AdapterCommandResult(false, "No editable target is available.", true);
    }

    public AdapterCommandResult ReplacePreviousText(int previousCharacterCount, string replacementText)
    {
        return new AdapterCommandResult(false, "No editable target is available.", true);
    }

    public AdapterCommandResult ExecuteCommand(BrailleCommand command)
    {
        return new AdapterCommandResult(false, "No editable target is available.", true);
    }
}
