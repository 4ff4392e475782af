using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using NortaNo.Windows.Accessibility.Nvda;

namespace NortaNo.Windows.Tests;

/// <summary>
/// The NVDA stand-in (see stubs/nvda) copied beside the tests: registered for one test with no
/// add-ons and no install request on record, stopped and unregistered after it.
/// </summary>
public sealed class StandInNvda : IDisposable
{
    public StandInNvda(bool registered = true)
    {
        Stop();
        Register(registered);
        var addons = NvdaAddonPaths.ForCurrentUser(Folder).AddonsDirectory;
        if (Directory.Exists(addons))
            Directory.Delete(addons, recursive: true);
        File.Delete(NvdaAddonRequestLedger.DefaultFilePath);
    }

    public static string Folder => Path.Combine(AppContext.BaseDirectory, "nvda");

    public static bool IsRunning => Process.GetProcessesByName("nvda").Length > 0;

    /// <summary>Keeps NVDA's and NortaNo's user folders of the test run out of the real ones.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryUserFolders()
    {
        var home = Path.Combine(Path.GetTempPath(), "nortano-tests-home-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
    }

    public void Start()
    {
        Process.Start(Path.Combine(Folder, "nvda.exe"))!.Dispose();
        StandInDesktop.WaitUntil(() => IsRunning);
    }

    public void Dispose()
    {
        Stop();
        Register(false);
    }

    /// <summary>Kills every NVDA stand-in until none is left, the subshells it was forking among them.</summary>
    private static void Stop() =>
        StandInDesktop.WaitUntil(() =>
        {
            foreach (var process in Process.GetProcessesByName("nvda"))
            {
                try
                {
                    process.Kill();
                    process.WaitForExit();
                }
                catch (InvalidOperationException)
                {
                    // It ended by itself between the listing and the kill.
                }

                // A child of this process whose Process object was disposed is not reaped by Mono,
                // and its zombie would still be found by the name nvda.
                waitpid(process.Id, IntPtr.Zero, 0);
            }

            return !IsRunning;
        });

    [DllImport("libc")]
    private static extern int waitpid(int processId, IntPtr status, int options);

    private static void Register(bool registered)
    {
        using var register = Process.Start("bash", $"\"{Path.Combine(Folder, "register")}\"{(registered ? string.Empty : " --remove")}")!;
        register.WaitForExit();
    }
}
