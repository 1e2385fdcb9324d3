/*
 * Formats times for display: a time of day as a 12-hour clock string, and a past moment as a
 * relative "ago" phrase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Data.Converters;

namespace RenneZa.Core.App.Converters;

public static class TimeConverter
{
    /// <summary>
    /// The span is added to today's midnight, so only its time-of-day part shows. For example, 26
    /// hours shows as "02:00 AM".
    /// </summary>
    public static readonly IValueConverter ToDateString = new FuncValueConverter<TimeSpan, string>(ts =>  (DateTime.Today.Add(ts)).ToString("hh:mm tt"));

    public static readonly IValueConverter TimeSpanToFriendlyStringConverter =
        new FuncValueConverter<DateTime?, string>(dateTime =>
        {
            if (!dateTime.HasValue)
                return "Never";

            // A future time gives a negative span, so every unit below is non-positive and the
            // result is "Just now".
            var timeSpan = (DateTime.Now - dateTime.Value);

            List<string> parts = new List<string>();

            // Years count as 365 days and months as 30. For example, 400 days gives 1 year, then
            // 35 % 30 leaves 1 month and 5 days.
            int years = (int)(timeSpan.TotalDays / 365);
            int months = (int)((timeSpan.TotalDays % 365) / 30);
            int days = (int)((timeSpan.TotalDays % 365) % 30);
            // These are the span's own components, within a day, hour and minute. They are not
            // totals.
            int hours = timeSpan.Hours;
            int minutes = timeSpan.Minutes;
            int seconds = timeSpan.Seconds;

            if (years > 0) parts.Add(years == 1 ? "1 year" : $"{years} years");
            if (months > 0) parts.Add(months == 1 ? "1 month" : $"{months} months");
            if (days > 0) parts.Add(days == 1 ? "1 day" : $"{days} days");
            if (hours > 0) parts.Add(hours == 1 ? "1 hour" : $"{hours} hours");
            if (minutes > 0) parts.Add(minutes == 1 ? "1 minute" : $"{minutes} minutes");
            if (seconds > 0) parts.Add(seconds == 1 ? "1 second" : $"{seconds} seconds");

            return parts.Count > 0 ? string.Join(" ", parts) + " ago" : "Just now";
        });
}
