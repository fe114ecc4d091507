using System.Net;
using System.Text.Json;
using System.Web;
using RalneLix.Settings;
using RalneLix.Translation.Providers;

namespace RalneLix.Tests;

public class TranslationEngineRouterTests
{
    /// <summary>
    /// The stubs answer from this table. Any text not in it is echoed back unchanged, which the
    /// router then treats as untranslated.
    /// </summary>
    private static readonly Dictionary<string, string> Spanish = new()
    {
        ["Hello, how are you?"] = "Hola, ¿cómo estás?",
        ["You look amazing"] = "Te ves increíble",
        ["Merci beaucoup mon amour"] = "Muchas gracias mi amor"
    };

    /// <summary>
    /// Google's web answer: sentences first, detected language third; an unknown text is echoed.
    /// </summary>
    private static StubHandler Google(string detected = "en") => new((request, _) =>
    {
        // The stub reads the text only from the "q" query parameter, so Google requests must carry
        // it in the URL.
        var text = HttpUtility.ParseQueryString(request.RequestUri!.Query)["q"]!;
        var translated = Spanish.GetValueOrDefault(text, text);
        // Google's array shape: element 0 holds sentence arrays of [translated, original, …], and
        // element 2 is the detected language.
        return StubHandler.Json(JsonSerializer.Serialize(new object?[] { new[] { new object?[] { translated, text, null, null, 10 } }, null, detected }));
    });

    private static TranslationEngineRouter Router(StubHandler handler, AppSettings? settings = null) =>
        new(settings ?? new AppSettings(), new HttpClient(handler));

    [Fact]
    public async Task Google_translates_foreign_text_and_reports_its_language()
    {
        var handler = Google();

        var result = await Router(handler).TranslateAsync("Hello, how are you?", "auto", "es");

        Assert.Equal("Hola, ¿cómo estás?", result.TranslatedText);
        Assert.Equal("en", result.DetectedSourceLanguage);
        var query = handler.Requests.Single().Request.RequestUri!.ToString();
        Assert.StartsWith(GoogleWebTranslationEngine.Endpoint + "?client=gtx", query);
        Assert.Contains("sl=auto&tl=es", query);
    }

    [Fact]
    public async Task DeepL_is_used_when_named_whatever_the_setting_says()
    {
        var handler = new StubHandler((_, body) =>
        {
            // Spanish[text] throws for any other text, so the request must carry exactly the input
            // phrase at params.texts[0].text.
            var text = JsonDocument.Parse(body).RootElement.GetProperty("params").GetProperty("texts")[0].GetProperty("text").GetString()!;
            return StubHandler.Json(JsonSerializer.Serialize(new { jsonrpc = "2.0", id = 1, result = new { texts = new[] { new { text = Spanish[text] } }, lang = "FR" } }));
        });

        var result = await Router(handler).TranslateWithProviderAsync("deepl", "Merci beaucoup mon amour", "auto", "es");

        Assert.Equal("Muchas gracias mi amor", result.TranslatedText);
        // DeepL answers "FR" in upper case, and the router reports it in lower case.
        Assert.Equal("fr", result.DetectedSourceLanguage);
        var (request, body) = handler.Requests.Single();
        Assert.Equal(DeepLWebTranslationEngine.Endpoint, request.RequestUri!.ToString());
        Assert.Contains("\"method\":\"LMT_handle_texts\"", body);
        Assert.Contains("\"target_lang\":\"ES\"", body);
    }

    [Fact]
    public async Task OpenAI_sends_the_key_and_glossary_hint_and_the_language_is_detected_locally()
    {
        // The reply is padded with spaces; the expected result is trimmed.
        var handler = new StubHandler((_, _) => StubHandler.Json("""{"choices":[{"message":{"role":"assistant","content":" ¿Haces show privado esta noche? "}}]}"""));
        var settings = new AppSettings { TranslationProvider = "openai", OpenAIApiKey = "sk-test" };

        var result = await Router(handler, settings).TranslateAsync("Do you do private show tonight?", "auto", "es");

        Assert.Equal("¿Haces show privado esta noche?", result.TranslatedText);
        // The OpenAI reply carries no language field, so "en" can only come from local detection.
        Assert.Equal("en", result.DetectedSourceLanguage);
        var (request, body) = handler.Requests.Single();
        Assert.Equal(OpenAITranslationEngine.Endpoint, request.RequestUri!.ToString());
        Assert.Equal("Bearer sk-test", request.Headers.Authorization!.ToString());
        Assert.Contains("show privado \\u2194 private show", body);
    }

