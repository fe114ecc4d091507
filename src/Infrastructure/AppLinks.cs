namespace RalneLix.Infrastructure;

/// <summary>
/// Central place for public links used by the app.
/// </summary>
public static class AppLinks
{
    /// <summary>
    /// Base site address; the endpoint constants below share this host, so changing it alone does
    /// not move them.
    /// </summary>
    public const string Website = "https://www.vendor.example";

    /// <summary>
    /// Each endpoint is a full URL, not relative to Website.
    /// </summary>
    public const string InstallEndpoint = "https://www.vendor.example/_functions/evdeVoInstall";

    public const string HeartbeatEndpoint = "https://www.vendor.example/_functions/evdeVoHeartbeat";

    public const string ReportEndpoint = "https://www.vendor.example/_functions/evdeVoReport";

    public const string PayPalDonationUrl = "https://paypal.me/ExampleDonor";
}
