/*
 * Reports whether an adapter handled an operation, plus an optional message and speech.
 */
using NortaNo.Windows.Core.Speech;

namespace NortaNo.Windows.Adapters;

public sealed record AdapterCommandResult(
    bool Handled,
    string? Message = null,
    bool ShouldSpeakMessage = false,
    SpeechEvent? Speech = null);
