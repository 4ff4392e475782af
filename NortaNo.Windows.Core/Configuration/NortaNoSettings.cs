/*
 * User settings for braille mode, keymap, table, hints and typing echo.
 */
namespace NortaNo.Windows.Core.Configuration;

public sealed record NortaNoSettings(
    bool BrailleModeEnabled,
    string KeymapName,
    string BrailleTableName,
    bool SpeakBrailleHints,
    TypingEchoMode TypingEchoMode = TypingEchoMode.Character);
