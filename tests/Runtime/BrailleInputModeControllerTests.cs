using System.Diagnostics;
using System.Text.Json;
using NortaNo.Windows.Accessibility.Nvda;
using NortaNo.Windows.Core.Translation;
using NortaNo.Windows.Diagnostics;
using NortaNo.Windows.Input.Focus;
using NortaNo.Windows.Input.Keyboard;
using NortaNo.Windows.Runtime.Modes;
using NortaNo.Windows.Tests.App;
using Xunit;

namespace NortaNo.Windows.Tests.Runtime;

/// <summary>
/// The controller as Program.CreateController joins it, with keys from the stand-in desktop's
/// keyboard and its work run on this thread's Windows Forms messages.
/// </summary>
public sealed class BrailleInputModeControllerTests : IDisposable
{
    private const int F = 0x46, D = 0x44, S = 0x53, J = 0x4A, K = 0x4B, L = 0x4C, A = 0x41, Semicolon = 0xBA, Space = 0x20;
    private const int Left = 0x25, Up = 0x26, Right = 0x27, Control = 0x11;
    private readonly StandInDesktop desktop = new();
    private readonly StandInNvda nvda = new();
    private readonly WindowsFocusTracker focusTracker = new();
    private readonly LowLevelKeyboardHook keyboardHook = new();
    private readonly BrailleInputModeController controller;

