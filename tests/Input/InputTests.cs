using NortaNo.Windows.Core.Chords;
using NortaNo.Windows.Input.Focus;
using NortaNo.Windows.Input.Keyboard;
using NortaNo.Windows.Input.Security;
using NortaNo.Windows.Input.Text;
using Xunit;

namespace NortaNo.Windows.Tests.Input;

public sealed class InputTests : IDisposable
{
    private readonly StandInDesktop desktop = new();

    public void Dispose() => desktop.Dispose();

    [Fact]
    public void FocusTrackerFollowsTheDesktopAndSecureFieldsAreMarked()
    {
        desktop.Focus("process=msedge\ncontrol=Document\nclass=Chrome_RenderWidgetHostHWND\nid=page\nurl=https://app.nortano.example/chat?x=1");
        using var tracker = new WindowsFocusTracker();
        var changes = new List<FocusedControlInfo>();
        tracker.FocusChanged += (_, focus) => changes.Add(focus);
        tracker.Start();

        var page = tracker.Current!;
        Assert.Equal(("msedge", "Chrome_RenderWidgetHostHWND", "ControlType.Document"), (page.ProcessName, page.ControlType, page.UiaControlType));
        Assert.True(page.IsEditable);
        Assert.True(page.IsNortaNoWebSurface);
        Assert.Equal("page", page.AutomationId);

        desktop.Focus("process=msedge\ncontrol=Edit\npassword=true\nwindow=9");
        StandInDesktop.WaitUntil(() => changes.Count == 2);
        Assert.Equal(new IntPtr(9), tracker.Current!.WindowHandle);
        Assert.True(new SecureFieldDetector().IsSecure(tracker.Current));
        Assert.False(new SecureFieldDetector().IsSecure(page));
        Assert.False(new SecureFieldDetector().IsSecure(null));

        desktop.Focus("process=msedge\ncontrol=Button");
        StandInDesktop.WaitUntil(() => changes.Count == 3);
        Assert.True(tracker.Current!.IsKnownNonTextInput);
        Assert.False(tracker.Current.IsEditable);

        tracker.Stop();
        desktop.Focus("process=notepad\ncontrol=Edit");
        Thread.Sleep(100);
        Assert.Equal(3, changes.Count);
    }

    [Fact]
    public void UiAutomationReaderReadsTheFieldAroundTheCaret()
    {
        desktop.SetField("one two\nthree", 6);
        var reader = new UiAutomationTextContextReader();
        var focus = new FocusedControlInfo(IntPtr.Zero, "notepad", "Edit", true, false);

        Assert.Equal(new TextContextSnapshot("one two\nthree", 6), reader.GetSnapshot(focus));
        Assert.Equal('w', reader.GetCharacterBeforeCaret(focus));
        Assert.Equal('o', reader.GetCharacterAtCaret(focus));
        Assert.Equal("tw", reader.GetCurrentWord(focus));
        Assert.Equal("o", reader.GetWordAtCaret(focus));
        Assert.Equal("one two", reader.GetCurrentLine(focus));
        Assert.Equal("one two\nthree", reader.GetDocumentText(focus));

        desktop.SetField("one two\nthree", 8);
        Assert.Equal("three", reader.GetCurrentLine(focus));
        // The newline before the caret ends the word there.
        Assert.Null(reader.GetCurrentWord(focus));

        desktop.Focus("process=notepad\ncontrol=Button");
        Assert.Null(reader.GetSnapshot(focus));
    }

    [Fact]
    public void FallbackReaderTakesTheFirstUsableAnswerAndSkipsFailures()
    {
        desktop.SetField("abc", 1);
        var focus = new FocusedControlInfo(IntPtr.Zero, "notepad", "Edit", true, false);
        var reader = new FallbackTextContextReader(new ThrowingReader(), new NullTextContextReader(), new UiAutomationTextContextReader());

        Assert.Equal('a', reader.GetCharacterBeforeCaret(focus));
        Assert.Equal("abc", reader.GetDocumentText(focus));
        Assert.Equal(1, reader.GetSnapshot(focus)!.CaretIndex);
        Assert.Null(new FallbackTextContextReader().GetCurrentLine(focus));
    }

    [Fact]
    public void HookMapsBrailleKeysAndSwallowsOnlyWhatItIsTold()
    {
        var received = new List<(KeyboardInputEvent Input, bool IsKeyDown)>();
        var launches = 0;
        using var hook = new LowLevelKeyboardHook();
        hook.ShouldSuppress = (input, isKeyDown) =>
        {
            lock (received)
                received.Add((input, isKeyDown));
            return input.BrailleKey is not null && !input.HasSystemModifier;
        };
        hook.LaunchHotkeyPressed += (_, _) => launches++;
        hook.Start();

        desktop.Chord(0x46, 0x44, 0x53, 0x4A, 0x4B, 0x4C, 0x41, 0xBA, 0x20);
        desktop.Keys("down 0x58", "up 0x58", "down 0x46", "down 0x46", "up 0x46");
        desktop.Keys("down 0x11", "down 0x46", "up 0x46", "up 0x11");
        desktop.Keys("down 0x11", "down 0x12", "down 0x4E", "up 0x4E", "up 0x12", "up 0x11");
        StandInDesktop.WaitUntil(() => launches == 1 && received.Count == 32);

        BrailleKey?[] expected = [BrailleKey.Dot1, BrailleKey.Dot2, BrailleKey.Dot3, BrailleKey.Dot4, BrailleKey.Dot5, BrailleKey.Dot6, BrailleKey.Dot7, BrailleKey.Dot8, BrailleKey.Dot9];
        Assert.Equal(expected, received.Take(9).Select(key => key.Input.BrailleKey));
        Assert.Null(received[18].Input.BrailleKey);
        Assert.True(received[21].Input.IsRepeat);
        Assert.True(received[22].IsKeyDown == false && received[22].Input.VirtualKey == 0x46);
        var ctrlF = received[24];
        Assert.Equal((0x46, true), (ctrlF.Input.VirtualKey, ctrlF.Input.HasSystemModifier));
        Assert.InRange(received[0].Input.Timestamp, DateTimeOffset.UtcNow.AddSeconds(-5), DateTimeOffset.UtcNow);
        Assert.Equal("x", desktop.Text);
    }

    private sealed class ThrowingReader : ITextContextReader
    {
        public TextContextSnapshot? GetSnapshot(FocusedControlInfo focusedControl) => throw new InvalidOperationException();
        public char? GetCharacterBeforeCaret(FocusedControlInfo focusedControl) => throw new InvalidOperationException();
        public char? GetCharacterAtCaret(FocusedControlInfo focusedControl) => throw new InvalidOperationException();
        public string? GetWordAtCaret(FocusedControlInfo focusedControl) => throw new InvalidOperationException();
        public string? GetForwardWordMovementText(FocusedControlInfo focusedControl) => throw new InvalidOperationException();
        public string? GetCurrentWord(FocusedControlInfo focusedControl) => throw new InvalidOperationException();
        public string? GetCurrentLine(FocusedControlInfo focusedControl) => throw new InvalidOperationException();
        public string? GetCurrentParagraph(FocusedControlInfo focusedControl) => throw new InvalidOperationException();
        public string? GetDocumentText(FocusedControlInfo focusedControl) => throw new InvalidOperationException();
    }
}
