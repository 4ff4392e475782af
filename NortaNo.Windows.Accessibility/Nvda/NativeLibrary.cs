/*
 * Thin kernel32 wrappers that load a DLL from a path, look up an export by name and unload it.
 * Only Load throws; the others report failure through their return value.
 */
using System.Runtime.InteropServices;

namespace NortaNo.Windows.Accessibility.Nvda;

/// <summary>
/// Loads a native library by path and finds its exports, as .NET's NativeLibrary does.
/// </summary>
internal static class NativeLibrary
{
    public static nint Load(string libraryPath)
    {
        var handle = LoadLibraryW(libraryPath);
        // LoadLibraryW returns 0 on failure, and the import sets SetLastError, so the error code
        // read here comes from that call.
        return handle != 0 ? handle : throw new DllNotFoundException($"Could not load {libraryPath}: error {Marshal.GetLastWin32Error()}.");
    }

    public static bool TryGetExport(nint handle, string name, out nint address)
    {
        address = GetProcAddress(handle, name);
        return address != 0;
    }

    public static void Free(nint handle) => FreeLibrary(handle);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint LoadLibraryW(string libraryPath);

    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
    private static extern nint GetProcAddress(nint handle, string name);

    [DllImport("kernel32.dll")]
    private static extern bool FreeLibrary(nint handle);
}
