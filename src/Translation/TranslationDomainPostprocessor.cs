/*
 * Corrects specific Spanish-to-English word choices after translation. A correction runs only when
 * the Spanish source holds the trigger word, and then rewrites matching whole words in the output;
 * other language pairs pass through unchanged.
 */
using System.Text.RegularExpressions;

namespace RalneLix.Translation;

public static class TranslationDomainPostprocessor
{
    public static string Apply(string sourceText, string translatedText, string sourceLanguage, string targetLanguage)
    {
        if (string.IsNullOrWhiteSpace(translatedText)) return translatedText;

        var output = translatedText;

        // Español -> inglés: frotar se traduce como rubbing, no scratching.
        if (sourceLanguage.Equals("es", StringComparison.OrdinalIgnoreCase) &&
            targetLanguage.Equals("en", StringComparison.OrdinalIgnoreCase))
        {
            // Whole-word and case-insensitive; replacements are always lowercase, so "Scratch"
            // becomes "rub".
            if (Regex.IsMatch(sourceText, @"\bfrotar\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                output = Regex.Replace(output, @"\bscratching\b", "rubbing", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                output = Regex.Replace(output, @"\bscratch\b", "rub", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }

            // Matches "sábado" with or without the accent, then rewrites "Sabed" as "Saturday".
            if (Regex.IsMatch(sourceText, @"\bs[aá]bado\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                output = Regex.Replace(output, @"\bSabed\b", "Saturday", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }
        }

        return output;
    }
}
