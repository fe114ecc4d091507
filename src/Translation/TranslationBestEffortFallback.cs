/*
 * Gives a rough word-by-word English-to-Spanish translation. Translate handles only the en→es pair
 * and returns other input unchanged. Multiword phrases are replaced first, longest first, and then
 * the glossary's known phrases. After that the text is split into words and separators, each word
 * found in EnEs is swapped with its case kept, and the pieces are joined again with spaces before
 * punctuation removed. Words not in either table stay in English.
 */
using System.Text.RegularExpressions;

namespace RalneLix.Translation;

public static class TranslationBestEffortFallback
{
    /// <summary>
    /// The lookup is case-insensitive. "you're" and "don't" can be keys because the splitter keeps
    /// an apostrophe that sits between letters inside the word.
    /// </summary>
    private static readonly Dictionary<string, string> EnEs = new(StringComparer.OrdinalIgnoreCase)
    {
        ["i"] = "yo", ["you"] = "tú", ["your"] = "tu", ["you're"] = "estás", ["youre"] = "estás",
        ["are"] = "estás", ["am"] = "estoy", ["is"] = "es", ["the"] = "el", ["a"] = "una",
        ["an"] = "una", ["and"] = "y", ["or"] = "o", ["but"] = "pero", ["for"] = "por",
        ["to"] = "a", ["with"] = "con", ["without"] = "sin", ["in"] = "en", ["on"] = "en",
        ["under"] = "debajo", ["over"] = "sobre", ["here"] = "aquí", ["there"] = "allí", ["this"] = "esto",
        ["that"] = "eso", ["those"] = "esos", ["these"] = "estos", ["what"] = "qué", ["how"] = "cómo",
        ["where"] = "dónde", ["when"] = "cuándo", ["why"] = "por qué", ["who"] = "quién", ["yes"] = "sí",
        ["no"] = "no", ["not"] = "no", ["don't"] = "no", ["dont"] = "no", ["think"] = "creo",
        ["ready"] = "lista", ["baby"] = "bebé", ["babe"] = "cariño", ["darling"] = "cariño",
        ["love"] = "amor", ["hello"] = "hola", ["hi"] = "hola", ["thanks"] = "gracias",
        ["thank"] = "gracias", ["please"] = "por favor", ["sorry"] = "lo siento", ["woman"] = "mujer",
        ["women"] = "mujeres", ["girl"] = "chica", ["girls"] = "chicas", ["beautiful"] = "hermosa",
        ["gorgeous"] = "hermosa", ["stunning"] = "impresionante", ["absolutely"] = "absolutamente",
        ["absolute"] = "absolutamente", ["amazing"] = "increíble", ["sexy"] = "sensual",
        ["hot"] = "sexy", ["hotness"] = "sensualidad", ["cute"] = "lindos", ["little"] = "pequeños",
        ["nipples"] = "pezones", ["cock"] = "polla", ["dick"] = "polla", ["pussy"] = "coño",
        ["boobs"] = "tetas", ["tits"] = "tetas", ["titty"] = "teta", ["fuck"] = "follar",
        ["fucking"] = "follando", ["private"] = "privado", ["show"] = "show", ["recording"] = "grabación",
        ["camera"] = "cámara", ["button"] = "botón", ["click"] = "haz clic", ["tokens"] = "fichas",
        ["token"] = "ficha", ["tip"] = "propina", ["menu"] = "menú", ["sent"] = "enviado",
        ["send"] = "enviar", ["rate"] = "calificar", ["rating"] = "calificación", ["out"] = "fuera",
        ["loud"] = "alta", ["top"] = "top", ["literally"] = "literalmente", ["crazy"] = "locura",
        ["never"] = "nunca", ["see"] = "veo", ["come"] = "ven", ["closer"] = "más cerca",
        ["look"] = "mira", ["looks"] = "parece", ["want"] = "quiero", ["need"] = "necesito",
        ["really"] = "realmente", ["very"] = "muy", ["good"] = "bien", ["great"] = "genial",
        ["perfect"] = "perfecto", ["today"] = "hoy", ["tonight"] = "esta noche", ["tomorrow"] = "mañana",
        ["later"] = "más tarde", ["again"] = "otra vez", ["still"] = "todavía", ["work"] = "trabajo",
        ["working"] = "trabajando", ["minute"] = "minuto", ["minutes"] = "minutos"
    };

