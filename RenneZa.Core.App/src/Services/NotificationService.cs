/*
 * Keeps one notification manager per registered window and shows each toast on the UI thread, on
 * the active window or else the main window. A toast aimed at a window that was never registered,
 * or was unregistered, is dropped without notice.
 */
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Threading;
using RenneZa.Core.App.Helpers;

namespace RenneZa.Core.App.Services;

/// <summary>
/// Shows toasts on the active registered window, falling back to the main window.
/// </summary>
public class NotificationService : INotificationService
{
    /// <summary>
    /// An entry in this weak table does not keep its window alive, and it disappears once the
    /// window is collected.
    /// </summary>
    private readonly ConditionalWeakTable<Window, WindowNotificationManager> _managers = new();

    public void RegisterWindow(Window window)
    {
        // Registering the same window again replaces its manager. At most three toasts show at
        // once, in the bottom-right corner.
        _managers.AddOrUpdate(window, new WindowNotificationManager(window)
        {
            Position = NotificationPosition.BottomRight,
            MaxItems = 3
        });
    }

    public void UnregisterWindow(Window window) => _managers.Remove(window);

    public void NotifyError(string title, string message, Action? onClick = null) =>
        Show(title, message, NotificationType.Error, onClick);

    public void NotifyWarning(string title, string message, Action? onClick = null, TimeSpan? timeout = null) =>
        Show(title, message, NotificationType.Warning, onClick, timeout);

    public void NotifySuccess(string title, string message, Action? onClick = null) =>
        Show(title, message, NotificationType.Success, onClick);

    public void NotifyInformational(string title, string message, Action? onClick = null) =>
        Show(title, message, NotificationType.Information, onClick);

    private void Show(string title, string message, NotificationType type, Action? onClick, TimeSpan? timeout = null)
    {
        // Posting lets callers on any thread notify, and the window is looked up only when the
        // post runs.
        Dispatcher.UIThread.Post(() =>
        {
            var window = WindowHelper.GetActiveWindow() ?? WindowHelper.GetMainWindow();
            if (window != null && _managers.TryGetValue(window, out var manager))
            {
                manager.Show(new Notification(title, message, type, timeout, onClick));
            }
        });
    }
}
