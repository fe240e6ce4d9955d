/*
 * Motion timer contract that records the last motion time, checks for quiet periods of a given
 * length, and can be paused, resumed, started or stopped.
 */
using System;

namespace SalonCheckin.Services.Interfaces;

public interface IMotionMonitorService
{
    DateTime LastMotionTime { get; }
    TimeSpan NoMotionTimeout { get; }
    bool IsPaused { get; }
    void RecordMotion();
    bool NoMotionFor(TimeSpan duration);
    void Pause();
    void Resume();
    void ForceResume();
    void Start();
    void Stop();
}