    public BrailleInputModeControllerTests()
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        controller = (BrailleInputModeController)TrayTests.CallProgram(
            "CreateController",
            focusTracker,
            new FileDiagnosticLog(Path.Combine(desktop.Folder, "nortano.log")));
        keyboardHook.ShouldSuppress = (input, isKeyDown) => isKeyDown ? controller.HandleKeyDown(input) : controller.HandleKeyUp(input);
        focusTracker.Start();
        keyboardHook.Start();
    }

    public void Dispose()
    {
        keyboardHook.Dispose();
        focusTracker.Stop();
        nvda.Dispose();
        desktop.Dispose();
    }

    [Fact]
    public void ChordsTypeAndSpeakOnlyWhileEnabled()
    {
        controller.Enable();
        desktop.Chord(F);
        desktop.Chord(F, D);
        WaitForText("ab");
        WaitForSpeech("b");
        Assert.Equal(["a", "b"], desktop.Speech);

        controller.Disable();
        desktop.Chord(J);
        WaitForText("abj");
    }

    [Fact]
    public void ActionKeysDeleteEnterAndSpaceOnRelease()
    {
        controller.Enable();
        desktop.Chord(F);
        desktop.Chord(F, D);
        WaitForText("ab");
        desktop.Keys($"down {A}");
        PumpFor(100);
        Assert.Equal("ab", desktop.Text);
        desktop.Keys($"up {A}");
        WaitForText("a");
        WaitForSpeech("letter b deleted");

        desktop.Chord(F, D);
        desktop.Chord(Semicolon);
        WaitForText("ab\n");
        WaitForSpeech("enter");
        Assert.Equal(["ab", "enter"], desktop.Speech.Skip(desktop.Speech.Length - 2));

        desktop.Chord(F, J);
        desktop.Chord(Space);
        WaitForText("ab\nc ");
        WaitForSpeech("c");
        desktop.Chord(F, J, K);
        desktop.Chord(Semicolon);
        WaitForText("ab\nc d\n");
        StandInDesktop.Pump(() => desktop.Speech.Count(line => line == "enter") == 2);
        Assert.Equal(["d", "enter"], desktop.Speech.Skip(desktop.Speech.Length - 2));
    }

    [Fact]
    public void ReadingShortcutsAndArrowsReadTheField()
    {
        desktop.SetField("one two\nsix", 7);
        controller.Enable();

        desktop.Chord(A, D);
        WaitForSpeech("two");
        desktop.Chord(A, S);
        PumpFor(100);
        Assert.DoesNotContain("one two six", desktop.Speech);
        WaitForSpeech("one two six");
        desktop.Keys($"down {A}", $"down {S}", $"down {D}", $"up {D}", $"up {S}", $"up {A}");
        StandInDesktop.Pump(() => desktop.Speech.Count(line => line == "two") == 2);
        Assert.DoesNotContain("one two six", desktop.Speech.Skip(2));

        desktop.Chord(Left);
        WaitForSpeech("o");
        desktop.Chord(Right);
        WaitForSpeech("End of line.");
        desktop.Chord(Up);
        WaitForSpeech("one two");
        desktop.Keys($"down {A}", $"down {Left}", $"up {Left}", $"up {A}");
        StandInDesktop.Pump(() => desktop.Speech.Count(line => line == "two") == 3);
        Assert.Equal("one two\nsix", desktop.Text);
    }

    [Fact]
    public void SecureFieldsModifiersAndFocusChangesGuardTheEngine()
    {
        controller.Enable();
        desktop.Focus("process=notepad\ncontrol=Edit\npassword=true\nwindow=8");
        StandInDesktop.WaitUntil(() => focusTracker.Current!.IsSecure);
        desktop.Chord(F);
        WaitForText("f");
        WaitForSpeech("secure field; Braille input off");

        desktop.Focus("process=notepad\ncontrol=Edit\nwindow=7");
        StandInDesktop.WaitUntil(() => !focusTracker.Current!.IsSecure);
        desktop.SetField(string.Empty, 0);
        // The capital sign waits for its letter; a Ctrl chord drops it and passes.
        desktop.Chord(L);
        desktop.Keys($"down {Control}", $"down {F}", $"up {F}", $"up {Control}");
        desktop.Chord(F);
        WaitForText("a");

        // Within the same field the capital sign survives a focus event; in another field it does not.
        desktop.Chord(L);
        desktop.Focus("process=notepad\ncontrol=Edit\nwindow=7\nid=same-field");
        StandInDesktop.WaitUntil(() => focusTracker.Current!.AutomationId == "same-field");
        desktop.Chord(F);
        WaitForText("aA");
        desktop.Chord(L);
        desktop.Focus("process=notepad\ncontrol=Edit\nwindow=9");
        StandInDesktop.WaitUntil(() => focusTracker.Current!.WindowHandle == new IntPtr(9));
        desktop.Chord(F);
        WaitForText("aAa");
    }

    [Fact]
    public void TranslationProfilesAreSpokenAndGrade2ContractsOnSpace()
    {
        controller.SetTranslationProfile(BrailleCode.Ueb, BrailleGrade.Grade1);
        Assert.Equal(["UEB grade 1 selected"], desktop.Speech);
        Assert.Equal((BrailleCode.Ueb, BrailleGrade.Grade1), (controller.Code, controller.Grade));
        controller.Enable();
        desktop.Chord(L);
        desktop.Chord(F);
        desktop.Chord(K);
        desktop.Chord(F, D, L);
        WaitForText("A(");

        controller.SetTranslationProfile(BrailleCode.Ueb, BrailleGrade.Grade2);
        desktop.Chord(F);
        desktop.Chord(F, D);
        WaitForText("A(ab");
        desktop.Chord(Space);
        WaitForText("A(about ");
        WaitForSpeech("about");
    }

    [Fact]
    public void InputModeIsPublishedAndAStaleBridgeIsWarnedOnce()
    {
        controller.Enable();
        Assert.True(PublishedState().GetProperty("nortaNoOwnsInput").GetBoolean());
        desktop.Focus("process=WhatsApp\ncontrol=Edit\nwindow=3");
        StandInDesktop.WaitUntil(() => PublishedState().GetProperty("focusProcessName").GetString() == "WhatsApp");
        controller.Disable();
        Assert.False(PublishedState().GetProperty("nortaNoOwnsInput").GetBoolean());

        nvda.Start();
        var nvdaProcess = Process.GetProcessesByName("nvda").Single();
        StandInDesktop.WaitUntil(() => new FileNvdaBridgeHeartbeatReader().Read() is not null);
        Signal("STOP", nvdaProcess.Id);
        File.WriteAllText(FileNvdaBridgeHeartbeatReader.FilePath, $"{{\"timestampUtc\":\"{DateTimeOffset.UtcNow.AddSeconds(-10):O}\",\"suppressing\":true}}");
        const string warning = "NVDA add-on is not active. Restart NVDA so it stops reading over NortaNo input.";
        controller.Enable();
        controller.RefreshNvdaInputModeState();
        Assert.Equal([warning], desktop.Speech);

        Signal("CONT", nvdaProcess.Id);
        StandInDesktop.WaitUntil(() => DateTimeOffset.UtcNow - new FileNvdaBridgeHeartbeatReader().Read()!.TimestampUtc < TimeSpan.FromSeconds(2));
        controller.RefreshNvdaInputModeState();
        Assert.Equal([warning], desktop.Speech);
    }

    private static JsonElement PublishedState() =>
        JsonDocument.Parse(File.ReadAllText(FileNvdaInputModeStatePublisher.FilePath)).RootElement;

    private static void Signal(string signal, int processId) =>
        Process.Start("kill", $"-{signal} {processId}")!.WaitForExit();

    private static void PumpFor(int milliseconds)
    {
        var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
        StandInDesktop.Pump(() => DateTime.UtcNow >= until);
    }

    private void WaitForText(string text) => StandInDesktop.Pump(() => desktop.Text == text);

    private void WaitForSpeech(string line) => StandInDesktop.Pump(() => desktop.Speech.Contains(line));
}
