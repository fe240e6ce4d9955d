/*
 * Throttles incoming frame-difference scores to one sample per 300 ms and, when a sampled score
 * exceeds the threshold, records motion on the injected monitor.
 */
using SalonCheckin.Services.Interfaces;

namespace SalonCheckin.Services;

/// <summary>
/// Optional camera-driven activity signal. Samples raster diff and pokes <see cref="IMotionMonitorService"/>.
/// </summary>
public sealed class FrameDifferenceMonitor
{
    private readonly double _threshold;
    private readonly TimeSpan _sampleInterval = TimeSpan.FromMilliseconds(300);
    private readonly IMotionMonitorService _monitor;
    private DateTime _lastSampleUtc = DateTime.MinValue;

    public FrameDifferenceMonitor(IMotionMonitorService monitor, double threshold = 0.012)
    {
        _monitor = monitor;
        // The threshold is held to 0.001–0.5, so passing 0 yields 0.001 and passing 0.9 yields
        // 0.5.
        _threshold = Math.Clamp(threshold, 0.001, 0.5);
    }

    public void ProcessDifferenceScore(double differenceScore)
    {
        var now = DateTime.UtcNow;
        // Scores arriving within 300 ms of the last sample are dropped, even ones above the
        // threshold.
        if (now - _lastSampleUtc < _sampleInterval)
            return;

        // The sample time advances whether or not this score triggers motion.
        _lastSampleUtc = now;
        if (differenceScore > _threshold)
            _monitor.RecordMotion();
    }
}
