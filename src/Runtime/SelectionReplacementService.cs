using RalneLix.Capture;
using RalneLix.Windows;

namespace RalneLix.Runtime;

/// <summary>
/// Pastes a translation over the selection in the window where it was made, through the clipboard
/// and Ctrl+V. Runs on the UI thread, which owns the clipboard calls.
/// </summary>
public sealed class SelectionReplacementService
{
    private nint _selectionWindow;

    public void RememberSelectionWindow() => _selectionWindow = NativeMethods.GetForegroundWindow();

    /// <summary>
    /// Returns false, without pasting, when the remembered window is not (or cannot be brought) in
    /// front, or when the selection no longer holds originalText. With lateOnly no focus is taken.
    /// </summary>
    public async Task<bool> ReplaceAsync(
        string originalText,
        string replacementText,
        bool preserveClipboard,
        bool lateOnly,
        CancellationToken cancellationToken)
    {
        if (lateOnly ? !IsSelectionWindowInFront() : !await BringSelectionWindowToFrontAsync())
            return false;

        var selected = await CopySelectionAsync(cancellationToken);
        if (CaptureTextSanitizer.Clean(selected).Trim() != originalText || !IsSelectionWindowInFront())
            return false;

        await PasteAsync(replacementText, preserveClipboard);
        return true;
    }

    public async Task<bool> ForceReplaceAsync(string replacementText, bool preserveClipboard)
    {
        if (!await BringSelectionWindowToFrontAsync())
            return false;

        await PasteAsync(replacementText, preserveClipboard);
        return true;
    }

    /// <summary>
    /// Sets the clipboard text, retrying while another program holds the clipboard open.
    /// </summary>
    public static void CopyToClipboard(string text)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                System.Windows.Clipboard.SetText(text);
                return;
            }
            catch (System.Runtime.InteropServices.ExternalException) when (attempt < 5)
            {
                Thread.Sleep(40);
            }
        }
    }

    /// <summary>
    /// Sends Ctrl+C to the window in front and returns the text it copied, or an empty string when
    /// nothing was copied. The clipboard text from before is put back.
    /// </summary>
    internal static async Task<string> CopySelectionAsync(CancellationToken cancellationToken = default)
    {
        var previous = TryGetClipboardText();
        TryClearClipboard();
        NativeMethods.SendCtrlChord(NativeMethods.VK_C);

        var copied = string.Empty;
        try
        {
            for (var attempt = 0; attempt < 10 && copied.Length == 0; attempt++)
            {
                await Task.Delay(30, cancellationToken);
                copied = TryGetClipboardText() ?? string.Empty;
            }
        }
        finally
        {
            RestoreClipboard(previous);
        }

        return copied;
    }

    private static async Task PasteAsync(string text, bool preserveClipboard)
    {
        var previous = preserveClipboard ? TryGetClipboardText() : null;
        CopyToClipboard(text);
        NativeMethods.SendCtrlChord(NativeMethods.VK_V);

        // The target reads the clipboard while it handles Ctrl+V, so the old text waits until then.
        await Task.Delay(150);
        if (preserveClipboard)
            RestoreClipboard(previous);
    }

    private bool IsSelectionWindowInFront() =>
        _selectionWindow != 0 && NativeMethods.GetForegroundWindow() == _selectionWindow;

    private async Task<bool> BringSelectionWindowToFrontAsync()
    {
        if (_selectionWindow == 0 || !NativeMethods.IsWindow(_selectionWindow))
            return false;

        if (!IsSelectionWindowInFront())
        {
            NativeMethods.SetForegroundWindow(_selectionWindow);
            await Task.Delay(80);
        }

        return IsSelectionWindowInFront();
    }

    private static void RestoreClipboard(string? previous)
    {
        if (previous is null)
            TryClearClipboard();
        else
            CopyToClipboard(previous);
    }

    private static string? TryGetClipboardText()
    {
        try
        {
            return System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : null;
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            return null;
        }
    }

    private static void TryClearClipboard()
    {
        try
        {
            System.Windows.Clipboard.Clear();
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
        }
    }
}
