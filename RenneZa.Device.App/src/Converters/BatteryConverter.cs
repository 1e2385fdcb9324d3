/*
 * Picks a brush for a BatteryStatus by looking up a theme resource key in the running application
 * under its active theme variant, for use in bindings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;
using RenneZa.Device.Common;

namespace RenneZa.Device.App.Converters;

public static class BatteryConverter
{
	public static readonly IValueConverter BatteryStatusToColorConverter =
		new FuncValueConverter<BatteryStatus, IBrush?>(status =>
		{
			var resourceKey = status switch
			{
				BatteryStatus.Good => "NotificationCardSuccessBackgroundBrush",
				BatteryStatus.Low => "NotificationCardWarningBackgroundBrush",
				BatteryStatus.Critical => "NotificationCardErrorBackgroundBrush",
				_ => "SystemControlForegroundBaseMediumBrush"
			};

			// With no current application or no resource for the key, the result is gray; a
			// resource that isn't a brush gives null.
			if (Application.Current?.TryFindResource(resourceKey, Application.Current.ActualThemeVariant, out var resource) == true)
			{
				return resource as IBrush;
			}

			return Brushes.Gray;
		});
}
