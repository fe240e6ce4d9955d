/*
 * Puts a single WPF window into or out of a kiosk lock. While locked, the window is borderless,
 * topmost and sized to the primary screen, minimizing is undone, closing and Alt+F4 are refused
 * with a toast hint, and Windows key presses are marked handled. Attach hooks the window's events
 * once and applies the lock setting; ApplyEnabled switches modes later. AllowCloseOnce lets a
 * single close through while locked.
 */
using System.Windows;
using System.Windows.Input;
using SalonCheckin.Services.Interfaces;

namespace SalonCheckin.Services;

public sealed class KioskShellService : IKioskShellService
{
    private readonly ISettingsService _settings;
    private readonly IAppToastService _toast;
    private Window? _window;
    private bool _locked;
    private bool _allowCloseOnce;

    public KioskShellService(ISettingsService settings, IAppToastService toast)
    {
        _settings = settings;
        _toast = toast;
    }

    public bool IsLocked => _locked;

    public void Attach(Window window)
    {
        // Only the first window is attached, and later calls return early, so the handlers are
        // never hooked twice.
        if (_window is not null)
            return;
        _window = window;
        window.Closing += OnClosing;
        window.PreviewKeyDown += OnPreviewKeyDown;
        window.StateChanged += OnStateChanged;
        // RefreshAsync completes synchronously, so discarding the task loses no work.
        _ = RefreshAsync();
    }

    public Task RefreshAsync()
    {
        ApplyEnabled(_settings.Current.KioskLockEnabled);
        return Task.CompletedTask;
    }

    public void ApplyEnabled(bool enabled)
    {
        // The flag is stored even with no window yet, but Attach overwrites it from settings
        // through RefreshAsync.
        _locked = enabled;
        if (_window is null)
            return;

        if (enabled)
            ApplyLockedChrome(_window);
        else
            ApplyNormalChrome(_window);
    }

    private static void ApplyLockedChrome(Window window)
    {
        // Drop to Normal first so re-maximizing picks up the borderless full-screen frame.
        if (window.WindowState == WindowState.Maximized)
            window.WindowState = WindowState.Normal;

        // Borderless, non-resizable and topmost, then placed at the origin and sized to the
        // primary screen only before maximizing.
        window.WindowStyle = WindowStyle.None;
        window.ResizeMode = ResizeMode.NoResize;
        window.Topmost = true;
        window.Left = 0;
        window.Top = 0;
        window.Width = SystemParameters.PrimaryScreenWidth;
        window.Height = SystemParameters.PrimaryScreenHeight;
        window.WindowState = WindowState.Maximized;
    }

    private static void ApplyNormalChrome(Window window)
    {
        window.Topmost = false;
        window.WindowStyle = WindowStyle.SingleBorderWindow;
        window.ResizeMode = ResizeMode.CanResize;
        // Both branches end maximized, so unlocking never leaves the window minimized or at a
        // normal size.
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Maximized;
            return;
        }

        if (window.WindowState != WindowState.Maximized)
            window.WindowState = WindowState.Maximized;
    }

    private void OnStateChanged(object? sender, EventArgs e)
    {
        if (!_locked || _window is null)
            return;
        // While locked, any minimize is reverted at once by returning the window to maximized.
        if (_window.WindowState == WindowState.Minimized)
            _window.WindowState = WindowState.Maximized;
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // The one-time pass is cleared on every close that proceeds, including unlocked closes, so
        // a pass granted while unlocked does not carry over.
        if (!_locked || _allowCloseOnce)
        {
            _allowCloseOnce = false;
            return;
        }
        e.Cancel = true;
        _toast.Show(
            "Kiosk lock is on. Owner: Setting → PIN → System → This PC → turn off Check-in kiosk lock (or Ctrl+Shift+K).");
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (!_locked)
            return;
        // Alt+F4 arrives as Key.System, with the actual key reported in SystemKey.
        if (e.Key == Key.System && e.SystemKey == Key.F4)
        {
            e.Handled = true;
            _toast.Show("Kiosk lock blocks Alt+F4. Owner can unlock in Setting → System → This PC.");
            return;
        }

        if (e.Key is Key.LWin or Key.RWin)
        {
            e.Handled = true;
            return;
        }
        // Ctrl+Shift+K does not unlock anything here; it only shows the steps for turning the lock
        // off.
        if (e.Key == Key.K && Keyboard.Modifiers.HasFlag(ModifierKeys.Control) &&
            Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            e.Handled = true;
            _toast.Show("Unlock: Setting → PIN → System → This PC → uncheck Check-in kiosk lock → Save this PC.");
        }
    }

    /// <summary>
    /// Lets the next Closing event through even while locked; OnClosing then consumes the pass.
    /// </summary>
    public void AllowCloseOnce() => _allowCloseOnce = true;
}
