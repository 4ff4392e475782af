/*
 * Lists fourteen speech event kinds, numbered implicitly from zero in declaration order.
 */
namespace NortaNo.Windows.Core.Speech;

public enum SpeechEventKind
{
    Mode,
    Character,
    Word,
    Deletion,
    Formatting,
    Navigation,
    Error,
    Generic,
    DeletedCharacter,
    Deleted,
    Enter,
    Alert,
    Line,
    Text
}
