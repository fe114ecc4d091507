/*
 * Wraps an OpenCV DirectShow capture: it lists video input devices through the DirectShow system
 * device enumerator, opens one by its position in that list, and runs a background loop that reads
 * a frame and then waits 83 ms. Each successful read replaces a full-resolution copy held under
 * _sync for still captures, and a copy scaled to fit 960×540 is passed to FrameReady and disposed
 * once the handlers return. OpenAsync calls StopAsync before it opens a device, and StopAsync
 * cancels and awaits the loop before it releases the capture. CameraStorageService writes JPEG
 * stills to a folder under the user's Pictures directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Threading.Tasks;
using OpenCvSharp;

namespace RalneLix.Camera;

/// <summary>
/// Index is the device's position in DirectShow enumeration order, which VideoCapture accepts with
/// the DSHOW backend; ToString supplies the combo box text.
/// </summary>
public sealed record CameraDevice(int Index, string Name)
{
    public override string ToString() => Name;
}

public sealed class CameraService : IDisposable
{
    /// <summary>
    /// Guards _capture and _latestFrame, which the loop thread and callers on other threads both
    /// use; _previewCts and _previewTask are not accessed under it.
    /// </summary>
    private readonly object _sync = new();
    private VideoCapture? _capture;
    private CancellationTokenSource? _previewCts;
    private Task? _previewTask;
    private Mat? _latestFrame;

    /// <summary>
    /// Only requested of the driver; GetNegotiatedMode reads back what was actually applied.
    /// </summary>
    private const int RequestedWidth = 1920;
    private const int RequestedHeight = 1080;
    private const int RequestedFps = 30;
    private const int PreviewIntervalMs = 83;
    /// <summary>
    /// Preview frames are scaled to fit 960×540, half of the requested 1920×1080 in each dimension.
    /// </summary>
    private const int PreviewMaxWidth = 960;
    private const int PreviewMaxHeight = 540;

    /// <summary>
    /// The Mat given to handlers is disposed right after they return, so handlers must convert or
    /// copy it synchronously.
    /// </summary>
    public event EventHandler<Mat>? FrameReady;
    public event EventHandler<string>? CameraError;

    public bool IsOpen
    {
        get
        {
            lock (_sync) return _capture?.IsOpened() ?? false;
        }
    }

    /// <summary>
    /// Returns zeros when no capture is open.
    /// </summary>
    public (int Width, int Height, double Fps) GetNegotiatedMode()
    {
        lock (_sync)
        {
            if (_capture is null || !_capture.IsOpened())
                return (0, 0, 0);

            var width = (int)Math.Round(_capture.Get(VideoCaptureProperties.FrameWidth));
            var height = (int)Math.Round(_capture.Get(VideoCaptureProperties.FrameHeight));
            var fps = _capture.Get(VideoCaptureProperties.Fps);
            return (width, height, fps);
        }
    }

    /// <summary>
    /// Enumeration runs on the thread pool; the token is checked only before it starts.
    /// </summary>
    public static Task<IReadOnlyList<CameraDevice>> DetectAvailableCamerasAsync(CancellationToken cancellationToken = default)
    {
        return Task.Run<IReadOnlyList<CameraDevice>>(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            return DirectShowCameraEnumerator.Enumerate();
        }, cancellationToken);
    }

    public async Task OpenAsync(CameraDevice device, CancellationToken cancellationToken = default)
    {
        await StopAsync();

        var capture = await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            // DirectShow es el backend principal para las cámaras USB/integradas en Windows.
            var vc = new VideoCapture(device.Index, VideoCaptureAPIs.DSHOW);
            if (!vc.IsOpened())
            {
                vc.Dispose();
                throw new InvalidOperationException($"No se pudo abrir \"{device.Name}\". Puede estar siendo utilizada de forma exclusiva por otra aplicación.");
            }

            // Intentar siempre 1080p/30 FPS con MJPG. No se hace upscale.
            vc.Set(VideoCaptureProperties.FourCC, VideoWriter.FourCC('M', 'J', 'P', 'G'));
            vc.Set(VideoCaptureProperties.FrameWidth, RequestedWidth);
            vc.Set(VideoCaptureProperties.FrameHeight, RequestedHeight);
            vc.Set(VideoCaptureProperties.Fps, RequestedFps);
            // Asks the backend to keep a single buffered frame so that each read returns a recent
            // image.
            vc.Set(VideoCaptureProperties.BufferSize, 1);

            return vc;
        }, cancellationToken);

        // An open that was superseded or whose window closed meanwhile releases its device instead
        // of publishing it.
        if (cancellationToken.IsCancellationRequested)
        {
            capture.Dispose();
            cancellationToken.ThrowIfCancellationRequested();
        }

        // From here on the loop and the frame accessors can see the new capture.
        lock (_sync) _capture = capture;
        _previewCts = new CancellationTokenSource();
        // The token is also passed to Task.Run, so a stop issued before the loop starts leaves a
        // cancelled task that StopAsync awaits and ignores.
        _previewTask = Task.Run(() => PreviewLoopAsync(_previewCts.Token), _previewCts.Token);
    }

    private async Task PreviewLoopAsync(CancellationToken cancellationToken)
    {
        // One Mat is reused for every read; only clones of it are stored, so the reused buffer
        // stays inside the loop.
        using var frame = new Mat();
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                VideoCapture? capture;
                lock (_sync) capture = _capture;
                // The loop ends quietly once the capture has been released or has closed.
                if (capture is null || !capture.IsOpened()) break;

                // A failed or empty read publishes nothing but still waits the interval, so a
                // stalled camera is polled at the same pace.
                if (capture.Read(frame) && !frame.Empty())
                {
                    lock (_sync)
                    {
                        _latestFrame?.Dispose();
                        _latestFrame = frame.Clone();
                    }

                    using var preview = CreatePreviewFrame(frame);
                    FrameReady?.Invoke(this, preview);
                }

                // The delay observes the token, so a stop ends the loop during the wait by
                // throwing OperationCanceledException.
                await Task.Delay(PreviewIntervalMs, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            // Normal al cambiar de cámara o cerrar la ventana.
        }
        catch (Exception ex)
        {
            // Any other failure ends the loop after reporting its message; the capture itself
            // stays open until StopAsync.
            CameraError?.Invoke(this, ex.Message);
        }
    }

    /// <summary>
    /// Example: 1920×1080 gives scale min(0.5, 0.5) = 0.5 and a 960×540 preview; 1280×1024 gives
    /// min(0.75, 0.527) and about 675×540. Area interpolation is used for the reduction, and Max(1,
    /// …) keeps each side at least one pixel.
    /// </summary>
    private static Mat CreatePreviewFrame(Mat source)
    {
        var width = source.Width;
        var height = source.Height;
        // A small frame is still cloned, so the caller can dispose the result in either case.
        if (width <= PreviewMaxWidth && height <= PreviewMaxHeight)
            return source.Clone();

        // Solo se reducen los fotogramas para la vista previa en WPF. La captura
        // final continúa tomando el fotograma original de la cámara.
        var scale = Math.Min((double)PreviewMaxWidth / width, (double)PreviewMaxHeight / height);
        var previewWidth = Math.Max(1, (int)Math.Round(width * scale));
        var previewHeight = Math.Max(1, (int)Math.Round(height * scale));
        var preview = new Mat();
        Cv2.Resize(source, preview, new Size(previewWidth, previewHeight), 0, 0, InterpolationFlags.Area);
        return preview;
    }

    /// <summary>
    /// Returns a clone the caller owns and must dispose, because the loop keeps replacing and
    /// disposing the stored frame.
    /// </summary>
    public Mat? GetCurrentFrameClone()
    {
        lock (_sync)
        {
            if (_latestFrame is null || _latestFrame.Empty()) return null;
            return _latestFrame.Clone();
        }
    }

    /// <summary>
    /// Cancels and awaits the loop first, then releases the capture under the lock. It is
    /// idempotent: a second call finds nothing to cancel or release.
    /// </summary>
    public async Task StopAsync()
    {
        // The token source is cleared before the await, so a call that overlaps this one does not
        // cancel it twice; the loop task is kept, so that call too waits for the loop before it
        // releases the capture the loop may still be reading.
        var cts = _previewCts;
        var task = _previewTask;
        _previewCts = null;

        cts?.Cancel();
        if (task is not null)
        {
            try { await task; }
            catch (OperationCanceledException) { }
        }
        // Disposed only after the loop has finished, since the loop's delay still uses this token.
        cts?.Dispose();

        lock (_sync)
        {
            // Done under the lock so IsOpen, GetNegotiatedMode and GetCurrentFrameClone see either
            // the old capture or null.
            _capture?.Release();
            _capture?.Dispose();
            _capture = null;
            _latestFrame?.Dispose();
            _latestFrame = null;
        }
    }

    public void Dispose()
    {
        // Blocks until the stop completes and swallows any exception from it.
        try { StopAsync().GetAwaiter().GetResult(); }
        catch { /* cierre seguro */ }
    }
}

