namespace RalneLix.Reports;

/// <summary>
/// Every field starts empty, so an unset field is sent or copied as an empty string, never as null.
/// </summary>
public sealed class ReportRequest
{
    public string ReportType { get; set; } = string.Empty;

    public string OriginalText { get; set; } = string.Empty;

    public string TranslatedText { get; set; } = string.Empty;

    public string ExpectedText { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;
}

public sealed record ReportResult(bool Success, string? Message);
