using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace RalneLix.Translation.Providers;

/// <summary>
/// DeepL's public web JSON-RPC endpoint (method LMT_handle_texts). The answer carries the
/// translated texts and the detected source language.
/// </summary>
public sealed class DeepLWebTranslationEngine(HttpClient httpClient) : ITranslationEngine
{
    public const string Endpoint = "https://www2.deepl.com/jsonrpc";

    public async Task<TranslationResult> TranslateAsync(string text, string sourceLanguage, string targetLanguage, CancellationToken cancellationToken = default)
    {
        var request = new
        {
            jsonrpc = "2.0",
            method = "LMT_handle_texts",
            id = Random.Shared.Next(1_000_000, 99_999_999),
            @params = new
            {
                splitting = "newlines",
                texts = new[] { new { text } },
                lang = new
                {
                    source_lang_user_selected = sourceLanguage.Equals("auto", StringComparison.OrdinalIgnoreCase) ? "auto" : sourceLanguage.ToUpperInvariant(),
                    target_lang = targetLanguage.ToUpperInvariant()
                },
                timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            }
        };

        using var response = await httpClient.PostAsJsonAsync(Endpoint, request, cancellationToken);
        response.EnsureSuccessStatusCode();

        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        // The JSON-RPC layer reports errors inside a successful HTTP answer, so this check comes
        // after EnsureSuccessStatusCode. The error surfaces as an HttpRequestException.
        if (document.RootElement.TryGetProperty("error", out var error))
            throw new HttpRequestException($"DeepL rechazó la solicitud: {error.GetRawText()}");

        var result = document.RootElement.GetProperty("result");
        // Only one text is sent, and the returned texts are joined with no separator.
        var translated = string.Concat(result.GetProperty("texts").EnumerateArray().Select(x => x.GetProperty("text").GetString()));
        // The detected language is lower-cased, so "EN" becomes "en" to match the router's codes.
        var detected = result.TryGetProperty("lang", out var lang) ? lang.GetString()?.ToLowerInvariant() : null;

        return new TranslationResult(text, translated, sourceLanguage, targetLanguage, detected);
    }
}
