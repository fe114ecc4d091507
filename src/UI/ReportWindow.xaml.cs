using System.Windows;
using RalneLix.Reports;
using RalneLix.Settings;

namespace RalneLix.UI
{
    public partial class ReportWindow : Window
    {
        private readonly ReportService _reportService;
        private readonly AppSettings _settings;

        public ReportWindow(ReportService reportService, AppSettings settings)
        {
            InitializeComponent();
            _reportService = reportService;
            _settings = settings;
        }

        /// <summary>
        /// async void event handler: exceptions from SendAsync are not caught here and would leave
        /// the button disabled.
        /// </summary>
        private async void Send_Click(object sender, RoutedEventArgs e)
        {
            var selected = ReportTypeCombo.SelectedItem as System.Windows.Controls.ComboBoxItem;
            // The ComboBox item's Tag carries the report code; "other" is used when nothing is
            // selected.
            var reportType = selected?.Tag?.ToString() ?? "other";

            // Expected text and translation alone are not enough; either the original text or a
            // description is required.
            if (string.IsNullOrWhiteSpace(DescriptionTextBox.Text) &&
                string.IsNullOrWhiteSpace(OriginalTextBox.Text))
            {
                MessageBox.Show(
                    this,
                    "Escribe al menos el texto original o una descripción del problema.",
                    "MC Translator",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Disabled while sending to block duplicate reports from repeated clicks or Enter via
            // IsDefault.
            SendButton.IsEnabled = false;
            StatusText.Text = "Enviando reporte...";

            var report = new ReportRequest
            {
                ReportType = reportType,
                OriginalText = OriginalTextBox.Text.Trim(),
                TranslatedText = TranslatedTextBox.Text.Trim(),
                ExpectedText = ExpectedTextBox.Text.Trim(),
                Description = DescriptionTextBox.Text.Trim()
            };

            var result = await _reportService.SendAsync(report, _settings);

            if (result.Success)
            {
                MessageBox.Show(
                    this,
                    "Reporte enviado correctamente. Gracias por ayudarnos a mejorar MC Translator.",
                    "MC Translator",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Setting DialogResult only works when the window was opened with ShowDialog.
                DialogResult = true;
                Close();
            }
            else
            {
                // On failure the window stays open with inputs intact, and the button is
                // re-enabled so the user can retry.
                StatusText.Text = $"No fue posible enviar el reporte. {result.Message ?? "Inténtalo nuevamente."}";
                SendButton.IsEnabled = true;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
