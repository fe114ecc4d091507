/*
 * Turns a text selection into a translation and decides what to do with it. A first engine call
 * translates from "auto" to Spanish. When the detected source is Spanish, the text is translated
 * again into the configured response language and then shown, copied or written over the
 * selection. Otherwise the first result is shown as an incoming translation. Popup buttons come
 * back through two handlers that retranslate with another provider or force a replacement. Every
 * path increments a shared request counter and cancels the previous token source, so only the
 * newest request may touch the popup or the target window.
 */
using RalneLix.Capture;
using RalneLix.Runtime;
using RalneLix.Settings;
using RalneLix.UI;
using RalneLix.Windows;


namespace RalneLix.Translation;

public sealed class TranslationCoordinator
{
    private readonly ITranslationEngine _engine;
    private readonly TranslationPopup _popup;
    private readonly SelectionReplacementService _replacementService;
    private readonly SelectionWatcher _watcher;
    private readonly Action<string>? _providerChanged;

    /// <summary>
    /// Guards swapping and disposing _activeCts, which selection and provider-switch requests may
    /// do concurrently.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Id of the newest request; a result is applied only while its own id still equals this value.
    /// </summary>
    private long _requestId;
    private CancellationTokenSource? _activeCts;
    /// <summary>
    /// Parameters of the popup now shown, used to retranslate on a provider switch; null when the
    /// shown content cannot be retranslated.
    /// </summary>
    private PopupContext? _popupContext;

    public TranslationCoordinator(
        ITranslationEngine engine,
        TranslationPopup popup,
        SelectionReplacementService replacementService,
        SelectionWatcher watcher,
        AppSettings settings,
        Action<string>? providerChanged = null)
    {
        _engine = engine;
        _popup = popup;
        _replacementService = replacementService;
        _watcher = watcher;
        Settings = settings;
        _providerChanged = providerChanged;

        // Both handlers read _popupContext and Settings as they are when the popup button is
        // pressed.
        _popup.ManualReplaceRequested += Popup_ManualReplaceRequested;
        _popup.ProviderSwitchRequested += Popup_ProviderSwitchRequested;
    }

    /// <summary>
    /// Read on every use, so assigning a new settings object affects the next step of any request.
    /// </summary>
    public AppSettings Settings { get; set; }

    public async Task HandleSelectionAsync(string selectedText)
    {
        // Incrementing before cancelling makes an in-flight request fail IsCurrent even if it has
        // not yet observed its token.
        var requestId = Interlocked.Increment(ref _requestId);
        CancellationToken token;

        lock (_sync)
        {
            _activeCts?.Cancel();
            _activeCts?.Dispose();
            _activeCts = new CancellationTokenSource();
            token = _activeCts.Token;
        }

        // Selections that are blank after cleaning, or hold only punctuation or symbols, end
        // silently before any state is touched.
        var input = CaptureTextSanitizer.Clean(selectedText).Trim();

        if (string.IsNullOrWhiteSpace(input) || !input.Any(char.IsLetterOrDigit))
        {
            return;
        }

        // Captured before any await, so a later replacement targets the window the selection came
        // from.
        _replacementService.RememberSelectionWindow();

        try
        {
            // Primera lectura ligera: detecta sin asumir dirección.
            var detect = await _engine.TranslateAsync(input, "auto", "es", token);
            if (!IsCurrent(requestId, token)) return;

            var translated = (detect.TranslatedText ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(translated)) return;

            // For example "es-419" becomes "es" and goes outgoing, while "ja" is shown as "JA →
            // ES" and a missing code is shown as AUTO.
            var detected = NormalizeDetectedLanguage(detect.DetectedSourceLanguage);

            if (detected == "es")
            {
                await TranslateOutgoingAsync(requestId, input, token);
                return;
            }

            ShowIncoming(input, translated, detected ?? "auto", Settings.TranslationProvider);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Failures of a superseded request are dropped; a current failure clears the context
            // and disables manual replace and provider switching.
            if (!IsCurrent(requestId, token)) return;

            _popupContext = null;
            _popup.ShowTranslation(
                "No se pudo obtener la traducción del proveedor seleccionado.",
                "Error técnico",
                input,
                allowManualReplace: false,
                provider: Settings.TranslationProvider,
                allowProviderSwitch: false);
        }
    }

