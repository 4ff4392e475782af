using System.Diagnostics;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NortaNo.Windows.Tests;

/// <summary>
/// A fresh stand-in desktop folder (see stubs/) for one test: the focused field, the keyboard and
/// the speech transcript.
/// </summary>
public sealed class StandInDesktop : IDisposable
{
    public StandInDesktop()
    {
        Folder = Path.Combine(Path.GetTempPath(), "nortano-desktop-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        Environment.SetEnvironmentVariable("NORTANO_DESKTOP", Folder);
        Focus("process=notepad\ncontrol=Edit\nclass=Edit\nwindow=7");
        SetField(string.Empty, 0);
    }

    public string Folder { get; }

    public string Text => File.ReadAllText(Path.Combine(Folder, "text"));

    public int Caret => int.Parse(File.ReadAllText(Path.Combine(Folder, "caret")));

    public string[] Speech => File.Exists(Path.Combine(Folder, "speech")) ? File.ReadAllLines(Path.Combine(Folder, "speech")) : [];

    /// <summary>Replaces the focus file whole, so the focus watcher never reads half of it.</summary>
    public void Focus(string lines)
    {
        var path = Path.Combine(Folder, "focus");
        File.WriteAllText(path + ".new", lines);
        File.Delete(path);
        File.Move(path + ".new", path);
    }

    public void SetField(string text, int caret)
    {
        File.WriteAllText(Path.Combine(Folder, "text"), text);
        File.WriteAllText(Path.Combine(Folder, "caret"), caret.ToString());
    }

    public void Keys(params string[] lines) => File.AppendAllLines(Path.Combine(Folder, "keys"), lines);

    /// <summary>Presses the keys together, then releases them in the same order.</summary>
    public void Chord(params int[] virtualKeys) =>
        Keys([.. virtualKeys.Select(key => $"down {key}"), .. virtualKeys.Select(key => $"up {key}")]);

    public static void WaitUntil(Func<bool> condition, int milliseconds = 3000)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.ElapsedMilliseconds < milliseconds, "The stand-in desktop did not reach the expected state.");
            Thread.Sleep(10);
        }
    }

    /// <summary>Runs this thread's Windows Forms messages, as the program's UI thread does, until the condition holds.</summary>
    public static void Pump(Func<bool> condition, int milliseconds = 10000) =>
        WaitUntil(() =>
        {
            System.Windows.Forms.Application.DoEvents();
            return condition();
        }, milliseconds);

    public void Dispose()
    {
        Directory.Delete(Folder, recursive: true);
    }
}
