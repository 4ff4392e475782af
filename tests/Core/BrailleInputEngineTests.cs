using NortaNo.Windows.Core;
using NortaNo.Windows.Core.Chords;
using NortaNo.Windows.Core.Commands;
using NortaNo.Windows.Core.Translation;
using Xunit;

namespace NortaNo.Windows.Tests.Core;

public sealed class BrailleInputEngineTests
{
    private readonly BrailleInputEngine engine = new(new BrailleChordStateMachine(), new LibLouisBrailleTranslator());
    private DateTimeOffset now = DateTimeOffset.UtcNow;

    [Fact]
    public void Grade1ChordsTypeLettersCapitalsPunctuationAndActions()
    {
        Assert.Equal("a", Chord(BrailleKey.Dot1).TextToInsert);
        var b = Chord(BrailleKey.Dot1, BrailleKey.Dot2);
        Assert.Equal("b", b.TextToInsert);
        Assert.Equal("b", b.Speech!.Text);

        Assert.Null(Chord(BrailleKey.Dot6).TextToInsert);
        Assert.Equal("A", Chord(BrailleKey.Dot1).TextToInsert);

        // Dot 5 starts "(" and other symbols, so nothing is typed until the next cell.
        Assert.Null(Chord(BrailleKey.Dot5).TextToInsert);
        var bracket = Chord(BrailleKey.Dot1, BrailleKey.Dot2, BrailleKey.Dot6);
        Assert.Equal("(", bracket.TextToInsert);
        Assert.Equal("open bracket", bracket.Speech!.Text);

        // Dot 6 twice capitalises the word, and deleting its last letter keeps the word capitalised.
        Chord(BrailleKey.Dot6);
        Chord(BrailleKey.Dot6);
        Assert.Equal("A", Chord(BrailleKey.Dot1).TextToInsert);
        Assert.Equal("B", Chord(BrailleKey.Dot1, BrailleKey.Dot2).TextToInsert);
        Assert.Equal(BrailleCommand.Backspace, Tap(BrailleKey.Dot7).Command);
        Assert.Equal("C", Chord(BrailleKey.Dot1, BrailleKey.Dot4).TextToInsert);

        Assert.Equal(BrailleCommand.Backspace, Tap(BrailleKey.Dot7).Command);
        Assert.Equal(BrailleCommand.Space, Tap(BrailleKey.Dot9).Command);
        Assert.Equal(BrailleCommand.Enter, Tap(BrailleKey.Dot8).Command);
    }

    [Fact]
    public void Grade2ShowsLettersThenCommitsTheContractionOnSpace()
    {
        engine.SetTranslationProfile(BrailleCode.Ueb, BrailleGrade.Grade2);

        // "⠃" alone is the word sign for "but".
        var wordSign = Chord(BrailleKey.Dot1, BrailleKey.Dot2);
        Assert.Equal("but", wordSign.TextToInsert);
        Assert.Equal(0, wordSign.ReplacePreviousCharacterCount);
        var deleted = Tap(BrailleKey.Dot7);
        Assert.Equal((string.Empty, 3, "letter b deleted"), (deleted.TextToInsert, deleted.ReplacePreviousCharacterCount, deleted.Speech!.Text));

        // "⠁⠃" shows its letters until Space commits it as the short form "about".
        Assert.Equal("a", Chord(BrailleKey.Dot1).TextToInsert);
        var letters = Chord(BrailleKey.Dot1, BrailleKey.Dot2);
        Assert.Equal(("ab", 1), (letters.TextToInsert, letters.ReplacePreviousCharacterCount));

        var committed = Tap(BrailleKey.Dot9);
        Assert.Equal(("about ", 2), (committed.TextToInsert, committed.ReplacePreviousCharacterCount));
        Assert.Equal("about", committed.Speech!.Text);
        Assert.Equal(BrailleGrade.Grade2, engine.Grade);
    }

    private BrailleInputResult Chord(params BrailleKey[] keys)
    {
        foreach (var key in keys)
        {
            engine.KeyDown(key, Next());
        }

        BrailleInputResult result = null!;
        foreach (var key in keys)
        {
            result = engine.KeyUp(key, Next());
        }

        return result;
    }

    private BrailleInputResult Tap(BrailleKey key)
    {
        var result = engine.KeyDown(key, Next());
        engine.KeyUp(key, Next());
        return result;
    }

    private DateTimeOffset Next() => now = now.AddMilliseconds(10);
}
