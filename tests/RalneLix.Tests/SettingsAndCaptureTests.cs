using RalneLix.Capture;
using RalneLix.Settings;

namespace RalneLix.Tests;

public class SettingsAndCaptureTests
{
    [Fact]
    public void Settings_are_saved_and_loaded_back()
    {
        // Each run writes under a new GUID folder that does not exist yet, so Save has to create
        // the directory itself.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "settings.json");
        new AppSettings { TranslationProvider = "deepl-web", ResponseLanguage = "fr", SpanishSelectionAction = "clipboard", PreserveClipboard = false, StudioName = "Luna" }.Save(path);

        var loaded = AppSettings.Load(path);

        // PreventOwnRetranslation is never set above, so the expected true is its default
        // surviving the save and load.
        Assert.Equal(("deepl-web", "fr", "clipboard", false, true, "Luna"),
            (loaded.TranslationProvider, loaded.ResponseLanguage, loaded.SpanishSelectionAction, loaded.PreserveClipboard, loaded.PreventOwnRetranslation, loaded.StudioName));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    public void A_missing_or_broken_file_gives_the_defaults(string? content)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        if (content is not null) File.WriteAllText(path, content);

        var loaded = AppSettings.Load(path);

        // This tuple puts PreventOwnRetranslation before PreserveClipboard, unlike the test above;
        // both default to true, so the order changes nothing.
        Assert.Equal(("google-web", "en", "replace", true, true, ""),
            (loaded.TranslationProvider, loaded.ResponseLanguage, loaded.SpanishSelectionAction, loaded.PreventOwnRetranslation, loaded.PreserveClipboard, loaded.StudioName));
    }

    [Fact]
    public void Captured_text_is_repaired_and_null_is_empty()
    {
        Assert.Equal("¿Qué tal, señor?", CaptureTextSanitizer.Clean("Â¿QuÃ© tal, seÃ±or?"));
        Assert.Equal(string.Empty, CaptureTextSanitizer.Clean(null));
        // Only the lone high surrogate is dropped; the complete emoji after it is kept.
        Assert.Equal("hola 😀", CaptureTextSanitizer.Clean("hola \uD83D😀"));
    }
}
