/*
 * Idle tracker: recorded activity stamps a time, a timeout tests against it, and tracking can be
 * paused or resumed.
 */
using System;

namespace SalonCheckin.Services.Interfaces;

public interface IInactivityService
{
    TimeSpan Timeout { get; }
    DateTime LastInteraction { get; }
    bool IsPaused { get; }
    void RecordActivity();
    bool IsTimedOut();
    void Pause();
    void Resume();
    void ForceResume();
}
