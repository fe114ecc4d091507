using System.Text.Json.Serialization;

namespace RalneLix.Updates;

/// <summary>
/// Deserialized from the remote manifest; JSON names are matched case-insensitively by CheckAsync.
/// </summary>
public sealed class UpdateManifest
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    /// <summary>
    /// Deserialized but never read by UpdateService.
    /// </summary>
    [JsonPropertyName("minimumVersion")]
    public string? MinimumVersion { get; set; }

    [JsonPropertyName("mandatory")]
    public bool Mandatory { get; set; }

    [JsonPropertyName("installerUrl")]
    public string InstallerUrl { get; set; } = string.Empty;

    /// <summary>
    /// Hex digest; spaces and dashes are tolerated, so "AB-CD…" and "ab cd…" both validate as long
    /// as 64 hex digits remain.
    /// </summary>
    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;

    [JsonPropertyName("releaseNotes")]
    public System.Collections.Generic.List<string> ReleaseNotes { get; set; } = new();
}
