/*
 * Repairs text in which UTF-8 bytes were read as Windows-1252. Fix first replaces known garbled
 * sequences from ExplicitMap, flattens control and zero-width characters, and strips stray "Â". It
 * then makes up to two passes that re-encode the text as cp1252 and decode it as UTF-8, and keeps
 * a pass only if it lowers Score. Markers drives both the decision to try a pass (LooksCorrupt)
 * and the comparison (Score).
 */
using System.Text;
using System.Text.RegularExpressions;

namespace RalneLix.Translation;

public static class MojibakeRepair
{
    /// <summary>
    /// Any one of these substrings triggers a repair pass, and each occurrence adds 1 to Score.
    /// </summary>
    private static readonly string[] Markers =
    {
        "Ã", "Â", "â€", "â€™", "â€œ", "â€\u009D", "â€¢", "ðŸ", "ï¿½", "â €", "Â "
    };

    /// <summary>
    /// Ordinal replacements for known garbled punctuation. The keys with spaces between their
    /// pieces cover the same sequences after spaces have been inserted into them.
    /// </summary>
    private static readonly Dictionary<string, string> ExplicitMap = new(StringComparer.Ordinal)
    {
        ["â€¢"] = "•",
        ["â € ¢"] = "•",
        ["â€˜"] = "‘",
        ["â€™"] = "’",
        ["â € ™"] = "’",
        ["â€œ"] = "“",
        ["â€\u009D"] = "”",
        ["â € œ"] = "“",
        ["â € \u009D"] = "”",
        ["â€¦"] = "…",
        ["â€“"] = "–",
        ["â€”"] = "—",
        ["Â©"] = "©",
        ["Â®"] = "®",
        ["Â°"] = "°",
        ["Â·"] = "·",
        ["Â "] = " "
    };

    public static string Fix(string input)
    {
        // Null, empty or whitespace input is returned as given, so null stays null.
        if (string.IsNullOrWhiteSpace(input)) return input;
        var fixedText = input;
        // Mapped once on the raw input as well, because NormalizeBasics drops the U+009D that some
        // keys end in.
        foreach (var pair in ExplicitMap) fixedText = fixedText.Replace(pair.Key, pair.Value, StringComparison.Ordinal);
        fixedText = NormalizeBasics(fixedText);

        foreach (var pair in ExplicitMap) fixedText = fixedText.Replace(pair.Key, pair.Value, StringComparison.Ordinal);
        fixedText = CollapseStrayLatin1Markers(fixedText);

        // Two passes undo text that was mis-decoded twice. The loop stops early once no marker is
        // left, when re-encoding fails, or when a pass does not lower the score.
        for (var pass = 0; pass < 2; pass++)
        {
            if (!LooksCorrupt(fixedText)) break;
            var repaired = TryCp1252ToUtf8(fixedText);
            if (repaired is null) break;
            // An equal score counts as no improvement, so the current text is kept.
            if (Score(repaired) < Score(fixedText)) fixedText = repaired;
            else break;
        }

        foreach (var pair in ExplicitMap) fixedText = fixedText.Replace(pair.Key, pair.Value, StringComparison.Ordinal);
        fixedText = CollapseStrayLatin1Markers(fixedText);
        return NormalizeBasics(fixedText);
    }

    private static string NormalizeBasics(string input)
    {
        var builder = new StringBuilder(input.Length);
        foreach (var ch in input)
        {
            // Line breaks and tabs become spaces, so the result is always a single line.
            if (ch is '\r' or '\n' or '\t') builder.Append(' ');
            else if (char.IsControl(ch) || ch is '\u200B' or '\u200C' or '\u200D' or '\uFEFF') continue;
            else builder.Append(ch == '\u00A0' ? ' ' : ch);
        }
        // A lone surrogate is dropped too, because Normalize throws on it.
        var text = Regex.Replace(builder.ToString(), @"[\uD800-\uDBFF](?![\uDC00-\uDFFF])|(?<![\uD800-\uDBFF])[\uDC00-\uDFFF]", string.Empty);
        return Regex.Replace(text.Normalize(System.Text.NormalizationForm.FormC), @"[ \t]{2,}", " ");
    }

    private static string CollapseStrayLatin1Markers(string input)
    {
        // Drops "Â" runs that come before whitespace or punctuation, then (next line) any run of
        // two or more anywhere.
        var text = Regex.Replace(input, @"Â+(?=\s|[•©®°·:;,.!?()\[\]{}#])", string.Empty);
        text = Regex.Replace(text, @"Â{2,}", string.Empty);
        return text;
    }

    private static string? TryCp1252ToUtf8(string input)
    {
        try
        {
            // .NET Core includes only a few encodings by default, and code page 1252 needs this
            // provider.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // The exception fallback makes any character that cp1252 cannot encode throw, so such
            // text gives null instead of lossy bytes. Invalid UTF-8 in the decode step becomes
            // U+FFFD, which Score penalizes heavily.
            var bytes = Encoding.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback).GetBytes(input);
            return Encoding.UTF8.GetString(bytes).Normalize(System.Text.NormalizationForm.FormC);
        }
        catch
        {
            return null;
        }
    }

    private static bool LooksCorrupt(string text) => Markers.Any(marker => text.Contains(marker, StringComparison.Ordinal));

    private static int Score(string text)
    {
        var score = 0;
        foreach (var marker in Markers) score += Count(text, marker);
        // Each replacement character weighs 8, and each Â or Ã weighs 2 on top of the marker
        // counts.
        score += text.Count(ch => ch == '\uFFFD') * 8;
        score += text.Count(ch => ch == '\u00C2') * 2;
        score += text.Count(ch => ch == '\u00C3') * 2;
        return score;
    }

    /// <summary>
    /// Counts non-overlapping occurrences. Overlapping markers add up, so "â€™" counts once for
    /// "â€™" and once for "â€".
    /// </summary>
    private static int Count(string text, string marker)
    {
        var count = 0;
        var start = 0;
        while (true)
        {
            var index = text.IndexOf(marker, start, StringComparison.Ordinal);
            if (index < 0) return count;
            count++;
            start = index + marker.Length;
        }
    }
}
