using System.Diagnostics;

namespace NortaNo.Windows.Tests;

/// <summary>
/// The NortaNo server stand-in (see stubs/NortaNoServer) on a free port of 127.0.0.1, for one test.
/// </summary>
public sealed class StandInServer : IDisposable
{
    private readonly Process process;

    public StandInServer()
    {
        var server = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs", "NortaNoServer", "bin", "Debug", "net48", "NortaNoServer.exe"));
        process = Process.Start(new ProcessStartInfo("mono", $"\"{server}\"") { UseShellExecute = false, RedirectStandardOutput = true })!;
        Address = new Uri(process.StandardOutput.ReadLine()!);
    }

    public Uri Address { get; }

    public void Dispose()
    {
        process.Kill();
        process.Dispose();
    }
}
