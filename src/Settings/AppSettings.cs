using System.IO;
using System.Text.Json;

namespace RalneLix.Settings;

/// <summary>
/// The user's choices, kept as JSON in the application-data folder. A missing or unreadable file
/// gives the defaults.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// This is the per-user roaming application-data folder.
    /// </summary>
    public static readonly string DefaultPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Northwind Studio",
        "MC Translator",
        "settings.json");

    public string TranslationProvider { get; set; } = "google-web";

    public string? ResponseLanguage { get; set; } = "en";

    public string SpanishSelectionAction { get; set; } = "replace";

    public bool PreventOwnRetranslation { get; set; } = true;

    public bool PreserveClipboard { get; set; } = true;

    public string StudioName { get; set; } = string.Empty;

    public string OpenAIApiKey { get; set; } = string.Empty;

    public static AppSettings Load(string? path = null)
    {
        try
        {
            // A JSON "null" deserializes to null, which gives the defaults. Properties missing
            // from the file keep their initializer values.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path ?? DefaultPath)) ?? new AppSettings();
        }
        catch
        {
            // Any read or parse error also gives the defaults, and nothing is reported.
            return new AppSettings();
        }
    }

    public void Save(string? path = null)
    {
        path ??= DefaultPath;
        // This creates the folder on the first save. It is a no-op when the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
