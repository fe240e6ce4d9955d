/*
 * Passes each non-blank message, trimmed, to whatever handlers subscribe to ToastRequested; null
 * or whitespace messages are dropped.
 */
using SalonCheckin.Services.Interfaces;

namespace SalonCheckin.Services;

public sealed class AppToastService : IAppToastService
{
    public event Action<string>? ToastRequested;

    public void Show(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return;

        ToastRequested?.Invoke(message.Trim());
    }
}
