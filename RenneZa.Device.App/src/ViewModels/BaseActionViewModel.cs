/*
 * Base for one runnable action on devices. It takes its name and description from a parameter,
 * exposes an execute command and keeps one result (flag, error state, text, tool tip) for display.
 * Given a list of devices, it runs each device in turn through a per-device instance, reads that
 * instance's result and condenses all of them into one summary and report. Without a list it runs
 * only on its own Device.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.Common;

namespace RenneZa.Device.App.ViewModels;

public abstract class BaseActionViewModel : BaseParameterViewModel
{
    protected BaseActionViewModel(IAppParameter parameter) : base(parameter)
    {
        Name = parameter.DisplayName;
        Description = parameter.Description;
    }

    /// <summary>
    /// The device a per-device instance runs on.
    /// </summary>
    public DeviceModel? Device { get; set; }

    public IParameterLookupService? ParameterLookup { get; set; }

    public abstract Task ExecuteAsync(DeviceModel device);

    /// <summary>
    /// By default the shared instance runs every device, so its result fields are overwritten on
    /// each pass; OnExecute reads them right after each run, before the next device starts.
    /// </summary>
    public virtual BaseActionViewModel CreatePerDeviceInstance(DeviceModel device) => this;

    /// <summary>
    /// The parameters whose values the action reads.
    /// </summary>
    protected virtual IEnumerable<string> GetWatchedParameterFqns() => [];

    /// <summary>
    /// With three results of which one failed, this gives "1 failed" and one line per device, such
    /// as "Gate: OK"; an empty list gives "Done" and an empty report.
    /// </summary>
    protected virtual (string OverallResult, string DetailedReport) GetAggregateResult(
        List<(BaseActionViewModel Action, DeviceModel Device, bool IsSuccess, string Result)> results)
    {
        var failed = results.Count(x => !x.IsSuccess);
        var report = string.Join("\n", results.Select(x => $"{x.Device.DisplayName}: {x.Result}"));
        return (failed == 0 ? "Done" : $"{failed} failed", report);
    }

    public void ClearResult()
    {
        HasResult = false;
        ResultIsError = false;
        ResultText = null;
        ResultToolTip = null;
    }

    public void SetResult(string result, bool isError, string? detailedResult = null)
    {
        HasResult = true;
        ResultIsError = isError;
        ResultText = result;
        ResultToolTip = detailedResult;
    }

    /// <summary>
    /// Actions hold no value to export.
    /// </summary>
    public override string? ExportValue() => null;
    #region ExecuteCommand

    /// <summary>
    /// The command is created on first read and reused; with the toolkit's default options it
    /// refuses a second execute while one is still running.
    /// </summary>
    public ICommand ExecuteCommand => _ExecuteCommand ??= new AsyncRelayCommand<object?>(Execute);
    AsyncRelayCommand<object?>? _ExecuteCommand;

    Task Execute(object? parameter) => OnExecute(parameter);

    /// <summary>
    /// Runs on the instance's own device, or, given devices, on a per-device instance of each and
    /// reports the aggregate.
    /// </summary>
    protected virtual async Task OnExecute(object? parameter)
    {
        // The finally block clears this again even when a device's ExecuteAsync throws.
        IsExecuting = true;
        try
        {
            // A null or non-device parameter runs on Device alone; without a Device nothing runs
            // and no result is set.
            if (parameter is not IEnumerable<DeviceModel> devices)
            {
                if (Device is not null)
                    await ExecuteAsync(Device);
                return;
            }

            var results = new List<(BaseActionViewModel Action, DeviceModel Device, bool IsSuccess, string Result)>();
            // Devices run one after another, not in parallel; an exception stops the loop and
            // skips the aggregate result.
            foreach (var device in devices)
            {
                var action = CreatePerDeviceInstance(device);
                await action.ExecuteAsync(device);
                // Success is read from ResultIsError, so ExecuteAsync must set the result on every
                // run; values left over from an earlier run would be read as this run's result.
                results.Add((action, device, !action.ResultIsError, action.ResultText ?? string.Empty));
            }

            var (overall, report) = GetAggregateResult(results);
            // The overall result is marked as an error as soon as any single device failed.
            SetResult(overall, results.Any(x => !x.IsSuccess), report);
        }
        finally
        {
            IsExecuting = false;
        }
    }
    protected virtual void OnCancel() { }
    #endregion

    #region IsExecuting

    public bool IsExecuting
    {
        get => _IsExecuting;
        set => SetProperty(ref _IsExecuting, value, nameof(IsExecuting));
    }
    bool _IsExecuting;

    #endregion
    #region Description

    public string? Description
    {
        get => _Description;
        set => SetProperty(ref _Description, value, nameof(Description));
    }
    string? _Description;

    #endregion

    #region Name

    public string? Name
    {
        get => _Name;
        set => SetProperty(ref _Name, value, nameof(Name));
    }
    string? _Name;

    #endregion

    #region HasResult

    /// <summary>
    /// These four are written together by SetResult and ClearResult, so a shown result always has a
    /// consistent error flag and text.
    /// </summary>
    public bool HasResult
    {
        get => _HasResult;
        set => SetProperty(ref _HasResult, value, nameof(HasResult));
    }
    bool _HasResult;

    #endregion

    #region ResultIsError

    public bool ResultIsError
    {
        get => _ResultIsError;
        set => SetProperty(ref _ResultIsError, value, nameof(ResultIsError));
    }
    bool _ResultIsError;

    #endregion

    #region ResultText

    public string? ResultText
    {
        get => _ResultText;
        set => SetProperty(ref _ResultText, value, nameof(ResultText));
    }
    string? _ResultText;

    #endregion

    #region ResultToolTip

    public string? ResultToolTip
    {
        get => _ResultToolTip;
        set => SetProperty(ref _ResultToolTip, value, nameof(ResultToolTip));
    }
    string? _ResultToolTip;

    #endregion
}