    private async Task TranslateOutgoingAsync(long requestId, string input, CancellationToken token)
    {
        // A null response language defaults to English, and lowercasing lets "ES" match the check
        // below.
        var target = (Settings.ResponseLanguage ?? "en").Trim().ToLowerInvariant();

        // Spanish into Spanish makes no engine call and shows the input unchanged.
        if (target == "es")
        {
            _popupContext = null;
            _popup.ShowTranslation(input, "ES → ES", input, allowManualReplace: false, provider: Settings.TranslationProvider, allowProviderSwitch: true);
            return;
        }

        var result = await _engine.TranslateAsync(input, "es", target, token);
        if (!IsCurrent(requestId, token)) return;

        var translated = (result.TranslatedText ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(translated)) return;

        // Only "popup" and "clipboard" are matched; any other value, null included, falls through
        // to in-place replacement.
        switch (Settings.SpanishSelectionAction)
        {
            case "popup":
                ShowOutgoingPopup(input, translated, target, Settings.TranslationProvider);
                return;

            case "clipboard":
                _popupContext = null;
                SelectionReplacementService.CopyToClipboard(translated);
                return;
        }

        _popupContext = null;

        if (Settings.PreventOwnRetranslation)
        {
            // Keeps the watcher from treating the inserted translation as a new selection and
            // translating it back.
            _watcher.SuppressText(translated, TimeSpan.FromSeconds(3));
        }

        // Checked again right before the target window is modified.
        if (!IsCurrent(requestId, token)) return;

        var replaced = await _replacementService.ReplaceAsync(
            input,
            translated,
            Settings.PreserveClipboard,
            lateOnly: true,
            token);

        if (!IsCurrent(requestId, token)) return;

        // A failed replacement falls back to the popup, so the translation is still shown.
        if (!replaced)
        {
            // Último recurso visible: si el reemplazo automático falla, no perder la traducción.
            ShowOutgoingPopup(input, translated, target, Settings.TranslationProvider);
        }
    }

    private void ShowIncoming(string original, string translated, string sourceLanguage, string provider)
    {
        translated = (translated ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(translated)) return;

        // An empty or "auto" source shows as AUTO; any other code is upper-cased, so "fr" shows as
        // "FR".
        var sourceLabel = string.IsNullOrWhiteSpace(sourceLanguage) || sourceLanguage.Equals("auto", StringComparison.OrdinalIgnoreCase)
            ? "AUTO"
            : sourceLanguage.ToUpperInvariant();

        // Source stays "auto" instead of the detected code so that a provider switch detects again
        // and relabels the direction.
        _popupContext = new PopupContext(
            OriginalText: original,
            SourceLanguage: "auto",
            TargetLanguage: "es",
            Direction: $"{sourceLabel} → ES",
            AllowManualReplace: true);

        _popup.ShowTranslation(
            translated,
            _popupContext.Direction,
            original,
            allowManualReplace: true,
            provider: provider,
            allowProviderSwitch: true);
    }

    private void ShowOutgoingPopup(string original, string translated, string target, string provider)
    {
        // Outgoing context fixes both languages, so a provider switch reuses the same direction
        // label.
        _popupContext = new PopupContext(
            OriginalText: original,
            SourceLanguage: "es",
            TargetLanguage: target,
            Direction: $"ES → {target.ToUpperInvariant()}",
            AllowManualReplace: true);

        _popup.ShowTranslation(
            translated,
            _popupContext.Direction,
            original,
            allowManualReplace: true,
            provider: provider,
            allowProviderSwitch: true);
    }

