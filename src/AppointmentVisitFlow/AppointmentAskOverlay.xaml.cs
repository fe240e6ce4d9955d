/*
 * Holds a title, a detail text and a ShowAskButtons flag as dependency properties, and passes its
 * two button handlers on to the host as YesClicked and NoClicked events that carry no data. The
 * host sets the properties and subscribes to the events.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace SalonCheckin.AppointmentVisitFlow;

public partial class AppointmentAskOverlay : UserControl
{
    /// <summary>
    /// Defaults to an empty string, so the getter returns "" rather than null until a caller sets a
    /// value.
    /// </summary>
    public static readonly DependencyProperty TitleTextProperty =
        DependencyProperty.Register(
            nameof(TitleText),
            typeof(string),
            typeof(AppointmentAskOverlay),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty DetailTextProperty =
        DependencyProperty.Register(
            nameof(DetailText),
            typeof(string),
            typeof(AppointmentAskOverlay),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// Defaults to false.
    /// </summary>
    public static readonly DependencyProperty ShowAskButtonsProperty =
        DependencyProperty.Register(
            nameof(ShowAskButtons),
            typeof(bool),
            typeof(AppointmentAskOverlay),
            new PropertyMetadata(false));

    public event EventHandler? YesClicked;
    public event EventHandler? NoClicked;

    public AppointmentAskOverlay()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Bindings read and write the dependency property directly and skip this wrapper, so logic
    /// added here would not run for bound updates.
    /// </summary>
    public string TitleText
    {
        get => (string)GetValue(TitleTextProperty);
        set => SetValue(TitleTextProperty, value);
    }

    public string DetailText
    {
        get => (string)GetValue(DetailTextProperty);
        set => SetValue(DetailTextProperty, value);
    }

    public bool ShowAskButtons
    {
        get => (bool)GetValue(ShowAskButtonsProperty);
        set => SetValue(ShowAskButtonsProperty, value);
    }

    /// <summary>
    /// The null-conditional call does nothing when no one has subscribed. Which event is raised is
    /// the only signal of which button was pressed.
    /// </summary>
    private void OnYes(object sender, RoutedEventArgs e)
    {
        YesClicked?.Invoke(this, EventArgs.Empty);
    }

    private void OnNo(object sender, RoutedEventArgs e)
    {
        NoClicked?.Invoke(this, EventArgs.Empty);
    }
}
