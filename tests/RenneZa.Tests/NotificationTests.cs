/*
 * Checks that an error sent through INotificationService appears as a single NotificationCard,
 * with its title, message and Error type, on the window that was registered with the service and
 * shown.
 */
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.DependencyInjection;
using RenneZa.Core.App.Services;

namespace RenneZa.Tests;

public class NotificationTests
{
    [AvaloniaFact]
    public void ErrorIsShownOnTheActiveRegisteredWindow()
    {
        var notifications = Ioc.Default.GetRequiredService<INotificationService>();
        var window = new Window { Width = 600, Height = 400 };
        // Registered before Show, so the service already knows the window when it becomes active.
        notifications.RegisterWindow(window);
        window.Show();

        try
        {
            notifications.NotifyError("Connect failed", "Device did not answer");
            // The notification is queued on the dispatcher, so its jobs are run and the layout
            // updated before the card is looked for in the visual tree.
            Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();

            var card = Assert.Single(window.GetVisualDescendants().OfType<NotificationCard>());
            var notification = Assert.IsType<Notification>(card.Content);
            Assert.Equal(("Connect failed", "Device did not answer", NotificationType.Error),
                (notification.Title, notification.Message, notification.Type));
        }
        finally
        {
            // Done in finally so the service drops this window even when an assertion fails,
            // before it is closed.
            notifications.UnregisterWindow(window);
            window.Close();
        }
    }
}
