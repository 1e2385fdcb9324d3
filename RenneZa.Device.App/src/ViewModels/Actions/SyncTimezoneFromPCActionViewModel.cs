/*
 * Copies the PC's local timezone into a device's timezone, DST flag and DST start and end week
 * parameters, then reports whether anything changed. ExecuteAsync reads TimeZoneInfo.Local and
 * takes transition weeks and readable descriptions from the adjustment rule in effect now. It sets
 * each option parameter's SelectedItem by index only when the value differs, which raises
 * ParametersModified. Each device's result is "Applied" or "Same as PC", and GetAggregateResult
 * counts those exact strings across devices. The work runs synchronously and returns a completed
 * task.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.Common;

namespace RenneZa.Device.App.ViewModels.Actions;

public partial class SyncTimezoneFromPCActionViewModel(
    IAppParameter parameter,
    IParameterLookupService parameterLookupService) : BaseActionViewModel(parameter)
{
    private readonly IParameterLookupService _parameterLookupService = parameterLookupService;

    [ObservableProperty] private bool _parametersModified;

    /// <summary>
    /// The four parameters this action may write.
    /// </summary>
    protected override IEnumerable<string> GetWatchedParameterFqns() =>
    [
        "Time.Zone.Time.Zone",
        "Time.Zone.DST",
        "Time.Zone.DST.Start",
        "Time.Zone.DST.End",
    ];

    public override Task ExecuteAsync(DeviceModel device)
    {
        try
        {
            ClearResult();
            // Reset on every run so the Applied or Same as PC outcome reflects only this run's
            // changes.
            ParametersModified = false;

            // Get the PC's current timezone
            var timeZone = TimeZoneInfo.Local;
            // BaseUtcOffset is the standard offset and leaves out any DST shift.
            var utcOffset = timeZone.BaseUtcOffset;
            // True whenever the zone has DST rules at all, not only while DST is in effect; it
            // drives the DST flag and gates the start and end updates.
            var isDstActive = timeZone.SupportsDaylightSavingTime;

            // Get current DST transition rules from adjustment rules
            var (dstStartWeek, dstEndWeek, dstStartDescription, dstEndDescription) = GetDstTransitionInfo(timeZone);

            // Update timezone offset: device uses 0-24 (offset + 12), representing -12 to +12
            var timezoneParam = _parameterLookupService.GetParameterForDevice("Time.Zone.Time.Zone", device) as OptionParameterViewModel;
            if (timezoneParam is not null)
            {
                // The cast truncates toward zero: +5:30 gives 5 and index 17, and -3:30 gives -3
                // and index 9. An index outside the option list leaves the parameter unchanged
                // through FindOptionByIndex.
                var targetIndex = (int)utcOffset.TotalHours + 12;
                var targetOption = FindOptionByIndex(timezoneParam, targetIndex);
                // Comparing before assigning keeps ParametersModified false when the device
                // already matches.
                if (targetOption is not null && timezoneParam.SelectedItem != targetOption)
                {
                    timezoneParam.SelectedItem = targetOption;
                    ParametersModified = true;
                }
            }

            // Update DST enabled: device uses 0=Disabled, 1=Enabled (same as PC boolean)
            var dstParam = _parameterLookupService.GetParameterForDevice("Time.Zone.DST", device) as OptionParameterViewModel;
            if (dstParam is not null)
            {
                var targetIndex = isDstActive ? 1 : 0;
                var targetOption = FindOptionByIndex(dstParam, targetIndex);
                if (targetOption is not null && dstParam.SelectedItem != targetOption)
                {
                    dstParam.SelectedItem = targetOption;
                    ParametersModified = true;
                }
            }

            // Update DST Start (week of month) - only if DST is active and we have rule data
            if (isDstActive && dstStartWeek.HasValue)
            {
                // The week values are null when no adjustment rule covers today, so in that case
                // the start and end parameters are left untouched.
                var dstStartParam = _parameterLookupService.GetParameterForDevice("Time.Zone.DST.Start", device) as OptionParameterViewModel;
                // Week 2 maps to index 1, and week 5, which floating rules use for the last
                // occurrence, maps to index 4.
                if (dstStartParam is not null)
                {
                    // DST Start options are 1st-5th (0-indexed)
                    var targetOption = FindOptionByIndex(dstStartParam, dstStartWeek.Value - 1);
                    if (targetOption is not null && dstStartParam.SelectedItem != targetOption)
                    {
                        dstStartParam.SelectedItem = targetOption;
                        ParametersModified = true;
                    }
                }
            }

            // Update DST End (week of month)
            if (isDstActive && dstEndWeek.HasValue)
            {
                var dstEndParam = _parameterLookupService.GetParameterForDevice("Time.Zone.DST.End", device) as OptionParameterViewModel;
                if (dstEndParam is not null)
                {
                    // DST End options are 1st-5th (0-indexed)
                    var targetOption = FindOptionByIndex(dstEndParam, dstEndWeek.Value - 1);
                    if (targetOption is not null && dstEndParam.SelectedItem != targetOption)
                    {
                        dstEndParam.SelectedItem = targetOption;
                        ParametersModified = true;
                    }
                }
            }

            // The DST start and end lines are added only when a current rule supplied
            // descriptions.
            var timezoneDisplayName = timeZone.DisplayName;
            var detailedReport = $"Timezone: {timezoneDisplayName}\nDST: {(isDstActive ? "Enabled" : "Disabled")}";
            if (isDstActive && !string.IsNullOrEmpty(dstStartDescription))
            {
                detailedReport += $"\nDST Start: {dstStartDescription}";
            }
            if (isDstActive && !string.IsNullOrEmpty(dstEndDescription))
            {
                detailedReport += $"\nDST End: {dstEndDescription}";
            }

            if (ParametersModified)
            {
                SetResult("Applied", isError: false, detailedResult: detailedReport);
            }
            else
            {
                SetResult("Same as PC", isError: false, detailedResult: detailedReport);
            }
        }
        catch (Exception ex)
        {
            // Any exception reports Error; assignments already made earlier in this run stay in
            // place.
            SetResult("Error", isError: true, detailedResult: ex.Message);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns null for a missing options list or an out-of-range index, which the callers treat as
    /// nothing to set.
    /// </summary>
    private static EnumerableOption? FindOptionByIndex(OptionParameterViewModel optionParam, int index)
    {
        if (optionParam.Options is null || index < 0 || index >= optionParam.Options.Count)
            return null;
        return optionParam.Options[index];
    }

    /// <summary>
    /// Extracts DST transition rule info from the PC's current TimeZoneInfo.
    /// Returns week of month for Start and End transitions (1-5), plus human-readable descriptions.
    /// </summary>
    private static (int? DstStartWeek, int? DstEndWeek, string? DstStartDescription, string? DstEndDescription) GetDstTransitionInfo(TimeZoneInfo timeZone)
    {
        if (!timeZone.SupportsDaylightSavingTime)
            return (null, null, null, null);

        // Each adjustment rule covers a date range; a zone with DST but no rules yields all nulls.
        var adjustmentRules = timeZone.GetAdjustmentRules();
        if (adjustmentRules.Length == 0)
            return (null, null, null, null);

        // Find the adjustment rule in effect now (current DST rules)
        var now = DateTime.Now;
        // Array.Find returns the first rule whose range includes now, or null if none does.
        var currentRule = Array.Find(adjustmentRules, r => r.DateStart <= now && r.DateEnd >= now);
        if (currentRule is null)
            return (null, null, null, null);

        var startWeek = GetWeekOfMonth(currentRule.DaylightTransitionStart);
        var endWeek = GetWeekOfMonth(currentRule.DaylightTransitionEnd);
        var startDescription = FormatTransitionInfo(currentRule.DaylightTransitionStart);
        var endDescription = FormatTransitionInfo(currentRule.DaylightTransitionEnd);
        return (startWeek, endWeek, startDescription, endDescription);
    }

    private static string FormatTransitionInfo(TimeZoneInfo.TransitionTime transition)
    {
        if (transition.IsFixedDateRule)
        {
            // Year 2000 and day 1 only build a date for the month name, which follows the current
            // culture; a fixed rule on day 30 of the third month reads as that month's name
            // followed by 30.
            var monthName = new DateTime(2000, transition.Month, 1).ToString("MMMM");
            return $"{monthName} {transition.Day}";
        }

        // Week 5 means the last such weekday of the month, so it reads "Last"; week 2 on Sunday in
        // the third month gives "2nd Sunday of" that month's name.
        var ordinal = transition.Week switch
        {
            1 => "1st",
            2 => "2nd",
            3 => "3rd",
            4 => "4th",
            5 => "Last",
            _ => $"{transition.Week}th"
        };

        var dayName = transition.DayOfWeek.ToString();
        var monthNameOnly = new DateTime(2000, transition.Month, 1).ToString("MMMM");
        return $"{ordinal} {dayName} of {monthNameOnly}";
    }

    /// <summary>
    /// Maps a TransitionTime to the 1-5 "week of month" value.
    /// For fixed-date rules, returns the week containing the fixed date.
    /// For floating rules, TransitionWeek gives 1-5 (5 = last).
    /// </summary>
    private static int? GetWeekOfMonth(TimeZoneInfo.TransitionTime transition)
    {
        // Day 15 gives 14 / 7 + 1 = 3, and day 31 gives 30 / 7 + 1 = 5, the largest result
        // possible.
        if (transition.IsFixedDateRule)
        {
            // Fixed-date transitions - compute week from the day
            // Week 1 = days 1-7, Week 2 = days 8-14, etc.
            return (transition.Day - 1) / 7 + 1;
        }

        // Floating rules: TransitionWeek 1-5 where 5 = last occurrence
        var week = transition.Week;
        if (week > 5) return null; // Invalid
        return week;
    }

    public override BaseActionViewModel CreatePerDeviceInstance(DeviceModel device)
    {
        // Each device gets its own instance with a separate ParametersModified, sharing the
        // parameter and lookup service.
        return new SyncTimezoneFromPCActionViewModel(Parameter, _parameterLookupService)
        {
            Device = device,
            ParameterLookup = ParameterLookup
        };
    }

    protected override (string OverallResult, string DetailedReport) GetAggregateResult(
        List<(BaseActionViewModel Action, DeviceModel Device, bool IsSuccess, string Result)> results)
    {
        // Matches the exact result strings set in ExecuteAsync; a successful result with any other
        // text falls in neither count.
        var appliedCount = results.Count(r => r.IsSuccess && r.Result == "Applied");
        var sameCount = results.Count(r => r.IsSuccess && r.Result == "Same as PC");
        var failedCount = results.Count(r => !r.IsSuccess);

        var detailedLines = results.Select(r => $"{r.Device.DisplayName}: {r.Result}");
        var detailedReport = string.Join("\n", detailedLines);

        // A failure takes precedence and the same-as-PC count is dropped: 2 Applied, 1 Same as PC
        // and 1 failure give "2 synced, 1 failed".
        if (failedCount > 0)
        {
            return ($"{appliedCount} synced, {failedCount} failed", detailedReport);
        }
        // Also returned for an empty result list.
        if (appliedCount == 0)
        {
            return ("All devices same as PC", detailedReport);
        }
        if (sameCount == 0)
        {
            return ($"Synced {appliedCount} devices", detailedReport);
        }

        // Mixed case: 3 Applied and 2 Same as PC give "3 synced, 2 same as PC".
        return ($"{appliedCount} synced, {sameCount} same as PC", detailedReport);
    }
}
