using System.Net;
using System.Text.Json;
using RalneLix.Infrastructure;
using RalneLix.Reports;
using RalneLix.Settings;

namespace RalneLix.Tests;

public class ReportServiceTests
{
    private static readonly ReportRequest Report = new()
    {
        ReportType = "wrong_translation",
        OriginalText = "nice tokens",
        TranslatedText = "bonitas fichas",
        ExpectedText = "buenas fichas",
        Description = "Suena raro"
    };

    /// <summary>
    /// The padded name checks the trimming. The provider and language differ from the defaults,
    /// which shows that they are taken from the settings passed in.
    /// </summary>
    private static readonly AppSettings Configured = new() { StudioName = " Luna ", TranslationProvider = "deepl-web", ResponseLanguage = "fr" };

    [Fact]
    public async Task A_configured_studio_posts_the_report_as_json()
    {
        // The stub answers 200 to any request.
        var handler = new StubHandler((_, _) => new HttpResponseMessage(HttpStatusCode.OK));

        var result = await new ReportService(new HttpClient(handler)).SendAsync(Report, Configured);

        Assert.True(result.Success);
        // Single also asserts that exactly one request was made.
        var (request, body) = handler.Requests.Single();
        Assert.Equal((HttpMethod.Post, AppLinks.ReportEndpoint), (request.Method, request.RequestUri!.ToString()));
        var json = JsonDocument.Parse(body).RootElement;
        Assert.Equal(
            new[] { "Luna", "wrong_translation", "nice tokens", "bonitas fichas", "buenas fichas", "Suena raro", "deepl-web", "fr", "1.0.8.0" },
            new[] { "studioName", "reportType", "originalText", "translatedText", "expectedText", "description", "provider", "responseLanguage", "appVersion" }
                .Select(name => json.GetProperty(name).GetString()));
    }

    [Fact]
    public async Task Error_status_and_network_failure_give_an_unsuccessful_result()
    {
        // BadGateway is 502, which the message reports as a number.
        var rejected = await new ReportService(new HttpClient(new StubHandler((_, _) => new HttpResponseMessage(HttpStatusCode.BadGateway)))).SendAsync(Report, Configured);
        // The handler's exception reaches the network catch in SendAsync, not the catch-all.
        var unreachable = await new ReportService(new HttpClient(new StubHandler((_, _) => throw new HttpRequestException("down")))).SendAsync(Report, Configured);

        Assert.Equal((false, "El servidor respondió con el código 502."), (rejected.Success, rejected.Message));
        Assert.Equal((false, "No fue posible conectar con el servidor de reportes."), (unreachable.Success, unreachable.Message));
    }
}
