using RenneZa.Core.App.Models;
using RenneZa.Core.App.ViewModels;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.Common;

namespace RenneZa.Device.App.ViewModels;

/// <summary>
/// Reads the parameters of the devices (each device's Parameters) into their caches before they are
/// edited. Loaded turns true, and the window closes, once every device has loaded; a failed one can
/// be retried from the view, and closing the window first stops the loads and leaves Loaded false.
/// </summary>
public partial class DeviceLoadParameterListViewModel(IDeviceParameterListService deviceParameterListService) : ViewModelBase
{
    private readonly IDeviceParameterListService _deviceParameterListService = deviceParameterListService;
    private readonly CancellationTokenSource _cts = new();
    private List<ProgressBarModel> _sessions = [];

    [ObservableProperty]
    public partial CollapsibleProgressViewModel? CollapsibleProgressViewModel { get; set; }

    public void SetupDevices(List<DeviceModel> devices)
    {
        _sessions = devices.Select(x => _deviceParameterListService.CreateDeviceParameterLoadSession((ISupportedDevice)x.Device, _cts.Token)).ToList();
    }

    public override async Task LoadAsync()
    {
        var progress = CreateCollapsibleProgressViewModel(_sessions, "Loading settings...",
            (completed, total) => total > 0 ? $"Loading settings... {completed * 100 / total}%" : "Loading settings...",
            "Settings loaded");
        CollapsibleProgressViewModel = progress;

        // Settled when every device has loaded (after retries from the view too) or the window closed.
        var settled = new TaskCompletionSource();
        progress.Summary.PropertyChanged += (_, _) =>
        {
            if (progress.Summary.IsComplete)
                settled.TrySetResult();
        };
        await using var registration = _cts.Token.Register(() => settled.TrySetResult());

        await Task.WhenAll(_sessions.Select(x => ProgressBarService.WhenAllAsync(x, _cts.Token)));
        if (progress.Summary.IsComplete)
            settled.TrySetResult();
        await settled.Task;

        // A load that ends without finishing must not count as loaded, so it ends in an error.
        if (_cts.IsCancellationRequested)
            throw new OperationCanceledException("The settings were not loaded.");

        // Set here rather than after the load returns, so the caller sees it as soon as the window
        // has closed.
        Loaded = true;
        Close?.Invoke();
    }

    public override async Task UnloadAsync()
    {
        CollapsibleProgressViewModel?.Cleanup();
        await _cts.CancelAsync();
    }
}
