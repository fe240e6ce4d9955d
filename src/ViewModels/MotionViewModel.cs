using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using SalonCheckin.Services.Interfaces;
using SalonCheckin.State;

namespace SalonCheckin.ViewModels;

/// <summary>
/// Joins the camera's motion events to the kiosk: arrival wakes the idle screen, a guest who
/// walks away mid-visit sends the kiosk back to the start.
/// </summary>
public partial class MotionViewModel : ObservableObject
{
    private readonly IMotionService _motion;
    private AppStateViewModel? _app;

    [ObservableProperty]
    private string _status = string.Empty;

    [ObservableProperty]
    private bool _isCameraActive;

    public MotionViewModel(IMotionService motion)
    {
        _motion = motion;
    }

    public void Start(AppStateViewModel app)
    {
        if (_app is not null)
            return;
        _app = app;
        _motion.MotionDetected += (_, _) => OnUi(app.WakeUp);
        _motion.MotionStopped += (_, _) => OnUi(() =>
        {
            if (!app.IsAdminMode && app.CurrentState is not (AppState.Idle or AppState.Reset))
                app.ResetToWelcomePage();
        });
        _motion.StatusChanged += (_, status) => OnUi(() => Status = status);
        _motion.CameraStateChanged += (_, active) => OnUi(() => IsCameraActive = active);
        _motion.Start();
        Status = _motion.Status;
        IsCameraActive = _motion.IsCameraActive;
    }

    private static void OnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
            action();
        else
            dispatcher.BeginInvoke(action);
    }
}
