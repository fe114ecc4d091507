/*
 * Trims text before translation and rewrites all-caps sentences in sentence case, so "HELLO THERE"
 * becomes "Hello there".
 */
namespace RalneLix.Translation;

public static class TranslationInputPreprocessor
{
    public static string Prepare(string? input, string sourceLanguage)
    {
        // Blank input is returned as given, without trimming.
        if (string.IsNullOrWhiteSpace(input)) return input!;

        var text = input.Trim();

        if (LooksLikeAllCapsSentence(text))
        {
            text = text.ToLowerInvariant();

            if (text.Length > 0)
            {
                text = char.ToUpperInvariant(text[0]) + text[1..];
            }
        }

        return text;
    }

    private static bool LooksLikeAllCapsSentence(string text)
    {
        var letters = text.Where(char.IsLetter).ToArray();
        if (letters.Length < 3) return false;

        var uppercase = letters.Count(char.IsUpper);
        // For 10 letters, 9 must be uppercase; for 3 letters, all 3 must be; fewer than 3 letters
        // never counts.
        return uppercase >= Math.Ceiling(letters.Length * 0.90);
    }
}
