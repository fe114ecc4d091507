using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RalneLix.Translation;

/// <summary>
/// Local override layer for approved translations. It only supplies a translation when a known
/// phrase matches.
/// </summary>
public sealed class WebcamGlossary
{
    /// <summary>
    /// Built once on first use of Default; a failed load stays empty for the life of the process.
    /// </summary>
    private static readonly System.Lazy<WebcamGlossary> _default = new(LoadDefault);
    private readonly Dictionary<string, GlossaryEntry> _entries;
    private readonly Dictionary<string, string> _englishToSpanish;
    // Multi-word phrases only, longest first so a longer phrase wins over a shorter one it contains.
    private readonly IReadOnlyList<KeyValuePair<string, string>> _englishPhrasesLongestFirst;

    public static WebcamGlossary Default => _default.Value;

    private WebcamGlossary(Dictionary<string, GlossaryEntry> entries, Dictionary<string, string> englishToSpanish)
    {
        _entries = entries;
        _englishToSpanish = englishToSpanish;
        // Single words are left out here, so the sentence overlay and post-processing never
        // rewrite lone words; only the exact-match lookup in TryTranslate uses them. Longest first
        // means "nice tokens" is replaced before "tokens" could break it apart.
        _englishPhrasesLongestFirst = englishToSpanish
            .Where(x => x.Key.Contains(' '))
            .OrderByDescending(x => x.Key.Length)
            .ToArray();
    }

    public static WebcamGlossary LoadDefault()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Data", "webcam_glossary.json");
            if (!File.Exists(path))
                return Empty();

