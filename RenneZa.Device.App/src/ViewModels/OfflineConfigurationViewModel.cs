using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using RenneZa.Core.App.ViewModels;
using RenneZa.Device.App.Dto;
using RenneZa.Device.App.Extensions;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;

namespace RenneZa.Device.App.ViewModels;

/// <summary>
/// Settings edited without a device: ConfigurationViewModel holds the product's (or products')
/// editors, showing the values kept for the offline devices. Save keeps the edited settings as the
/// devices' offline changes, which the connected page restores to the unit of the same MAC
/// address; the confirmation button (HasConfirmationButton) exports the settings to a file.
/// </summary>
public partial class OfflineConfigurationViewModel(IOfflineDeviceService offlineDeviceService,
    IOfflineMigrationService offlineMigrationService, ICsvParameterService csvParameterService) : ViewModelBase
{
    private List<DeviceModel> _devices = [];
    private ProjectModel? _project;

    [ObservableProperty]
    public partial string Title { get; set; } = "Offline Configuration";

    public OfflineProductConfigurationViewModel ConfigurationViewModel { get; } = new();

    [ObservableProperty]
    public partial bool HasConfirmationButton { get; set; } = true;

    public bool HasOfflineDevices => _devices.Count > 0;

    /// <summary>
    /// The offline devices (records of the project) the edited settings are saved for.
    /// </summary>
    public void SetupDevices(List<DeviceModel> devices, ProjectModel? project)
    {
        _devices = devices;
        _project = project;
        OnPropertyChanged(nameof(HasOfflineDevices));
    }

    private List<BaseParameterViewModel> Editors => ConfigurationViewModel.GroupedFirmwareParameters
        .SelectMany(x => x.ParameterViewModels).Where(x => x is not BaseActionViewModel).ToList();

    public override async Task LoadAsync()
    {
        var viewModels = Editors;
        foreach (var viewModel in viewModels)
        {
            await viewModel.InitializeAsync(viewModels);
            // With no device to read, the values shown are the initial ones; an edit is told from them.
            viewModel.InitialExport = viewModel.ExportValue();
            viewModel.Loaded = true;
            viewModel.PropertyChanged += OnParameterPropertyChanged;
        }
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

    public ICommand SaveCommand => CreateCommand(Save);

    private async Task Save()
    {
        var changed = Editors.Where(x => x.IsChecked).ToList();
        changed.ForEach(x => x.ValidateErrors());
        if (changed.Count == 0 || changed.Any(x => x.HasErrors) || _project is null)
        {
            NotifyWarning("Nothing saved", changed.Count == 0 ? "No setting was changed." : "Correct the settings in error first.");
            return;
        }

        var changes = changed.Select(x => new DeviceParameterValueChangedDto
        {
            FullyQualifiedName = x.Parameter.FullyQualifiedName,
            Value = x.ExportValue()
        }).ToList();
        var directory = offlineDeviceService.GetProjectSubDirectory(_project);
        try
        {
            // The connected page rewrites records too; each is read again under the same lock.
            await offlineMigrationService.OfflineMigrationSemaphore.WaitAsync();
            foreach (var device in _devices)
            {
                var record = await offlineDeviceService.ReadFromFile<OfflineDeviceDto>($"{device.Id}.json", directory);
                if (record is null)
                    continue;
                // A setting changed again replaces its earlier change.
                record.OfflineDeviceChanges = [.. record.OfflineDeviceChanges.GetOrEmpty().Where(x => changes.All(c => c.FullyQualifiedName != x.FullyQualifiedName)), .. changes];
                await offlineDeviceService.WriteToFile(record, $"{record.Id}.json", directory);
            }
        }
        finally
        {
            offlineMigrationService.OfflineMigrationSemaphore.Release();
        }

        Close?.Invoke();
    }

    public ICommand ExportCommand => CreateCommand(() => csvParameterService.ExportParameters(ConfigurationViewModel.ProductName, Editors));
}

/// <summary>
/// The product configured ("Multi Product" for several) and its settings, grouped.
/// </summary>
public partial class OfflineProductConfigurationViewModel : ObservableObject
{
    [ObservableProperty]
    public partial string? ProductName { get; set; }

    [ObservableProperty]
    public partial ObservableCollection<GroupedFirmwareParameters> GroupedFirmwareParameters { get; set; } = [];
}
