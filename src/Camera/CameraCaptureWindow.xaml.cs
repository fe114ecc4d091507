/*
 * Lists cameras, opens the chosen one through CameraService, shows a preview, and saves a
 * full-resolution JPEG after an optional countdown. Loading and the refresh button both run
 * RefreshCamerasAsync, which stops the camera, enumerates devices and sets the combo box
 * selection; that selection change opens the device under a fresh cancellation source. Frames
 * arrive on the service's loop thread and are posted to the dispatcher, with _previewRenderPending
 * allowing only one preview update in flight. The Closed handler sets _closing, cancels and stops
 * the service while other async handlers may still be resuming, so those handlers test _closing
 * after their awaits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OpenCvSharp.WpfExtensions;

namespace RalneLix.Camera;

public partial class CameraCaptureWindow : Window
{
    /// <summary>
    /// Owns the capture device and the latest full-resolution frame; the window only ever receives
    /// clones or downscaled copies from it.
    /// </summary>
    private readonly CameraService _cameraService = new();
    private readonly CameraStorageService _storageService = new();
    /// <summary>
    /// Replaced on every selection change so that an open still running for the previously chosen
    /// camera is cancelled; disposed and cleared on close.
    /// </summary>
    private CancellationTokenSource? _cameraSwitchCts;
    private bool _closing;
    /// <summary>
    /// Blocks a second capture while the countdown and save overlay are running, in addition to the
    /// disabled button.
    /// </summary>
    private bool _capturing;
    /// <summary>
    /// Holds 0 or 1 and is changed only with Interlocked, because it is set on the preview loop
    /// thread and reset on the UI thread.
    /// </summary>
    private int _previewRenderPending;

    public CameraCaptureWindow()
    {
        InitializeComponent();
        _cameraService.FrameReady += CameraService_FrameReady;
        _cameraService.CameraError += CameraService_CameraError;
        Loaded += CameraCaptureWindow_Loaded;
        Closed += CameraCaptureWindow_Closed;
    }

    private async void CameraCaptureWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await RefreshCamerasAsync();
    }

    private async Task RefreshCamerasAsync()
    {
        RefreshButton.IsEnabled = false;
        CaptureButton.IsEnabled = false;
        PreviewPlaceholder.Visibility = Visibility.Visible;
        PreviewPlaceholder.Text = "Buscando cámaras...";
        CameraStatusText.Text = "Buscando cámaras...";
        VideoModeText.Text = "";
        CaptureSavedOverlay.Visibility = Visibility.Collapsed;
        // Remembered so a refresh reselects the same camera if its index is still listed; -1
        // matches no device.
        var previousIndex = (CameraComboBox.SelectedItem as CameraDevice)?.Index ?? -1;

        try
        {
            await _cameraService.StopAsync();
            var cameras = await CameraService.DetectAvailableCamerasAsync();
            // The window may have closed during enumeration, and its controls should not be
            // touched after that.
            if (_closing) return;

            CameraComboBox.ItemsSource = cameras;
            if (cameras.Count == 0)
            {
                PreviewImage.Source = null;
                PreviewPlaceholder.Text = "No se detectaron cámaras disponibles.";
                CameraStatusText.Text = "Sin cámara";
                return;
            }

            // Example: the previous index was 1 and devices 0, 1 and 2 are found, so device 1 is
            // reselected; if only device 0 is found, the first entry is used.
            var selected = cameras.FirstOrDefault(x => x.Index == previousIndex) ?? cameras[0];
            // When this changes the selection, the SelectionChanged handler opens the camera;
            // CaptureButton stays disabled until that open succeeds.
            CameraComboBox.SelectedItem = selected;
        }
        catch (Exception ex)
        {
            PreviewPlaceholder.Text = "No fue posible detectar las cámaras.";
            CameraStatusText.Text = ex.Message;
        }
        finally
        {
            RefreshButton.IsEnabled = true;
        }
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshCamerasAsync();
    }

    private async void CameraComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CameraComboBox.SelectedItem is not CameraDevice device) return;

        // Cancelling the earlier source makes an OpenAsync still in progress for the old camera
        // dispose its device and throw OperationCanceledException, which the first catch below
        // ignores.
        _cameraSwitchCts?.Cancel();
        _cameraSwitchCts?.Dispose();
        _cameraSwitchCts = new CancellationTokenSource();

        CaptureButton.IsEnabled = false;
        PreviewPlaceholder.Visibility = Visibility.Visible;
        PreviewPlaceholder.Text = $"Abriendo {device.Name}...";
        CameraStatusText.Text = device.Name;

        try
        {
            await _cameraService.OpenAsync(device, _cameraSwitchCts.Token);
            if (_closing) return;

            // Shows what the driver actually accepted, which may differ from the requested mode; a
            // zero width or height clears the label. Example: 1920, 1080 and 29.97 give "1920×1080
            // · 30 FPS".
            var mode = _cameraService.GetNegotiatedMode();
            VideoModeText.Text = mode.Width > 0 && mode.Height > 0
                ? $"{mode.Width}×{mode.Height} · {Math.Round(mode.Fps):0} FPS"
                : string.Empty;

            CaptureButton.IsEnabled = true;
        }
        catch (OperationCanceledException)
        {
            // Se cancela cuando se cambia de cámara o se cierra la ventana. No se muestra un error.
        }
        catch (Exception ex)
        {
            if (_closing) return;
            PreviewImage.Source = null;
            PreviewPlaceholder.Visibility = Visibility.Visible;
            PreviewPlaceholder.Text = "No fue posible abrir la cámara seleccionada.";
            CameraStatusText.Text = ex.Message;
            VideoModeText.Text = "";
            System.Windows.MessageBox.Show(ex.Message, "MC Translator - Cámara", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Runs on the preview loop thread, and the service disposes the frame as soon as this returns,
    /// so the conversion to a bitmap must happen here and not on the dispatcher.
    /// </summary>
    private void CameraService_FrameReady(object? sender, OpenCvSharp.Mat frame)
    {
        // If the previous bitmap has not yet been shown, this frame is dropped instead of queueing
        // more dispatcher work; the flag returns to 0 only after the UI callback runs or the
        // conversion fails.
        if (Interlocked.Exchange(ref _previewRenderPending, 1) == 1)
            return;

        BitmapSource image;
        try
        {
            image = frame.ToBitmapSource();
            // Freezing lets the bitmap, created on this worker thread, be assigned on the UI
            // thread.
            image.Freeze();

            _ = Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    if (_closing) return;
                    PreviewImage.Source = image;
                    PreviewPlaceholder.Visibility = Visibility.Collapsed;
                }
                finally
                {
                    Interlocked.Exchange(ref _previewRenderPending, 0);
                }
            });
        }
        catch
        {
            // Resetting here keeps one failed conversion from blocking every later preview frame.
            Interlocked.Exchange(ref _previewRenderPending, 0);
        }
    }

    private void CameraService_CameraError(object? sender, string message)
    {
        // The error is raised on the loop thread, so the text is set through the dispatcher.
        _ = Dispatcher.BeginInvoke(() =>
        {
            if (_closing) return;
            CameraStatusText.Text = message;
        });
    }


    /// <summary>
    /// Walks the whole visual tree and returns the Tag of the checked radio in the "CaptureTimer"
    /// group as seconds; it returns 0, meaning no countdown, if none is checked or the Tag is not
    /// an integer.
    /// </summary>
    private int GetSelectedTimerSeconds()
    {
        foreach (var radio in FindVisualChildren<RadioButton>(this))
        {
            if (radio.GroupName != "CaptureTimer") continue;
            if (radio.IsChecked == true && int.TryParse(radio.Tag?.ToString(), out var seconds))
                return seconds;
        }

        return 0;
    }

    private async void CaptureButton_Click(object sender, RoutedEventArgs e)
    {
        if (_capturing) return;
        _capturing = true;
        CaptureButton.IsEnabled = false;
        CameraComboBox.IsEnabled = false;
        RefreshButton.IsEnabled = false;
        CaptureSavedOverlay.Visibility = Visibility.Collapsed;

        try
        {
            var seconds = GetSelectedTimerSeconds();
            if (seconds > 0)
            {
                CountdownOverlay.Visibility = Visibility.Visible;
                // Example: 3 seconds shows 3, 2 and 1 for one second each, then the frame is
                // taken.
                for (var remaining = seconds; remaining >= 1; remaining--)
                {
                    CountdownText.Text = remaining.ToString();
                    await Task.Delay(1000);
                }
                CountdownOverlay.Visibility = Visibility.Collapsed;
            }

            // Takes a clone of the latest full-resolution frame, not the scaled preview, and
            // disposes it at the end of the block; it is null until the loop has read a frame.
            using var frame = _cameraService.GetCurrentFrameClone();
            if (frame is null || frame.Empty())
                throw new InvalidOperationException("La cámara todavía no tiene una imagen disponible.");

            _storageService.SaveJpeg(frame);
            CaptureSavedOverlay.Visibility = Visibility.Visible;
            // The saved overlay stays for 1.8 seconds, and the controls remain disabled until it
            // is hidden.
            await Task.Delay(1800);
            if (!_closing) CaptureSavedOverlay.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            // Closing the window during the countdown stops the camera; that is no failure to show.
            if (_closing) return;
            CountdownOverlay.Visibility = Visibility.Collapsed;
            CaptureSavedOverlay.Visibility = Visibility.Collapsed;
            System.Windows.MessageBox.Show(ex.Message, "MC Translator - Captura", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _capturing = false;
            if (!_closing)
            {
                // Capture is re-enabled only if a device is still open, for example not after a
                // failed open.
                CaptureButton.IsEnabled = _cameraService.IsOpen;
                CameraComboBox.IsEnabled = true;
                RefreshButton.IsEnabled = true;
            }
        }
    }

    private void OpenCapturesButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _storageService.OpenCaptureDirectory();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                "No fue posible abrir la carpeta de capturas.\n\n" + ex.Message,
                "MC Translator",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Order matters: _closing first so queued dispatcher callbacks return early, then cancelling a
    /// pending open, unsubscribing so no new frames are posted, and awaiting StopAsync before
    /// Dispose.
    /// </summary>
    private async void CameraCaptureWindow_Closed(object? sender, EventArgs e)
    {
        _closing = true;
        _cameraSwitchCts?.Cancel();
        _cameraSwitchCts?.Dispose();
        _cameraSwitchCts = null;
        _cameraService.FrameReady -= CameraService_FrameReady;
        _cameraService.CameraError -= CameraService_CameraError;
        await _cameraService.StopAsync();
        _cameraService.Dispose();
    }

    /// <summary>
    /// Depth-first and recursive, yielding matches at every depth, including those nested inside
    /// other matches; a null root yields nothing.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject? dependencyObject) where T : DependencyObject
    {
        if (dependencyObject is null) yield break;
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(dependencyObject);
        for (var i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(dependencyObject, i);
            if (child is T typed) yield return typed;
            foreach (var descendant in FindVisualChildren<T>(child))
                yield return descendant;
        }
    }
}
