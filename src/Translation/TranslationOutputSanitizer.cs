/*
 * Tidies translated text by turning music-note symbols into spaces, collapsing runs of spaces and
 * tabs, and trimming.
 */
using System.Text.RegularExpressions;

namespace RalneLix.Translation;

public static class TranslationOutputSanitizer
{
    private static readonly Regex MusicNotes = new("[♪♫♬♩]+", RegexOptions.Compiled);

    public static string Clean(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return input!;

        var text = MusicNotes.Replace(input, " ");
        text = Regex.Replace(text, @"[ \t]{2,}", " ");
        // Removes whitespace before punctuation, e.g. "hola ," becomes "hola,".
        text = Regex.Replace(text, @"\s+([,.;:!?])", "$1");

        return text.Trim();
    }
}
