using RenneZa.Core.App.Models;
using RenneZa.Core.App.ViewModels;

namespace RenneZa.Device.App.ViewModels;

/// <summary>
/// What DeviceLoadListWindow shows: one load session per device, run when the window opens. When
/// every device has loaded, the window marks itself Loaded and closes; a failed device keeps it open
/// for a retry, and closing it then leaves Loaded false.
/// </summary>
public abstract partial class BaseDeviceLoadListViewModel : ViewModelBase
{
    private readonly CancellationTokenSource _cts = new();

    [ObservableProperty] private CollapsibleProgressViewModel? _collapsibleProgressViewModel;

    protected List<ProgressBarModel> Sessions { get; set; } = [];

    public abstract string Title { get; }

    public override async Task LoadAsync()
    {
        CollapsibleProgressViewModel = CreateCollapsibleProgressViewModel(Sessions, Title, null, "Loading complete");
        await Task.WhenAll(Sessions.Select(x => ProgressBarService.WhenAllAsync(x, _cts.Token)));

        while (!CollapsibleProgressViewModel.Summary.IsComplete)
        {
            await Task.Delay(250, _cts.Token);
        }

        Loaded = true;
        Close?.Invoke();
    }

    public override async Task UnloadAsync()
    {
        await _cts.CancelAsync();
        CollapsibleProgressViewModel?.Cleanup();
        await base.UnloadAsync();
    }
}
