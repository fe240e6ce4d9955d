/*
 * Reads frames from a DirectShow video input through AForge, shows throttled preview images and
 * decodes QR codes with ZXing, then raises the decoded text as a payload. Start picks a device,
 * builds a QR-only reader, lowers the capture resolution, subscribes OnNewFrame and starts capture
 * along with a three-second dispatcher watchdog. OnNewFrame then runs on the capture thread for
 * every frame. Each frame bumps a shared counter, which both picks the frames to decode and tells
 * the watchdog whether any frames have arrived. Stop clears the state at once and hands the
 * blocking device shutdown to a background task.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using AForge.Video;
using AForge.Video.DirectShow;
using SalonCheckin.Services.Interfaces;
using ZXing.Common;
using ZXing;
using System.Windows.Threading;

namespace SalonCheckin.QrScanner;

public sealed class CameraScannerInput : IDisposable
{
    /// <summary>
    /// Raised on the capture thread with the decoded text trimmed, at most once per 2.5 seconds
    /// across all codes.
    /// </summary>
    public event EventHandler<string>? PayloadCaptured;

    /// <summary>Invocado en el hilo de captura; el suscriptor debe liberar el bitmap tras usarlo en UI.</summary>
    public event EventHandler<BitmapSource>? PreviewFrameReady;

    private VideoCaptureDevice? _device;
    /// <summary>
    /// Held around each decode so that only one frame at a time uses the shared reader.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Starts at MinValue so the first decoded code always passes the 2.5 second cooldown.
    /// </summary>
    private DateTime _lastEmitUtc = DateTime.MinValue;
    private DateTime _lastPreviewUtc = DateTime.MinValue;
    private BarcodeReaderGeneric? _reader;
    private DispatcherTimer? _watchdog;
    /// <summary>
    /// Written by the capture thread and read by the watchdog and Stop, so it is only touched
    /// through Interlocked or Volatile.
    /// </summary>
    private int _frameCounter;
    private bool _started;
    /// <summary>
    /// True once Start succeeds, and set back to false by the watchdog if no frame has arrived by a
    /// tick, or by Stop.
    /// </summary>
    private bool _available;

    /// <summary>
    /// Frees the GDI bitmap handle that Bitmap.GetHbitmap allocates for each preview frame.
    /// </summary>
    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);

    public bool IsStarted => _started;
    public bool IsAvailable => _available;

    /// <summary>
    /// Treats any failure while listing video input devices as having no camera.
    /// </summary>
    public static bool HasCameraDevice()
    {
        try
        {
            var devices = new FilterInfoCollection(FilterCategory.VideoInputDevice);
            return devices.Count > 0;
        }
        catch
        {
            return false;
        }
    }

    public bool Start(int preferredCameraIndex = 0)
    {
        // A repeated Start does not restart capture and only reports the current availability,
        // which the watchdog may have turned false.
        if (_started)
            return _available;

        try
        {
            var devices = new FilterInfoCollection(FilterCategory.VideoInputDevice);
            if (devices.Count == 0)
            {
                _available = false;
                return false;
            }

            // An out-of-range index falls back to the first device, for example index 3 with two
            // cameras, or -1, both pick device 0.
            var index = preferredCameraIndex >= 0 && preferredCameraIndex < devices.Count
                ? preferredCameraIndex
                : 0;

            var monikerString = devices[index]?.MonikerString;
            if (string.IsNullOrWhiteSpace(monikerString))
            {
                _available = false;
                return false;
            }

            // The reader looks only for QR codes and also tries rotated and inverted (light on
            // dark) images, trading CPU for more reads.
            _reader = new BarcodeReaderGeneric
            {
                AutoRotate = true,
                Options = new DecodingOptions
                {
                    PossibleFormats = new List<BarcodeFormat>
                    {
                        BarcodeFormat.QR_CODE
                    },
                    TryHarder = true,
                    TryInverted = true
                }
            };

            _device = new VideoCaptureDevice(monikerString);
            // Resolution is chosen before Start so that the device opens in that mode.
            TrySelectLowResolution(_device);
            // The handler is attached before Start so the first frames are not missed.
            _device.NewFrame += OnNewFrame;
            try
            {
                _device.Start();
            }
            catch
            {
                // Detaches the handler and clears the device field so a failed start leaves
                // nothing running.
                CleanupDevice();
                _started = false;
                _available = false;
                return false;
            }

            // If camera does not provide frames, force compatibility fallback.
            _watchdog = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(3)
            };
            // Ticks run on the dispatcher of the thread that called Start, every 3 seconds until
            // Stop. The counter is only reset by Stop, so once a single frame arrives this check
            // never fires again.
            _watchdog.Tick += (_, _) =>
            {
                if (Volatile.Read(ref _frameCounter) == 0)
                    _available = false;
            };
            _watchdog.Start();

            _started = true;
            _available = true;
            return true;
        }
        catch
        {
            CleanupDevice();
            _started = false;
            _available = false;
            return false;
        }
    }

    public void Stop()
    {
        if (!_started && _device == null)
            return;

        // Flags are cleared first, so IsStarted and IsAvailable read false while the device is
        // still shutting down.
        _started = false;
        _available = false;
        _watchdog?.Stop();
        _watchdog = null;

        var device = _device;
        _device = null;
        _reader = null;
        // Resetting the counter lets the watchdog of a later Start see zero again until that
        // session's frames arrive.
        Interlocked.Exchange(ref _frameCounter, 0);

        if (device != null)
        {
            // Shutdown runs on the thread pool because WaitForStop blocks until the capture thread
            // ends, and the caller may be the UI thread.
            _ = Task.Run(() => CleanupDevice(device));
        }
    }

    public void Dispose()
    {
        Stop();
    }

    /// <summary>
    /// Clears the field before cleanup so later calls see no device.
    /// </summary>
    private void CleanupDevice()
    {
        var device = _device;
        _device = null;
        if (device != null)
            CleanupDevice(device);
    }

    private void CleanupDevice(VideoCaptureDevice device)
    {
        try
        {
            // Detaching first stops further frames from reaching OnNewFrame while the device winds
            // down.
            device.NewFrame -= OnNewFrame;
            if (device.IsRunning)
            {
                device.SignalToStop();
                try
                {
                    device.WaitForStop();
                }
                catch
                {
                }
            }
        }
        catch
        {
            // If the orderly stop throws, falls back to a direct Stop and ignores its errors too.
            try
            {
                device.Stop();
            }
            catch
            {
            }
        }
    }

    private void OnNewFrame(object? sender, NewFrameEventArgs eventArgs)
    {
        // Counted before any other work, so frames that fail to convert or decode still count
        // toward the watchdog and the one-in-four choice.
        Interlocked.Increment(ref _frameCounter);
        try
        {
            // Works on its own copy of the frame, disposed when the handler returns.
            using var bitmap = (Bitmap)eventArgs.Frame.Clone();

            var previewNow = DateTime.UtcNow;
            // An 80 ms minimum gap allows about 12 previews per second, for example roughly one
            // frame in three from a 30 fps camera.
            if ((previewNow - _lastPreviewUtc).TotalMilliseconds >= 80)
            {
                _lastPreviewUtc = previewNow;
                var preview = ToBitmapSource(bitmap);
                if (preview != null)
                    PreviewFrameReady?.Invoke(this, preview);
            }

            // Decode only one frame in four.
            if (Volatile.Read(ref _frameCounter) % 4 != 0 || _reader == null)
                return;

            // Only frames whose count is a multiple of 4 get here, for example frames 4, 8 and 12,
            // which is about 7.5 decodes per second at 30 fps.
            Result? result;
            lock (_gate)
            {
                var luminance = ToLuminanceSource(bitmap);
                result = luminance == null ? null : _reader.Decode(luminance);
            }

            if (result == null || string.IsNullOrWhiteSpace(result.Text))
                return;
            // The cooldown covers every code, not just a repeat of the same one. If one emits at
            // t=0, any code read at t=1.5 s is dropped and one read at t=2.6 s is emitted.
            if ((DateTime.UtcNow - _lastEmitUtc).TotalSeconds < 2.5)
                return;

            _lastEmitUtc = DateTime.UtcNow;
            PayloadCaptured?.Invoke(this, result.Text.Trim());
        }
        catch
        {
            // Frame decode errors are non-fatal for scanner loop.
        }
    }

    /// <summary>
    /// Converts through a GDI bitmap handle into a WPF image and returns null on any failure.
    /// </summary>
    private static BitmapSource? ToBitmapSource(Bitmap bitmap)
    {
        try
        {
            var hBitmap = bitmap.GetHbitmap();
            try
            {
                var source = Imaging.CreateBitmapSourceFromHBitmap(
                    hBitmap,
                    IntPtr.Zero,
                    System.Windows.Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
                // Freezing lets the image be used from the UI thread even though it was created on
                // the capture thread.
                source.Freeze();
                return source;
            }
            finally
            {
                // Runs in finally so that the handle is freed even when creating the WPF image
                // throws.
                DeleteObject(hBitmap);
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Any other pixel format is first redrawn into a 24 bpp copy, then the raw rows are copied out
    /// for ZXing.
    /// </summary>
    private static RGBLuminanceSource? ToLuminanceSource(Bitmap bitmap)
    {
        // ZXing RGBLuminanceSource expects 24/32bpp pixel data. Normalize first.
        Bitmap? normalized = null;
        try
        {
            var sourceBitmap = bitmap;
            if (sourceBitmap.PixelFormat != PixelFormat.Format32bppArgb &&
                sourceBitmap.PixelFormat != PixelFormat.Format32bppRgb &&
                sourceBitmap.PixelFormat != PixelFormat.Format24bppRgb)
            {
                normalized = new Bitmap(sourceBitmap.Width, sourceBitmap.Height, PixelFormat.Format24bppRgb);
                using var graphics = Graphics.FromImage(normalized);
                graphics.DrawImage(sourceBitmap, 0, 0, sourceBitmap.Width, sourceBitmap.Height);
                sourceBitmap = normalized;
            }

            var rect = new Rectangle(0, 0, sourceBitmap.Width, sourceBitmap.Height);
            var data = sourceBitmap.LockBits(rect, ImageLockMode.ReadOnly, sourceBitmap.PixelFormat);
            try
            {
                // The buffer is the absolute stride times the height, for example 640 px at 24 bpp
                // gives a stride of 1920 and, over 480 rows, 921,600 bytes.
                var bytes = new byte[Math.Abs(data.Stride) * sourceBitmap.Height];
                Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);

                var format = sourceBitmap.PixelFormat switch
                {
                    PixelFormat.Format32bppArgb => RGBLuminanceSource.BitmapFormat.ARGB32,
                    PixelFormat.Format32bppRgb => RGBLuminanceSource.BitmapFormat.RGB32,
                    PixelFormat.Format24bppRgb => RGBLuminanceSource.BitmapFormat.RGB24,
                    _ => RGBLuminanceSource.BitmapFormat.RGB24
                };

                // The source is built from the copied array, which stays valid after UnlockBits
                // and after the normalized copy is disposed.
                return new RGBLuminanceSource(
                    bytes,
                    sourceBitmap.Width,
                    sourceBitmap.Height,
                    format);
            }
            finally
            {
                sourceBitmap.UnlockBits(data);
            }
        }
        finally
        {
            normalized?.Dispose();
        }
    }

    /// <summary>
    /// With capabilities of 320x240, 640x480 and 1280x720 this picks 640x480. With only 320x240 and
    /// 352x288, none is 640 wide, so it picks 320x240, the smallest by area.
    /// </summary>
    private static void TrySelectLowResolution(VideoCaptureDevice device)
    {
        try
        {
            if (device.VideoCapabilities == null || device.VideoCapabilities.Length == 0)
                return;

            // QR scanning works well up to ~720p; extreme resolutions just waste CPU per frame.
            // Pick the smallest capability at least 640 wide, else the smallest capability.
            var preferred = device.VideoCapabilities
                .OrderBy(c => c.FrameSize.Width * c.FrameSize.Height)
                .FirstOrDefault(c => c.FrameSize.Width >= 640);

            preferred ??= device.VideoCapabilities
                .OrderBy(c => c.FrameSize.Width * c.FrameSize.Height)
                .First();

            // Any exception while reading or setting capabilities leaves the device at its default
            // resolution.
            device.VideoResolution = preferred;
        }
        catch
        {
            // Keep device default resolution when capabilities cannot be applied.
        }
    }
}
