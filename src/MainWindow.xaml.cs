using System.Windows;
using System.Windows.Controls;
using RalneLix.Camera;
using RalneLix.Reports;
using RalneLix.Settings;
using RalneLix.Translation.Providers;
using RalneLix.UI;
using RalneLix.Updates;

namespace RalneLix;

/// <summary>
/// Settings, report, camera and update cards. Setting changes go into the one AppSettings instance
/// that the coordinator reads, and are saved at once.
/// </summary>
public partial class MainWindow : Window
{
    private readonly AppSettings _settings;
    /// <summary>
    /// Filling the controls below raises their change events. Until this is set, Setting_Changed
    /// ignores them. Otherwise the first programmatic selection would save every other control
    /// while it still holds its XAML default.
    /// </summary>
    private readonly bool _loaded;

    public MainWindow(AppSettings settings)
    {
        InitializeComponent();
        _settings = settings;

        // Old or blank provider names are mapped to one of the combo's tags, so an old "deepl"
        // still selects the DeepL item.
        Select(ProviderCombo, TranslationEngineRouter.NormalizeProvider(settings.TranslationProvider));
        OpenAIKeyBox.Password = settings.OpenAIApiKey;
        // ResponseLanguage may be null in the settings file, so it falls back to "en" before it is
        // matched against the tags.
        Select(ResponseLanguageCombo, (settings.ResponseLanguage ?? "en").Trim().ToLowerInvariant());
        Select(SpanishActionCombo, settings.SpanishSelectionAction);
        PreventRetranslationCheck.IsChecked = settings.PreventOwnRetranslation;
        PreserveClipboardCheck.IsChecked = settings.PreserveClipboard;
        StudioNameBox.Text = settings.StudioName;
        UpdateStatusText.Text = $"Versión instalada: {typeof(MainWindow).Assembly.GetName().Version}";
        _loaded = true;
    }

    /// <summary>
    /// An unknown tag selects the first item, so the combo always has a selection afterwards. The
    /// combo must hold at least one item, or Items[0] throws.
    /// </summary>
    private static void Select(ComboBox combo, string tag) =>
        combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(x => (string)x.Tag == tag) ?? combo.Items[0];

    /// <summary>
    /// This assumes a selected ComboBoxItem with a string Tag, which Select guarantees for every
    /// combo filled in the constructor.
    /// </summary>
    private static string SelectedTag(ComboBox combo) => (string)((ComboBoxItem)combo.SelectedItem).Tag;

    private void Setting_Changed(object sender, RoutedEventArgs e)
    {
        if (!_loaded) return;

        // Every change rewrites all fields and saves the whole file. The router reads this same
        // instance, so the next translation already uses the new provider and key.
        _settings.TranslationProvider = SelectedTag(ProviderCombo);
        _settings.OpenAIApiKey = OpenAIKeyBox.Password.Trim();
        _settings.ResponseLanguage = SelectedTag(ResponseLanguageCombo);
        _settings.SpanishSelectionAction = SelectedTag(SpanishActionCombo);
        _settings.PreventOwnRetranslation = PreventRetranslationCheck.IsChecked == true;
        _settings.PreserveClipboard = PreserveClipboardCheck.IsChecked == true;
        _settings.StudioName = StudioNameBox.Text.Trim();
        _settings.Save();
    }

    private void Report_Click(object sender, RoutedEventArgs e)
    {
        // ShowDialog blocks until the report window closes, so the service and its HttpClient live
        // exactly as long as the dialog.
        using var reportService = new ReportService();
        new ReportWindow(reportService, _settings) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// This window is not modal, so several camera windows can be open at once.
    /// </summary>
    private void Camera_Click(object sender, RoutedEventArgs e) => new CameraCaptureWindow { Owner = this }.Show();

    /// <summary>
    /// Check, then on the user's yes: download with progress, verify the SHA-256 against the
    /// manifest, and only then start the installer and close the app.
    /// </summary>
    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled until the finally block, so a second click cannot start a
        // parallel check or download.
        UpdateButton.IsEnabled = false;
        UpdateStatusText.Text = "Buscando actualizaciones...";
        using var updateService = new UpdateService();
        try
        {
            var check = await updateService.CheckAsync();
            // A successful check without a manifest is treated as a failure, because the download
            // and the hash both need it.
            if (!check.Success || check.Manifest is null)
            {
                UpdateStatusText.Text = check.ErrorMessage;
                return;
            }

            if (!check.UpdateAvailable)
            {
                UpdateStatusText.Text = $"Ya tienes la versión más reciente ({check.CurrentVersion}).";
                return;
            }

            var manifest = check.Manifest;
            var question = $"Hay una nueva versión disponible: {check.LatestVersion} (instalada: {check.CurrentVersion}).\n\n" +
                           string.Join("\n", manifest.ReleaseNotes.Select(note => "• " + note)) +
                           (manifest.Mandatory ? "\n\nEsta actualización es obligatoria." : string.Empty) +
                           "\n\n¿Descargar e instalar ahora?";
            if (MessageBox.Show(this, question, "MC Translator", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                UpdateStatusText.Text = $"Actualización {check.LatestVersion} pendiente.";
                return;
            }

            UpdateProgress.Visibility = Visibility.Visible;
            // Progress captures the UI synchronization context here, so this callback may touch
            // the controls directly.
            var progress = new Progress<UpdateDownloadProgress>(p =>
            {
                // A null percentage means the total size is unknown. The bar then turns
                // indeterminate instead of sitting at 0.
                UpdateProgress.IsIndeterminate = p.Percentage is null;
                UpdateProgress.Value = p.Percentage ?? 0;
                UpdateStatusText.Text = p.TotalMiB is { } total
                    ? $"Descargando... {p.ReceivedMiB:0.0} de {total:0.0} MiB"
                    : $"Descargando... {p.ReceivedMiB:0.0} MiB";
            });

            var installer = await updateService.DownloadInstallerAsync(manifest, progress);
            // The installer is launched only after its hash matches the manifest. On a mismatch
            // the method returns and the file is never started.
            if (!await UpdateService.VerifySha256Async(installer, manifest.Sha256))
            {
                UpdateStatusText.Text = "El instalador descargado no coincide con el SHA-256 del manifiesto. No se instalará.";
                return;
            }

            UpdateService.LaunchInstaller(installer);
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            // Any exception from the check, the download or the hash lands here. The finally block
            // still hides the bar and re-enables the button.
            UpdateStatusText.Text = $"No fue posible descargar la actualización. {ex.Message}";
        }
        finally
        {
            UpdateProgress.Visibility = Visibility.Collapsed;
            UpdateButton.IsEnabled = true;
        }
    }
}
