using System.Net.Http;
using System.Text;
using RalneLix.Settings;

namespace RalneLix.Translation.Providers;

/// <summary>
/// The app's engine: picks the provider and runs the local pipeline around its calls (language
/// route, exact tables, protected segments, glossary overlays, quality retry and fallback).
/// Disposes the HttpClient only if it created it.
/// </summary>
public sealed class TranslationEngineRouter : ITranslationEngine, IDisposable
{
    private readonly AppSettings _settings;
    private readonly HttpClient _httpClient;
    private readonly bool _ownsClient;
    /// <summary>
    /// The keys match the three values NormalizeProvider can return, so a lookup by a normalized
    /// name never misses.
    /// </summary>
    private readonly Dictionary<string, ITranslationEngine> _engines;

    public TranslationEngineRouter(AppSettings settings, HttpClient? httpClient = null)
    {
        _settings = settings;
        _ownsClient = httpClient is null;
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        // All engines share the one HttpClient and its 12-second timeout.
        _engines = new Dictionary<string, ITranslationEngine>(StringComparer.Ordinal)
        {
            ["google-web"] = new GoogleWebTranslationEngine(_httpClient),
            ["deepl-web"] = new DeepLWebTranslationEngine(_httpClient),
            ["openai"] = new OpenAITranslationEngine(_httpClient, settings)
        };
    }

    /// <summary>
    /// Blank or unknown names give "google-web".
    /// </summary>
    public static string NormalizeProvider(string? provider) =>
        (provider ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "deepl" or "deepl-web" => "deepl-web",
            "openai" => "openai",
            _ => "google-web"
        };

    /// <summary>
    /// The provider is read from the settings at each call, so a change saved in the main window
    /// applies to the next translation.
    /// </summary>
    public Task<TranslationResult> TranslateAsync(string text, string sourceLanguage, string targetLanguage, CancellationToken cancellationToken = default) =>
        TranslateWithProviderAsync(_settings.TranslationProvider, text, sourceLanguage, targetLanguage, cancellationToken);

    public async Task<TranslationResult> TranslateWithProviderAsync(string provider, string text, string sourceLanguage, string targetLanguage, CancellationToken cancellationToken = default)
    {
        var engine = _engines[NormalizeProvider(provider)];
        // The engines see the prepared input, but every result still reports the caller's original
        // text.
        var input = TranslationInputPreprocessor.Prepare(text, sourceLanguage);
        var auto = sourceLanguage.Equals("auto", StringComparison.OrdinalIgnoreCase);
        var knownSource = auto ? null : sourceLanguage.ToLowerInvariant();
        var target = targetLanguage.ToLowerInvariant();

        if (auto)
        {
            // Spanish is answered locally with the text itself; the caller then asks for the
            // directed translation.
            var route = LanguageRouter.Route(input);
            if (route.Kind == LanguageRouteKind.SpanishToTarget || WebcamGlossary.Default.IsKnownSpanishExpression(input))
                return Result(input, "es");
            // A route toward Spanish gives a known source, which lets the exact tables and segment
            // glossary apply below.
            if (route.Kind == LanguageRouteKind.ForeignToSpanish)
                knownSource = route.SourceLanguage;
        }

        // Exact tables are tried only with a known source, overrides before the glossary. A hit
        // makes no provider call.
        if (knownSource is not null &&
            (TranslationOverrides.TryTranslate(input, knownSource, target, out var exact) ||
             WebcamGlossary.Default.TryTranslate(input, knownSource, target, out exact)))
            return Result(TranslationOutputSanitizer.Clean(exact), knownSource);

        // The provider receives the caller's source as given, which may be "auto", not the routed
        // language.
        var (output, reported, sent) = await TranslateSegmentsAsync(engine, input, sourceLanguage, knownSource, target, cancellationToken);
        // The source is decided in this order: the explicit language, a Spanish check on the
        // output, the provider's report, and finally local detection.
        var source = !auto ? knownSource!
            : SelectionIntentResolver.LooksLikeSpanishAfterAutoTranslation(input, output) ? "es"
            : reported?.ToLowerInvariant() ?? SimpleLanguageDetector.Detect(input);
        output = Postprocess(input, output, source, target);

        // The retry runs only if some segment was sent. Input without letters is returned as it is
        // and never judged.
        if (sent && IsBad(input, output, source, target))
        {
            // The retry sends the whole input in one call instead of per segment.
            var retry = await CallAsync(engine, TranslationQualityGuard.PrepareRetryInput(input), sourceLanguage, target, cancellationToken);
            output = Postprocess(input, retry.TranslatedText, source, target);
            if (IsBad(input, output, source, target))
                output = TranslationOutputSanitizer.Clean(TranslationBestEffortFallback.Translate(input, source, target));
        }

        return Result(output, source);

        TranslationResult Result(string translated, string detected) =>
            new(text, translated, sourceLanguage, targetLanguage, detected);
    }