    private async void Popup_ProviderSwitchRequested(object? sender, ProviderSwitchRequest e)
    {
        // Snapshot taken once; null after an error, clipboard copy, Spanish-to-Spanish or
        // replacement, in which case the switch does nothing.
        var context = _popupContext;
        if (context is null) return;

        var provider = Providers.TranslationEngineRouter.NormalizeProvider(e.Provider);
        // Only these two provider names are accepted; any other leaves settings untouched.
        if (provider != "google-web" &&
            provider != "deepl-web")
        {
            return;
        }

        // Keeps the button click and any re-selection of the original text from starting a new
        // selection request.
        _watcher.IgnoreGesturesFor(TimeSpan.FromMilliseconds(900));
        _watcher.SuppressText(context.OriginalText, TimeSpan.FromMilliseconds(1200));

        // The choice is saved and announced before translating, so it holds even if this
        // translation fails.
        Settings.TranslationProvider = provider;
        _providerChanged?.Invoke(provider);

        var requestId = Interlocked.Increment(ref _requestId);
        CancellationToken token;

        lock (_sync)
        {
            _activeCts?.Cancel();
            _activeCts?.Dispose();
            _activeCts = new CancellationTokenSource();
            token = _activeCts.Token;
        }

        // The finally block clears this flag on every path, including cancellation and early
        // returns.
        _popup.SetProviderSwitchBusy(provider, true);

        try
        {
            TranslationResult result;

            // Only the router can be told which provider to use; any other engine translates again
            // with its own choice.
            if (_engine is Providers.TranslationEngineRouter router)
            {
                result = await router.TranslateWithProviderAsync(provider, context.OriginalText, context.SourceLanguage, context.TargetLanguage, token);
            }
            else
            {
                result = await _engine.TranslateAsync(context.OriginalText, context.SourceLanguage, context.TargetLanguage, token);
            }

            if (!IsCurrent(requestId, token)) return;

            var translated = (result.TranslatedText ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(translated)) return;

            var direction = context.Direction;
            // Incoming popups are relabelled from the new detection, e.g. "fr-FR" gives "FR → ES".
            if (context.TargetLanguage == "es")
            {
                direction = $"{(NormalizeDetectedLanguage(result.DetectedSourceLanguage) ?? "auto").ToUpperInvariant()} → ES";
            }

            _popupContext = context with { Direction = direction };

            _popup.ShowTranslation(
                translated,
                direction,
                context.OriginalText,
                allowManualReplace: context.AllowManualReplace,
                provider: provider,
                allowProviderSwitch: true);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Switching stays enabled after an error so another provider can be tried; the context
            // is kept.
            if (!IsCurrent(requestId, token)) return;

            _popup.ShowTranslation(
                "No se pudo traducir con el servidor seleccionado.",
                "Error técnico",
                context.OriginalText,
                allowManualReplace: false,
                provider: provider,
                allowProviderSwitch: true);
        }
        finally
        {
            _popup.SetProviderSwitchBusy(provider, false);
        }
    }

    /// <summary>
    /// Codes starting with es, en, fr, de, pt or it reduce to those two letters, e.g. "PT-BR" to
    /// "pt"; others are only trimmed and lowercased, e.g. "zh-CN" to "zh-cn"; blank input gives
    /// null.
    /// </summary>
    private static string? NormalizeDetectedLanguage(string? language)
    {
        var value = (language ?? string.Empty).Trim().ToLowerInvariant();

        if (value.StartsWith("es")) return "es";
        if (value.StartsWith("en")) return "en";
        if (value.StartsWith("fr")) return "fr";
        if (value.StartsWith("de")) return "de";
        if (value.StartsWith("pt")) return "pt";
        if (value.StartsWith("it")) return "it";

        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// Both conditions are needed: the token covers cancellation, and the counter covers a newer
    /// request that has not cancelled this token yet.
    /// </summary>
    private bool IsCurrent(long id, CancellationToken token)
    {
        return !token.IsCancellationRequested && Volatile.Read(ref _requestId) == id;
    }

    private async void Popup_ManualReplaceRequested(object? sender, ManualReplaceRequest e)
    {
        // Abandons any pending translation and leaves no token source, since no translation
        // follows.
        Interlocked.Increment(ref _requestId);

        lock (_sync)
        {
            _activeCts?.Cancel();
            _activeCts?.Dispose();
            _activeCts = null;
        }

        // Gestures are ignored for 700 ms, and the inserted text can be suppressed so it is not
        // translated back.
        _watcher.IgnoreGesturesFor(TimeSpan.FromMilliseconds(700));

        if (Settings.PreventOwnRetranslation)
        {
            _watcher.SuppressText(e.ReplacementText, TimeSpan.FromSeconds(3));
        }

        _popup.HideForManualReplace();
        await Task.Delay(60);

        try
        {
            // Unlike ReplaceAsync, only the replacement text is passed; on failure the popup is
            // shown again with it so it is not lost.
            var replaced = await _replacementService.ForceReplaceAsync(e.ReplacementText, Settings.PreserveClipboard);

            if (!replaced)
            {
                _popup.ShowTranslation(
                    e.ReplacementText,
                    "Reemplazo manual",
                    e.OriginalText,
                    allowManualReplace: true,
                    provider: Settings.TranslationProvider,
                    allowProviderSwitch: true);

                _popup.SetManualReplaceResult(false);
            }
        }
        catch
        {
            _popup.SetManualReplaceResult(false);
        }
    }

    /// <summary>
    /// Holds what a provider switch needs to retranslate the popup text with the same languages.
    /// </summary>
    private sealed record PopupContext(
        string OriginalText,
        string SourceLanguage,
        string TargetLanguage,
        string Direction,
        bool AllowManualReplace);
}