            var json = File.ReadAllText(path, Encoding.UTF8);
            var items = JsonSerializer.Deserialize<List<GlossaryEntry>>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            }) ?? [];

            var entries = new Dictionary<string, GlossaryEntry>(StringComparer.Ordinal);
            var englishToSpanish = new Dictionary<string, string>(StringComparer.Ordinal);

            foreach (var item in items)
            {
                // Rows lacking a source or canonical text are skipped so no key maps to an empty
                // translation.
                if (string.IsNullOrWhiteSpace(item.Source) || string.IsNullOrWhiteSpace(item.Canonical))
                    continue;

                foreach (var sourceVariant in ExpandSourceVariants(item.Source))
                {
                    var key = NormalizeKey(sourceVariant);
                    // A variant made only of whitespace or punctuation normalizes to an empty key
                    // and is dropped.
                    if (key.Length == 0)
                        continue;

                    // A later row with the same normalized source replaces an earlier one here,
                    // unlike the English map where the first row wins.
                    entries[key] = item;
                }

                // For Spanish phrases, map every English variant (canonical gloss and each
                // " / " option of the translation) back to the first Spanish display form.
                if (string.Equals(item.LanguageHint, "es", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the first non-empty variant is used, so "hambriento/a" maps English
                    // back to "hambriento".
                    var spanishDisplay = ExpandSourceVariants(item.Source)
                        .Select(NormalizeDisplaySpanish)
                        .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));

                    if (!string.IsNullOrWhiteSpace(spanishDisplay))
                    {
                        foreach (var englishVariant in ExpandEnglishVariants(item))
                        {
                            var key = NormalizeKey(englishVariant);
                            if (key.Length == 0)
                                continue;

                            // Earlier JSON rows win; a later generic match must not overwrite them.
                            englishToSpanish.TryAdd(key, spanishDisplay);
                        }
                    }
                }
            }

            // Core room vocabulary must not be shadowed by a later row that happens to contain
            // the same English word.
            englishToSpanish["tokens"] = "fichas";
            englishToSpanish["token"] = "ficha";
            englishToSpanish["sexy"] = "sensual";
            englishToSpanish["squirt"] = "hacer squirt";
            englishToSpanish["squirting"] = "hacer squirt";

            return new WebcamGlossary(entries, englishToSpanish);
        }
        catch
        {
            return Empty();
        }
    }

    public bool IsKnownSpanishExpression(string input)
    {
        var key = NormalizeKey(input);
        return _entries.TryGetValue(key, out var item) &&
               string.Equals(item.LanguageHint, "es", StringComparison.OrdinalIgnoreCase);
    }

    public bool TryTranslate(string input, string source, string target, out string translation)
    {
        translation = string.Empty;

        // Only es to en and en to es are handled; every other pair returns false with an empty
        // translation.
        if (source.Equals("es", StringComparison.OrdinalIgnoreCase) &&
            target.Equals("en", StringComparison.OrdinalIgnoreCase))
        {
            return TrySpanishToEnglish(input, out translation);
        }

        if (source.Equals("en", StringComparison.OrdinalIgnoreCase) &&
            target.Equals("es", StringComparison.OrdinalIgnoreCase))
        {
            var key = NormalizeKey(input);
            if (_englishToSpanish.TryGetValue(key, out var spanish))
            {
                // A trailing "?" or "!" from the input is re-added if the glossary text lacks it.
                translation = PreserveSentencePunctuation(input, spanish);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Overlays known approved Spanish phrases onto a full English sentence before sending it to the
    /// English → Spanish backend. It intentionally preserves surrounding English words.
    /// </summary>
    public string ApplyKnownEnglishPhrasesToSpanish(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return input;

        var output = input;
        foreach (var pair in _englishPhrasesLongestFirst)
        {
            // The lookarounds make this a whole-phrase match: "hot dog" must not fire inside
            // "hotdogs", and digits count as word characters so "2 tokens" and "tokens2" behave
            // differently.
            var pattern = @"(?<![\p{L}\p{N}])" + Regex.Escape(pair.Key) + @"(?![\p{L}\p{N}])";
            output = Regex.Replace(
                output,
                pattern,
                pair.Value,
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        return output;
    }

    /// <summary>
    /// Repairs common backend mistakes after translating English into Spanish. Known English phrases
    /// found in the source that survived untranslated are replaced by their approved Spanish meaning.
    /// </summary>
    public string PostprocessEnglishToSpanish(string sourceText, string translatedText)
    {
        if (string.IsNullOrWhiteSpace(sourceText) || string.IsNullOrWhiteSpace(translatedText))
            return translatedText;

        var output = translatedText;
        // The source is normalized so key comparisons match how glossary keys were built, while
        // the translated output is searched with case-insensitive matching instead.
        var sourceKey = NormalizeKey(sourceText);

        foreach (var pair in _englishPhrasesLongestFirst)
        {
            // A phrase is replaced in the output only if it was present in the English source, so
            // a Spanish output word that happens to look like a key is left alone.
            if (!ContainsWholePhrase(sourceKey, pair.Key))
                continue;

            output = ReplaceWholePhrase(output, pair.Key, pair.Value);
        }

        // Keep site-control vocabulary sacred. Without this, "tokens" can surface as "chips".
        foreach (var singleWord in new[] { "tokens", "token" })
        {
            if (!_englishToSpanish.TryGetValue(singleWord, out var spanish))
                continue;

            if (ContainsWholePhrase(sourceKey, singleWord))
                output = ReplaceWholePhrase(output, singleWord, spanish);
        }

        return output;
    }

    /// <summary>
    /// Converts low-risk Spanish in-room phrases to app English without letting them pass through a
    /// weak or nonsense-producing backend. Only normalized glossary hits, and a small, explicit
    /// set of greeting interjections followed by a glossary hit, are repaired.
    /// </summary>
    private bool TrySpanishToEnglish(string input, out string translation)
    {
        translation = string.Empty;

        var key = NormalizeKey(input);
        if (_entries.TryGetValue(key, out var item) &&
            string.Equals(item.LanguageHint, "es", StringComparison.OrdinalIgnoreCase))
        {
            translation = PreserveSentencePunctuation(input, item.Canonical);
            return true;
        }

        // Keep the prefix small and targeted: these are the without-a-pause greetings members use
        // in the room, e.g. "Uf que sexy" and "mmm que sexy". Do not broadly strip punctuation.
        var match = Regex.Match(
            input,
            @"^\s*(?<prefix>(?:u+f+|m+|a+h+|o+h+|wow+)[\s,!.…-]*)(?<rest>.+?)\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        if (match.Success)
        {
            var restKey = NormalizeKey(match.Groups["rest"].Value);
            if (_entries.TryGetValue(restKey, out var tail) &&
                string.Equals(tail.LanguageHint, "es", StringComparison.OrdinalIgnoreCase))
            {
                // Trailing spaces are dropped so the comma check below sees the real last
                // character, e.g. "Uf " becomes "Uf" and then "Uf,".
                var prefix = match.Groups["prefix"].Value.TrimEnd();

                // Preserve a natural greeting-comma if the prefix did not include punctuation.
                if (!prefix.EndsWith(",") &&
                    !prefix.EndsWith(".") &&
                    !prefix.EndsWith("!") &&
                    !prefix.EndsWith("…"))
                {
                    prefix += ",";
                }

                // The glossary hit for the rest keeps its own canonical text; the sentence
                // punctuation of the input is not carried over on this path.
                translation = prefix + " " + tail.Canonical;
                return true;
            }
        }

        return false;
    }

    private static WebcamGlossary Empty() =>
        new(new Dictionary<string, GlossaryEntry>(StringComparer.Ordinal),
            new Dictionary<string, string>(StringComparer.Ordinal));

    public sealed record GlossaryEntry(
        string Source,
        string Translation,
        string Canonical,
        string Context,
        string LanguageHint);

    private static IEnumerable<string> ExpandSourceVariants(string source)
    {
        // Explicit alternates separated by " / ", and gendered endings such as
        // "hambriento/a" meaning both "hambriento" and "hambrienta".
        if (source.Contains(" / "))
        {
            // Once " / " is present, gender endings inside each part are not expanded further.
            foreach (var part in source.Split(" / ", StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                yield return part;
            yield break;
        }

        if (source.EndsWith("o/a", StringComparison.OrdinalIgnoreCase))
        {
            // "hambriento/a" gives stem "hambrient", then "hambriento" and "hambrienta".
            var stem = source[..^3];
            yield return stem + "o";
            yield return stem + "a";
            yield break;
        }

        if (source.EndsWith("/a", StringComparison.OrdinalIgnoreCase))
        {
            // A word not ending in "o", such as "trabajador/a", gives "trabajador" and
            // "trabajadora".
            var stem = source[..^2];
            yield return stem;
            yield return stem + "a";
            yield break;
        }

        yield return source;
    }

    private static IEnumerable<string> ExpandEnglishVariants(GlossaryEntry item)
    {
        if (!string.IsNullOrWhiteSpace(item.Canonical))
            yield return item.Canonical;

        if (!string.IsNullOrWhiteSpace(item.Translation))
        {
            foreach (var part in item.Translation.Split(" / ", StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                yield return part;
        }
    }

    public static string NormalizeKey(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return string.Empty;

        // Compose accents and turn non-breaking and figure spaces into plain spaces.
        var normalized = input
            .Normalize(NormalizationForm.FormC)
            .Replace('\u00A0', ' ')
            .Replace('\u202F', ' ')
            .Replace('\u2007', ' ');

        // Outer punctuation is trimmed only at the ends, so "¿Qué tal?" and "que tal" share no key
        // unless accents also match; accents are composed, not removed.
        return Regex.Replace(normalized, @"\s+", " ")
            .Trim()
            .Trim(' ', '\t', '\r', '\n', '.', ',', ';', ':', '!', '?', '¿', '¡', '"', '\'', '’', '…')
            .ToLowerInvariant();
    }

    private static string NormalizeDisplaySpanish(string input)
    {
        var output = input.Trim();
        // Only a bare "/a" is cut; "o/a" forms were already split into full words before reaching
        // here.
        if (output.EndsWith("/a", StringComparison.OrdinalIgnoreCase))
            output = output[..^2];
        return output;
    }

    private static bool ContainsWholePhrase(string normalizedInput, string normalizedPhrase)
    {
        var pattern = @"(?<![\p{L}\p{N}])" + Regex.Escape(normalizedPhrase) + @"(?![\p{L}\p{N}])";
        return Regex.IsMatch(normalizedInput, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    private static string ReplaceWholePhrase(string input, string phrase, string replacement)
    {
        var pattern = @"(?<![\p{L}\p{N}])" + Regex.Escape(phrase) + @"(?![\p{L}\p{N}])";
        return Regex.Replace(input, pattern, replacement, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    private static string PreserveSentencePunctuation(string original, string translated)
    {
        var trimmed = original.Trim();
        // Only the final character is checked, so "hola?!" keeps "!" but not "?".
        if (trimmed.EndsWith("?") && !translated.EndsWith("?"))
            return translated + "?";
        if (trimmed.EndsWith("!") && !translated.EndsWith("!"))
            return translated + "!";
        return translated;
    }
}
