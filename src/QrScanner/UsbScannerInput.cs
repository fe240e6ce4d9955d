using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace SalonCheckin.QrScanner;

/// <summary>
/// Captures keyboard-emulation QR/barcode scanner output (HID mode: characters
/// typed rapidly + trailing Enter) and emits the scanned payload.
///
/// Detection model:
///   • Listens on WPF <see cref="UIElement.PreviewTextInput"/> + <see cref="UIElement.PreviewKeyDown"/>
///     without marking Enter as handled.
///   • Buffers characters; a scanner emits them far faster than a human types.
///   • A scan is committed on trailing Enter (suffix mode) OR after an idle gap
///     (covers scanners configured without a suffix).
///   • The buffer is reset whenever inter-key spacing exceeds the burst window,
///     so slow manual typing does not accumulate into one payload.
/// </summary>
public sealed class UsbScannerInput : IDisposable
{
    /// <summary>Max ms between keys for them to count as one scanner burst.</summary>
    private const int BurstGapMs = 120;

    /// <summary>Idle ms after last character that flushes a suffix-less scan.</summary>
    private const int IdleCompleteMs = 80;

    /// <summary>
    /// Raw input device type value that marks a keyboard entry in the device list.
    /// </summary>
    private const int RIM_TYPEKEYBOARD = 1;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetRawInputDeviceList(
        [Out] RAWINPUTDEVICELIST[]? pRawInputDeviceList, ref uint puiNumDevices, uint cbSize);

    [StructLayout(LayoutKind.Sequential)]
    private struct RAWINPUTDEVICELIST
    {
        public nint hDevice;
        public uint dwType;
    }

    private readonly StringBuilder _buffer = new();
    private readonly object _gate = new();
    private Window? _window;
    private DateTime _lastKeyUtc = DateTime.MinValue;
    private DispatcherTimer? _idleTimer;
    private bool _started;
    private bool _attached;

    /// <summary>Fired when a complete scanner payload has been captured.</summary>
    public event EventHandler<string>? PayloadCaptured;

    public bool IsStarted => _started;

    /// <summary>
    /// True when Windows reports extra keyboard HID devices (typical scanner present).
    /// </summary>
    public static bool IsDeviceLikelyPresent()
    {
        try
        {
            // One keyboard is assumed to be the built-in or attached keyboard; a second one is
            // taken as a likely scanner.
            return CountKeyboardHidDevices() >= 2;
        }
        catch
        {
            // Any failure of the native query is reported as "no scanner" rather than propagated.
            return false;
        }
    }

    public void Start(Window window)
    {
        // Repeated Start calls are ignored, so handlers and the idle timer are wired once.
        if (_started) return;
        _window = window ?? throw new ArgumentNullException(nameof(window));
        _started = true;

        // Input priority keeps the idle flush ordered with keyboard input on the dispatcher.
        _idleTimer = new DispatcherTimer(DispatcherPriority.Input)
        {
            Interval = TimeSpan.FromMilliseconds(IdleCompleteMs),
        };
        _idleTimer.Tick += OnIdleTick;

        Attach(window);
    }

    public void Stop()
    {
        if (!_started) return;
        _started = false;

        if (_idleTimer is not null)
        {
            _idleTimer.Stop();
            _idleTimer.Tick -= OnIdleTick;
            _idleTimer = null;
        }

        // Handlers are only removed if Attach ran, so Stop is safe after a partial start.
        if (_window is not null && _attached)
            Detach(_window);

        _window = null;
        _attached = false;

        // Clearing under the lock keeps a half-collected scan from leaking into the next Start.
        lock (_gate) _buffer.Clear();
    }

    public void Dispose() => Stop();

    // ── Event wiring ──────────────────────────────────────────────────────────

    private void Attach(Window window)
    {
        window.PreviewTextInput += OnPreviewTextInput;
        window.PreviewKeyDown += OnPreviewKeyDown;
        _attached = true;
    }

    private void Detach(Window window)
    {
        window.PreviewTextInput -= OnPreviewTextInput;
        window.PreviewKeyDown -= OnPreviewKeyDown;
        _attached = false;
    }

    private void OnPreviewTextInput(object? sender, TextCompositionEventArgs e)
    {
        // Events arriving after Stop, or with empty text, never touch the buffer.
        if (!_started || string.IsNullOrEmpty(e.Text)) return;

        lock (_gate)
        {
            // Example: keys at 0 ms and 100 ms stay in one buffer; a key at 250 ms after the
            // previous one clears it first.
            var now = DateTime.UtcNow;

            // Gap too large ⇒ this is a fresh stream (manual typing or a new
            // scan), so discard any stale partial buffer.
            if ((now - _lastKeyUtc).TotalMilliseconds > BurstGapMs)
                _buffer.Clear();

            _lastKeyUtc = now;
            _buffer.Append(e.Text);
        }

        // Each character pushes the idle flush 80 ms further out, so it fires only once the burst
        // has ended.
        RestartIdleTimer();
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (!_started) return;

        // Enter is only observed, not marked handled, so focused controls still receive it.
        if (e.Key == Key.Enter || e.Key == Key.Return)
            CompleteScan(suffixTriggered: true);
    }

    private void OnIdleTick(object? sender, EventArgs e)
    {
        // The timer is one-shot per burst; without stopping it, it would keep ticking every 80 ms.
        _idleTimer?.Stop();
        CompleteScan(suffixTriggered: false);
    }

    private void RestartIdleTimer()
    {
        if (_idleTimer is null) return;
        _idleTimer.Stop();
        _idleTimer.Start();
    }

    private void CompleteScan(bool suffixTriggered)
    {
        string payload;
        lock (_gate)
        {
            // An Enter with nothing buffered, such as a human pressing Enter, emits nothing.
            if (_buffer.Length == 0) return;

            // A suffixless idle flush on very short fragments is noise.
            if (!suffixTriggered && _buffer.Length < 8) return;

            payload = _buffer.ToString().Trim();
            _buffer.Clear();
        }

        // Stops a pending idle flush after an Enter-completed scan so it cannot fire on an emptied
        // buffer.
        _idleTimer?.Stop();

        if (string.IsNullOrWhiteSpace(payload)) return;

        // Raised outside the lock so subscribers can call back into this class without
        // deadlocking.
        PayloadCaptured?.Invoke(this, payload);
    }

    // ── Device inspection (observation only) ──────────────────────────────────

    private static int CountKeyboardHidDevices()
    {
        uint size = 0;
        var entrySize = (uint)Marshal.SizeOf<RAWINPUTDEVICELIST>();
        // First call with a null array only reports the device count in size.
        GetRawInputDeviceList(null, ref size, entrySize);
        if (size == 0) return 0;

        var list = new RAWINPUTDEVICELIST[size];
        var got = GetRawInputDeviceList(list, ref size, entrySize);
        // The call returns uint.MaxValue on failure; zero entries also means nothing to count.
        if (got == uint.MaxValue || got == 0) return 0;

        var count = 0;
        // Bounded by both the returned count and the array length in case the device list changed
        // between calls.
        for (var i = 0; i < got && i < list.Length; i++)
            if (list[i].dwType == RIM_TYPEKEYBOARD)
                count++;

        return count;
    }
}
