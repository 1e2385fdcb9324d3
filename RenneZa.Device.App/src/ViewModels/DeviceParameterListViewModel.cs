using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.DependencyInjection;
using RenneZa.Core.App.ViewModels;
using RenneZa.Device.App.Dto;
using RenneZa.Device.App.Extensions;
using RenneZa.Device.App.Helpers;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.Common;

namespace RenneZa.Device.App.ViewModels;

/// <summary>
/// The settings of the authenticated devices (already loaded into their caches), one editor per
/// parameter, showing the value of the first device that has it. An edited value is checked to be
/// written; Write gives each device the checked values and programs them
/// (DeviceProgramParameterListViewModel, shown in place of the editors).
/// </summary>
public partial class DeviceParameterListViewModel(
    IDeviceParameterListService deviceParameterListService,
    IApplicationSettingsService applicationSettingsService,
    IParameterLookupService parameterLookupService) : ViewModelBase
{
    private readonly IDeviceParameterListService _deviceParameterListService = deviceParameterListService;
    private readonly IApplicationSettingsService _applicationSettingsService = applicationSettingsService;
    private readonly IParameterLookupService _parameterLookupService = parameterLookupService;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActionDevices))]
    public partial ObservableCollection<DeviceModel> AuthenticatedDevices { get; set; } = [];

    [ObservableProperty]
    public partial ObservableCollection<GroupedFirmwareParameters> GroupedFirmwareParameters { get; set; } = [];

    [ObservableProperty]
    public partial DeviceProgramParameterListViewModel? DeviceProgramParameterListViewModel { get; set; }

    /// <summary>
    /// Every device was written without an error.
    /// </summary>
    [ObservableProperty]
    public partial bool IsCompleted { get; set; }

    /// <summary>
    /// The devices an action runs on when there are several (the view passes them to it); one
    /// device is the action's own Device.
    /// </summary>
    public List<DeviceModel>? ActionDevices => AuthenticatedDevices.Count > 1 ? [.. AuthenticatedDevices] : null;

    public List<BaseParameterViewModel> ParameterViewModels => GroupedFirmwareParameters.SelectMany(x => x.ParameterViewModels).ToList();

    public override async Task LoadAsync()
    {
        var viewModels = ParameterViewModels;
        var cache = new Dictionary<(string fqn, DeviceModel device), BaseParameterViewModel>();
        foreach (var viewModel in viewModels)
        {
            var fqn = viewModel.Parameter.FullyQualifiedName;
            var device = AuthenticatedDevices.FirstOrDefault(x => ((ISupportedDevice)x.Device).Parameters.Any(p => p.FullyQualifiedName == fqn));
            if (viewModel is BaseActionViewModel action)
            {
                action.Device = AuthenticatedDevices.Count == 1 ? device : null;
            }
            else if (device != null)
            {
                viewModel.ValueTasks = ParameterHelper.GetValueTasks(viewModel, (ISupportedDevice)device.Device);
            }

            await viewModel.InitializeAsync(viewModels);
            // Watched only from here on, so the values set while loading are not taken as edits.
            viewModel.PropertyChanged += OnParameterPropertyChanged;
            AuthenticatedDevices.ForEach(x => cache[(fqn, x)] = viewModel);
        }

        // The actions find the editors of the devices through the lookup.
        _parameterLookupService.RegisterCache(cache);
    }

    private static void OnParameterPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not BaseParameterViewModel { Loaded: true } viewModel)
            return;

        if (e.PropertyName == nameof(BaseParameterViewModel.Value))
            viewModel.SyncIsCheckedWithValue();
        else if (e.PropertyName == nameof(BaseParameterViewModel.IsChecked))
            viewModel.ValidateErrors();
    }

    public ICommand WriteCommand => CreateCommand(Write);

    protected virtual async Task Write()
    {
        var changed = ParameterViewModels.Where(x => x.IsChecked && x is not BaseActionViewModel).ToList();
        changed.ForEach(x => x.ValidateErrors());
        if (changed.Count == 0 || changed.Any(x => x.HasErrors))
        {
            NotifyWarning("Nothing written", changed.Count == 0 ? "No setting was changed." : "Correct the settings in error first.");
            return;
        }

        await ProgramAsync(AuthenticatedDevices.Select(device => new DeviceParametersChangedModel
        {
            DeviceModel = device,
            Changes = new(changed.Select(x => new DeviceParameterValueChangedDto
            {
                FullyQualifiedName = x.Parameter.FullyQualifiedName,
                Value = x.ExportValue()
            }))
        }).ToList());
    }

    /// <summary>
    /// Puts each device's changes (exported values) into its cache as its own parameters take them,
    /// then writes them to the devices. It returns once the writing has finished, so whoever waits on
    /// CommandSemaphore after the window closed sees the devices written.
    /// </summary>
    protected async Task ProgramAsync(List<DeviceParametersChangedModel> changedModels)
    {
        var confirmationModels = changedModels
            .SelectMany(model => model.Changes.Select(change => (model.DeviceModel, Change: change,
                Parameter: ((ISupportedDevice)model.DeviceModel.Device).Parameters.FirstOrDefault(p => p.FullyQualifiedName == change.FullyQualifiedName))))
            .Where(x => x.Parameter is { IsAction: false })
            .GroupBy(x => x.Change.FullyQualifiedName)
            .Select(group => new ParameterConfirmationModel
            {
                DisplayName = group.First().Parameter!.DisplayName,
                ValueChangedModels = group.Select(x =>
                {
                    var viewModel = ParameterHelper.ConvertToViewModel(x.Parameter!);
                    viewModel.ImportValue(x.Change.Value);
                    return new DeviceValueChangedModel
                    {
                        DeviceModel = x.DeviceModel,
                        FullyQualifiedName = group.Key!,
                        NewValue = x.Change.Value,
                        Parameters = x.Parameter!.Parameters,
                        NewValues = viewModel.Values
                    };
                }).ToList()
            }).ToList();

        await _deviceParameterListService.ApplyMemoryWritesToCache(confirmationModels);

        var reconnectOnReboot = (await _applicationSettingsService.GetApplicationSettings()).IsReconnectOnRebootEnabled;
        var program = Ioc.Default.GetRequiredService<DeviceProgramParameterListViewModel>();
        program.SetupDevices(changedModels.Select(x => x.DeviceModel).ToList(), reconnectOnReboot);
        program.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(DeviceProgramParameterListViewModel.CollapsibleProgressViewModel) || program.CollapsibleProgressViewModel is not { } progress)
                return;
            progress.Summary.PropertyChanged += (_, _) => IsCompleted |= progress.Summary.IsComplete;
        };

        // The view shows the programming; its load is run here rather than by the view.
        program.Loading = true;
        DeviceProgramParameterListViewModel = program;
        await program.LoadAsync();
        program.Loaded = true;
        program.Loading = false;
    }

    public override Task UnloadAsync()
    {
        _parameterLookupService.ClearCache();
        return base.UnloadAsync();
    }
}
