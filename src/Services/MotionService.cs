/*
 * Turns per-frame camera analysis into kiosk check-in signals. A MotionDetector reports motion and
 * occupancy for each frame to OnFrameAnalyzed. Outside a presence session, that handler waits for
 * an empty-scene baseline, arms after a warmup and a quiet streak, then raises MotionDetected when
 * a client approaches. After BeginPresenceSession, it watches for the client leaving and raises
 * MotionStopped once they have been gone long enough. RearmAfterSession or ResetBaseline return it
 * to watching for arrivals. Frame handling and the public methods share the arming and session
 * fields, and status text and events are marshalled to the WPF dispatcher through RunOnUiThread.
 */
using System;
using System.Linq;
using System.Threading;
using MotionDetection;
using SalonCheckin.Configuration;
using SalonCheckin.Services.Interfaces;

namespace SalonCheckin.Services;

public sealed class MotionService : IMotionService
{
    private readonly MotionOptions _settings;
    private readonly IMotionMonitorService _motionMonitor;
    private readonly FrameDifferenceMonitor _frameDiff;
    private Timer? _simulationTimer;
    private MotionDetector? _detector;
    /// <summary>
    /// Time of the last accepted trigger, used for the cooldown; MinValue lets the first trigger
    /// pass.
    /// </summary>
    private DateTime _lastTriggerUtc = DateTime.MinValue;
    /// <summary>
    /// Null while the client is seen; set on the first frame that looks empty and cleared by any
    /// frame that shows the client again.
    /// </summary>
    private DateTime? _absenceStartedUtc;
    private double _peakMotionLevel;
    private double _peakOccupancyLevel;
    /// <summary>
    /// Highest occupancy seen during the current session, seeded from the approach frame;
    /// GetSessionDropTarget scales it to decide when the chair is empty.
    /// </summary>
    private double _sessionPeakOccupancy;
    private string _status = "Motion sensor starting…";
    private bool _started;
    private bool _presenceSessionActive;
    private bool _absenceNotified;
    private DateTime _lastStatusUpdateUtc = DateTime.MinValue;
    private DateTime _presenceGraceUntilUtc = DateTime.MinValue;
    /// <summary>
    /// Volatile because IsCameraActive may be read on a different thread from the one that sets it.
    /// </summary>
    private volatile bool _cameraActive;
    /// <summary>
    /// MinValue means no baseline has been seen yet; otherwise the warmup in UpdateArming is
    /// counted from this time.
    /// </summary>
    private DateTime _baselineReadyUtc = DateTime.MinValue;
    private bool _armedForArrival;
    /// <summary>
    /// Count of consecutive frames below the motion threshold; arming needs
    /// MotionStableFramesRequired of them.
    /// </summary>
    private int _stableLowMotionStreak;
    /// <summary>
    /// Smoothed occupancy of the empty scene while arming; 0 means not yet seeded, and arrival
    /// thresholds are measured above it.
    /// </summary>
    private double _idleOccupancyLevel;
    /// <summary>
    /// Set when an arrival fires, so a client who stays in view does not fire again until occupancy
    /// drops back.
    /// </summary>
    private bool _motionApproachLatched;
    private double _lastApproachOccupancy;
    private bool _isEnabled = true;
    private int _approachStreak;

    public MotionService(MotionOptions settings, IMotionMonitorService motionMonitor)
    {
        _settings = settings;
        _motionMonitor = motionMonitor;
        // The frame-difference threshold is 35% of the motion threshold with a floor of 0.004, for
        // example 0.02 gives 0.007 and 0.01 gives 0.004.
        _frameDiff = new FrameDifferenceMonitor(motionMonitor, Math.Max(0.004, settings.MotionLevelThreshold * 0.35));
    }