    [Fact]
    public async Task OpenAI_without_a_key_fails_with_a_spanish_message()
    {
        // Any call to the Google stub would be recorded. The empty Requests list shows that a
        // missing key fails before any HTTP call, with no fallback to Google.
        var handler = Google();
        var router = Router(handler, new AppSettings { TranslationProvider = "openai" });

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => router.TranslateAsync("Hello, how are you?", "auto", "es"));

        Assert.Contains("clave de OpenAI", error.Message);
        Assert.Empty(handler.Requests);
    }

    [Theory]
    [InlineData("Hola, ¿cómo estás?")]
    [InlineData("Hermosa")]
    public async Task Spanish_is_answered_locally_with_no_provider_call(string text)
    {
        var handler = Google();

        // Spanish text with target es comes back as it is, with language es, and nothing is sent.
        var result = await Router(handler).TranslateAsync(text, "auto", "es");

        Assert.Equal(text, result.TranslatedText);
        Assert.Equal("es", result.DetectedSourceLanguage);
        Assert.Empty(handler.Requests);
    }

    [Theory]
    [InlineData("That's crazy!!", "auto", "es", "Eso es una locura.")]
    [InlineData("Gracias por las fichas", "es", "en", "Thanks for the tokens")]
    public async Task Exact_tables_answer_before_the_provider(string text, string source, string target, string expected)
    {
        var handler = Google();

        var result = await Router(handler).TranslateAsync(text, source, target);

        Assert.Equal(expected, result.TranslatedText);
        Assert.Empty(handler.Requests);
    }

    [Fact]
    public async Task Mentions_emoji_hashtags_and_commands_stay_in_place()
    {
        var handler = Google();

        var result = await Router(handler).TranslateAsync("You look amazing @amy 😍 #goals /tip", "auto", "es");

        Assert.Equal("Te ves increíble @amy 😍 #goals /tip", result.TranslatedText);
        // Only the plain words reach the provider. The mention, emoji, hashtag and command are put
        // back around the translation.
        Assert.Equal("You look amazing", HttpUtility.ParseQueryString(handler.Requests.Single().Request.RequestUri!.Query)["q"]);
    }

    [Fact]
    public async Task Verbatim_output_is_retried_once_then_replaced_by_the_fallback()
    {
        var handler = Google();

        // The stub echoes this unknown sentence, so both the first call and the one retry come
        // back verbatim. That gives two requests, after which the local fallback supplies the
        // answer.
        var result = await Router(handler).TranslateAsync("You are very beautiful", "en", "es");

        Assert.Equal(2, handler.Requests.Count);
        Assert.Equal("estás muy hermosa", result.TranslatedText);
    }

    [Fact]
    public async Task Provider_failures_surface_and_cancellation_stays_a_cancellation()
    {
        var failing = Router(new StubHandler((_, _) => StubHandler.Json("{}", HttpStatusCode.InternalServerError)));
        await Assert.ThrowsAsync<HttpRequestException>(() => failing.TranslateAsync("Hello, how are you?", "auto", "es"));

        // A TaskCanceledException from the handler, with the caller's token not cancelled,
        // surfaces as TimeoutException. A cancelled caller token stays a cancellation.
        var timingOut = Router(new StubHandler((_, _) => throw new TaskCanceledException("timeout")));
        await Assert.ThrowsAsync<TimeoutException>(() => timingOut.TranslateAsync("Hello, how are you?", "auto", "es"));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Router(Google()).TranslateAsync("Hello, how are you?", "auto", "es", new CancellationToken(true)));
    }

    [Theory]
    [InlineData(" DeepL ", "deepl-web")]
    [InlineData("google", "google-web")]
    [InlineData("OpenAI", "openai")]
    [InlineData("bing", "google-web")]
    [InlineData(null, "google-web")]
    public void Provider_names_are_normalized(string? provider, string expected) =>
        Assert.Equal(expected, TranslationEngineRouter.NormalizeProvider(provider));
}
