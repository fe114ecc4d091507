using RalneLix.Translation;

namespace RalneLix.Capture;

public static class CaptureTextSanitizer
{
    /// <summary>
    /// Null gives an empty string; other text is repaired where it was captured with the wrong
    /// encoding.
    /// </summary>
    public static string Clean(string? text) => text is null ? string.Empty : MojibakeRepair.Fix(text);
}