    public event EventHandler? MotionDetected;
    public event EventHandler? MotionStopped;
    public event EventHandler<bool>? CameraStateChanged;
    public event EventHandler<string>? StatusChanged;

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            _isEnabled = value;
            // Pausing only changes the status here; OnFrameAnalyzed ignores every frame while
            // disabled, so absence and arrival checks also stop.
            if (!value) SetStatus("Motion detection paused.");
        }
    }

    public bool IsCameraActive => _cameraActive;

    public string Status => _status;

    public void Start()
    {
        // Repeated calls do nothing until Stop clears the flag.
        if (_started) return;
        _started = true;

        SetStatus("Motion sensor starting…");
        _motionMonitor.Start();

        if (_settings.MotionSimulationEnabled && _settings.MotionSimulationIntervalSeconds > 0)
        {
            // Simulated motion bypasses the cooldown and the enabled check, so it fires every
            // interval even while detection is paused. The timer ticks on a pool thread, so the
            // motion is raised on the UI thread like a camera arrival.
            _simulationTimer = new Timer(
                _ => RunOnUiThread(() => RaiseMotion(bypassCooldown: true)),
                null,
                TimeSpan.FromSeconds(_settings.MotionSimulationIntervalSeconds),
                TimeSpan.FromSeconds(_settings.MotionSimulationIntervalSeconds));

            SetStatus("Motion simulation enabled.");
        }

        // When detection is off but simulation is on, the simulation status set above is left in
        // place.
        if (_settings.MotionDetectionEnabled)
            StartDetector();
        else if (!_settings.MotionSimulationEnabled)
            SetStatus("Motion detection disabled — tap to wake.");
    }

    public void Stop()
    {
        // The simulation timer and the detector are torn down before the session is ended and the
        // monitor stopped, so no late tick or frame acts on the cleared state.
        _simulationTimer?.Dispose();
        _simulationTimer = null;
        StopDetector();
        EndPresenceSession();
        _motionMonitor.Stop();
        _started = false;
        SetCameraActive(false);
        SetStatus("Motion sensor stopped.");
    }

    public void SimulateMotion()
    {
        // Runs on the caller's thread and skips both the cooldown and the enabled check.
        _motionMonitor.RecordMotion();
        RaiseMotion(bypassCooldown: true);
    }

    public void BeginPresenceSession()
    {
        // With dismiss-on-absence off, no session starts, so frames keep being checked for
        // arrivals and MotionStopped is never raised.
        if (!_settings.MotionDismissOnAbsenceEnabled) return;
        _presenceSessionActive = true;
        _absenceNotified = false;
        _absenceStartedUtc = null;
        _sessionPeakOccupancy = Math.Max(_lastApproachOccupancy, _peakOccupancyLevel);
        // Baseline adaptation stays off for the whole session and is switched back on only in
        // EndPresenceSession.
        if (_detector != null) _detector.BaselineAdaptationEnabled = false;
        // The grace period is at least 8 seconds, so a configured 5 becomes 8.
        var graceSeconds = Math.Max(8, _settings.MotionAbsenceGraceSeconds);
        _presenceGraceUntilUtc = DateTime.UtcNow.AddSeconds(graceSeconds);
        SetStatus("Check-in active — step away to return to start.");
    }

    /// <summary>
    /// Ends the grace period now, so absence counting can dismiss on the next frames.
    /// </summary>
    public void EndPresenceGracePeriod() => _presenceGraceUntilUtc = DateTime.UtcNow;

    /// <summary>
    /// Restarts the absence clock from an outside sign of presence; it does nothing outside a
    /// session.
    /// </summary>
    public void PulsePresence()
    {
        if (!_presenceSessionActive) return;
        _absenceStartedUtc = null;
        _absenceNotified = false;
    }

    /// <summary>
    /// The session is ended even when no detector is running, and only the baseline reset is
    /// skipped then.
    /// </summary>
    public void ResetBaseline()
    {
        EndPresenceSession();
        if (_detector == null || !_detector.IsRunning) return;
        _detector.ResetBaseline();
        _peakMotionLevel = 0;
        _peakOccupancyLevel = 0;
        _baselineReadyUtc = DateTime.MinValue;
        _approachStreak = 0;
        ResetArmingState();
        SetStatus("Motion baseline reset — step up when ready.");
    }

    /// <summary>
    /// With no detector running, one is started if detection is on and Start has run; without a
    /// baseline, a full reset is done; otherwise only the latches and arming state are cleared and
    /// the current baseline is kept.
    /// </summary>
    public void RearmAfterSession()
    {
        EndPresenceSession();

        if (_detector == null || !_detector.IsRunning)
        {
            if (_settings.MotionDetectionEnabled && _started)
                StartDetector();
            return;
        }

        if (!_detector.HasBaseline)
        {
            ResetBaseline();
            return;
        }

        _detector.ResetMotionLatch();
        _peakMotionLevel = 0;
        _peakOccupancyLevel = 0;
        _approachStreak = 0;
        _motionApproachLatched = false;
        _stableLowMotionStreak = 0;
        // The timestamp is back-dated past the warmup, so UpdateArming can count quiet frames at
        // once; with a 5-second warmup it becomes now minus 6 seconds. It is also not MinValue, so
        // OnBaselineReady does not run again.
        _baselineReadyUtc = DateTime.UtcNow.AddSeconds(-GetWarmupSeconds() - 1);
        _armedForArrival = false;
        _idleOccupancyLevel = 0;
        SetStatus($"Ready for next client ({_detector.OpenedCameraName})…");
    }

    public void Dispose() => Stop();

    /// <summary>
    /// Clears every session field and turns baseline adaptation back on; it is safe to call when no
    /// session is active.
    /// </summary>
    private void EndPresenceSession()
    {
        _presenceSessionActive = false;
        _absenceNotified = false;
        _absenceStartedUtc = null;
        _sessionPeakOccupancy = 0;
        if (_detector != null) _detector.BaselineAdaptationEnabled = true;
    }

    private void StartDetector()
    {
        // Any existing detector is disposed first, so only one ever reports frames here.
        StopDetector();
        _detector = new MotionDetector(
            _settings.MotionCameraIndex,
            _settings.MotionLevelThreshold,
            string.IsNullOrWhiteSpace(_settings.MotionCameraName) ? null : _settings.MotionCameraName,
            _settings.MotionOccupancyThreshold,
            _settings.MotionBaselineSampleCount,
            _settings.MotionPreferLowCameraResolution,
            0.55);

        _detector.CameraOpened += OnCameraOpened;
        _detector.CameraOpenFailed += OnCameraOpenFailed;
        _detector.FrameAnalyzed += OnFrameAnalyzed;
        _detector.Start();
    }

    /// <summary>
    /// Handlers are detached before stopping, so a frame arriving during shutdown does not reach
    /// this service.
    /// </summary>
    private void StopDetector()
    {
        if (_detector == null) return;
        _detector.CameraOpened -= OnCameraOpened;
        _detector.CameraOpenFailed -= OnCameraOpenFailed;
        _detector.FrameAnalyzed -= OnFrameAnalyzed;
        _detector.Stop();
        _detector.Dispose();
        _detector = null;
    }

    private void OnCameraOpened(object? sender, EventArgs e)
    {
        var name = _detector?.OpenedCameraName ?? "camera";
        SetCameraActive(true);
        SetStatus(_detector?.HasBaseline == true
            ? $"Watching for movement ({name})…"
            : $"Learning empty scene ({name})… step back for a moment.");
    }

    private void OnCameraOpenFailed(object? sender, string message)
    {
        SetCameraActive(false);
        SetStatus("Camera unavailable — tap to wake.");
    }

    private void OnFrameAnalyzed(object? sender, MotionFrameEventArgs e)
    {
        // While paused, the frame does not feed the frame-difference monitor or update peaks,
        // status or absence.
        if (!_isEnabled) return;

        _frameDiff.ProcessDifferenceScore(e.MotionLevel);
        _peakMotionLevel = Math.Max(_peakMotionLevel, e.MotionLevel);
        _peakOccupancyLevel = Math.Max(_peakOccupancyLevel, e.OccupancyLevel);

        // While no baseline exists, the arming state is kept clear and the timestamp stays
        // MinValue, so OnBaselineReady runs once on the first frame that has one.
        if (_detector?.HasBaseline != true)
        {
            _baselineReadyUtc = DateTime.MinValue;
            ResetArmingState();
        }
        else if (_baselineReadyUtc == DateTime.MinValue)
        {
            OnBaselineReady();
        }

        // During a session, frames only raise the session peak, and no arrival can fire.
        if (_presenceSessionActive)
            _sessionPeakOccupancy = Math.Max(_sessionPeakOccupancy, e.OccupancyLevel);
        else if (_detector?.HasBaseline == true)
            EvaluateArrivalTrigger(e);

        // Absence is checked only during an active session with dismiss enabled that has not yet
        // been dismissed.
        if (!_presenceSessionActive || !_settings.MotionDismissOnAbsenceEnabled || _absenceNotified)
        {
            UpdateStatus(e);
            return;
        }

        var inGrace = DateTime.UtcNow < _presenceGraceUntilUtc;

        // The absence clock starts even during grace, so a client who leaves during grace can be
        // dismissed on the first frame after it ends.
        if (IsClientGone(e))
        {
            _absenceStartedUtc ??= DateTime.UtcNow;
            if (!inGrace)
            {
                // At least 2 seconds of continuous absence are required, so a configured 0 becomes
                // 2.
                var absenceNeeded = Math.Max(2, _settings.MotionAbsenceSeconds);
                if ((DateTime.UtcNow - _absenceStartedUtc.Value).TotalSeconds >= absenceNeeded)
                    TriggerAbsenceDismiss(e);
            }
        }
        else
        {
            _absenceStartedUtc = null;
        }

        UpdateStatus(e);
    }

    /// <summary>
    /// A motion frame always counts as present. Otherwise the client is gone if the scene matches
    /// the empty baseline or occupancy falls to the session drop target.
    /// </summary>
    private bool IsClientGone(MotionFrameEventArgs e)
    {
        if (e.IsMotion) return false;
        if (MatchesEmptyScene(e)) return true;
        return e.OccupancyLevel <= GetSessionDropTarget();
    }

    /// <summary>
    /// "Left the chair" target. We use a configurable fraction of the observed
    /// occupancy peak. This stays below small release dips but still reacts
    /// well before returning to the empty-scene baseline.
    /// </summary>
    private double GetSessionDropTarget()
    {
        // With an occupancy threshold of 0.1, a peak below 0.04 uses the plain leave threshold. A
        // peak of 0.3 with fraction 0.5 and leave threshold 0.05 gives max(0.05, 0.15) = 0.15.
        var arrivalPeak = Math.Max(_sessionPeakOccupancy, _lastApproachOccupancy);
        if (arrivalPeak < _settings.MotionOccupancyThreshold * 0.4)
            return GetLeaveThreshold();

        return Math.Max(GetLeaveThreshold(), arrivalPeak * _settings.MotionLeavePeakFraction);
    }

    private bool MatchesEmptyScene(MotionFrameEventArgs e)
    {
        // Strict idle match only — never uses the (possibly inflated) arrival threshold.
        return _detector?.HasBaseline == true && e.OccupancyLevel < GetLeaveThreshold();
    }

    /// <summary>
    /// The lower of the leave and arrival thresholds, so leaving never needs less occupancy than
    /// arriving needs.
    /// </summary>
    private double GetLeaveThreshold()
    {
        return Math.Min(
            _settings.MotionOccupancyLeaveThreshold,
            _settings.MotionOccupancyThreshold);
    }

    /// <summary>
    /// Clearing the session lets the next frame evaluate arrivals again, while baseline adaptation
    /// stays off until EndPresenceSession runs.
    /// </summary>
    private void TriggerAbsenceDismiss(MotionFrameEventArgs e)
    {
        _absenceNotified = true;
        _presenceSessionActive = false;
        RunOnUiThread(RaiseMotionStopped);
    }

    private void UpdateStatus(MotionFrameEventArgs e)
    {
        // Status is rebuilt at most once per second, and the peaks shown are the highest values
        // since the last rebuild, reset after reading.
        if (DateTime.UtcNow - _lastStatusUpdateUtc < TimeSpan.FromSeconds(1))
            return;
        _lastStatusUpdateUtc = DateTime.UtcNow;

        var peakMotion = _peakMotionLevel * 100;
        var peakOccupancy = _peakOccupancyLevel * 100;
        _peakMotionLevel = 0;
        _peakOccupancyLevel = 0;

        string status;
        if (_presenceSessionActive)
        {
            // The countdown is max(2, MotionAbsenceSeconds) minus the time already absent, floored
            // at 0: with 5 needed and 1.4 elapsed, 3.6 shows as "4s".
            status = DateTime.UtcNow < _presenceGraceUntilUtc
                ? "Check-in — getting started…"
                : _absenceStartedUtc is null
                    ? $"Check-in — presence {peakOccupancy:0.0}%. Step away to cancel."
                    : $"Stepped away — returning to start in {Math.Max(0, Math.Max(2, _settings.MotionAbsenceSeconds) - (DateTime.UtcNow - _absenceStartedUtc.Value).TotalSeconds):0}s…";
        }
        else if (_detector?.HasBaseline != true)
        {
            status = $"Learning empty scene — stay clear of camera ({e.CameraName}).";
        }
        else if (!_armedForArrival)
        {
            status = $"Arming sensor ({e.CameraName})…";
        }
        else
        {
            status = $"Watching — motion {peakMotion:0.0}% / {e.MotionLevelThreshold * 100:0.0}% ({e.CameraName}). Step up to check in.";
        }

        RunOnUiThread(() => SetStatus(status));
    }

    /// <summary>
    /// Starts the warmup clock and clears the arming state and the detector's motion latch.
    /// </summary>
    private void OnBaselineReady()
    {
        _baselineReadyUtc = DateTime.UtcNow;
        ResetArmingState();
        _detector?.ResetMotionLatch();
        var status = $"Camera settling ({_detector?.OpenedCameraName ?? "camera"})…";
        RunOnUiThread(() => SetStatus(status));
    }

    private void ResetArmingState()
    {
        _armedForArrival = false;
        _stableLowMotionStreak = 0;
        _idleOccupancyLevel = 0;
        _motionApproachLatched = false;
        _approachStreak = 0;
    }

    /// <summary>
    /// Unarmed frames go only toward arming, unless a strong approach arms at once. Armed frames
    /// build an approach streak, and a trigger then disarms and latches until occupancy falls back.
    /// </summary>
    private void EvaluateArrivalTrigger(MotionFrameEventArgs e)
    {
        if (!_armedForArrival)
        {
            // A confident adult arriving should not have to wait out the slow
            // quiet-streak arming. Treat a clear approach as that arrival.
            if (_settings.MotionFastApproachEnabled && IsStrongApproach(e))
                ArmForArrival(e);
            else
                UpdateArming(e);

            if (!_armedForArrival) return;
        }

        if (!DetectClientApproach(e))
        {
            // The approach latch and streak clear only when occupancy falls below half the arrival
            // delta above idle, so jitter near the edge does not re-trigger; a motion frame keeps
            // its streak, so a motion-only arrival can reach the required count.
            if (!e.IsOccupied || e.OccupancyLevel < _idleOccupancyLevel + GetArrivalOccupancyDelta() * 0.5)
            {
                _motionApproachLatched = false;
                if (!e.IsMotion) _approachStreak = 0;
            }

            return;
        }

        // While latched, no further arrival fires even if the streak keeps growing.
        if (_motionApproachLatched) return;
        // When enabled, even a motion-driven approach must also show occupancy at least the
        // arrival delta above idle.
        if (_settings.MotionArrivalRequireOccupancyDelta &&
            e.OccupancyLevel < _idleOccupancyLevel + GetArrivalOccupancyDelta())
            return;

        _motionApproachLatched = true;
        _armedForArrival = false;
        _stableLowMotionStreak = 0;
        _approachStreak = 0;
        _lastApproachOccupancy = e.OccupancyLevel;
        // Send priority makes RunOnUiThread use a blocking Invoke, so MotionDetected has run
        // before this frame handler returns. RaiseMotion still applies the enabled check and
        // cooldown.
        RunOnUiThread(() => RaiseMotion(), System.Windows.Threading.DispatcherPriority.Send);
    }

    private bool IsStrongApproach(MotionFrameEventArgs e)
    {
        // With a motion threshold of 0.02, motion of 0.025 or more is strong. Occupancy must reach
        // the larger of 1.6 times the occupancy threshold and idle plus twice the arrival delta.
        if (e.IsMotion && e.MotionLevel >= _settings.MotionLevelThreshold * 1.25)
            return true;
        return e.IsOccupied && e.OccupancyLevel >= Math.Max(
            _settings.MotionOccupancyThreshold * 1.6,
            _idleOccupancyLevel + GetArrivalOccupancyDelta() * 2);
    }

    /// <summary>
    /// Motion frames and occupancy frames add to the same streak. Only an occupancy frame below
    /// idle plus the delta, or an unoccupied frame when occupancy is used, resets it.
    /// </summary>
    private bool DetectClientApproach(MotionFrameEventArgs e)
    {
        if (e.IsMotion)
        {
            _approachStreak++;
            return _approachStreak >= RequiredApproachFrames(motion: true);
        }

        // When occupancy-based arrival is off, only motion frames can count toward an arrival.
        if (!_settings.MotionArrivalUseOccupancy || !e.IsOccupied)
        {
            _approachStreak = 0;
            return false;
        }

        if (e.OccupancyLevel >= _idleOccupancyLevel + GetArrivalOccupancyDelta())
            _approachStreak++;
        else
            _approachStreak = 0;

        return _approachStreak >= RequiredApproachFrames(motion: false);
    }

    private int RequiredApproachFrames(bool motion)
    {
        // Both frame counts are at least 1, so a setting of 0 still needs one frame.
        if (!motion) return Math.Max(1, _settings.MotionArrivalOccupancyFrames);
        return Math.Max(1, _settings.MotionArrivalMotionFrames);
    }

    /// <summary>
    /// The arrival delta is at least 0.004 above idle occupancy.
    /// </summary>
    private double GetArrivalOccupancyDelta() =>
        Math.Max(0.004, _settings.MotionArrivalOccupancyDelta);

    private int GetWarmupSeconds() => Math.Max(0, _settings.MotionStartupWarmupSeconds);

    /// <summary>
    /// Nothing arms before the warmup ends. After that, each quiet frame extends the streak and
    /// folds into the idle level with weights 0.92 and 0.08, so idle 0.05 and a frame at 0.10 give
    /// 0.054.
    /// </summary>
    private void UpdateArming(MotionFrameEventArgs e)
    {
        if ((DateTime.UtcNow - _baselineReadyUtc).TotalSeconds < GetWarmupSeconds())
            return;

        var required = _settings.MotionStableFramesRequired;
        // A required count of zero or less arms on the first frame after the warmup.
        if (required <= 0)
        {
            ArmForArrival(e);
            return;
        }

        if (e.MotionLevel < _settings.MotionLevelThreshold)
        {
            _stableLowMotionStreak++;
            _idleOccupancyLevel = _idleOccupancyLevel <= 0
                ? e.OccupancyLevel
                : _idleOccupancyLevel * 0.92 + e.OccupancyLevel * 0.08;
        }
        else
        {
            _stableLowMotionStreak = 0;
        }

        if (_stableLowMotionStreak >= required)
            ArmForArrival(e);
    }

    private void ArmForArrival(MotionFrameEventArgs e)
    {
        if (_armedForArrival) return;
        _armedForArrival = true;
        _motionApproachLatched = false;
        // The quiet-frame average stays the idle reference; only without one does an unoccupied
        // frame seed it, since an occupied frame shows the client rather than the empty scene.
        if (_idleOccupancyLevel <= 0 && !e.IsOccupied)
            _idleOccupancyLevel = e.OccupancyLevel;
        _detector?.ResetMotionLatch();
        var status = $"Ready — step up to check in ({_detector?.OpenedCameraName ?? "camera"}).";
        RunOnUiThread(() => SetStatus(status));
    }

    /// <summary>
    /// Real triggers need detection enabled and the cooldown elapsed, and they clear the arming
    /// state. Bypassed triggers skip all three and leave the arming state as it is.
    /// </summary>
    private void RaiseMotion(bool bypassCooldown = false)
    {
        if (!_isEnabled && !bypassCooldown) return;

        var now = DateTime.UtcNow;
        if (!bypassCooldown)
        {
            var cooldown = TimeSpan.FromSeconds(_settings.MotionCooldownSeconds);
            if (now - _lastTriggerUtc < cooldown) return;
        }

        _lastTriggerUtc = now;

        if (!bypassCooldown)
            ResetArmingState();

        _motionMonitor.RecordMotion();
        SetStatus("Movement detected — starting check-in…");
        MotionDetected?.Invoke(this, EventArgs.Empty);
    }

    private void RaiseMotionStopped() => MotionStopped?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Runs inline when no WPF application exists or the caller is already on its thread. Send
    /// priority blocks on Invoke, and any other priority is queued with BeginInvoke.
    /// </summary>
    private static void RunOnUiThread(Action action, System.Windows.Threading.DispatcherPriority priority = System.Windows.Threading.DispatcherPriority.Normal)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        if (priority == System.Windows.Threading.DispatcherPriority.Send)
            dispatcher.Invoke(action, priority);
        else
            dispatcher.BeginInvoke(action, priority);
    }

    private void SetStatus(string status)
    {
        // An unchanged status raises no event.
        if (_status == status) return;
        _status = status;
        StatusChanged?.Invoke(this, status);
    }

    private void SetCameraActive(bool active)
    {
        if (_cameraActive == active) return;
        _cameraActive = active;
        CameraStateChanged?.Invoke(this, active);
    }
}
