/*
 * Splits a message into typed segments, so that only plain Text pieces need translating while
 * usernames, slash commands, hashtags and emoji-like symbols can be kept as they are. Split first
 * peels off a leading username. SplitBody then cuts symbols out as ProtectedSymbol pieces and
 * scans the remaining text runs for tokens. MergeProtected joins neighbouring symbol pieces.
 * Joining every segment Value in order restores the input.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace RalneLix.Translation;

public sealed record TranslationResult(
    string OriginalText,
    string TranslatedText,
    string SourceLanguage,
    string TargetLanguage,
    string? DetectedSourceLanguage = null);

public sealed record TranslationSegment(TranslationSegmentKind Kind, string Value);

public static class TranslationSegmenter
{
    /// <summary>
    /// Slash commands match only at the start or after whitespace, so a/b stays text. The bare #
    /// alternative comes last, so #tag is taken whole and a lone # still becomes a Hashtag segment.
    /// </summary>
    private static readonly Regex TokenRegex = new(
        """(?<!\S)/[A-Za-z][A-Za-z0-9_-]*|@[A-Za-z0-9_.-]+|#[\p{L}\p{N}_-]+|#""",
        RegexOptions.Compiled);

    /// <summary>
    /// Anchored at both ends, so it matches only when the first word has 2 to 32 allowed characters
    /// and is followed by whitespace; a line break inside the rest prevents a match.
    /// </summary>
    private static readonly Regex LeadingUserRegex = new(
        """^(?<user>[A-Za-z0-9_.-]{2,32})(?<space>\s+)(?<rest>.+)\z""",
        RegexOptions.Compiled);

    public static IReadOnlyList<TranslationSegment> Split(string? input)
    {
        if (string.IsNullOrEmpty(input)) return Array.Empty<TranslationSegment>();

        var output = new List<TranslationSegment>();
        var body = input;
        var leadingMatch = LeadingUserRegex.Match(body);
        if (leadingMatch.Success)
        {
            var user = leadingMatch.Groups["user"].Value;
            var rest = leadingMatch.Groups["rest"].Value;
            // For example, "Hi @bob" yields Username "Hi " because the rest starts with @, "user_1
            // hello" yields "user_1 " through the digit, and "Hello world" is left whole.
            if (rest.StartsWith("@", StringComparison.Ordinal) || LooksLikeUsername(user))
            {
                // The whitespace stays in the segment so that joining the values gives back the
                // input.
                output.Add(new TranslationSegment(TranslationSegmentKind.Username, user + leadingMatch.Groups["space"].Value));
                body = rest;
            }
        }

        SplitBody(body, output);
        return MergeProtected(output);
    }

    private static bool LooksLikeUsername(string value)
        => value.Any(char.IsDigit) || value.Contains('_') || value.Contains('.') || value.Contains('-');

    private static void SplitBody(string input, List<TranslationSegment> output)
    {
        var raw = new List<TranslationSegment>();
        var text = new StringBuilder();

        void FlushText()
        {
            if (text.Length == 0) return;
            raw.Add(new TranslationSegment(TranslationSegmentKind.Text, text.ToString()));
            text.Clear();
        }

        for (var i = 0; i < input.Length;)
        {
            // A lone surrogate is no scalar value: it is kept as it is and protected like a symbol.
            var isRune = Rune.TryGetRuneAt(input, i, out var rune);
            var value = isRune ? rune.ToString() : input[i].ToString();
            if (!isRune || IsProtectedRune(rune))
            {
                FlushText();
                raw.Add(new TranslationSegment(TranslationSegmentKind.ProtectedSymbol, value));
            }
            else
            {
                text.Append(value);
            }

            i += isRune ? rune.Utf16SequenceLength : 1;
        }

        FlushText();

        foreach (var segment in raw)
        {
            // Only text runs are scanned, so a token never spans a protected symbol.
            if (segment.Kind != TranslationSegmentKind.Text)
            {
                output.Add(segment);
                continue;
            }

            var offset = 0;
            foreach (Match match in TokenRegex.Matches(segment.Value))
            {
                // Text before each match is emitted first, which keeps order and content intact.
                if (match.Index > offset)
                    output.Add(new TranslationSegment(TranslationSegmentKind.Text, segment.Value[offset..match.Index]));

                var tokenKind = match.Value.StartsWith("/", StringComparison.Ordinal)
                    ? TranslationSegmentKind.SlashCommand
                    : match.Value.StartsWith("@", StringComparison.Ordinal)
                        ? TranslationSegmentKind.Username
                        : TranslationSegmentKind.Hashtag;

                output.Add(new TranslationSegment(tokenKind, match.Value));
                offset = match.Index + match.Length;
            }

            if (offset < segment.Value.Length)
                output.Add(new TranslationSegment(TranslationSegmentKind.Text, segment.Value[offset..]));
        }
    }

    private static IReadOnlyList<TranslationSegment> MergeProtected(List<TranslationSegment> segments)
    {
        // Nothing can merge with fewer than two segments.
        if (segments.Count < 2) return segments;
        var merged = new List<TranslationSegment>();
        foreach (var segment in segments)
        {
            if (merged.Count > 0 && segment.Kind == TranslationSegmentKind.ProtectedSymbol &&
                merged[^1].Kind == TranslationSegmentKind.ProtectedSymbol)
            {
                // Records are immutable, so the last entry is replaced with a copy; a man emoji,
                // U+200D and a woman emoji end up as one segment.
                merged[^1] = merged[^1] with { Value = merged[^1].Value + segment.Value };
            }
            else merged.Add(segment);
        }

        return merged;
    }

    private static bool IsProtectedRune(Rune rune)
    {
        var value = rune.Value;
        var category = Rune.GetUnicodeCategory(rune);
        // Includes the variation selector U+FE0F and the zero width joiner U+200D, so after
        // merging they join the neighbouring emoji's segment.
        return (value >= 0x1F000 && value <= 0x1FAFF) ||
               (value >= 0x2600 && value <= 0x27BF) ||
               (value >= 0x2300 && value <= 0x23FF) ||
               value == 0xFE0F || value == 0x200D ||
               category is UnicodeCategory.Surrogate or UnicodeCategory.PrivateUse;
    }
}
