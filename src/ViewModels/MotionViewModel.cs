using CommunityToolkit.Mvvm.ComponentModel;
using SalonCheckin.Services.Interfaces;

namespace SalonCheckin.ViewModels;

/// <summary>
/// Owns the camera's motion events and wakes the kiosk through the main view-model.
/// </summary>
public partial class MotionViewModel : ObservableObject
{
    private readonly IMotionService _motion;

    public MotionViewModel(IMotionService motion)
    {
        _motion = motion;
    }

    public void Start(AppStateViewModel app)
    {
    }
}
