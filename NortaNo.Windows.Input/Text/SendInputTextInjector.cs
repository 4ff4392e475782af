using System.Runtime.InteropServices;
using NortaNo.Windows.Diagnostics;

namespace NortaNo.Windows.Input.Text;

/// <summary>
/// Types text into the focused window through SendInput: most characters go as Unicode key events,
/// while newline, space and backspace go as real keys.
/// </summary>
public sealed class SendInputTextInjector(IDiagnosticLog? log = null) : ITextInjector
{
    private const uint InputKeyboard = 1;
    private const uint KeyEventFKeyUp = 0x0002;
    private const uint KeyEventFUnicode = 0x0004;
    private const uint KeyEventFScanCode = 0x0008;
    private const uint MapVkToVsc = 0;

    private const ushort VkBack = 0x08;
    private const ushort VkReturn = 0x0D;
    private const ushort VkSpace = 0x20;

    private readonly IDiagnosticLog? _log = log;

    /// <summary>
    /// Exposes the marshalled INPUT size so it can be checked against the native layout for the
    /// process bitness.
    /// </summary>
    public static int NativeInputStructureSize { get; } = Marshal.SizeOf<Input>();

    public bool InsertText(string text)
    {
        // An empty string is treated as success with nothing sent.
        if (string.IsNullOrEmpty(text))
        {
            return true;
        }

        foreach (var character in text)
        {
            // CR is dropped and LF becomes Enter, so "\r\n" gives exactly one Enter.
            if (character == '\r')
            {
                continue;
            }

            if (character == '\n')
            {
                if (!Enter())
                {
                    return false;
                }

                continue;
            }

            // Space goes as a scan-code keystroke, not a Unicode event.
            if (character == ' ')
            {
                if (!Space())
                {
                    return false;
                }

                continue;
            }

            // Each UTF-16 unit is sent on its own, so a surrogate pair becomes two events. Typing
            // stops at the first failure and earlier characters stay typed.
            var result = SendUnicode(character);
            if (!result.Succeeded)
            {
                _log?.Warning($"SendInput unicode insertion failed. Win32 error: {result.Error}.");
                return false;
            }
        }

        return true;
    }

    public bool Backspace()
    {
        var result = SendVirtualKey(VkBack);
        if (!result.Succeeded)
        {
            _log?.Warning($"SendInput backspace failed. Win32 error: {result.Error}.");
        }

        return result.Succeeded;
    }

    public bool Enter()
    {
        var result = SendVirtualKey(VkReturn);
        if (!result.Succeeded)
        {
            _log?.Warning($"SendInput enter failed. Win32 error: {result.Error}.");
        }

        return result.Succeeded;
    }

    private bool Space()
    {
        var result = SendScanCodeKey(VkSpace);
        if (!result.Succeeded)
        {
            _log?.Warning($"SendInput space failed. Win32 error: {result.Error}.");
        }

        return result.Succeeded;
    }

    private static SendInputResult SendUnicode(char character)
    {
        var inputs = new[]
        {
            CreateUnicodeInput(character, 0),
            CreateUnicodeInput(character, KeyEventFKeyUp)
        };

        return Send(inputs);
    }

    private static SendInputResult SendVirtualKey(ushort virtualKey)
    {
        var inputs = new[]
        {
            CreateVirtualKeyInput(virtualKey, 0),
            CreateVirtualKeyInput(virtualKey, KeyEventFKeyUp)
        };

        return Send(inputs);
    }

    private static SendInputResult SendScanCodeKey(ushort virtualKey)
    {
        var scanCode = (ushort)MapVirtualKey(virtualKey, MapVkToVsc);
        // A zero scan code means the key has no mapping, and the send fails without any input.
        if (scanCode == 0)
        {
            return new SendInputResult(false, Marshal.GetLastWin32Error());
        }

        var inputs = new[]
        {
            CreateScanCodeInput(scanCode, 0),
            CreateScanCodeInput(scanCode, KeyEventFKeyUp)
        };

        return Send(inputs);
    }

    private static SendInputResult Send(Input[] inputs)
    {
        var sent = SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>());
        // SendInput returns how many events it inserted; anything short of all of them counts as
        // failure and reports the last Win32 error.
        return sent == inputs.Length
            ? new SendInputResult(true, 0)
            : new SendInputResult(false, Marshal.GetLastWin32Error());
    }

    private static Input CreateUnicodeInput(char character, uint flags)
    {
        return new Input
        {
            Type = InputKeyboard,
            Data = new InputUnion
            {
                Keyboard = new KeyboardInput
                {
                    Scan = character,
                    Flags = KeyEventFUnicode | flags
                }
            }
        };
    }

    private static Input CreateVirtualKeyInput(ushort virtualKey, uint flags)
    {
        return new Input
        {
            Type = InputKeyboard,
            Data = new InputUnion
            {
                Keyboard = new KeyboardInput
                {
                    VirtualKey = virtualKey,
                    Flags = flags
                }
            }
        };
    }

    private static Input CreateScanCodeInput(ushort scanCode, uint flags)
    {
        return new Input
        {
            Type = InputKeyboard,
            Data = new InputUnion
            {
                Keyboard = new KeyboardInput
                {
                    Scan = scanCode,
                    Flags = KeyEventFScanCode | flags
                }
            }
        };
    }

    private readonly record struct SendInputResult(bool Succeeded, int Error);

    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public InputUnion Data;
    }

    /// <summary>
    /// Both members share offset zero to copy the native union. The mouse member makes the union as
    /// large as the native one, which keeps the INPUT size passed to SendInput correct.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)]
        public KeyboardInput Keyboard;

        [FieldOffset(0)]
        public MouseInput Mouse;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput
    {
        public ushort VirtualKey;
        public ushort Scan;
        public uint Flags;
        public uint Time;
        public nuint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int X;
        public int Y;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nuint ExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint inputCount, Input[] inputs, int inputSize);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint MapVirtualKey(uint code, uint mapType);
}
