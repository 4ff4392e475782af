/*
 * Carries text to speak with its kind; Interrupt defaults to true.
 */
namespace NortaNo.Windows.Core.Speech;

public sealed record SpeechEvent(string Text, SpeechEventKind Kind, bool Interrupt = true);
