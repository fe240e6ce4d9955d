/*
 * Disposable camera motion detector. It raises events for motion, for motion stopping, for camera
 * state and for status text, and has calls for presence sessions, resetting the baseline and
 * re-arming.
 */
using System;

namespace SalonCheckin.Services.Interfaces;

public interface IMotionService : IDisposable
{
    bool IsEnabled { get; set; }
    bool IsCameraActive { get; }
    string Status { get; }
    event EventHandler? MotionDetected;
    event EventHandler? MotionStopped;
    event EventHandler<bool>? CameraStateChanged;
    event EventHandler<string>? StatusChanged;
    void Start();
    void Stop();
    /// <summary>
    /// Lets motion be raised without any camera input.
    /// </summary>
    void SimulateMotion();
    void BeginPresenceSession();
    void EndPresenceGracePeriod();
    void PulsePresence();
    void ResetBaseline();
    void RearmAfterSession();
}
