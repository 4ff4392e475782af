using NortaNo.Windows.Core.Commands;
using NortaNo.Windows.Core.Speech;

namespace NortaNo.Windows.Core;

/// <summary>
/// What one key event asks of the host: text to type (replacing ReplacePreviousCharacterCount
/// characters before the caret when positive), or a command, and what to speak.
/// </summary>
public sealed record BrailleInputResult(
    string? TextToInsert,
    BrailleCommand Command,
    SpeechEvent? Speech,
    bool ShouldSuppressPhysicalKey,
    string? DiagnosticMessage,
    int ReplacePreviousCharacterCount = 0)
{
    public static BrailleInputResult Empty(bool suppress, string? diagnostic) =>
        new(null, BrailleCommand.None, null, suppress, diagnostic);
}
