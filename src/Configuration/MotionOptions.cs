/*
 * Holds the kiosk motion-detection settings bound from the Kiosk configuration section; any key
 * that section omits keeps the initializer default shown here.
 */
namespace SalonCheckin.Configuration;

public sealed class MotionOptions
{
    public bool MotionDetectionEnabled { get; set; } = true;
    /// <summary>
    /// Simulation is off unless configured, while detection starts on.
    /// </summary>
    public bool MotionSimulationEnabled { get; set; }
    public int MotionSimulationIntervalSeconds { get; set; } = 60;
    /// <summary>
    /// MotionOptionsStore.SaveCamera writes this and the index back to the Kiosk section, clamping
    /// the index at zero and trimming the name.
    /// </summary>
    public string MotionCameraName { get; set; } = "";
    public int MotionCameraIndex { get; set; }
    public double MotionLevelThreshold { get; set; } = 0.05;
    public int MotionCooldownSeconds { get; set; } = 12;
    /// <summary>
    /// Properties without an initializer, such as this one and MotionStableFramesRequired, stay
    /// zero or false unless configured.
    /// </summary>
    public int MotionStartupWarmupSeconds { get; set; }
    public bool MotionDismissOnAbsenceEnabled { get; set; } = true;
    /// <summary>Seconds without motion after a burst before the client prompt is dismissed.</summary>
    public int MotionAbsenceSeconds { get; set; } = 3;
    /// <summary>Cooldown seconds immediately after a prompt auto-dismisses for absence.</summary>
    public int MotionAbsenceGraceSeconds { get; set; } = 10;
    public double MotionOccupancyThreshold { get; set; } = 0.015;
    public double MotionOccupancyLeaveThreshold { get; set; } = 0.008;
    public double MotionLeavePeakFraction { get; set; } = 0.35;
    public int MotionStableFramesRequired { get; set; }
    public int MotionBaselineSampleCount { get; set; } = 2;
    public bool MotionPreferLowCameraResolution { get; set; } = true;
    public int MotionArrivalMotionFrames { get; set; } = 1;
    public int MotionArrivalOccupancyFrames { get; set; } = 2;
    public bool MotionFastApproachEnabled { get; set; } = true;
    public bool MotionArrivalUseOccupancy { get; set; } = true;
    public double MotionArrivalOccupancyDelta { get; set; } = 0.008;
    public bool MotionArrivalRequireOccupancyDelta { get; set; }
}
