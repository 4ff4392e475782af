/*
 * Adapter that claims focus in the Outlook process; every text and command operation returns an
 * unhandled result whose message is flagged to be spoken.
 */
using NortaNo.Windows.Core.Commands;
using NortaNo.Windows.Input.Focus;

namespace NortaNo.Windows.Adapters.Outlook;

public sealed class OutlookAdapter : IApplicationAdapter
{
    public string Name => "Microsoft Outlook";

    /// <summary>
    /// Matches the whole process name against OUTLOOK, ignoring case, so any casing of that exact
    /// name qualifies but a name that merely contains it does not.
    /// </summary>
    public bool CanHandle(FocusedControlInfo focusedControl)
    {
        return focusedControl.ProcessName.Equals("OUTLOOK", StringComparison.OrdinalIgnoreCase);
    }

    public AdapterCommandResult InsertText(string text)
    {
        return new AdapterCommandResult(false, "Outlook adapter is not implemented yet.", true);
    }

    public AdapterCommandResult ReplacePreviousText(int previousCharacterCount, string replacementText)
    {
        return new AdapterCommandResult(false, "Outlook adapter is not implemented yet.", true);
    }

    public AdapterCommandResult ExecuteCommand(BrailleCommand command)
    {
        return new AdapterCommandResult(false, "Outlook command adapter is not implemented yet.", true);
    }
}
