/*
 * Turns the router's verdict into a selection intent. It also decides whether a Spanish
 * auto-translation came back close to the original, which means the original was already Spanish.
 * Both strings are lowercased and stripped of accents and punctuation. They count as close if they
 * are equal, if their character edit distance is at most 28% of the longer length, or if at least
 * 60% of their words of two or more characters are shared.
 */
using System.Text.RegularExpressions;

namespace RalneLix.Translation;

public static class SelectionIntentResolver
{
    public static SelectionIntent Resolve(string text)
        => LanguageRouter.Route(text).Kind switch
        {
            LanguageRouteKind.SpanishToTarget => SelectionIntent.SpanishOutgoing,
            LanguageRouteKind.ForeignToSpanish => SelectionIntent.ForeignIncoming,
            _ => SelectionIntent.Ambiguous
        };

    public static bool LooksLikeSpanishAfterAutoTranslation(string original, string spanishResult)
    {
        var a = Normalize(original);
        var b = Normalize(spanishResult);
        // Text that is only punctuation or marks normalizes to empty and never counts as Spanish.
        if (a.Length == 0 || b.Length == 0)
            return false;

        if (string.Equals(a, b, StringComparison.Ordinal))
            return true;

        // For example, "hola amor" against "hola mi amor" needs 3 insertions over 12 characters,
        // and 0.25 passes.
        if (NormalizedEditDistance(a, b) <= 0.28)
            return true;

        var aw = Words(a);
        var bw = Words(b);
        if (aw.Count == 0 || bw.Count == 0)
            return false;

        var common = aw.Intersect(bw).Count();
        // Dividing by the larger word set means extra words on either side lower the overlap.
        var overlap = common / (double)Math.Max(aw.Count, bw.Count);
        return overlap >= 0.60;
    }

    private static string Normalize(string value)
    {
        // FormD splits each accented letter into its base letter and a combining mark, and the
        // marks are dropped below, so "estás" compares equal to "estas". Null is treated as empty.
        var normalized = (value ?? string.Empty).Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(normalized.Length);
        foreach (var ch in normalized)
        {
            var category = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch);
            if (category == System.Globalization.UnicodeCategory.NonSpacingMark)
                continue;

            if (char.IsLetterOrDigit(ch) || char.IsWhiteSpace(ch))
                sb.Append(char.ToLowerInvariant(ch));
            else
                sb.Append(' ');
        }

        return Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
    }

    private static HashSet<string> Words(string value)
        => Regex.Matches(value, @"[\p{L}\p{N}]+")
            .Select(m => m.Value)
            .Where(x => x.Length > 1)
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Levenshtein distance using two rolling rows that swap after each row of a, divided by the
    /// longer length, so the result is in 0..1.
    /// </summary>
    private static double NormalizedEditDistance(string a, string b)
    {
        if (a == b) return 0;
        var previousRow = new int[b.Length + 1];
        var currentRow = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++) previousRow[j] = j;

        for (var i = 1; i <= a.Length; i++)
        {
            currentRow[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                currentRow[j] = Math.Min(Math.Min(currentRow[j - 1] + 1, previousRow[j] + 1), previousRow[j - 1] + cost);
            }
            var tmp = previousRow; previousRow = currentRow; currentRow = tmp;
        }

        return previousRow[b.Length] / (double)Math.Max(a.Length, b.Length);
    }
}
