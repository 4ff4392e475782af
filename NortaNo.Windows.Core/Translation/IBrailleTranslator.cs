/*
 * Defines braille code and grade choices and a translator contract with one method.
 */
namespace NortaNo.Windows.Core.Translation;

public enum BrailleCode
{
    Ueb,
    Seb
}

public enum BrailleGrade
{
    Grade1,
    Grade2
}

public interface IBrailleTranslator
{
    public TranslationResult Translate(TranslationRequest request);
}
