using SalonCheckin.Services.Interfaces;
using SalonCheckin.State;

namespace SalonCheckin.ViewModels;

/// <summary>
/// Joins the camera's motion events to the kiosk: arrival wakes the idle screen, a guest who
/// walks away mid-visit sends the kiosk back to the start.
/// </summary>
public class MotionViewModel
{
    private readonly IMotionService _motion;
    private AppStateViewModel? _app;

    public MotionViewModel(IMotionService motion)
    {
        _motion = motion;
    }

    public void Start(AppStateViewModel app)
    {
        if (_app is not null)
            return;
        _app = app;
        _motion.MotionDetected += (_, _) => app.WakeUp();
        _motion.MotionStopped += (_, _) =>
        {
            if (!app.IsAdminMode && app.CurrentState is not (AppState.Idle or AppState.Reset))
                app.ResetToWelcomePage();
        };
        _motion.Start();
    }
}