    private static readonly Dictionary<string, string> EnEsPhrases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["cock rate out loud"] = "calificar la polla en voz alta",
        ["cock rate"] = "calificar la polla",
        ["titty fuck"] = "follar entre las tetas",
        ["out loud"] = "en voz alta",
        ["private show"] = "show privado",
        ["token goal"] = "meta de fichas",
        ["I don't think"] = "no creo",
        ["I dont think"] = "no creo",
        ["you are"] = "estás",
        ["how much"] = "cuánto",
        ["that's crazy"] = "eso es una locura",
        ["thats crazy"] = "eso es una locura",
        ["absolutely stunning"] = "absolutamente impresionante"
    };

    public static string Translate(string input, string source, string target)
    {
        if (string.IsNullOrWhiteSpace(input))
            return input;

        if (source.Equals("en", StringComparison.OrdinalIgnoreCase) &&
            target.Equals("es", StringComparison.OrdinalIgnoreCase))
        {
            return TranslateEnglishToSpanish(input);
        }

        return input;
    }

    private static string TranslateEnglishToSpanish(string input)
    {
        var output = input;

        // Longest first, so "cock rate out loud" is replaced whole before "cock rate" or "out
        // loud" can take part of it.
        foreach (var pair in EnEsPhrases.OrderByDescending(x => x.Key.Length))
            output = ReplacePhrase(output, pair.Key, pair.Value);

        output = WebcamGlossary.Default.ApplyKnownEnglishPhrasesToSpanish(output);
        // The capturing group keeps the separators in the split result, so Concat restores the
        // original spacing. An apostrophe between letters stays in its word, so "don't" is looked
        // up whole; any other apostrophe is a separator.
        var parts = Regex.Split(output, @"(\s+|[.,!?;:()""“”]+|(?<!\p{L})['’]+|['’]+(?!\p{L}))");
        for (var i = 0; i < parts.Length; i++)
        {
            var token = parts[i];
            // Separators and empty parts are passed through unchanged.
            if (string.IsNullOrWhiteSpace(token) || Regex.IsMatch(token, @"^[.,!?;:()""“”'’]+$"))
                continue;

            var key = token.ToLowerInvariant();
            if (!EnEs.TryGetValue(key, out var replacement))
                continue;

            // Continuing the example above, the parts join back as "Hola bebé, estás hermosa!".
            parts[i] = MatchCase(token, replacement);
        }

        var rebuilt = string.Concat(parts);
        // Multiword values such as "por favor" can leave a space in front of punctuation, and this
        // removes it: "hola !" becomes "hola!".
        rebuilt = Regex.Replace(rebuilt, @"\s+([,.;:!?])", "$1");
        rebuilt = Regex.Replace(rebuilt, @"[ \t]{2,}", " ");
        return rebuilt.Trim();
    }

    private static string ReplacePhrase(string input, string phrase, string replacement)
    {
        // The letter-or-digit lookarounds stop a phrase from matching inside a longer word, so
        // "out loud" does not match within "shout louder".
        var pattern = @"(?<![\p{L}\p{N}])" + Regex.Escape(phrase) + @"(?![\p{L}\p{N}])";
        return Regex.Replace(input, pattern, replacement, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    private static string MatchCase(string original, string replacement)
    {
        if (string.IsNullOrEmpty(original))
            return replacement;

        // A word whose letters are all uppercase gives an all-uppercase result. A single "I"
        // therefore becomes "YO", and "HI" becomes "HOLA".
        if (original.All(c => !char.IsLetter(c) || char.IsUpper(c)))
            return replacement.ToUpperInvariant();

        // Only the first character is raised and the rest is kept as it is: "Why" becomes "Por
        // qué".
        if (char.IsUpper(original[0]) && replacement.Length > 0)
            return char.ToUpperInvariant(replacement[0]) + replacement[1..];

        return replacement;
    }
}
