/*
 * Tracks the time of the last user interaction and reports a timeout once 30 seconds pass without
 * one. Pausing is counted, so nested Pause calls need matching Resume calls, and IsTimedOut
 * returns false while any pause is held. One lock guards both the interaction time and the pause
 * depth.
 */
using SalonCheckin.Services.Interfaces;

namespace SalonCheckin.Services;

public sealed class InactivityService : IInactivityService
{
    private readonly object _sync = new();
    private readonly TimeSpan _timeout = TimeSpan.FromSeconds(30);
    private DateTime _lastInteraction = DateTime.UtcNow;
    private int _pauseDepth;

    public TimeSpan Timeout => _timeout;

    public DateTime LastInteraction
    {
        get
        {
            lock (_sync)
                return _lastInteraction;
        }
    }

    public bool IsPaused
    {
        get
        {
            lock (_sync)
                return _pauseDepth > 0;
        }
    }

    public void RecordActivity()
    {
        lock (_sync)
            _lastInteraction = DateTime.UtcNow;
    }

    public bool IsTimedOut()
    {
        lock (_sync)
        {
            if (_pauseDepth > 0)
                return false;
            return DateTime.UtcNow - _lastInteraction >= _timeout;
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
            // Resume calls beyond the number of pauses are ignored rather than driving the depth
            // negative.
            if (_pauseDepth > 0)
                _pauseDepth--;
            // Leaving the last pause restarts the window, so the 30 s counts from the resume
            // rather than from the interaction before pausing.
            if (_pauseDepth == 0)
                _lastInteraction = DateTime.UtcNow;
        }
    }

    public void ForceResume()
    {
        lock (_sync)
        {
            // Clears every nested pause at once and restarts the window.
            _pauseDepth = 0;
            _lastInteraction = DateTime.UtcNow;
        }
    }
}
