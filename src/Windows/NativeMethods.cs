using System.Runtime.InteropServices;

namespace RalneLix.Windows;

/// <summary>
/// Win32 declarations shared by the selection watcher and the replacement service.
/// </summary>
internal static class NativeMethods
{
    public const int WH_MOUSE_LL = 14;
    public const int WM_LBUTTONDOWN = 0x0201;
    public const int WM_LBUTTONUP = 0x0202;
    public const ushort VK_CONTROL = 0x11;
    public const ushort VK_C = 0x43;
    public const ushort VK_V = 0x56;
    private const uint INPUT_KEYBOARD = 1;
    private const uint KEYEVENTF_KEYUP = 0x0002;

    /// <summary>
    /// Native code keeps a pointer to the delegate passed to SetWindowsHookEx. The caller must keep
    /// that delegate alive for as long as the hook is installed, or the GC may collect it.
    /// </summary>
    public delegate nint LowLevelMouseProc(int nCode, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// This mirrors the Win32 layout that a WH_MOUSE_LL hook receives through lParam.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MSLLHOOKSTRUCT
    {
        public POINT Point;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    /// <summary>
    /// The union is aligned to pointer size, so INPUT is 40 bytes in a 64-bit process and 28 bytes
    /// in a 32-bit one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT
    {
        public uint Type;
        public InputUnion Data;
    }

    /// <summary>
    /// The mouse member is never used; it is there so the union, and INPUT, have the size that
    /// SendInput checks.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT Mouse;
        [FieldOffset(0)] public KEYBDINPUT Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT
    {
        public int Dx;
        public int Dy;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT
    {
        public ushort VirtualKey;
        public ushort ScanCode;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report why the hook call failed.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint SetWindowsHookEx(int idHook, LowLevelMouseProc lpfn, nint hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UnhookWindowsHookEx(nint hhk);

    [DllImport("user32.dll")]
    public static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    /// <summary>
    /// A null name returns the handle of the process's own executable module.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern nint GetModuleHandle(string? lpModuleName);

    [DllImport("user32.dll")]
    public static extern uint GetDoubleClickTime();

    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    public static extern bool IsWindow(nint hWnd);

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    [DllImport("user32.dll")]
    public static extern bool GetCursorPos(out POINT lpPoint);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    /// <summary>
    /// This is true for any window of this process, not just one particular window.
    /// </summary>
    public static bool IsOwnWindow(nint hWnd)
    {
        GetWindowThreadProcessId(hWnd, out var processId);
        return processId == (uint)Environment.ProcessId;
    }

    /// <summary>
    /// Presses and releases Ctrl together with the given key, as one SendInput call.
    /// </summary>
    public static void SendCtrlChord(ushort virtualKey)
    {
        // Ctrl goes down first and up last. SendInput inserts the four events in sequence, without
        // input from other sources between them.
        var inputs = new[]
        {
            KeyInput(VK_CONTROL, 0),
            KeyInput(virtualKey, 0),
            KeyInput(virtualKey, KEYEVENTF_KEYUP),
            KeyInput(VK_CONTROL, KEYEVENTF_KEYUP)
        };
        // cbSize must be the marshalled size of INPUT, or SendInput rejects the whole call.
        SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
    }

    /// <summary>
    /// Scan code and time are left at 0. With a zero time, the system stamps the event itself.
    /// </summary>
    private static INPUT KeyInput(ushort virtualKey, uint flags) =>
        new() { Type = INPUT_KEYBOARD, Data = new InputUnion { Keyboard = new KEYBDINPUT { VirtualKey = virtualKey, Flags = flags } } };
}
