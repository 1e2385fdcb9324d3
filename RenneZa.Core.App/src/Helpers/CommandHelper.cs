/*
 * Exposes a static command that copies a notification card's title and message, joined as "Title -
 * Message", to the clipboard of the window chosen by WindowHelper.GetActiveWindow.
 */
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Input.Platform;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading.Tasks;

namespace RenneZa.Core.App.Helpers
{
    public class CommandHelper
    {
        public static IRelayCommand<NotificationCard> CopyNotificationCardCommand = new AsyncRelayCommand<NotificationCard>(CopyNotificationCard);
        private static async Task CopyNotificationCard(NotificationCard? card)
        {
            // A card whose Content is not a Notification is ignored.
            if (card?.Content is Notification notification)
            {
                var copyTask = WindowHelper.GetActiveWindow()?.Clipboard?.SetTextAsync(
                    $"{notification.Title} - {notification.Message}");
                // With no window or no clipboard there is no task, so nothing is copied and
                // nothing is awaited.
                if (copyTask != null)
                {
                    await copyTask;
                }
            }
        }
    }
}
