/*
 * Checks how focused controls are matched to application adapters and how GenericEditAdapter
 * types, edits and navigates text on StandInDesktop. One editable, non-secure notepad Edit field
 * serves as the base case, and each case varies it with a with expression. The typing test traces
 * text and caret through insertions, a replacement and the commands that speak finished words; the
 * navigation test checks what is spoken at word, line and document edges.
 */
using NortaNo.Windows.Adapters;
using NortaNo.Windows.Adapters.Browsers;
using NortaNo.Windows.Adapters.Generic;
using NortaNo.Windows.Adapters.Resolution;
using NortaNo.Windows.Adapters.WhatsApp;
using NortaNo.Windows.Core.Commands;
using NortaNo.Windows.Input.Focus;
using NortaNo.Windows.Input.Text;
using Xunit;

namespace NortaNo.Windows.Tests.Adapters;

public sealed class AdapterTests : IDisposable
{
    private readonly StandInDesktop desktop = new();
    /// <summary>
    /// Window handle 7, process notepad, control type Edit; the with expressions below change one
    /// or two of these.
    /// </summary>
    private readonly FocusedControlInfo field = new(new IntPtr(7), "notepad", "Edit", IsEditable: true, IsSecure: false);

    public void Dispose() => desktop.Dispose();

    [Fact]
    public void ResolverPicksAdaptersInProgramOrder()
    {
        var injector = new SendInputTextInjector();
        var resolver = new ApplicationAdapterResolver(
        [
            new BrowserEditAdapter(injector),
            new WhatsAppAdapter(injector),
            new GenericEditAdapter(injector)
        ]);

        // Edge's editable field goes to BrowserEditAdapter even though the generic adapter is
        // listed later.
        Assert.IsType<BrowserEditAdapter>(resolver.Resolve(field with { ProcessName = "msedge" }));
        Assert.IsType<WhatsAppAdapter>(resolver.Resolve(field with { ProcessName = "WhatsApp", IsEditable = false }));
        Assert.IsType<GenericEditAdapter>(resolver.Resolve(field));
        // Non-editable Edge, a password field and a non-editable button all fall through to
        // NullApplicationAdapter.
        Assert.IsType<NullApplicationAdapter>(resolver.Resolve(field with { ProcessName = "msedge", IsEditable = false }));
        var password = resolver.Resolve(field with { ProcessName = "msedge", IsSecure = true });
        Assert.IsType<NullApplicationAdapter>(password);
        // The null adapter leaves input unhandled rather than typing into a secure field.
        Assert.False(password.InsertText("x").Handled);
        Assert.IsType<NullApplicationAdapter>(resolver.Resolve(field with { ControlType = "Button", IsEditable = false }));
    }

    [Fact]
    public void GenericAdapterTypesIntoTheFocusedField()
    {
        var adapter = new GenericEditAdapter(new SendInputTextInjector());
        Assert.True(adapter.CanHandle(field));

        Assert.True(adapter.InsertText("helo").Handled);
        // Replaces the last two characters: "helo" loses "lo" and gains "llo", giving "hello" with
        // the caret at 5.
        Assert.True(adapter.ReplacePreviousText(2, "llo").Handled);
        Assert.Equal(("hello", 5), (desktop.Text, desktop.Caret));

        // Space adds a blank, so the field reads "hello " before "nox" is typed.
        Assert.True(adapter.ExecuteCommand(BrailleCommand.Space).Handled);
        adapter.InsertText("nox");
        Assert.Equal("letter x deleted", adapter.ExecuteCommand(BrailleCommand.Backspace).Speech!.Text);
        adapter.InsertText("w");
        // After backspace removed x and w was added, Space speaks the finished word "now".
        Assert.Equal("now", adapter.ExecuteCommand(BrailleCommand.Space).Speech!.Text);
        adapter.InsertText("ok!");
        Assert.Equal("ok!", adapter.ExecuteCommand(BrailleCommand.Enter).Speech!.Text);
        // Enter speaks "ok!" with its punctuation and adds a newline: 5 + 1 + 3 + 1 + 3 + 1 gives
        // the caret at 14.
        Assert.Equal(("hello now ok!\n", 14), (desktop.Text, desktop.Caret));

        var unsupported = adapter.ExecuteCommand(BrailleCommand.ToggleBold);
        Assert.False(unsupported.Handled);
        // An unsupported command is left unhandled but carries a message to speak.
        Assert.True(unsupported.ShouldSpeakMessage);
    }

    [Fact]
    public void GenericAdapterNavigatesAndReadsTheField()
    {
        var adapter = new GenericEditAdapter(new SendInputTextInjector(), new UiAutomationTextContextReader(), new SendKeysTextNavigator());
        adapter.CanHandle(field);
        desktop.SetField("ab cd\nef", 5);
        // Returns the spoken text, or the message when nothing is spoken, so navigation notices
        // compare as plain strings.
        string Speak(BrailleCommand command)
        {
            var result = adapter.ExecuteCommand(command);
            return result.Speech?.Text ?? result.Message!;
        }

        // The field "ab cd\nef" with the caret at 5, right after "cd", before the newline.
        Assert.Equal("ab cd\nef", Speak(BrailleCommand.ReadDocument));
        Assert.Equal("cd", Speak(BrailleCommand.ReadPreviousWord));
        Assert.Equal("d", Speak(BrailleCommand.MovePreviousCharacter));
        Assert.Equal("cd", Speak(BrailleCommand.MovePreviousWord));
        Assert.Equal("End of line.", Speak(BrailleCommand.MoveNextCharacter));
        Assert.Equal("Next line.", Speak(BrailleCommand.MoveNextCharacter));

        desktop.SetField("ab cd\nef", 0);
        Assert.Equal("Start of document.", Speak(BrailleCommand.MovePreviousCharacter));
        Assert.Equal("a", Speak(BrailleCommand.MoveNextCharacter));
        // Caret 8 is after "ef", the very end: the first move reports the line end, the next the
        // document end.
        desktop.SetField("ab cd\nef", 8);
        Assert.Equal("End of line.", Speak(BrailleCommand.MoveNextCharacter));
        Assert.Equal("End of document.", Speak(BrailleCommand.MoveNextCharacter));
        Assert.Equal("ef", Speak(BrailleCommand.MovePreviousLine));

        // A sign standing alone between blanks is crossed on the way to the word before it.
        desktop.SetField("one = two", 5);
        Assert.Equal("No previous word.", Speak(BrailleCommand.MovePreviousWord));
        Assert.Equal("one", Speak(BrailleCommand.MovePreviousWord));
    }
}
