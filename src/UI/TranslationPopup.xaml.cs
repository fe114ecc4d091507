using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalneLix.Windows;

namespace RalneLix.UI;

public sealed record ManualReplaceRequest(string OriginalText, string ReplacementText);

public sealed record ProviderSwitchRequest(string Provider);

/// <summary>
/// Small topmost window that shows one translation near the mouse without taking focus.
/// </summary>
public partial class TranslationPopup : Window
{
    /// <summary>
    /// This is the original text passed with the manual replace request.
    /// </summary>
    private string _original = string.Empty;

    public TranslationPopup()
    {
        InitializeComponent();
    }

    public event EventHandler<ManualReplaceRequest>? ManualReplaceRequested;

    public event EventHandler<ProviderSwitchRequest>? ProviderSwitchRequested;

    public void ShowTranslation(string text, string direction, string original, bool allowManualReplace, string provider, bool allowProviderSwitch)
    {
        _original = original;
        DirectionText.Text = direction;
        OriginalText.Text = original;
        TranslationText.Text = text;
        // This clears a replace-failure note left over from the previous translation.
        ReplaceResultText.Visibility = Visibility.Collapsed;
        ReplaceButton.Visibility = allowManualReplace ? Visibility.Visible : Visibility.Collapsed;

        var switchVisibility = allowProviderSwitch ? Visibility.Visible : Visibility.Collapsed;
        GoogleButton.Visibility = switchVisibility;
        DeepLButton.Visibility = switchVisibility;
        // Only Google and DeepL have buttons. With "openai" neither button is marked.
        MarkCurrent(GoogleButton, provider == "google-web");
        MarkCurrent(DeepLButton, provider == "deepl-web");

        // A popup that is already visible stays where it is and only changes its content.
        if (!IsVisible)
        {
            PlaceNearMouse();
            Show();
        }
    }

    public void SetProviderSwitchBusy(string provider, bool busy)
    {
        // Both buttons stay disabled while a switch runs, so a second switch cannot start on top
        // of it.
        GoogleButton.IsEnabled = !busy;
        DeepLButton.IsEnabled = !busy;
        GoogleButton.Content = busy && provider == "google-web" ? "Google…" : "Google";
        DeepLButton.Content = busy && provider == "deepl-web" ? "DeepL…" : "DeepL";
    }

    public void HideForManualReplace() => Hide();

    public void SetManualReplaceResult(bool success)
    {
        // Only a failure shows a note. A success leaves it hidden.
        ReplaceResultText.Visibility = success ? Visibility.Collapsed : Visibility.Visible;
    }

    private static void MarkCurrent(Button button, bool current)
    {
        button.FontWeight = current ? FontWeights.Bold : FontWeights.Normal;
        button.BorderBrush = current ? Brushes.DeepSkyBlue : Brushes.Gray;
    }

    /// <summary>
    /// The cursor comes in screen pixels and the window is placed in device-independent units, so
    /// the position is scaled by the screen's DPI and kept inside the work area.
    /// </summary>
    private void PlaceNearMouse()
    {
        if (!NativeMethods.GetCursorPos(out var cursor)) return;
        var dpi = VisualTreeHelper.GetDpi(this);
        var area = SystemParameters.WorkArea;
        // At 150% scaling, a cursor at x = 960 gives 640 + 12 = 652 DIPs. Max is applied last, so
        // if the window is wider than the work area, the left edge wins.
        Left = Math.Max(area.Left, Math.Min(cursor.X / dpi.DpiScaleX + 12, area.Right - Width));
        // A fixed 220 is used as the height allowance instead of the window's Height.
        Top = Math.Max(area.Top, Math.Min(cursor.Y / dpi.DpiScaleY + 16, area.Bottom - 220));
    }

    /// <summary>
    /// The request carries the text currently in TranslationText together with the original it
    /// replaces.
    /// </summary>
    private void Replace_Click(object sender, RoutedEventArgs e) =>
        ManualReplaceRequested?.Invoke(this, new ManualReplaceRequest(_original, TranslationText.Text));

    private void Google_Click(object sender, RoutedEventArgs e) =>
        ProviderSwitchRequested?.Invoke(this, new ProviderSwitchRequest("google-web"));

    private void DeepL_Click(object sender, RoutedEventArgs e) =>
        ProviderSwitchRequested?.Invoke(this, new ProviderSwitchRequest("deepl-web"));

    /// <summary>
    /// Hide rather than Close, because a closed WPF window cannot be shown again by
    /// ShowTranslation.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Hide();
}