    /// <summary>
    /// Sends only the text segments that have letters; usernames, mentions, hashtags, commands and
    /// symbols stay in place, and each text keeps its surrounding spacing.
    /// </summary>
    private static async Task<(string Output, string? Detected, bool Sent)> TranslateSegmentsAsync(
        ITranslationEngine engine, string input, string providerSource, string? knownSource, string target, CancellationToken cancellationToken)
    {
        var builder = new StringBuilder();
        string? detected = null;
        var sent = false;
        foreach (var segment in TranslationSegmenter.Split(input))
        {
            var core = segment.Value.Trim();
            // Segments without letters, such as "123 !!", are copied unchanged and never sent.
            if (segment.Kind != TranslationSegmentKind.Text || !core.Any(char.IsLetter))
            {
                builder.Append(segment.Value);
                continue;
            }

            // Known English phrases are swapped in only when English is known beforehand. With
            // "auto" they are not applied here.
            if (knownSource == "en" && target == "es")
                core = WebcamGlossary.Default.ApplyKnownEnglishPhrasesToSpanish(core);

            var result = await CallAsync(engine, core, providerSource, target, cancellationToken);
            // The first language reported by any segment wins.
            detected ??= result.DetectedSourceLanguage;
            sent = true;
            // Each segment keeps its own spacing: "  hello " becomes "  " + translation + " ".
            builder.Append(segment.Value[..(segment.Value.Length - segment.Value.TrimStart().Length)])
                .Append(result.TranslatedText.Trim())
                .Append(segment.Value[segment.Value.TrimEnd().Length..]);
        }

        return (builder.ToString(), detected, sent);
    }

    private static async Task<TranslationResult> CallAsync(ITranslationEngine engine, string text, string source, string target, CancellationToken cancellationToken)
    {
        try
        {
            return await engine.TranslateAsync(text, source, target, cancellationToken);
        }
        catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // HttpClient reports its own timeout as a cancellation; here it is a failure, so the
            // coordinator shows its error popup instead of treating it as superseded.
            throw new TimeoutException("El proveedor de traducción tardó demasiado en responder.", ex);
        }
    }

    private static string Postprocess(string input, string output, string source, string target)
    {
        // The English-to-Spanish glossary runs before the domain postprocessor and the final
        // cleanup.
        if (source == "en" && target == "es")
            output = WebcamGlossary.Default.PostprocessEnglishToSpanish(input, output);

        return TranslationOutputSanitizer.Clean(TranslationDomainPostprocessor.Apply(input, output, source, target));
    }

    /// <summary>
    /// A single failed check is enough to mark the output as bad.
    /// </summary>
    private static bool IsBad(string input, string output, string source, string target) =>
        TranslationQualityGuard.IsPathological(output) ||
        TranslationQualityGuard.IsEffectivelyUntranslated(input, output, source, target);

    public void Dispose()
    {
        if (_ownsClient)
            _httpClient.Dispose();
    }
}
