/*
 * Builds a short glossary block for a translation prompt by finding glossary entries whose terms
 * appear in the input text. Entries come from a JSON file under the app's Data folder and are
 * loaded once, on first use. The input text and every glossary variant are normalized in the same
 * way and then matched as whole words. Matched entries become "source ↔ canonical" lines, two
 * fixed lines are added for "tokens" and "pvt", and duplicates are removed before the result is
 * capped at eight lines.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RalneLix.Translation.Providers;

internal static class OpenAIGlossaryContext
{
    /// <summary>
    /// Loaded on the first access to Value and reused afterwards, so a missing or unreadable file
    /// leaves the list empty for the life of the process.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<Entry>> Entries = new(LoadEntries);

    public static string BuildFor(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;

        var normalized = Normalize(text);
        var matches = new List<string>();
        foreach (var entry in Entries.Value)
        {
            // This stops the scan after eight entry lines, but the two fixed lines below can raise
            // the count to ten, and Take(8) trims it back.
            if (matches.Count >= 8) break;
            var sourceVariants = SplitVariants(entry.Source);
            // Joining with " / " lets the canonical and translation forms split into separate
            // variants; with Canonical empty, the translation becomes the first variant.
            var translationVariants = SplitVariants($"{entry.Canonical} / {entry.Translation}");
            var matched = sourceVariants.Any(v => Contains(normalized, v))
                       || translationVariants.Any(v => Contains(normalized, v));
            if (!matched) continue;

            var source = sourceVariants.FirstOrDefault() ?? entry.Source;
            var canonical = translationVariants.FirstOrDefault() ?? entry.Canonical;
            // Falls back to the raw field when no variant of two or more characters survived, and
            // skips the entry if that field is blank.
            if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(canonical)) continue;

            var contextSuffix = string.IsNullOrWhiteSpace(entry.Context) ? "" : $" ({entry.Context.Trim()})";
            matches.Add($"- {source} ↔ {canonical}{contextSuffix}");
        }

        AddIfPresent(matches, normalized, "tokens", "- tokens ↔ fichas/créditos de la plataforma, según el contexto");
        AddIfPresent(matches, normalized, "pvt", "- pvt ↔ privado / show privado");

        if (matches.Count == 0) return string.Empty;

        return "\nRelevant MC Translator webcam glossary:\n" +
               string.Join("\n", matches.Distinct(StringComparer.OrdinalIgnoreCase).Take(8));
    }

    private static IReadOnlyList<Entry> LoadEntries()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Data", "webcam_glossary.json");
            if (!File.Exists(path)) return Array.Empty<Entry>();
            var json = File.ReadAllText(path);
            // JSON that deserializes to null, such as the literal null, gives an empty list.
            return JsonSerializer.Deserialize<List<Entry>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                   ?? new List<Entry>();
        }
        catch
        {
            return Array.Empty<Entry>();
        }
    }

    private static IEnumerable<string> SplitVariants(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) yield break;
        foreach (var part in value.Split(" / ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var normalized = Normalize(part);
            // Single-character variants are dropped so that lone letters never trigger a match.
            if (normalized.Length >= 2)
                yield return normalized;
        }
    }

    private static string Normalize(string value)
    {
        var lower = value.ToLowerInvariant()
            .Replace('’', '\'')
            .Replace('“', '"')
            .Replace('”', '"');
        // Collapsing whitespace runs lets multi-word variants match across line breaks or double
        // spaces.
        return Regex.Replace(lower, @"\s+", " ").Trim();
    }

    private static bool Contains(string haystack, string needle)
    {
        if (needle.Length == 0) return false;
        // The lookarounds reject a match that has a letter or digit next to it, so "pvt" matches
        // in "pvt show" but not in "pvts".
        return Regex.IsMatch(haystack, $@"(?<![\p{{L}}\p{{N}}]){Regex.Escape(needle)}(?![\p{{L}}\p{{N}}])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    private static void AddIfPresent(List<string> matches, string normalized, string needle, string line)
    {
        if (Contains(normalized, needle) && !matches.Contains(line, StringComparer.OrdinalIgnoreCase))
            matches.Add(line);
    }

    private sealed class Entry
    {
        public string Source { get; set; } = "";
        public string Translation { get; set; } = "";
        public string Canonical { get; set; } = "";
        public string Context { get; set; } = "";
        public string LanguageHint { get; set; } = "";
    }
}
