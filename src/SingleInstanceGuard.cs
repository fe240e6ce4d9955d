using System.Threading;

namespace SalonCheckin;

/// <summary>
/// Prevents two SalonCheckin processes from running at once.
/// </summary>
internal static class SingleInstanceGuard
{
    /// <summary>
    /// Held in a static field so the mutex stays owned for the life of the process.
    /// </summary>
    private static Mutex? _mutex;

    /// <summary>Returns true if this is the only running instance; false if another exists.</summary>
    public static bool TryTake(string name)
    {
        // Global\ spans all sessions (survives user switching); Local\ is per-session.
        _mutex = new Mutex(initiallyOwned: true, name: "Local\\" + name, out var createdNew);
        if (createdNew)
            return true;

        // Another instance owns the name; the handle is released so this process holds nothing.
        _mutex.Dispose();
        _mutex = null;
        return false;
    }
}
