/*
 * Begin starts a named background thread that checks every half second, for up to 180 tries (about
 * 90 seconds), whether the WPF application is running, and if so queues an attach attempt on its
 * dispatcher. An attempt calls the attach delegate only when App.Services and the main window both
 * exist. A per-call Gate keeps at most one attempt queued and lets the delegate succeed at most
 * once. A delegate that throws reopens the gate, so a later poll retries.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace SalonCheckin.Helpers;

/// <summary>
/// Polls on a background thread until the WPF Application has its services
/// and main window, then attaches a module once on the dispatcher.
/// </summary>
internal static class ModuleStartup
{
    /// <summary>
    /// Both flags are 0/1 ints changed through Interlocked, so the polling thread and the
    /// dispatcher thread see the same value; _queued stops callbacks piling up while one is
    /// waiting, and _attached marks success.
    /// </summary>
    private sealed class Gate
    {
        private int _attached;
        private int _queued;

        public bool IsAttached => Volatile.Read(ref _attached) == 1;

        public bool TryBeginQueue()
            => Interlocked.CompareExchange(ref _queued, 1, 0) == 0;

        public void EndQueue()
            => Interlocked.Exchange(ref _queued, 0);

        public bool TryAttach()
            => Interlocked.CompareExchange(ref _attached, 1, 0) == 0;

        public void Reset()
            => Interlocked.Exchange(ref _attached, 0);
    }

    public static void Begin(string threadName, Action<Application> attach)
    {
        var gate = new Gate();
        var worker = new Thread(() => WaitAndStart(gate, attach))
        {
            IsBackground = true,
            Name = threadName,
        };
        worker.Start();
    }

    private static void WaitAndStart(Gate gate, Action<Application> attach)
    {
        for (var i = 0; i < 180 && !gate.IsAttached; i++)
        {
            Thread.Sleep(500);
            try
            {
                var app = Application.Current;
                if (app?.Dispatcher == null)
                    continue;

                // Polling stops entirely once the dispatcher begins shutting down.
                if (app.Dispatcher.HasShutdownStarted || app.Dispatcher.HasShutdownFinished)
                    break;

                if (!gate.TryBeginQueue())
                    continue;

                app.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        if (gate.IsAttached)
                            return;

                        if (App.Services == null || app.MainWindow == null)
                            return;

                        if (!gate.TryAttach())
                            return;

                        try
                        {
                            attach(app);
                        }
                        catch
                        {
                            gate.Reset();
                        }
                    }
                    finally
                    {
                        gate.EndQueue();
                    }
                }), DispatcherPriority.Background);
            }
            catch
            {
                gate.EndQueue();
            }
        }
    }
}
