/*
 * Claims focus only inside a known browser process, and only when the wrapped GenericEditAdapter
 * also accepts it. Text insertion, replacement and commands then go to that adapter unchanged, and
 * failed commands are also written to the log.
 */
using NortaNo.Windows.Adapters.Generic;
using NortaNo.Windows.Core.Commands;
using NortaNo.Windows.Diagnostics;
using NortaNo.Windows.Input.Focus;
using NortaNo.Windows.Input.Text;

namespace NortaNo.Windows.Adapters.Browsers;

/// <summary>
/// Editable, non-secure fields of web browsers, written through the shared
/// <see cref="GenericEditAdapter"/>.
/// </summary>
public sealed class BrowserEditAdapter : IApplicationAdapter
{
    /// <summary>
    /// Compared, ignoring case, against the focused control's process name, which carries no .exe
    /// extension.
    /// </summary>
    private static readonly string[] BrowserProcessNames = ["chrome", "msedge", "firefox", "brave", "opera", "vivaldi"];

    private readonly IDiagnosticLog? log;
    private readonly GenericEditAdapter editAdapter;

    public BrowserEditAdapter(
        ITextInjector textInjector, ITextNavigator? textNavigator = null, IDiagnosticLog? log = null,
        ITextContextReader? textContextReader = null)
    {
        this.log = log;
        editAdapter = new GenericEditAdapter(
            textInjector, textContextReader: textContextReader, textNavigator: textNavigator, log: log);
    }

    public string Name => "Web Browser";

    public bool CanHandle(FocusedControlInfo focusedControl)
    {
        // A null focus is rejected before its process name is read. The generic check runs last,
        // and only for browser processes.
        return focusedControl is not null &&
               BrowserProcessNames.Contains(focusedControl.ProcessName, StringComparer.OrdinalIgnoreCase) &&
               editAdapter.CanHandle(focusedControl);
    }

    public AdapterCommandResult InsertText(string text) => editAdapter.InsertText(text);

    public AdapterCommandResult ReplacePreviousText(int previousCharacterCount, string replacementText) =>
        editAdapter.ReplacePreviousText(previousCharacterCount, replacementText);

    public AdapterCommandResult ExecuteCommand(BrailleCommand command)
    {
        var result = editAdapter.ExecuteCommand(command);
        // The result is returned as it is; this branch only logs the failure and its message.
        if (!result.Handled)
        {
            log?.Warning($"BrowserEditAdapter.ExecuteCommand {command} failed: {result.Message}");
        }

        return result;
    }
}
