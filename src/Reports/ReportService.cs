using System.Net.Http;
using System.Net.Http.Json;
using RalneLix.Infrastructure;
using RalneLix.Runtime;
using RalneLix.Settings;

namespace RalneLix.Reports;

/// <summary>
/// Sends a problem report to the report endpoint when the Studio is configured, and otherwise puts
/// it on the clipboard. Disposes the HttpClient only if it created it.
/// </summary>
public sealed class ReportService : IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly bool _ownsClient;

    public ReportService(HttpClient? httpClient = null)
    {
        // An injected client belongs to the caller and is left open by Dispose.
        _ownsClient = httpClient is null;
        // When the 12-second timeout runs out, HttpClient raises a TaskCanceledException while the
        // caller's token is still not cancelled.
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
    }

    /// <summary>
    /// Never throws: every failure becomes an unsuccessful result with a user-facing message.
    /// </summary>
    public async Task<ReportResult> SendAsync(ReportRequest report, AppSettings settings, CancellationToken cancellationToken = default)
    {
        // A missing assembly version is reported as an empty string.
        var appVersion = typeof(ReportService).Assembly.GetName().Version?.ToString() ?? string.Empty;
        try
        {
            // With no studio name, nothing goes over the network. The report is copied instead,
            // and the result is unsuccessful so the caller shows the message.
            if (string.IsNullOrWhiteSpace(settings.StudioName))
            {
                SelectionReplacementService.CopyToClipboard(string.Join(Environment.NewLine,
                    "Reporte de problema",
                    $"Tipo: {report.ReportType}",
                    $"Texto original: {report.OriginalText}",
                    $"Traducción recibida: {report.TranslatedText}",
                    $"Traducción esperada: {report.ExpectedText}",
                    $"Descripción: {report.Description}",
                    $"Proveedor: {settings.TranslationProvider}",
                    $"Idioma de respuesta: {settings.ResponseLanguage}",
                    $"Versión: {appVersion}"));
                return new ReportResult(false, "Studio no está configurado: el reporte se copió al portapapeles para enviarlo manualmente.");
            }

            // The name is trimmed here: " Luna " is sent as "Luna".
            using var response = await _httpClient.PostAsJsonAsync(AppLinks.ReportEndpoint, new
            {
                studioName = settings.StudioName.Trim(),
                reportType = report.ReportType,
                originalText = report.OriginalText,
                translatedText = report.TranslatedText,
                expectedText = report.ExpectedText,
                description = report.Description,
                provider = settings.TranslationProvider,
                responseLanguage = settings.ResponseLanguage,
                appVersion
            }, cancellationToken);

            return response.IsSuccessStatusCode
                ? new ReportResult(true, null)
                : new ReportResult(false, $"El servidor respondió con el código {(int)response.StatusCode}.");
        }
        catch (HttpRequestException)
        {
            return new ReportResult(false, "No fue posible conectar con el servidor de reportes.");
        }
        catch (TaskCanceledException)
        {
            return new ReportResult(false, cancellationToken.IsCancellationRequested
                ? "El envío del reporte fue cancelado."
                : "La conexión con el servidor tardó demasiado.");
        }
        catch
        {
            return new ReportResult(false, "No fue posible preparar el reporte.");
        }
    }

    public void Dispose()
    {
        if (_ownsClient)
            _httpClient.Dispose();
    }
}
