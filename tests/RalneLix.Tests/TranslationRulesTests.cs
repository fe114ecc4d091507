using RalneLix.Translation;

namespace RalneLix.Tests;

public class TranslationRulesTests
{
    /// <summary>
    /// Columns are kind, language, Spanish score and foreign score. At 4 to 1 the text routes to
    /// Spanish, but at 4 to 3 it is Ambiguous. Texts with no foreign score, including 0 to 0, are
    /// Ambiguous with es.
    /// </summary>
    [Theory]
    [InlineData("hola the", LanguageRouteKind.SpanishToTarget, "es", 4, 1)]
    [InlineData("hola you are the", LanguageRouteKind.Ambiguous, "es", 4, 3)]
    [InlineData("hallo hello", LanguageRouteKind.ForeignToSpanish, "de", 0, 4)]
    [InlineData("¿don't?", LanguageRouteKind.ForeignToSpanish, "en", 0, 20)]
    [InlineData("graciass", LanguageRouteKind.Ambiguous, "es", 2, 0)]
    [InlineData("123 !!", LanguageRouteKind.Ambiguous, "es", 0, 0)]
    public void Router_scores_and_tie_breaks(string text, LanguageRouteKind kind, string language, int spanish, int foreign)
    {
        var route = LanguageRouter.Route(text);

        Assert.Equal((kind, language, spanish, foreign), (route.Kind, route.SourceLanguage, route.SpanishScore, route.ForeignScore));
    }

    /// <summary>
    /// When auto-translation barely changes the text, only adding accents, a comma or dropping a
    /// word, the text counts as already Spanish.
    /// </summary>
    [Theory]
    [InlineData("hola como estas", "hola, cómo estás", true)]
    [InlineData("me gusta mucho esta cancion bonita", "me gusta mucho esta canción", true)]
    [InlineData("good morning baby", "buenos días bebé", false)]
    public void Auto_output_close_to_its_input_means_spanish(string original, string result, bool spanish) =>
        Assert.Equal(spanish, SelectionIntentResolver.LooksLikeSpanishAfterAutoTranslation(original, result));

    /// <summary>
    /// The last case checks that correct non-ASCII text, including an emoji, passes through
    /// unchanged.
    /// </summary>
    [Theory]
    [InlineData("cÃ³mo estÃ¡s", "cómo estás")]
    [InlineData("Itâ€™s ok", "It’s ok")]
    [InlineData("Dijo: â€œholaâ€\u009D y se fue", "Dijo: “hola” y se fue")]
    [InlineData("Hola 😀", "Hola 😀")]
    public void Mojibake_is_repaired_and_clean_text_kept(string input, string expected) =>
        Assert.Equal(expected, MojibakeRepair.Fix(input));

    /// <summary>
    /// Lookup ignores case, repeated spaces and inverted or doubled punctuation. It only matches
    /// its own language pair, and a miss leaves translation empty.
    /// </summary>
    [Theory]
    [InlineData("¿Sábado?", "es", "en", "Saturday")]
    [InlineData("THAT'S   CRAZY!!", "en", "es", "Eso es una locura.")]
    [InlineData("that's crazy", "en", "fr", null)]
    public void Overrides_match_normalized_phrases_for_their_pair_only(string input, string source, string target, string? expected)
    {
        var found = TranslationOverrides.TryTranslate(input, source, target, out var translation);

        Assert.Equal(expected is not null, found);
        Assert.Equal(expected ?? string.Empty, translation);
    }

    /// <summary>
    /// The opening ¡ is dropped while the closing ! or ? is kept after the glossary term.
    /// </summary>
    [Theory]
    [InlineData("¡Hermosa!", "es", "en", "Gorgeous!")]
    [InlineData("Uf que sexy", "es", "en", "Uf, So sexy")]
    [InlineData("private show?", "en", "es", "show privado?")]
    [InlineData("tokens", "en", "es", "fichas")]
    public void Glossary_expands_variants_and_keeps_sentence_punctuation(string input, string source, string target, string expected)
    {
        Assert.True(WebcamGlossary.Default.TryTranslate(input, source, target, out var translation));
        Assert.Equal(expected, translation);
    }

