using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using RalneLix.Settings;

namespace RalneLix.Translation.Providers;

/// <summary>
/// OpenAI chat completions with the key from the settings, read at each call. It reports no source
/// language.
/// </summary>
public sealed class OpenAITranslationEngine(HttpClient httpClient, AppSettings settings) : ITranslationEngine
{
    public const string Endpoint = "https://api.openai.com/v1/chat/completions";
    private const string Model = "gpt-4o-mini";

    public async Task<TranslationResult> TranslateAsync(string text, string sourceLanguage, string targetLanguage, CancellationToken cancellationToken = default)
    {
        // The key is checked at each call, so a key entered in the settings takes effect without
        // rebuilding the engine.
        if (string.IsNullOrWhiteSpace(settings.OpenAIApiKey))
            throw new InvalidOperationException("Configura la clave de OpenAI para usar este proveedor.");

        // "auto" becomes the phrase "the detected language"; any other code is quoted as given.
        var from = sourceLanguage.Equals("auto", StringComparison.OrdinalIgnoreCase) ? "the detected language" : $"language '{sourceLanguage}'";
        var prompt = $"Translate the user's message from {from} into language '{targetLanguage}'. " +
                     "Reply with the translation alone, with no notes, quotes or explanations." +
                     OpenAIGlossaryContext.BuildFor(text);

        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint)
        {
            Content = JsonContent.Create(new
            {
                model = Model,
                temperature = 0,
                messages = new[]
                {
                    new { role = "system", content = prompt },
                    new { role = "user", content = text }
                }
            })
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.OpenAIApiKey.Trim());

        using var response = await httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();

        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        // Only the first choice is read. Null content becomes an empty string.
        var translated = document.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? string.Empty;

        // No detected language is passed, so the router falls back to its own detection.
        return new TranslationResult(text, translated.Trim(), sourceLanguage, targetLanguage);
    }
}
