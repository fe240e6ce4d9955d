/*
 * Immutable record of one detected motion event: its time, motion level, and the index and name of
 * the camera it came from, all fixed by the constructor.
 */
using System;

namespace MotionDetection;

/// <summary>
/// Описывает одно обнаруженное событие движения.
/// </summary>
public sealed class MotionDetectedEventArgs : EventArgs
{
    public MotionDetectedEventArgs(DateTime timestamp, double motionLevel, int cameraIndex, string cameraName)
    {
        Timestamp = timestamp;
        MotionLevel = motionLevel;
        CameraIndex = cameraIndex;
        CameraName = cameraName;
    }

    public DateTime Timestamp { get; }
    public double MotionLevel { get; }
    public int CameraIndex { get; }
    public string CameraName { get; }
}
