/*
 * Lets UI code ask whether check-in actions are allowed under the current workspace subscription.
 * It falls back to the Bootstrap access state when there is no WPF application or
 * App.WorkspaceSubscription is unset. When an action is refused, EnsureMutation shows a warning
 * box first and then returns false.
 */
using System.Windows;
using System.Windows.Threading;

namespace SalonCheckin.Services.Subscription;

public static class SubscriptionUiGate
{
    /// <summary>
    /// This is read again on every call, so a new App.WorkspaceSubscription takes effect at once.
    /// </summary>
    private static WorkspaceSubscriptionAccess Access => Application.Current is null
        ? WorkspaceSubscriptionAccess.Bootstrap
        : App.WorkspaceSubscription ?? WorkspaceSubscriptionAccess.Bootstrap;

    public static bool AllowsMutation => Access.AllowsCheckinMutation;

    public static bool AllowsView => Access.AllowsCheckinView;

    public static bool IsReadOnly => Access.IsCheckinReadOnly;

    public static bool EnsureMutation(string dialogTitle = "Subscription required")
    {
        if (Access.AllowsCheckinMutation)
            return true;

        var message = Access.IsCheckinReadOnly
            ? "Your check-in subscription is inactive or read-only. Renew at cymerex.com to issue tickets."
            : "An active check-in subscription is required. Open Salon Info → Billing or visit cymerex.com.";

        // A non-empty banner text from the access state replaces both built-in messages.
        if (!string.IsNullOrWhiteSpace(Access.ReadOnlyBannerText))
            message = Access.ReadOnlyBannerText!;

        ShowDenied(dialogTitle, message);
        return false;
    }

    /// <summary>
    /// Runs synchronously on the calling thread, so any denial dialog blocks before the task is
    /// returned.
    /// </summary>
    public static Task<bool> EnsureMutationAsync(string dialogTitle = "Subscription required") =>
        Task.FromResult(EnsureMutation(dialogTitle));

    private static void ShowDenied(string title, string message)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Off the UI thread the box is shown through the dispatcher with Invoke, which waits until
        // the user closes it.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning));
            return;
        }

        MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
