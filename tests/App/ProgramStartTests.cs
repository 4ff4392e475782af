/*
 * Starts NortaNo Windows as a program and checks its startup and its single-instance rule, on the
 * StandInDesktop with StandInNvda. One test runs the built executable under mono as a separate
 * process and watches the log file and the desktop's speech. The other holds the instance mutex on
 * another thread, calls Program.Main on this thread and reads the message box Main shows.
 */
using System.Diagnostics;
using System.Reflection;
using NortaNo.Windows.App;
using Xunit;

namespace NortaNo.Windows.Tests.App;

/// <summary>
/// The program itself, started as the start command starts it, on the stand-in desktop.
/// </summary>
public sealed class ProgramStartTests : IDisposable
{
    /// <summary>
    /// Three keys pressed in order and released in reverse, forming one chord.
    /// </summary>
    private const string LaunchHotkey = "down 0x11\ndown 0x12\ndown 0x4E\nup 0x4E\nup 0x12\nup 0x11";
    private readonly StandInDesktop desktop = new();
    private readonly StandInNvda nvda = new();

    public void Dispose()
    {
        nvda.Dispose();
        desktop.Dispose();
    }

    [Fact]
    public void TheProgramStartsLogsStartsNvdaAndAnswersTheHotkey()
    {
        // The log is deleted first, so the waits below only see this run's lines.
        var logPath = new AppPaths().LogPath;
        File.Delete(logPath);
        // Killed in the finally block, so a failed assertion does not leave the program running.
        using var program = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "NortaNo.Windows.App.exe")}\"") { UseShellExecute = false })!;
        try
        {
            StandInDesktop.WaitUntil(() => File.Exists(logPath) && File.ReadAllText(logPath).Contains("NVDA add-on check (startup)"), 20000);
            Assert.Contains("Keyboard hook and focus tracker started.", File.ReadAllText(logPath));
            Assert.True(StandInNvda.IsRunning);

            desktop.Keys(LaunchHotkey);
            StandInDesktop.WaitUntil(() => desktop.Speech.Contains("Welcome to NortaNo Windows. Press Enter to enable Braille input."), 10000);
        }
        finally
        {
            program.Kill();
        }
    }

    [Fact]
    public void ASecondStartSaysItIsAlreadyRunningAndLeavesTheLog()
    {
        var logPath = new AppPaths().LogPath;
        File.Delete(logPath);
        using var held = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        // Holds the single-instance mutex as a first instance would; the mutex is released on the
        // thread that owns it, as a Mutex requires.
        var firstStart = new Thread(() =>
        {
            using var mutex = new Mutex(true, "Local\\NortaNoWindows.SingleInstance", out _);
            held.Set();
            release.Wait();
            mutex.ReleaseMutex();
        });
        firstStart.Start();
        held.Wait();
        string? shown = null;
        // Every 200 milliseconds, closes any open message box form after reading its private text
        // field, letting Main's modal box return.
        using var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            foreach (var form in Application.OpenForms.Cast<Form>().Where(form => form.GetType().Name == "MessageBoxForm").ToList())
            {
                shown = (string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form);
                form.Close();
            }
        };
        timer.Start();
        try
        {
            // Runs Main on this thread; the timer ticks inside the message box's modal loop.
            TrayTests.CallProgram("Main");
        }
        finally
        {
            release.Set();
            firstStart.Join();
        }

        Assert.Equal("NortaNo Windows is already running.", shown);
        // The second start must show its message without writing its start line to the log.
        Assert.DoesNotContain("NortaNo Windows starting.", File.Exists(logPath) ? File.ReadAllText(logPath) : string.Empty);
    }
}