    [Fact]
    public void Glossary_overlays_english_phrases_and_repairs_room_vocabulary()
    {
        Assert.Equal("I want a show privado now", WebcamGlossary.Default.ApplyKnownEnglishPhrasesToSpanish("I want a private show now"));
        Assert.Equal("Envié fichas", WebcamGlossary.Default.PostprocessEnglishToSpanish("I sent tokens", "Envié tokens"));
        // The Spanish source is used to correct the provider's English verb.
        Assert.Equal("I rub you", TranslationDomainPostprocessor.Apply("te quiero frotar", "I scratch you", "es", "en"));
    }

    [Fact]
    public void Quality_guard_thresholds()
    {
        // Worked thresholds: a run of 20 identical characters trips the guard, 19 does not. In 25
        // characters, 18 repeats trip it and 17 do not.
        Assert.True(TranslationQualityGuard.IsPathological("♪"));
        Assert.True(TranslationQualityGuard.IsPathological("Dont woooorry be happy"));
        Assert.False(TranslationQualityGuard.IsPathological(new string('a', 19)));
        Assert.True(TranslationQualityGuard.IsPathological(new string('a', 20)));
        Assert.True(TranslationQualityGuard.IsPathological(new string('x', 18) + "abcdefg"));
        Assert.False(TranslationQualityGuard.IsPathological(new string('x', 17) + "abcdefgh"));
        Assert.False(TranslationQualityGuard.IsPathological("hola amiga, qué tal estás hoy"));

        // The comparison ignores case and punctuation. Language codes differing only in case count
        // as one language, and symbol-only text is never flagged.
        Assert.True(TranslationQualityGuard.IsEffectivelyUntranslated("Hola!", "hola", "es", "en"));
        Assert.False(TranslationQualityGuard.IsEffectivelyUntranslated("Hello", "Hello", "en", "EN"));
        Assert.False(TranslationQualityGuard.IsEffectivelyUntranslated("?! :)", "?! :)", "en", "es"));
        // The retry input drops the arrow and turns shouting into sentence case.
        Assert.Equal("Hola amigo", TranslationQualityGuard.PrepareRetryInput("HOLA → AMIGO"));
    }

    [Fact]
    public void Segmenter_shields_names_commands_and_symbols()
    {
        // A slash only starts a command at the beginning of a word, so "a/b" stays text. The
        // segments always rejoin to the exact input.
        var segments = TranslationSegmenter.Split("amy_2 hi /tip a/b 👨‍💻");

        Assert.Equal(
            new[] { TranslationSegmentKind.Username, TranslationSegmentKind.Text, TranslationSegmentKind.SlashCommand, TranslationSegmentKind.Text, TranslationSegmentKind.ProtectedSymbol },
            segments.Select(x => x.Kind));
        Assert.Equal("amy_2 hi /tip a/b 👨‍💻", string.Concat(segments.Select(x => x.Value)));

        // A trailing lone surrogate is kept as a protected symbol rather than dropped.
        var lone = TranslationSegmenter.Split("hi \uD83D");
        Assert.Equal((TranslationSegmentKind.ProtectedSymbol, "hi \uD83D"), (lone[^1].Kind, string.Concat(lone.Select(x => x.Value))));
    }

    [Fact]
    public void Input_and_output_are_tidied()
    {
        // All-caps input is trimmed and sentence-cased, but a short all-caps word like "OK" is
        // left alone.
        Assert.Equal("Hello world", TranslationInputPreprocessor.Prepare("  HELLO WORLD ", "en"));
        Assert.Equal("OK", TranslationInputPreprocessor.Prepare("OK", "en"));
        // The music note is removed and spaces before punctuation are closed up.
        Assert.Equal("hola, amigo!", TranslationOutputSanitizer.Clean("hola ♪ , amigo  !"));
    }
}
