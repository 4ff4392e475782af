using NortaNo.Windows.Core.Speech;
using NortaNo.Windows.Core.Translation;
using Xunit;

namespace NortaNo.Windows.Tests.Core;

public sealed class SpeechAndPunctuationTests
{
    [Fact]
    public void CharactersAreNamedInOrderDigitsSymbolsCapitals()
    {
        Assert.Equal("blank", NortaNoSpeechFormatter.DescribeCharacter(' '));
        Assert.Equal(string.Empty, NortaNoSpeechFormatter.DescribeCharacter(' ', includeBlank: false));
        Assert.Equal("new line", NortaNoSpeechFormatter.DescribeCharacter('\r'));
        Assert.Equal("number 7", NortaNoSpeechFormatter.DescribeCharacter('7'));
        Assert.Equal("minus", NortaNoSpeechFormatter.DescribeCharacter('-'));
        Assert.Equal("capital Q", NortaNoSpeechFormatter.DescribeCharacter('Q'));
        Assert.Equal("q", NortaNoSpeechFormatter.DescribeCharacter('q'));
    }

    [Fact]
    public void DeletedCharactersAndWordsAreNormalized()
    {
        Assert.Equal("letter Q deleted", NortaNoSpeechFormatter.DescribeDeletedCharacter('Q'));
        Assert.Equal("blank deleted", NortaNoSpeechFormatter.DescribeDeletedCharacter(' '));
        Assert.Equal("comma deleted", NortaNoSpeechFormatter.DescribeDeletedCharacter(','));
        Assert.Equal("number 3 deleted", NortaNoSpeechFormatter.DescribeDeletedCharacter('3'));
        Assert.Equal("hello, world", NortaNoSpeechFormatter.NormalizeWord("  (hello,  world!) "));
        Assert.Equal(string.Empty, NortaNoSpeechFormatter.NormalizeWord("..."));
        Assert.Null(NortaNoSpeechFormatter.NormalizeWord(" \n"));
        Assert.Equal("hi!!", NortaNoSpeechFormatter.NormalizeWordWithAttachedPunctuation(" hi!! "));
        Assert.Equal("a  b", NortaNoSpeechFormatter.NormalizeLine(" a  b "));
    }

    [Fact]
    public void CatalogReadsBrailleToPrintAndKnowsPrefixes()
    {
        Assert.True(UebGrade1PunctuationCatalog.TryGetText("⠐⠣", out var text));
        Assert.Equal("(", text);
        Assert.True(UebGrade1PunctuationCatalog.TryGetSymbol("⠐⠤", out var minus));
        Assert.Equal("minus", minus!.Name);
        Assert.False(UebGrade1PunctuationCatalog.TryGetText("⠁", out var missing));
        Assert.Equal(string.Empty, missing);

        Assert.True(UebGrade1PunctuationCatalog.IsPrefix("⠲"));
        Assert.True(UebGrade1PunctuationCatalog.IsPrefix("⠈⠨"));
        Assert.False(UebGrade1PunctuationCatalog.IsPrefix("⠐⠣"));
        Assert.False(UebGrade1PunctuationCatalog.IsPrefix("⠁"));
    }
}
