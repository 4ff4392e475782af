/*
 * Immutable records that describe a document as text, its braille form, and ranged blocks and
 * marks laid over that text.
 */
namespace NortaNo.Windows.Core.Documents;

public sealed record DocumentBlock(
    string Type,
    int Start,
    int End,
    int? Level = null,
    string? ListType = null,
    string Alignment = "left");


public sealed record DocumentMark(string Type, int Start, int End);

public sealed record DocumentModel(
    string Text,
    string BrailleText,
    IReadOnlyList<DocumentBlock> Blocks,
    IReadOnlyList<DocumentMark> Marks);
