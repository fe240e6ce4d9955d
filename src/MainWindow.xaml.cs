/*
 * Connects the kiosk window to its AppStateViewModel and decides when the on-screen touch keyboard
 * is shown or hidden. Input handlers record user activity and pass scanner text and Enter keys to
 * whatever AppStateViewModel is the DataContext. A window-wide focus handler picks the keyboard
 * state for each newly focused element. The window subscribes to the view model's PropertyChanged
 * so that a page change or a QR overlay toggle also hides the pad.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using SalonCheckin.Helpers;
using SalonCheckin.Services.Interfaces;
using SalonCheckin.ViewModels;
using SalonCheckin.Views;

namespace SalonCheckin;

public partial class MainWindow : Window
{
    private readonly IKioskShellService _kioskShell;
    private AppStateViewModel? _subscribedVm;

    public MainWindow(IKioskShellService kioskShell)
    {
        _kioskShell = kioskShell;
        InitializeComponent();
        // Attach is deferred to Loaded, so the shell receives the window only after its content
        // has loaded.
        Loaded += (_, _) => _kioskShell.Attach(this);

        DataContextChanged += OnDataContextChanged;
        // handledEventsToo is true so that focus changes a child control has already marked
        // handled still reach OnAnyGotFocus.
        AddHandler(UIElement.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnAnyGotFocus), handledEventsToo: true);
    }

    private AppStateViewModel? Vm => DataContext as AppStateViewModel;

    private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching from the previous view model first means a replaced DataContext stops driving
        // the keyboard and is no longer referenced by this handler.
        if (_subscribedVm is not null)
            _subscribedVm.PropertyChanged -= OnVmPropertyChanged;

        _subscribedVm = e.NewValue as AppStateViewModel;

        if (_subscribedVm is not null)
            _subscribedVm.PropertyChanged += OnVmPropertyChanged;
    }

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Any page change or QR overlay toggle hides the pad, so it never stays open over a
        // different screen.
        if (e.PropertyName is nameof(AppStateViewModel.CurrentPage) or nameof(AppStateViewModel.IsQrOverlayVisible))
            TouchKeyboard.HidePad();
    }

    /// <summary>Fires on every mouse click, touch, and pen contact — covers QR overlay and host UI.</summary>
    private void OnUserActivity(object sender, System.Windows.Input.InputEventArgs e) =>
        Vm?.RecordUserActivity();

    /// <summary>
    /// Global preview text input for USB scanners that emit characters without a focused TextBox.
    /// </summary>
    private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Activity is recorded before the empty check, so even an empty composition counts as user
        // activity.
        Vm?.RecordUserActivity();
        if (string.IsNullOrEmpty(e.Text))
            return;
        Vm?.OnScannerTextInput(e.Text);
    }

    /// <summary>Enter key from a scanner that appends CR at end of code.</summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        Vm?.RecordUserActivity();
        // Only Enter goes to the scanner path; any other key only counts as activity.
        if (e.Key == Key.Enter)
            Vm?.OnScannerKeyDown(e.Key);
    }

    private void OnAnyGotFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // The order of checks matters. A visible QR overlay hides the pad regardless of focus. A
        // supported TextBox shows it. Focus moving into the keyboard itself leaves it open, and
        // any other target hides it.
        if (Vm?.IsQrOverlayVisible == true)
        {
            TouchKeyboard.HidePad();
            return;
        }

        if (e.NewFocus is TextBox tb && Views.Controls.RegisterTouchKeyboard.Supports(tb))
        {
            TouchKeyboard.ShowFor(tb);
            return;
        }

        if (e.NewFocus is DependencyObject target && TouchKeyboard.Contains(target))
            return;

        TouchKeyboard.HidePad();
    }
}
