/*
 * Maps a completed chord plus its context to a command.
 */
using NortaNo.Windows.Core.Chords;

namespace NortaNo.Windows.Core.Commands;

public interface ICommandResolver
{
    BrailleCommand Resolve(BrailleChord chord, CommandContext context);
}
