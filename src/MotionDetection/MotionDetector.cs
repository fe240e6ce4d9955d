/*
 * Captures frames from a DirectShow video input device through AForge and rates each frame in two
 * independent ways: a motion level from a two-frame-difference detector, and an occupancy level,
 * the fraction of downscaled grayscale pixels that differ from a stored baseline image. Start
 * chooses a camera, creates the motion processor, requests a new baseline and hooks OnNewFrame,
 * which then runs on the capture thread for every frame. State shared between that thread and
 * callers is read and written under _gate, while the image work runs outside the lock. The
 * baseline is averaged from several quiet frames and afterwards slowly blended toward frames that
 * look empty. Results go out through FrameAnalyzed, and both open failures and per-frame
 * exceptions go out through CameraOpenFailed.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using AForge.Video;
using AForge.Video.DirectShow;
using AForge.Vision.Motion;

namespace MotionDetection;

/// <summary>
/// Выполняет захват кадров с вебкамеры и раздельный анализ Motion/Presence.
/// </summary>
public sealed class MotionDetector : IDisposable
{
    /// <summary>
    /// Gray-level difference (0–255) a pixel must exceed to count as changed in ComputeOccupancy; a
    /// difference of exactly 22 does not count.
    /// </summary>
    private const int PixelDifferenceThreshold = 22;
    /// <summary>
    /// Weight of the current frame in AdaptBaselineSlow: each call moves a baseline pixel 4% of the
    /// way toward it, so 100 toward 200 becomes 104.
    /// </summary>
    private const double BaselineAdaptAlpha = 0.04;
    private readonly int _baselineSampleCount;
    private readonly int _preferredCameraIndex;
    private readonly string? _preferredCameraName;
    private readonly double _motionLevelThreshold;
    private readonly double _occupancyThreshold;
    private readonly bool _preferLowCameraResolution;
    private readonly double _baselineMotionGateFactor;

    private VideoCaptureDevice? _videoSource;
    private AForge.Vision.Motion.MotionDetector? _motionProcessor;
    private bool _disposed;
    private readonly object _gate = new();
    private byte[]? _baselinePixels;
    private int _baselineWidth;
    private int _baselineHeight;
    /// <summary>
    /// Set by RequestBaselineCaptureUnsafe and cleared by AccumulateBaselineSample once enough
    /// samples are averaged; while it is set, quiet frames feed the accumulator instead of
    /// adaptation.
    /// </summary>
    private bool _captureBaselineRequested;
    private int _baselineSamplesCollected;
    private long[]? _baselineAccumulator;
    /// <summary>
    /// Red, green and blue weights used to turn the scaled frame into the grayscale image that both
    /// the baseline and occupancy work on.
    /// </summary>
    private readonly AForge.Imaging.Filters.Grayscale _grayscale = new(0.2125, 0.7154, 0.0721);

    /// <summary>
    /// -1 and an empty name mean no camera is open; Stop restores these values.
    /// </summary>
    private int _openedCameraIndex = -1;
    private string _openedCameraName = "";

    /// <summary>
    /// При <c>true</c> тихо догоняет baseline на пустых кадрах (дрейф света/статика).
    /// Выставь <c>false</c> на время разбора, чтобы фон не затянул присутствующего.
    /// </summary>
    public bool BaselineAdaptationEnabled { get; set; } = true;

    /// <param name="occupancyThreshold">Доля пикселей кадра, отличающихся от baseline. Отдельно от Motion.</param>
    public MotionDetector(int cameraIndex = 0, double motionLevelThreshold = 0.05, string? cameraName = null,
        double occupancyThreshold = 0.012, int baselineSampleCount = 2, bool preferLowCameraResolution = true,
        double baselineMotionGateFactor = 0.55)
    {
        _preferredCameraIndex = cameraIndex;
        _motionLevelThreshold = motionLevelThreshold;
        _preferredCameraName = cameraName;
        _occupancyThreshold = occupancyThreshold;
        // Values outside 2..16 are pulled in, so 1 becomes 2 and 40 becomes 16.
        _baselineSampleCount = Math.Clamp(baselineSampleCount, 2, 16);
        _preferLowCameraResolution = preferLowCameraResolution;
        // With the default motion threshold 0.05 and factor 0.55, a frame may join the baseline
        // only while its motion level is below 0.0275.
        _baselineMotionGateFactor = Math.Clamp(baselineMotionGateFactor, 0.25, 0.85);
    }

    /// <summary>
    /// Вызывается на каждый обработанный кадр (Motion + Presence + флаги относительно порогов).
    /// </summary>
    public event EventHandler<MotionFrameEventArgs>? FrameAnalyzed;

    /// <summary>
    /// Вызывается после фактического открытия камеры в методе <see cref="Start"/>.
    /// </summary>
    public event EventHandler? CameraOpened;

    /// <summary>
    /// Вызывается, если не удалось выбрать или открыть обнаруженную камеру.
    /// </summary>
    public event EventHandler<string>? CameraOpenFailed;

    /// <summary>
    /// Показывает, запущен ли детектор движения.
    /// </summary>
    public bool IsRunning { get; private set; }

    /// <summary>
    /// Показывает, собран ли baseline (чистый кадр комнаты для поиска пропаж).
    /// </summary>
    public bool HasBaseline => _baselinePixels is not null;

    /// <summary>
    /// Индекс фактически открытой камеры.
    /// </summary>
    public int OpenedCameraIndex => _openedCameraIndex;

    /// <summary>
    /// Имя фактически открытой камеры.
    /// </summary>
    public string OpenedCameraName => _openedCameraName;
    /// <summary>
    /// Запускает анализ видеопотока и детекцию движения.
    /// </summary>
    public void Start()
    {
        ThrowIfDisposed();

        lock (_gate)
        {
            // A second Start while running does nothing.
            if (IsRunning)
            {
                return;
            }

            // Releases any device or processor left by an earlier attempt that never reached
            // IsRunning, waiting for that device to stop.
            StopCaptureUnsafe()?.WaitForStop();

            var devices = new FilterInfoCollection(FilterCategory.VideoInputDevice);
            if (devices.Count == 0)
            {
                // Failures are reported through the event rather than thrown, and IsRunning stays
                // false.
                CameraOpenFailed?.Invoke(this, "No video devices found.");
                return;
            }

            var index = ResolveCameraIndex(devices);
            if (index < 0)
            {
                CameraOpenFailed?.Invoke(this, "No matching camera found.");
                return;
            }

            _openedCameraIndex = index;
            _openedCameraName = devices[index].Name;
            // Each start gets a fresh processor and a fresh baseline request, so a new baseline is
            // collected from the first quiet frames.
            _motionProcessor = CreateMotionProcessor();
            RequestBaselineCaptureUnsafe();

            _videoSource = new VideoCaptureDevice(devices[index].MonikerString);
            // Picks the smallest frame area and breaks ties by the higher average frame rate; from
            // 640x480@30, 320x240@15 and 320x240@30 it takes 320x240@30.
            if (_preferLowCameraResolution && _videoSource.VideoCapabilities.Length > 0)
            {
                _videoSource.VideoResolution = _videoSource.VideoCapabilities
                    .OrderBy(c => c.FrameSize.Width * c.FrameSize.Height)
                    .ThenByDescending(c => c.AverageFrameRate)
                    .First();
            }

            // The handler is attached before the device starts, so the first frames are not
            // missed.
            _videoSource.NewFrame += OnNewFrame;
            _videoSource.Start();
            IsRunning = true;
        }

        // Raised after the lock is released and only on a successful start; every early return
        // skips it.
        CameraOpened?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Останавливает анализ видеопотока и освобождает устройство.
    /// </summary>
    public void Stop()
    {
        VideoCaptureDevice? stopping;
        lock (_gate)
        {
            stopping = StopCaptureUnsafe();
            IsRunning = false;
            _openedCameraIndex = -1;
            _openedCameraName = "";
        }

        // Waited for outside the lock: the capture thread may be handling a frame and waiting for it.
        stopping?.WaitForStop();
    }

    /// <summary>
    /// Сбрасывает baseline и снимает чистый кадр при следующем access.
    /// </summary>
    public void ResetBaseline()
    {
        lock (_gate)
        {
            // The processor is rebuilt only while running. Until the new baseline is ready,
            // OnNewFrame reports every frame as occupied.
            if (_motionProcessor is not null && IsRunning)
            {
                _motionProcessor = CreateMotionProcessor();
            }

            RequestBaselineCaptureUnsafe();
        }
    }

    /// <summary>
    /// Сбрасывает фоновую модель Motion без потери baseline (между access).
    /// </summary>
    public void ResetMotionLatch()
    {
        lock (_gate)
        {
            // A new two-frame detector has no previous frame, so motion starts over while the
            // baseline is kept.
            if (_motionProcessor is not null && IsRunning)
            {
                _motionProcessor = CreateMotionProcessor();
            }
        }
    }

    public void Dispose()
    {
        // Repeated calls are no-ops; Stop runs before the flag is set, so ThrowIfDisposed does not
        // fire during teardown.
        if (_disposed)
        {
            return;
        }

        Stop();
        _disposed = true;
    }

    private void RequestBaselineCaptureUnsafe()
    {
        // Clearing all four fields makes HasBaseline false and throws away any partial average.
        _captureBaselineRequested = true;
        _baselineSamplesCollected = 0;
        _baselineAccumulator = null;
        _baselinePixels = null;
    }

    private int ResolveCameraIndex(FilterInfoCollection devices)
    {
        // A case-insensitive name match wins over the index. Otherwise an in-range index is used,
        // and anything else falls back to device 0; for example, index 5 with two devices gives 0.
        if (!string.IsNullOrWhiteSpace(_preferredCameraName))
        {
            for (var i = 0; i < devices.Count; i++)
            {
                if (devices[i].Name.Contains(_preferredCameraName, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
        }

        if (_preferredCameraIndex >= 0 && _preferredCameraIndex < devices.Count)
            return _preferredCameraIndex;

        return devices.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// The two-frames-difference detector compares each frame with the previous one, so the motion
    /// level reacts to change and not to a person sitting still.
    /// </summary>
    private static AForge.Vision.Motion.MotionDetector CreateMotionProcessor() =>
        new AForge.Vision.Motion.MotionDetector(new TwoFramesDifferenceDetector(), new MotionAreaHighlighting());

    private void OnNewFrame(object? sender, NewFrameEventArgs eventArgs)
    {
        AForge.Vision.Motion.MotionDetector? processor;
        byte[]? baseline;
        int bw, bh;
        // Takes a snapshot of shared state under the lock so the image work below can run without
        // holding _gate.
        lock (_gate)
        {
            processor = _motionProcessor;
            baseline = _baselinePixels;
            bw = _baselineWidth;
            bh = _baselineHeight;
        }

        // Null after Stop or before Start, so frames that arrive late are dropped.
        if (processor is null)
        {
            return;
        }

        try
        {
            using var frameCopy = (Bitmap)eventArgs.Frame.Clone();

            // A 640x480 frame becomes 213x160 with the low-resolution preference and 320x240
            // without it; Math.Max keeps at least one pixel per side.
            var divisor = _preferLowCameraResolution ? 3 : 2;
            var targetWidth = Math.Max(1, frameCopy.Width / divisor);
            var targetHeight = Math.Max(1, frameCopy.Height / divisor);
            using var scaled = new Bitmap(frameCopy, new Size(targetWidth, targetHeight));
            using var gray = _grayscale.Apply(scaled);
            // Grayscale bytes are taken before ProcessFrame, so anything the processor draws into
            // the scaled bitmap does not reach the baseline or occupancy data.
            var grayBytes = ExtractGrayBytes(gray);
            var motionLevel = processor.ProcessFrame(scaled);

            lock (_gate)
            {
                // Frames that fail this gate while a baseline is requested are skipped and never
                // fall through to adaptation.
                if (_captureBaselineRequested && motionLevel < _motionLevelThreshold * _baselineMotionGateFactor)
                {
                    AccumulateBaselineSample(grayBytes, gray.Width, gray.Height);
                }
                else if (BaselineAdaptationEnabled && _baselinePixels is not null
                                                     && motionLevel < _motionLevelThreshold * 0.35
                                                     && ComputeOccupancy(grayBytes, _baselinePixels, _baselineWidth, _baselineHeight)
                                                         < _occupancyThreshold * 0.5)
                {
                    // Runs only on very quiet, near-empty frames: with the defaults, motion must
                    // be below 0.0175 and occupancy below 0.006, measured against the live
                    // baseline.
                    AdaptBaselineSlow(grayBytes);
                }
            }

            var isMotion = motionLevel > _motionLevelThreshold;
            // Uses the baseline snapshot taken before this frame's update. Without a baseline,
            // occupancy is 0 but the frame still counts as occupied.
            var occupancy = ComputeOccupancy(grayBytes, baseline, bw, bh);
            var isOccupied = baseline is null || occupancy >= _occupancyThreshold;

            // Raised on the capture thread, outside _gate.
            FrameAnalyzed?.Invoke(this,
                new MotionFrameEventArgs(
                    motionLevel: motionLevel,
                    motionLevelThreshold: _motionLevelThreshold,
                    isMotion: isMotion,
                    occupancyLevel: occupancy,
                    occupancyThreshold: _occupancyThreshold,
                    isOccupied: isOccupied,
                    cameraIndex: _openedCameraIndex,
                    cameraName: _openedCameraName));
        }
        catch (Exception ex)
        {
            // Frame-processing errors are reported through the same event as open failures, and
            // capture keeps running.
            CameraOpenFailed?.Invoke(this, ex.Message);
        }
    }

    private void AccumulateBaselineSample(byte[] grayPixels, int width, int height)
    {
        // A size change restarts accumulation and discards samples taken at the old size.
        if (_baselineAccumulator is null || _baselineWidth != width || _baselineHeight != height)
        {
            _baselineWidth = width;
            _baselineHeight = height;
            _baselineAccumulator = new long[grayPixels.Length];
            _baselineSamplesCollected = 0;
        }

        for (var i = 0; i < grayPixels.Length; i++)
        {
            _baselineAccumulator[i] += grayPixels[i];
        }

        _baselineSamplesCollected++;

        // With the count of 2, the first sample returns here and the second finishes the baseline.
        if (_baselineSamplesCollected < _baselineSampleCount)
        {
            return;
        }

        _baselinePixels = new byte[grayPixels.Length];
        for (var i = 0; i < grayPixels.Length; i++)
        {
            // Integer division truncates, so the samples 100 and 101 average to 100.
            _baselinePixels[i] = (byte)(_baselineAccumulator[i] / _baselineSampleCount);
        }

        _baselineAccumulator = null;
        _captureBaselineRequested = false;

        if (_motionProcessor is not null)
        {
            // The motion processor is restarted once the baseline is in place.
            _motionProcessor = CreateMotionProcessor();
        }
    }

    private void AdaptBaselineSlow(byte[] grayPixels)
    {
        if (_baselinePixels is null || grayPixels.Length != _baselinePixels.Length)
        {
            return;
        }

        const double alpha = BaselineAdaptAlpha;
        var complement = 1.0 - alpha;

        for (var i = 0; i < _baselinePixels.Length; i++)
        {
            // The byte cast truncates, so small brightening can be lost: 100 toward 110 gives
            // 100.4, which is stored as 100.
            _baselinePixels[i] = (byte)(_baselinePixels[i] * complement + grayPixels[i] * alpha);
        }
    }

    private static byte[] ExtractGrayBytes(Bitmap gray)
    {
        var rect = new Rectangle(0, 0, gray.Width, gray.Height);
        var data = gray.LockBits(rect, ImageLockMode.ReadOnly, gray.PixelFormat);
        try
        {
            // The copy includes row padding up to the stride, which the loops below skip.
            var byteCount = Math.Abs(data.Stride) * gray.Height;
            var raw = new byte[byteCount];
            Marshal.Copy(data.Scan0, raw, 0, byteCount);

            if (gray.PixelFormat == PixelFormat.Format8bppIndexed)
            {
                // One byte per pixel: each row copies only Width bytes. With width 213 and stride
                // 216, three padding bytes per row are dropped.
                var dense = new byte[gray.Width * gray.Height];
                for (var y = 0; y < gray.Height; y++)
                {
                    Buffer.BlockCopy(raw, y * data.Stride, dense, y * gray.Width, gray.Width);
                }

                return dense;
            }

            // Any other format is read as three bytes per pixel, with the channels averaged
            // equally.
            var result = new byte[gray.Width * gray.Height];
            var idx = 0;
            for (var y = 0; y < gray.Height; y++)
            {
                var rowOffset = y * data.Stride;
                for (var x = 0; x < gray.Width; x++)
                {
                    var p = rowOffset + x * 3;
                    result[idx++] = (byte)((raw[p + 2] + raw[p + 1] + raw[p]) / 3);
                }
            }

            return result;
        }
        finally
        {
            gray.UnlockBits(data);
        }
    }

    private static double ComputeOccupancy(byte[] current, byte[]? baseline, int baselineWidth, int baselineHeight)
    {
        // Returns 0 when there is no baseline or the sizes differ. OnNewFrame handles a missing
        // baseline separately by reporting the frame as occupied.
        if (baseline is null || current.Length != baseline.Length)
        {
            return 0;
        }

        if (baselineWidth <= 0 || baselineHeight <= 0)
        {
            return 0;
        }

        var changed = 0;
        for (var i = 0; i < current.Length; i++)
        {
            if (Math.Abs(current[i] - baseline[i]) > PixelDifferenceThreshold)
            {
                changed++;
            }
        }

        // For example, 340 changed pixels out of 34,080 (213x160) gives about 0.010, below the
        // default 0.012.
        return changed / (double)current.Length;
    }

    /// <summary>
    /// Returns the device signalled to stop, which the caller waits for.
    /// </summary>
    private VideoCaptureDevice? StopCaptureUnsafe()
    {
        VideoCaptureDevice? stopping = null;
        if (_videoSource is not null)
        {
            // Unhooking first stops further frames from this device reaching OnNewFrame.
            // SignalToStop does not block; the caller waits instead.
            _videoSource.NewFrame -= OnNewFrame;
            if (_videoSource.IsRunning)
            {
                _videoSource.SignalToStop();
                stopping = _videoSource;
            }

            _videoSource = null;
        }

        // Frames already being handled keep their own processor snapshot, and later frames return
        // early.
        _motionProcessor = null;
        return stopping;
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);
}

/// <summary>
/// Событие анализа одного кадра: Motion и Presence оцениваются независимо.
/// </summary>
public sealed class MotionFrameEventArgs : EventArgs
{
    /// <summary>
    /// Carries the thresholds alongside the levels, so handlers can judge or display a frame
    /// without the detector's settings.
    /// </summary>
    public MotionFrameEventArgs(double motionLevel, double motionLevelThreshold, bool isMotion, double occupancyLevel,
        double occupancyThreshold, bool isOccupied, int cameraIndex, string cameraName)
    {
        MotionLevel = motionLevel;
        MotionLevelThreshold = motionLevelThreshold;
        IsMotion = isMotion;
        OccupancyLevel = occupancyLevel;
        OccupancyThreshold = occupancyThreshold;
        IsOccupied = isOccupied;
        CameraIndex = cameraIndex;
        CameraName = cameraName;
    }

    public double MotionLevel { get; }
    public double MotionLevelThreshold { get; }
    public bool IsMotion { get; }
    public double OccupancyLevel { get; }
    public double OccupancyThreshold { get; }
    public bool IsOccupied { get; }
    public int CameraIndex { get; }
    public string CameraName { get; }
}
