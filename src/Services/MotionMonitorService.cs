/*
 * Tracks when motion was last seen and answers whether none has occurred for a given duration,
 * with counted pauses that suppress no-motion reports. Start stamps the motion time once so the
 * idle window begins at startup; Stop only clears the started flag, so a later Start stamps again.
 * Motion time and pause depth are read and changed under one lock.
 */
using SalonCheckin.Services.Interfaces;

namespace SalonCheckin.Services;

public sealed class MotionMonitorService : IMotionMonitorService
{
    private readonly object _sync = new();
    /// <summary>
    /// The 30 s value is only exposed through NoMotionTimeout; NoMotionFor uses the duration its
    /// caller passes.
    /// </summary>
    private readonly TimeSpan _noMotionTimeout = TimeSpan.FromSeconds(30);
    private DateTime _lastMotionTime = DateTime.UtcNow;
    private bool _started;
    private int _pauseDepth;

    public DateTime LastMotionTime
    {
        get
        {
            lock (_sync)
                return _lastMotionTime;
        }
    }

    public TimeSpan NoMotionTimeout => _noMotionTimeout;

    public bool IsPaused
    {
        get
        {
            lock (_sync)
                return _pauseDepth > 0;
        }
    }

    public void RecordMotion()
    {
        lock (_sync)
            _lastMotionTime = DateTime.UtcNow;
    }

    public bool NoMotionFor(TimeSpan duration)
    {
        lock (_sync)
        {
            // While paused, motion is treated as recent whatever duration is asked.
            if (_pauseDepth > 0)
                return false;
            return DateTime.UtcNow - _lastMotionTime >= duration;
        }
    }

    public void Pause()
    {
        lock (_sync)
            _pauseDepth++;
    }

    public void Resume()
    {
        lock (_sync)
        {
            if (_pauseDepth > 0)
                _pauseDepth--;
            // Leaving the last pause resets the motion time, so the idle count restarts from the
            // resume.
            if (_pauseDepth == 0)
                _lastMotionTime = DateTime.UtcNow;
        }
    }

    public void ForceResume()
    {
        lock (_sync)
        {
            // Clears every nested pause at once and restarts the idle count.
            _pauseDepth = 0;
            _lastMotionTime = DateTime.UtcNow;
        }
    }

    public void Start()
    {
        // Repeated Start calls do not re-stamp the motion time until Stop has been called.
        if (_started)
            return;
        _started = true;
        RecordMotion();
    }

    public void Stop() => _started = false;
}
