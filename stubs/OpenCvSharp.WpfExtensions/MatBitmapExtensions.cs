// Stand-in for the unserved OpenCvSharp4.WpfExtensions package: only the conversion that
// CameraCaptureWindow calls, written here from that caller.
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OpenCvSharp.WpfExtensions;

public static class MatBitmapExtensions
{
    /// <summary>
    /// Copies an 8-bit Mat of 1, 3 or 4 channels into a new BitmapSource (Gray8, Bgr24, Bgra32),
    /// using the Mat's own row stride.
    /// </summary>
    public static BitmapSource ToBitmapSource(this Mat source)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (source.Empty() || source.Depth() != MatType.CV_8U)
            throw new ArgumentException("Only non-empty 8-bit images can be converted.", nameof(source));

        var format = source.Channels() switch
        {
            1 => PixelFormats.Gray8,
            3 => PixelFormats.Bgr24,
            4 => PixelFormats.Bgra32,
            _ => throw new ArgumentException("Only 1, 3 or 4 channels can be converted.", nameof(source))
        };

        var stride = (int)source.Step();
        return BitmapSource.Create(source.Width, source.Height, 96, 96, format, null, source.Data, stride * source.Height, stride);
    }
}
