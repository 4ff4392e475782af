/*
 * Tags a semantic kind onto paired braille and text index ranges.
 */
namespace NortaNo.Windows.Core.Translation;

public sealed record TranslationSemanticEvent(string Kind, int BrailleStart, int BrailleEnd, int TextStart, int TextEnd);
