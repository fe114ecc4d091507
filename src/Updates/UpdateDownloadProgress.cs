namespace RalneLix.Updates;

public sealed record UpdateDownloadProgress(long BytesReceived, long? TotalBytes)
{
    /// <summary>
    /// Null when the total size is unknown or zero, so callers must show indeterminate progress;
    /// clamped because more bytes can arrive than Content-Length announced.
    /// </summary>
    public double? Percentage =>
        TotalBytes is > 0
            ? System.Math.Clamp((BytesReceived * 100d) / TotalBytes.Value, 0, 100)
            : null;

    public double ReceivedMiB => BytesReceived / 1024d / 1024d;

    public double? TotalMiB => TotalBytes is > 0 ? TotalBytes.Value / 1024d / 1024d : null;
}
