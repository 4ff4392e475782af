namespace NortaNo.Windows.Core.Translation;

/// <summary>
/// BrailleText is Unicode braille; a null TableName leaves the table to the grade.
/// </summary>
public sealed record TranslationRequest(string BrailleText, BrailleCode Code, BrailleGrade Grade, string? TableName);

public sealed record TranslationResult(string Text);
