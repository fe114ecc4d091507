using System.Net.Http;
using System.Text.Json;

namespace RalneLix.Translation.Providers;

/// <summary>
/// Google's public web endpoint. The answer is a JSON array: its first item holds the translated
/// sentences, and its third the detected source language.
/// </summary>
public sealed class GoogleWebTranslationEngine(HttpClient httpClient) : ITranslationEngine
{
    public const string Endpoint = "https://translate.googleapis.com/translate_a/single";

    public async Task<TranslationResult> TranslateAsync(string text, string sourceLanguage, string targetLanguage, CancellationToken cancellationToken = default)
    {
        // The text travels in the query string, so every parameter is URI-escaped.
        var url = $"{Endpoint}?client=gtx&dt=t&sl={Uri.EscapeDataString(sourceLanguage)}&tl={Uri.EscapeDataString(targetLanguage)}&q={Uri.EscapeDataString(text)}";
        using var response = await httpClient.GetAsync(url, cancellationToken);
        response.EnsureSuccessStatusCode();

        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        var root = document.RootElement;
        // Sentences are joined with no separator. Entries that are not arrays, or whose first item
        // is not a string, are skipped.
        var translated = string.Concat(root[0].EnumerateArray()
            .Where(sentence => sentence.ValueKind == JsonValueKind.Array && sentence[0].ValueKind == JsonValueKind.String)
            .Select(sentence => sentence[0].GetString()));
        // A language is reported only when a third element exists and is a string. Otherwise the
        // result is null.
        var detected = root.GetArrayLength() > 2 && root[2].ValueKind == JsonValueKind.String ? root[2].GetString() : null;

        return new TranslationResult(text, translated, sourceLanguage, targetLanguage, detected);
    }
}
