/*
 * Loads NVDA's 64-bit controller client DLL when constructed, from the first probe directory where
 * it loads with all three exports bound to delegates. Each call runs native code only when
 * IsAvailable holds, and counts a native return of 0 as success; otherwise it returns false.
 * Dispose frees the handle once and zeroes it, so IsAvailable turns false even though the
 * delegates stay assigned.
 */
using System.Runtime.InteropServices;
using System.Linq;
using NortaNo.Windows.Diagnostics;

namespace NortaNo.Windows.Accessibility.Nvda;

public sealed class NvdaControllerClient : INvdaControllerClient, IDisposable
{
    private const string DllName = "nvdaControllerClient64.dll";

    private readonly IDiagnosticLog? log;
    private nint libraryHandle;
    private TestIfRunningDelegate? testIfRunning;
    private CancelSpeechDelegate? cancelSpeech;
    private SpeakTextDelegate? speakText;
    private bool disposed;

    public NvdaControllerClient()
        : this(NvdaControllerClientOptions.Default)
    {
    }

    public NvdaControllerClient(NvdaControllerClientOptions options, IDiagnosticLog? log = null)
    {
        this.log = log;
        Load(options);
    }

    public bool IsAvailable => libraryHandle != 0 && testIfRunning is not null && cancelSpeech is not null && speakText is not null;

    public bool TestIfRunning() => IsAvailable && testIfRunning!() == 0;

    public bool CancelSpeech() => IsAvailable && cancelSpeech!() == 0;

    public bool SpeakText(string text) => IsAvailable && speakText!(text) == 0;

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        if (libraryHandle != 0)
        {
            NativeLibrary.Free(libraryHandle);
            libraryHandle = 0;
        }

        disposed = true;
    }

    private void Load(NvdaControllerClientOptions options)
    {
        // Missing directories are skipped, and a folder listed twice with different casing is
        // probed once.
        foreach (var directory in options.ProbeDirectories.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var path = Path.Combine(directory, DllName);
            if (!File.Exists(path))
            {
                continue;
            }

            try
            {
                libraryHandle = NativeLibrary.Load(path);
                testIfRunning = GetExport<TestIfRunningDelegate>("nvdaController_testIfRunning");
                cancelSpeech = GetExport<CancelSpeechDelegate>("nvdaController_cancelSpeech");
                speakText = GetExport<SpeakTextDelegate>("nvdaController_speakText");
                log?.Info($"Loaded NVDA controller client from {path}.");
                return;
            }
            catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
            {
                log?.Error(exception, $"Failed to load NVDA controller client from {path}.");
                if (libraryHandle != 0)
                {
                    NativeLibrary.Free(libraryHandle);
                    libraryHandle = 0;
                }
            }
        }

        // Reached only when no probe directory gave a DLL with all three exports, so every call on
        // this instance returns false.
        log?.Warning("NVDA controller client DLL was not found. Windows speech fallback will be used.");
    }

    private TDelegate GetExport<TDelegate>(string name)
        where TDelegate : Delegate
    {
        // Throwing EntryPointNotFoundException sends a missing export into Load's catch, which
        // frees the library.
        if (!NativeLibrary.TryGetExport(libraryHandle, name, out var address))
        {
            throw new EntryPointNotFoundException(name);
        }

        return Marshal.GetDelegateForFunctionPointer<TDelegate>(address);
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int TestIfRunningDelegate();

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int CancelSpeechDelegate();

    /// <summary>
    /// CharSet.Unicode marshals the string as UTF-16 for the speak-text export.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
    private delegate int SpeakTextDelegate(string text);
}
