using System.Runtime.InteropServices;
using RalneLix.Runtime;

namespace RalneLix.Windows;

/// <summary>
/// Watches the mouse in every window through a low-level hook. A left-button drag or a double-click
/// counts as a selection: it is copied with Ctrl+C and raised through TextSelected.
/// </summary>
public sealed class SelectionWatcher : IDisposable
{
    private const int DragThresholdPixels = 6;

    /// <summary>
    /// Kept in a field so the delegate that Windows calls is not collected while the hook lives.
    /// </summary>
    private readonly NativeMethods.LowLevelMouseProc _hookProc;
    private readonly object _sync = new();
    private readonly Dictionary<string, DateTime> _suppressed = new(StringComparer.Ordinal);
    private nint _hook;
    private NativeMethods.POINT _downPoint;
    private NativeMethods.POINT _lastUpPoint;
    private uint _lastUpTime;
    private bool _copying;
    private DateTime _ignoreGesturesUntil = DateTime.MinValue;

    public SelectionWatcher()
    {
        _hookProc = HookProc;
    }

    public event EventHandler<string>? TextSelected;

    /// <summary>
    /// Installs the hook; call it on the UI thread, whose message loop delivers the hook calls.
    /// </summary>
    public void Start()
    {
        if (_hook != 0) return;
        _hook = NativeMethods.SetWindowsHookEx(NativeMethods.WH_MOUSE_LL, _hookProc, NativeMethods.GetModuleHandle(null), 0);
        if (_hook == 0)
            throw new InvalidOperationException($"No se pudo instalar el gancho del ratón (error {Marshal.GetLastWin32Error()}).");
    }

    public void IgnoreGesturesFor(TimeSpan duration)
    {
        lock (_sync) _ignoreGesturesUntil = DateTime.UtcNow + duration;
    }

    public void SuppressText(string text, TimeSpan duration)
    {
        lock (_sync) _suppressed[text.Trim()] = DateTime.UtcNow + duration;
    }

    private nint HookProc(int nCode, nint wParam, nint lParam)
    {
        if (nCode >= 0)
        {
            var data = Marshal.PtrToStructure<NativeMethods.MSLLHOOKSTRUCT>(lParam);
            if (wParam == NativeMethods.WM_LBUTTONDOWN)
            {
                _downPoint = data.Point;
            }
            else if (wParam == NativeMethods.WM_LBUTTONUP)
            {
                var dragged = Distance(_downPoint, data.Point) > DragThresholdPixels;
                var doubleClick = data.Time - _lastUpTime <= NativeMethods.GetDoubleClickTime() &&
                                  Distance(_lastUpPoint, data.Point) <= DragThresholdPixels;
                _lastUpPoint = data.Point;
                _lastUpTime = doubleClick ? 0 : data.Time;

                // The copy waits for the dispatcher, so the hook returns at once and the click is
                // not held up.
                if (dragged || doubleClick)
                    System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() => _ = CaptureSelectionAsync()));
            }
        }

        return NativeMethods.CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    private async Task CaptureSelectionAsync()
    {
        if (_copying || IsIgnoringGestures() || NativeMethods.IsOwnWindow(NativeMethods.GetForegroundWindow()))
            return;

        _copying = true;
        string text;
        try
        {
            // Gives the target window a moment to finish its own selection handling.
            await Task.Delay(60);
            text = await SelectionReplacementService.CopySelectionAsync();
        }
        finally
        {
            _copying = false;
        }

        if (string.IsNullOrWhiteSpace(text) || IsSuppressed(text))
            return;

        TextSelected?.Invoke(this, text);
    }

    private bool IsIgnoringGestures()
    {
        lock (_sync) return DateTime.UtcNow < _ignoreGesturesUntil;
    }

    private bool IsSuppressed(string text)
    {
        lock (_sync)
        {
            var now = DateTime.UtcNow;
            foreach (var expired in _suppressed.Where(x => x.Value <= now).Select(x => x.Key).ToList())
                _suppressed.Remove(expired);

            return _suppressed.ContainsKey(text.Trim());
        }
    }

    private static double Distance(NativeMethods.POINT a, NativeMethods.POINT b) =>
        Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2));

    public void Dispose()
    {
        if (_hook == 0) return;
        NativeMethods.UnhookWindowsHookEx(_hook);
        _hook = 0;
    }
}
