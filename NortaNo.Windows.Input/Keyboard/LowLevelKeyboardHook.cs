using System.ComponentModel;
using System.Runtime.InteropServices;
using NortaNo.Windows.Core.Chords;

namespace NortaNo.Windows.Input.Keyboard;

/// <summary>
/// HasSystemModifier is true while Ctrl, Alt or Windows is held; Timestamp is the key's own time.
/// </summary>
public sealed record KeyboardInputEvent(
    int VirtualKey,
    BrailleKey? BrailleKey,
    bool HasSystemModifier,
    bool IsRepeat,
    DateTimeOffset Timestamp);

/// <summary>
/// A WH_KEYBOARD_LL hook on the thread that starts it. F D S J K L are dots 1 to 6, A is Dot7, ;
/// is Dot8 and Space is Dot9. Ctrl+Alt+N raises LaunchHotkeyPressed, posted to the synchronization
/// context that started the hook so its handler does not hold up the keyboard; every other key is
/// offered to ShouldSuppress, and a true answer swallows it. Injected keys, such as the program's own
/// typing, pass untouched.
/// </summary>
public sealed class LowLevelKeyboardHook : IDisposable
{
    private const int WhKeyboardLl = 13;
    private const int WmKeyDown = 0x0100;
    private const int WmSysKeyDown = 0x0104;
    private const uint LlkhfInjected = 0x10;
    private const int VkLaunchHotkey = 0x4E;
    private static readonly int[] ControlKeys = [0x11, 0xA2, 0xA3];
    private static readonly int[] AltKeys = [0x12, 0xA4, 0xA5];
    private static readonly int[] SystemModifierKeys = [.. ControlKeys, .. AltKeys, 0x5B, 0x5C];
    private static readonly Dictionary<int, BrailleKey> BrailleKeys = new()
    {
        [0x46] = BrailleKey.Dot1,
        [0x44] = BrailleKey.Dot2,
        [0x53] = BrailleKey.Dot3,
        [0x4A] = BrailleKey.Dot4,
        [0x4B] = BrailleKey.Dot5,
        [0x4C] = BrailleKey.Dot6,
        [0x41] = BrailleKey.Dot7,
        [0xBA] = BrailleKey.Dot8,
        [0x20] = BrailleKey.Dot9
    };

    private readonly HashSet<int> pressedKeys = new();
    // Held in a field so the delegate handed to Windows is not collected while the hook lives.
    private readonly HookProcedure hookProcedure;
    private IntPtr hookHandle;
    private SynchronizationContext? startContext;

    public LowLevelKeyboardHook()
    {
        hookProcedure = HookCallback;
    }

    public event EventHandler? LaunchHotkeyPressed;

    /// <summary>
    /// Called with each key and whether it is a key-down; returns whether to swallow it.
    /// </summary>
    public Func<KeyboardInputEvent, bool, bool>? ShouldSuppress { get; set; }

    public void Start()
    {
        if (hookHandle != IntPtr.Zero)
        {
            return;
        }

        startContext = SynchronizationContext.Current;
        hookHandle = SetWindowsHookEx(WhKeyboardLl, hookProcedure, IntPtr.Zero, 0);
        if (hookHandle == IntPtr.Zero)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }

    public void Dispose()
    {
        if (hookHandle == IntPtr.Zero)
        {
            return;
        }

        UnhookWindowsHookEx(hookHandle);
        hookHandle = IntPtr.Zero;
    }

    private IntPtr HookCallback(int code, IntPtr message, ref KeyboardHookData data)
    {
        if (code >= 0 && (data.Flags & LlkhfInjected) == 0 &&
            HandleKey((int)data.VirtualKey, (int)message is WmKeyDown or WmSysKeyDown, data.Time))
        {
            return new IntPtr(1);
        }

        return CallNextHookEx(hookHandle, code, message, ref data);
    }

    private bool HandleKey(int virtualKey, bool isKeyDown, uint time)
    {
        var isRepeat = isKeyDown && !pressedKeys.Add(virtualKey);
        var hasSystemModifier = pressedKeys.Overlaps(SystemModifierKeys);
        if (!isKeyDown)
        {
            pressedKeys.Remove(virtualKey);
        }

        if (isKeyDown && virtualKey == VkLaunchHotkey && pressedKeys.Overlaps(ControlKeys) && pressedKeys.Overlaps(AltKeys))
        {
            if (!isRepeat)
            {
                RaiseLaunchHotkeyPressed();
            }

            return true;
        }

        // The key's time is milliseconds since boot, as Environment.TickCount counts.
        var input = new KeyboardInputEvent(
            virtualKey,
            BrailleKeys.TryGetValue(virtualKey, out var brailleKey) ? brailleKey : null,
            hasSystemModifier,
            isRepeat,
            DateTimeOffset.UtcNow.AddMilliseconds(unchecked((int)time - Environment.TickCount)));
        return ShouldSuppress?.Invoke(input, isKeyDown) == true;
    }

    private void RaiseLaunchHotkeyPressed()
    {
        if (startContext is null)
        {
            LaunchHotkeyPressed?.Invoke(this, EventArgs.Empty);
            return;
        }

        startContext.Post(_ => LaunchHotkeyPressed?.Invoke(this, EventArgs.Empty), null);
    }

    private delegate IntPtr HookProcedure(int code, IntPtr message, ref KeyboardHookData data);

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardHookData
    {
        public uint VirtualKey;
        public uint ScanCode;
        public uint Flags;
        public uint Time;
        public UIntPtr ExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int hookType, HookProcedure procedure, IntPtr module, uint threadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(IntPtr hook);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, ref KeyboardHookData data);
}
