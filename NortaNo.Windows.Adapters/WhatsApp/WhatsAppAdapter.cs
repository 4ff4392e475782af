/*
 * Forwards WhatsApp Desktop text insertion, text replacement and commands to one edit adapter,
 * logging each call. Null strings become empty strings before forwarding, and results come back
 * unchanged.
 */
using NortaNo.Windows.Adapters.Generic;
using NortaNo.Windows.Core.Commands;
using NortaNo.Windows.Diagnostics;
using NortaNo.Windows.Input.Focus;
using NortaNo.Windows.Input.Text;

namespace NortaNo.Windows.Adapters.WhatsApp;

/// <summary>
/// WhatsApp Desktop target adapter. Routes composition through the shared
/// <see cref="GenericEditAdapter"/>. Focus detection matches a non-secure control whose
/// process name or automation id contains the WhatsApp keyword.
/// </summary>
public sealed class WhatsAppAdapter : IApplicationAdapter
{
    private readonly IDiagnosticLog? log;
    private readonly GenericEditAdapter editAdapter;

    public WhatsAppAdapter(
        ITextInjector textInjector, ITextNavigator? textNavigator = null, IDiagnosticLog? log = null,
        ITextContextReader? textContextReader = null)
    {
        this.log = log;
        // The same log is shared with the edit adapter; the optional navigator and context reader
        // are passed by name and may be null.
        editAdapter = new GenericEditAdapter(
            textInjector, textContextReader: textContextReader, textNavigator: textNavigator, log: log);
    }

    public string Name => "WhatsApp Desktop";

    public bool CanHandle(FocusedControlInfo focusedControl)
    {
        if (focusedControl is null)
        {
            return false;
        }

        // Secure controls never match. Otherwise, either a process name containing whatsapp or an
        // automation id containing WhatsApp is enough, both ignoring case. The == true turns a
        // null automation id into no match.
        bool matchesIdentity = !focusedControl.IsSecure
            && (focusedControl.ProcessName.Contains("whatsapp", StringComparison.OrdinalIgnoreCase)
                || (focusedControl.AutomationId?.Contains("WhatsApp", StringComparison.OrdinalIgnoreCase) == true));
        if (matchesIdentity)
        {
            // Called on a copy with IsEditable forced to true, which leaves the caller's record
            // unchanged. Its return value is ignored, so the match still rests on matchesIdentity
            // alone.
            editAdapter.CanHandle(focusedControl with { IsEditable = true });
            log?.Info(
                $"WhatsAppAdapter.CanHandle matched process={focusedControl.ProcessName} " +
                $"title={LogPrivacy.Title(focusedControl.AutomationId)}");
        }

        return matchesIdentity;
    }

    public AdapterCommandResult InsertText(string text)
    {
        log?.Info($"WhatsAppAdapter.InsertText called with length {text?.Length ?? 0}.");
        // A null text logs length 0 and is forwarded as an empty string.
        return editAdapter.InsertText(text ?? string.Empty);
    }

    public AdapterCommandResult ReplacePreviousText(int previousCharacterCount, string replacementText)
    {
        log?.Info(
            $"WhatsAppAdapter.ReplacePreviousText previousCount={previousCharacterCount} " +
            $"replacementLength={replacementText?.Length ?? 0}.");
        return editAdapter.ReplacePreviousText(previousCharacterCount, replacementText ?? string.Empty);
    }

    public AdapterCommandResult ExecuteCommand(BrailleCommand command)
    {
        log?.Info($"WhatsAppAdapter.ExecuteCommand {command}.");
        var result = editAdapter.ExecuteCommand(command);
        // Unhandled results are logged as warnings with their message but are still returned as
        // they are.
        if (!result.Handled)
        {
            log?.Warning($"WhatsAppAdapter.ExecuteCommand {command} failed: {result.Message}");
        }
        return result;
    }
}
