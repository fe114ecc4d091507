namespace RalneLix.Updates;

/// <summary>
/// Result of one update check. Success false means no manifest was obtained; LatestVersion is null
/// then, and also when the manifest version does not parse.
/// </summary>
public sealed record UpdateCheckResult(
    bool Success,
    bool UpdateAvailable,
    System.Version CurrentVersion,
    System.Version? LatestVersion,
    UpdateManifest? Manifest,
    string? ErrorMessage)
{
    public static UpdateCheckResult Failed(System.Version current, string message) =>
        new(false, false, current, null, null, message);

    public static UpdateCheckResult UpToDate(System.Version current, UpdateManifest manifest) =>
        new(true, false, current, ParseVersion(manifest.Version), manifest, null);

    public static UpdateCheckResult Available(System.Version current, UpdateManifest manifest) =>
        new(true, true, current, ParseVersion(manifest.Version), manifest, null);

    /// <summary>
    /// Returns null instead of throwing on a malformed version string.
    /// </summary>
    private static System.Version? ParseVersion(string value) =>
        System.Version.TryParse(value, out var version) ? version : null;
}
