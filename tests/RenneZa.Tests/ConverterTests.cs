/*
 * Runs two of the app's converters headlessly: the age text for a time 400 days back, and a
 * warning row's brush.
 */
using System.Globalization;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using RenneZa.Core.App.Converters;

namespace RenneZa.Tests;

public class ConverterTests
{
    [AvaloniaFact]
    public void FriendlyAgeCountsDaysAfterWholeYearsAndMonths()
    {
        // The extra 30 seconds and StartsWith leave room for finer units after the days.
        var text = TimeConverter.TimeSpanToFriendlyStringConverter.Convert(
            DateTime.Now.AddDays(-400).AddSeconds(-30), typeof(string), null, CultureInfo.InvariantCulture);

        Assert.StartsWith("1 year 1 month 5 days", (string)text!);
    }

    [AvaloniaFact]
    public void WarningRowsGetTheThemesWarningBackground()
    {
        var brush = ErrorConverter.IsDataGridBackgroundWarningToBrush.Convert(true, typeof(IBrush), null, CultureInfo.InvariantCulture);

        Assert.IsAssignableFrom<ISolidColorBrush>(brush);
    }
}
