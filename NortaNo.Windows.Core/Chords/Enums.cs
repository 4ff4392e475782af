/*
 * Enums for chord recognition. BrailleDot starts at 1, so zero means no dot. Dot7, Dot8 and Dot9
 * alias Backspace, Enter and Space, so each pair shares one value.
 */
namespace NortaNo.Windows.Core.Chords;

public enum BrailleDot
{
    Dot1 = 1,
    Dot2 = 2,
    Dot3 = 3,
    Dot4 = 4,
    Dot5 = 5,
    Dot6 = 6
}

public enum BrailleKey
{
    Dot1,
    Dot2,
    Dot3,
    Dot4,
    Dot5,
    Dot6,
    Backspace,
    Enter,
    Space,
    Command,
    Dot7 = Backspace,
    Dot8 = Enter,
    Dot9 = Space
}

public enum BrailleChordKind
{
    Character,
    Backspace,
    Enter,
    Space,
    Command
}

public enum ChordResetReason
{
    Manual,
    FocusChanged,
    ModeDisabled,
    Timeout,
    StuckKeyRecovery,
    NortaNoModeChange
}
