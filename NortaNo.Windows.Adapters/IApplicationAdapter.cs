using NortaNo.Windows.Core.Commands;
using NortaNo.Windows.Input.Focus;

namespace NortaNo.Windows.Adapters;

/// <summary>
/// Writes into one kind of focused control; CanHandle also tells the adapter which control is
/// focused.
/// </summary>
public interface IApplicationAdapter
{
    string Name { get; }

    bool CanHandle(FocusedControlInfo focusedControl);

    AdapterCommandResult InsertText(string text);

    AdapterCommandResult ReplacePreviousText(int previousCharacterCount, string replacementText);

    AdapterCommandResult ExecuteCommand(BrailleCommand command);
}

public interface IApplicationAdapterResolver
{
    IApplicationAdapter Resolve(FocusedControlInfo focusedControl);
}