public sealed class CameraStorageService
{
    public string CaptureDirectory { get; }

    public CameraStorageService()
    {
        // The folder is not created here but by SaveJpeg and OpenCaptureDirectory before they use
        // it.
        CaptureDirectory = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            "MC Translator",
            "Capturas");
    }

    public string SaveJpeg(Mat frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        if (frame.Empty()) throw new InvalidOperationException("No hay una imagen válida para guardar.");

        System.IO.Directory.CreateDirectory(CaptureDirectory);
        // Local time down to milliseconds, so saves made in the same second get distinct names.
        var fileName = $"MCTranslator_{DateTime.Now:yyyy-MM-dd_HH-mm-ss-fff}.jpg";
        var path = System.IO.Path.Combine(CaptureDirectory, fileName);
        // JPEG quality 95 on OpenCV's 0–100 scale; ImWrite reports failure by returning false,
        // which is turned into an exception here.
        if (!Cv2.ImWrite(path, frame, new[] { new ImageEncodingParam(ImwriteFlags.JpegQuality, 95) }))
            throw new InvalidOperationException($"No se pudo guardar la captura en \"{path}\".");
        return path;
    }

    public void OpenCaptureDirectory()
    {
        System.IO.Directory.CreateDirectory(CaptureDirectory);
        // UseShellExecute makes the shell open the folder path in the default file browser.
        Process.Start(new ProcessStartInfo
        {
            FileName = CaptureDirectory,
            UseShellExecute = true
        });
    }
}

