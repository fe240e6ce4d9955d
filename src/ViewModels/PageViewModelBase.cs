using CommunityToolkit.Mvvm.ComponentModel;

namespace SalonCheckin.ViewModels;

/// <summary>
/// Base of every page view-model. Pages can't take the main view-model in their constructors (it builds them),
/// so <see cref="AppStateViewModel"/> attaches itself to each page.
/// </summary>
public abstract partial class PageViewModelBase : ObservableObject
{
    [ObservableProperty]
    private string _title = string.Empty;

    [ObservableProperty]
    private string _subtitle = string.Empty;

    public AppStateViewModel? App { get; private set; }

    public void Attach(AppStateViewModel app) => App = app;

    /// <summary>Runs each time the page is shown.</summary>
    public virtual void OnPageActivated()
    {
    }
}
