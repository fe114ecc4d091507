using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace RalneLix.Translation;

/// <summary>
/// Defends the application from two mutually exclusive ASR/translation failures:
/// noise hallucinations ("Thank you", "Don't worry be happy") and real spoken
/// content returned verbatim by the translator.
/// </summary>
public static class TranslationQualityGuard
{
    /// <summary>
    /// Matches a run of 20 identical characters.
    /// </summary>
    private static readonly Regex LongRepeatedCharacter =
        new(@"(.)\1{19,}", RegexOptions.Compiled | RegexOptions.Singleline);

    private static readonly Regex MusicArtifact =
        new(@"[♪♫♬♩]", RegexOptions.Compiled);

    /// <summary>
    /// Tolerates a missing or doubled apostrophe and stretched letters, e.g. "Dont woooorry be
    /// happy".
    /// </summary>
    private static readonly Regex KnownSongHallucination = new(
        @"\bdon'?t'?s?\s+w+o+r+y+\s+be\s+happy\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex AnyLetter = new(@"\p{L}", RegexOptions.Compiled);

    public static bool HasLinguisticContent(string? input)
        => !string.IsNullOrWhiteSpace(input) && AnyLetter.IsMatch(input!);

    /// <summary>
    /// Input without any letters is interaction state, not dialogue.
    /// </summary>
    public static bool IsNeutralInvariant(string? input)
        => string.IsNullOrWhiteSpace(input) || !HasLinguisticContent(input);

    /// <summary>
    /// Output-only detector for hostile ASR/semantic failures.
    /// </summary>
    public static bool IsPathological(string? output)
    {
        if (string.IsNullOrWhiteSpace(output))
            return true;

        string trimmed = output.Trim();
        // Music and song checks run before the length gate so that short outputs such as "♪" are
        // still rejected.
        if (MusicArtifact.IsMatch(trimmed))
            return true;

        if (KnownSongHallucination.IsMatch(trimmed))
            return true;

        // Below 20 characters, only the checks above apply.
        if (trimmed.Length < 20)
            return false;

        if (LongRepeatedCharacter.IsMatch(trimmed))
            return true;

        // This counts every non-whitespace character, punctuation and digits included, not only
        // letters.
        char[] nonWhitespace = trimmed.Where(ch => !char.IsWhiteSpace(ch)).ToArray();
        if (nonWhitespace.Length < 20)
            return false;

        // Counting ignores case. With 25 characters, a count of 18 or more (25 × 0.72) marks the
        // output pathological.
        int maxFrequency = nonWhitespace
            .GroupBy(char.ToLowerInvariant)
            .Max(group => group.Count());

        // A single character dominating a long caption is not dialogue.
        return maxFrequency >= nonWhitespace.Length * 0.72;
    }

    public static bool IsEffectivelyUntranslated(
        string? input,
        string? output,
        string sourceLanguage,
        string targetLanguage)
    {
        // Missing input or output counts as untranslated.
        if (string.IsNullOrWhiteSpace(input) || string.IsNullOrWhiteSpace(output))
            return true;

        // Verbatim output is valid when our request source language matches the
        // chosen target language, e.g. User sends English and recipient reads English.
        if (sourceLanguage.Equals(targetLanguage, StringComparison.OrdinalIgnoreCase))
            return false;

        string normalizedInput = NormalizeForComparison(input);
        string normalizedOutput = NormalizeForComparison(output);

        // The comparison ignores case and everything but letters and digits, so "Hola!" and "hola"
        // match. Input with neither normalizes to empty and is never reported.
        return normalizedInput.Length > 0
            && string.Equals(normalizedInput, normalizedOutput, StringComparison.Ordinal);
    }

    /// <summary>
    /// A safe last attempt for verbatim output: replaces unusual symbols with spaces,
    /// collapses whitespace and runs the payload through the regular input preprocessing.
    /// </summary>
    public static string PrepareRetryInput(string input)
    {
        // Blank input is returned unchanged, without preprocessing.
        if (string.IsNullOrWhiteSpace(input))
            return input;

        // Any character outside the allowed set becomes a space. For example, "hola → amigo"
        // becomes "hola amigo" after collapsing.
        string misleadingArrowRemoved = new(input
            .Select(ch => char.IsLetterOrDigit(ch) ||
                          char.IsWhiteSpace(ch) ||
                          ch is ',' or '.' or '?' or '!' or '\'' or '’' or '"' or '-' or '/' or ':' or ';' or '(' or ')'
                ? ch
                : ' ')
            .ToArray());

        misleadingArrowRemoved = Regex.Replace(
            misleadingArrowRemoved,
            @"\s+",
            " ").Trim();

        return TranslationInputPreprocessor.Prepare(misleadingArrowRemoved, string.Empty);
    }

    private static string NormalizeForComparison(string input)
    {
        string value = input.Normalize(System.Text.NormalizationForm.FormC)
            .Replace('\u00A0', ' ')
            .Replace('\u202F', ' ')
            .Replace('\u2007', ' ')
            .ToLowerInvariant();

        value = Regex.Replace(value, @"[^\p{L}\p{N}]+", " ");
        value = Regex.Replace(value, @"\s+", " ").Trim();
        return value;
    }
}
