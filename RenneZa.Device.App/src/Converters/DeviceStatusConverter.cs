/*
 * Turns a device status into a brush for views. One static converter maps each status to one of
 * three notification-card resource keys, or to a neutral foreground key, then looks that key up in
 * the running application's resources for the active theme variant. If the key is not found, it
 * returns gray.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using System.Text.Json;
using RenneZa.Device.Common;

namespace RenneZa.Device.App.Converters
{
    /// <summary>
    /// This converter inspects the appropriate device status and returns the corresponding brush.
    /// </summary>
    public static class DeviceStatusConverter
    {
        /// <summary>
        /// Bindings share this one instance, and the lambda holds no state.
        /// </summary>
        public static readonly IValueConverter Instance = new FuncValueConverter<DeviceStatus, IBrush>(
            (status) =>
            {
                // Maps each status to a theme resource key. Connected devices get success, states
                // on the way (connecting, rebooting, partly authenticated) get warning, failures
                // get error. Any status not listed falls to a neutral foreground brush.
                string resourceName = status switch
                {
                    DeviceStatus.Connected => "NotificationCardSuccessBackgroundBrush",
                    DeviceStatus.Authenticated => "NotificationCardSuccessBackgroundBrush",


                    DeviceStatus.Connecting => "NotificationCardWarningBackgroundBrush",
                    DeviceStatus.Rebooting => "NotificationCardWarningBackgroundBrush",
                    DeviceStatus.Rebooted => "NotificationCardWarningBackgroundBrush",
                    DeviceStatus.Bootloader => "NotificationCardWarningBackgroundBrush",

                    DeviceStatus.AuthenticatedButNotAccessControlCode => "NotificationCardWarningBackgroundBrush",
                    DeviceStatus.RebootingComplete => "NotificationCardWarningBackgroundBrush",
                    DeviceStatus.RebootingWaitComplete => "NotificationCardWarningBackgroundBrush",

                    DeviceStatus.ConnectionLost => "NotificationCardErrorBackgroundBrush",
                    DeviceStatus.NotConnected => "NotificationCardErrorBackgroundBrush",
                    DeviceStatus.FailedToConnect => "NotificationCardErrorBackgroundBrush",
                    DeviceStatus.ConnectionFailure => "NotificationCardErrorBackgroundBrush",
                    DeviceStatus.UsernamePasswordFailed => "NotificationCardErrorBackgroundBrush",
                    DeviceStatus.SecurityCodeFailed => "NotificationCardErrorBackgroundBrush",
                    DeviceStatus.Error => "NotificationCardErrorBackgroundBrush",
                    DeviceStatus.UserAlreadyConnected => "NotificationCardErrorBackgroundBrush",
                    DeviceStatus.UnsupportedDevice => "NotificationCardErrorBackgroundBrush",
                    DeviceStatus.AuthenticatedButInvalidDevice => "NotificationCardErrorBackgroundBrush",
                    DeviceStatus.NetworkCommunicationFailed => "NotificationCardErrorBackgroundBrush",

                    _ => "SystemControlForegroundBaseMediumBrush"
                };

                // The lookup runs on every conversion with the current theme variant, so a status
                // converted after a light/dark switch gets the new theme's brush.
                if (Application.Current.TryFindResource(resourceName, Application.Current.ActualThemeVariant, out var brushResource))
                {
                    // A found resource that is not an IBrush gives null here, not the gray
                    // fallback.
                    return brushResource as IBrush;
                }

                // Reached when the key is not in the resources, for example in a theme that does
                // not define the notification-card brushes.
                return Brushes.Gray;
            });
    }
}
