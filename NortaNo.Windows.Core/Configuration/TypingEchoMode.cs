/*
 * How typed input is echoed back; Character is the settings default.
 */
namespace NortaNo.Windows.Core.Configuration;

public enum TypingEchoMode
{
    Off,
    Confirmation,
    Character
}
