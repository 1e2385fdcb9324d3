/*
 * Reads a device's NTP-based time through the communication service and shows it as display text
 * and a tooltip, flagging whether a failure was NTP- or timezone-related. Each device runs on its
 * own instance from CreatePerDeviceInstance, and GetAggregateResult later reads each instance's
 * IsNtpError and IsTimezoneError flags to build one summary across all devices.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.Common;

namespace RenneZa.Device.App.ViewModels.Actions;

public partial class ReadNtpBaseTimeActionViewModel(
    IAppParameter parameter,
    IGenericDeviceCommunicationService communicationService) : BaseActionViewModel(parameter)
{
    private readonly IGenericDeviceCommunicationService _communicationService = communicationService;

    [ObservableProperty] private string _timeDisplay;
    [ObservableProperty] private string _timeToolTip;

    public bool IsNtpError { get; private set; }
    public bool IsTimezoneError { get; private set; }

    public override async Task ExecuteAsync(DeviceModel device)
    {
        try
        {
            // The flags are reset before the call, so a thrown exception leaves both false and
            // that device's result is not attributed to NTP or timezone.
            ClearResult();
            IsNtpError = false;
            IsTimezoneError = false;

            var timeResult = await _communicationService.GetNtpBaseTime(device);
            TimeDisplay = timeResult.DisplayText;
            TimeToolTip = timeResult.ToolTip;
            IsNtpError = timeResult.IsNtpError;
            IsTimezoneError = timeResult.IsTimezoneError;

            if (timeResult.IsError)
            {
                SetResult(timeResult.DisplayText, true, timeResult.ToolTip);
            }
            else
            {
                SetResult(timeResult.DisplayText, false, timeResult.ToolTip);
            }
        }
        catch (Exception ex)
        {
            TimeDisplay = "Error";
            TimeToolTip = ex.Message;
            SetResult("Error", true, ex.Message);
        }
    }

    public override BaseActionViewModel CreatePerDeviceInstance(DeviceModel device)
    {
        // The copy shares parameter, service and lookup but keeps its own flags, so each device's
        // error kind stays separate for aggregation.
        return new ReadNtpBaseTimeActionViewModel(Parameter, _communicationService)
        {
            Device = device,
            ParameterLookup = ParameterLookup
        };
    }

    protected override (string OverallResult, string DetailedReport) GetAggregateResult(
        List<(BaseActionViewModel Action, DeviceModel Device, bool IsSuccess, string Result)> results)
    {
        // The NTP and timezone counts ignore IsSuccess and count any instance with the flag set.
        var ntpErrorCount = results.Count(r =>
            r.Action is ReadNtpBaseTimeActionViewModel { IsNtpError: true });

        var timezoneErrorCount = results.Count(r =>
            r.Action is ReadNtpBaseTimeActionViewModel { IsTimezoneError: true });

        // A failed device with neither flag counts as "other"; one with both flags is counted once
        // under each of them.
        var genericErrorCount = results.Count(r => !r.IsSuccess &&
            r.Action is not (ReadNtpBaseTimeActionViewModel { IsNtpError: true } or ReadNtpBaseTimeActionViewModel { IsTimezoneError: true }));

        // A device with both flags gets the combined tag, and one with neither gets no tag after
        // its result text.
        var detailedLines = results.Select(r =>
        {
            var errorType = "";
            if (r.Action is ReadNtpBaseTimeActionViewModel timeAction)
            {
                if (timeAction.IsNtpError && timeAction.IsTimezoneError)
                    errorType = " [NTP/Timezone]";
                else if (timeAction.IsNtpError)
                    errorType = " [NTP]";
                else if (timeAction.IsTimezoneError)
                    errorType = " [Timezone]";
            }
            return $"{r.Device.DisplayName}: {r.Result}{errorType}";
        });
        var detailedReport = string.Join("\n", detailedLines);

        // Also taken when the results list is empty.
        if (ntpErrorCount == 0 && timezoneErrorCount == 0 && genericErrorCount == 0)
        {
            return ("All times synced", detailedReport);
        }

        var breakdowns = new List<string>();
        if (ntpErrorCount > 0) breakdowns.Add($"{ntpErrorCount} NTP");
        if (timezoneErrorCount > 0) breakdowns.Add($"{timezoneErrorCount} timezone");
        if (genericErrorCount > 0) breakdowns.Add($"{genericErrorCount} other");

        var totalErrors = ntpErrorCount + timezoneErrorCount + genericErrorCount;
        // Singular only for exactly one error of one kind: one NTP error gives "1 NTP issue",
        // while one NTP plus one timezone error gives "1 NTP, 1 timezone issues".
        var issueText = breakdowns.Count == 1 && totalErrors == 1 ? " issue" : " issues";

        return (string.Join(", ", breakdowns) + issueText, detailedReport);
    }
}
