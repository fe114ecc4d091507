/*
 * Returns fixed translations for a small set of exact phrases, for Spanish to English and English
 * to Spanish only. TryTranslate normalizes the input, picks a table from the language pair, and
 * succeeds only on an exact key match. Any other pair or unknown phrase returns false.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace RalneLix.Translation;

/// <summary>
/// Exact, high-confidence corrections for known phrases.
/// Keep destructive broad-word replacements out of this table; use exact known phrases only.
/// </summary>
public static class TranslationOverrides
{
    /// <summary>
    /// Keys must already be in the form Normalize produces: lowercase, single spaces, none of the
    /// stripped punctuation. Accented and unaccented spellings are separate keys because
    /// normalization keeps diacritics.
    /// </summary>
    private static readonly Dictionary<string, string> EsEn = new(StringComparer.Ordinal)
    {
        ["frotar"] = "rub",
        ["sabado"] = "Saturday",
        ["sábado"] = "Saturday",
        ["tranquilo mi amor siempre estare aqui"] = "Don't worry, my love. I'll always be here.",
        ["tranquilo mi amor siempre estaré aquí"] = "Don't worry, my love. I'll always be here.",
        ["tranquilo mi amor siempre estare aqui que tengas un buen dia en tu trabajo te mando muchos besos"] =
            "Don't worry, my love. I'll always be here. Have a good day at work. I'm sending you lots of kisses.",
        ["tranquilo mi amor siempre estaré aquí que tengas un buen día en tu trabajo te mando muchos besos"] =
            "Don't worry, my love. I'll always be here. Have a good day at work. I'm sending you lots of kisses."
    };

    /// <summary>
    /// Apostrophes survive Normalize, so spellings with and without them, such as that's and thats,
    /// each need their own key.
    /// </summary>
    private static readonly Dictionary<string, string> EnEs = new(StringComparer.Ordinal)
    {
        ["literally"] = "Literalmente.",
        ["that's crazy"] = "Eso es una locura.",
        ["thats crazy"] = "Eso es una locura.",
        ["a woman"] = "Una mujer.",
        ["tool and hotness"] = "Herramienta y sensualidad.",
        ["i don't think so sorry"] = "No lo creo, lo siento. :)",
        ["i dont think so sorry"] = "No lo creo, lo siento. :)",
        ["never see them darling xx"] = "Nunca los veo, cariño.",
        ["those cute little nipples"] = "Esos lindos pezoncitos.",
        ["change private recording"] = "Cambiar grabación privada.",
        ["change pvt recorrding"] = "Cambiar grabación privada.",
        ["i see some jerk posting some porn gif's"] = "Veo a algún idiota publicando algunos GIF pornográficos.",
        ["i see some jerk posting some porn gifs"] = "Veo a algún idiota publicando algunos GIF pornográficos.",
        ["click on button under camera"] = "Haz clic en el botón debajo de la cámara.",
        ["do everything private"] = "Haz todo en privado.",
        ["do everything pvt"] = "Haz todo en privado.",
        ["she sit next to you see if nice face and body haha"] = "Se sienta a tu lado, a ver si tiene una cara y un cuerpo bonitos, jiji.",
        ["she sits next to you see if she has a nice face and body haha"] = "Se sienta a tu lado, a ver si tiene una cara y un cuerpo bonitos, jiji."
    };

    public static bool TryTranslate(
        string input,
        string source,
        string target,
        out string translation)
    {
        // Set first so the out value is empty on every false return.
        translation = string.Empty;
        string normalized = Normalize(input);

        // Language codes are compared case-insensitively; any pair other than es to en or en to es
        // leaves the table null.
        Dictionary<string, string>? table = null;
        if (source.Equals("es", StringComparison.OrdinalIgnoreCase) &&
            target.Equals("en", StringComparison.OrdinalIgnoreCase))
            table = EsEn;
        else if (source.Equals("en", StringComparison.OrdinalIgnoreCase) &&
                 target.Equals("es", StringComparison.OrdinalIgnoreCase))
            table = EnEs;

        // Lookup is ordinal, so the normalized input must equal a key character for character.
        if (table == null || !table.TryGetValue(normalized, out string? found))
            return false;

        translation = found;
        return true;
    }

    private static string Normalize(string input)
    {
        // FormC composes accents so a decomposed á matches the precomposed key; the three special
        // spaces become ordinary spaces before lowercasing.
        string value = input.Normalize(System.Text.NormalizationForm.FormC)
            .Replace('\u00A0', ' ')
            .Replace('\u202F', ' ')
            .Replace('\u2007', ' ')
            .ToLowerInvariant();
        // Listed punctuation, including the inverted Spanish marks, becomes spaces rather than
        // vanishing, so words it separated stay apart: ¿Sábado? becomes " sábado ".
        value = Regex.Replace(value, @"[¿¡?!.,;:""()\[\]{}]+", " ");
        // Collapsing and trimming then yields sábado, which maps to Saturday.
        value = Regex.Replace(value, @"\s+", " ").Trim();
        return value;
    }
}