internal static class DirectShowCameraEnumerator
{
    /// <summary>
    /// Class and interface identifiers passed to the COM calls below.
    /// </summary>
    private static readonly Guid ClsidSystemDeviceEnum = new("62BE5D10-60EB-11D0-BD3B-00A0C911CE86");
    private static readonly Guid ClsidVideoInputDeviceCategory = new("860BB310-5D01-11D0-BD3B-00A0C911CE86");
    private static readonly Guid IidPropertyBag = new("55272A00-42CB-11CE-8135-00AA004BB851");

    [ComImport]
    [Guid("29840822-5B84-11D0-BD3B-00A0C911CE86")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ICreateDevEnum
    {
        /// <summary>
        /// PreserveSig returns the HRESULT instead of throwing; any nonzero result, such as S_FALSE
        /// for an empty category, is treated below as having no devices.
        /// </summary>
        [PreserveSig]
        int CreateClassEnumerator([In] ref Guid pType, out IEnumMoniker ppEnumMoniker, [In] int dwFlags);
    }

    [ComImport]
    [Guid("55272A00-42CB-11CE-8135-00AA004BB851")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPropertyBag
    {
        [PreserveSig]
        int Read([MarshalAs(UnmanagedType.LPWStr)] string pszPropName, [MarshalAs(UnmanagedType.Struct)] out object pVar, nint pErrorLog);

        [PreserveSig]
        int Write([MarshalAs(UnmanagedType.LPWStr)] string pszPropName, [In, MarshalAs(UnmanagedType.Struct)] ref object pVar);
    }

    /// <summary>
    /// Returns an empty list when the enumerator or the category is unavailable; index counts every
    /// moniker in order so it matches the position VideoCapture opens, and a blank name becomes a
    /// numbered fallback.
    /// </summary>
    public static IReadOnlyList<CameraDevice> Enumerate()
    {
        var devices = new List<CameraDevice>();
        object? systemDeviceEnum = null;
        IEnumMoniker? classEnumerator = null;

        try
        {
            systemDeviceEnum = Activator.CreateInstance(Type.GetTypeFromCLSID(ClsidSystemDeviceEnum, throwOnError: true)!);
            if (systemDeviceEnum is not ICreateDevEnum createDevEnum)
                return devices;

            var category = ClsidVideoInputDeviceCategory;
            var hr = createDevEnum.CreateClassEnumerator(ref category, out classEnumerator, 0);
            if (hr != 0 || classEnumerator is null)
                return devices;

            var monikers = new IMoniker[1];
            var index = 0;
            // Next returns 0 only while it fetched the one requested moniker; any other result
            // ends the loop.
            while (classEnumerator.Next(1, monikers, nint.Zero) == 0)
            {
                var moniker = monikers[0];
                try
                {
                    var name = TryReadFriendlyName(moniker);
                    if (string.IsNullOrWhiteSpace(name))
                        name = $"Cámara {index + 1}";

                    devices.Add(new CameraDevice(index, name.Trim()));
                    index++;
                }
                finally
                {
                    // Each moniker is released in finally, even when reading its name fails.
                    if (Marshal.IsComObject(moniker))
                        Marshal.ReleaseComObject(moniker);
                }
            }
        }
        finally
        {
            // Released in finally, so the early returns above also free these COM objects.
            if (classEnumerator is not null && Marshal.IsComObject(classEnumerator))
                Marshal.ReleaseComObject(classEnumerator);
            if (systemDeviceEnum is not null && Marshal.IsComObject(systemDeviceEnum))
                Marshal.ReleaseComObject(systemDeviceEnum);
        }

        return devices;
    }

    /// <summary>
    /// Returns null on any failure, which makes the caller use a numbered name.
    /// </summary>
    private static string? TryReadFriendlyName(IMoniker moniker)
    {
        object? bagObject = null;
        try
        {
            var bindGuid = IidPropertyBag;
            moniker.BindToStorage(null, null, ref bindGuid, out bagObject);
            if (bagObject is not IPropertyBag bag)
                return null;

            var hr = bag.Read("FriendlyName", out var value, nint.Zero);
            // The HRESULT must be checked because of PreserveSig; only success returns the value
            // as text.
            return hr == 0 ? value?.ToString() : null;
        }
        catch
        {
            return null;
        }
        finally
        {
            if (bagObject is not null && Marshal.IsComObject(bagObject))
                Marshal.ReleaseComObject(bagObject);
        }
    }
}
