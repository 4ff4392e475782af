/*
 * Application and prefix state passed to command resolution alongside a chord.
 */
namespace NortaNo.Windows.Core.Commands;

public sealed record CommandContext(
    bool IsCommandPrefixActive,
    string ActiveApplicationName,
    string ActiveAdapterName);
