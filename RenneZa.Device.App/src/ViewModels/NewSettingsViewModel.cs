using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Messaging;
using RenneZa.Device.App.Dto;
using RenneZa.Device.App.Extensions;
using RenneZa.Device.App.Helpers;
using RenneZa.Device.App.Messages;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.Common;

namespace RenneZa.Device.App.ViewModels;

/// <summary>
/// The settings window: the settings of the devices (already loaded into their caches) by
/// category, or those whose name holds the search text. Each setting has one editor for all
/// devices and, expanded, one per device; a value that differs from the one read is a change.
/// Review lists the changes per device, Confirm writes them as the classic window does
/// (ProgramAsync, then DeviceProgramParameterListViewModel).
/// </summary>
public partial class NewSettingsViewModel(
    IDeviceParameterListService deviceParameterListService,
    IApplicationSettingsService applicationSettingsService,
    IParameterLookupService parameterLookupService,
    ICsvParameterService csvParameterService)
    : DeviceParameterListViewModel(deviceParameterListService, applicationSettingsService, parameterLookupService)
{
    private readonly IApplicationSettingsService _applicationSettingsService = applicationSettingsService;
    private readonly IParameterLookupService _parameterLookupService = parameterLookupService;
    private readonly ICsvParameterService _csvParameterService = csvParameterService;
    private List<SettingsSubcategoryModel> _subcategories = [];
    private List<ExpandableParameterModel> _parameters = [];

    public string Title => AuthenticatedDevices.Count == 1
        ? $"Settings - {AuthenticatedDevices[0].DisplayName}"
        : $"Settings - {AuthenticatedDevices.Count} devices";

    public bool CanExpandValues => AuthenticatedDevices.Count > 1;

    public ObservableCollection<SettingsCategoryModel> Categories { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEmptyState))]
    public partial List<SettingsSubcategoryModel> Subcategories { get; set; } = [];

    public bool ShowEmptyState => Subcategories.Count == 0;

    public List<string> SearchSuggestions => _parameters.Select(x => x.Name).Distinct().ToList();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSearching))]
    public partial string? SearchText { get; set; }

    public bool IsSearching => !string.IsNullOrWhiteSpace(SearchText);

    partial void OnSearchTextChanged(string? value) => ShowSubcategories();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditMode))]
    public partial bool IsReviewMode { get; set; }

    public bool IsEditMode => !IsReviewMode;

    [ObservableProperty]
    public partial bool ReconnectAfterReboot { get; set; }

    /// <summary>
    /// The changes under review, one row per setting with a row per device.
    /// </summary>
    [ObservableProperty]
    public partial List<ParameterConfirmationModel> ChangedValues { get; set; } = [];

    private List<PerDeviceValueModel> Changes => _parameters.SelectMany(x => x.PerDeviceValues).Where(x => x.ParameterViewModel.IsChecked).ToList();

    public int ChangeCount => Changes.Count;

    public bool HasChanges => ChangeCount > 0;

    /// <summary>
    /// Makes the editors and reads their values from the devices' caches: one editor per setting
    /// (with the first device's value) and one per device that has the setting.
    /// </summary>
    public async Task SetupAsync(ObservableCollection<DeviceModel> devices, ObservableCollection<GroupedFirmwareParameters> groups)
    {
        AuthenticatedDevices = devices;
        GroupedFirmwareParameters = groups;
        ReconnectAfterReboot = (await _applicationSettingsService.GetApplicationSettings()).IsReconnectOnRebootEnabled;

        var cache = new Dictionary<(string fqn, DeviceModel device), BaseParameterViewModel>();
        var perDevice = devices.ToDictionary(x => x, _ => new List<BaseParameterViewModel>());
        foreach (var group in groups)
        {
            var rows = group.ParameterViewModels.Select(editor => new ExpandableParameterModel { Name = editor.Parameter.DisplayName, Editor = editor }).ToList();
            foreach (var row in rows.Where(x => x.Editor is not BaseActionViewModel))
            {
                var fqn = row.Editor.Parameter.FullyQualifiedName;
                foreach (var device in devices)
                {
                    var parameter = ((ISupportedDevice)device.Device).Parameters.FirstOrDefault(p => p.FullyQualifiedName == fqn);
                    if (parameter is null)
                        continue;

                    var viewModel = ParameterHelper.ConvertToViewModel(parameter);
                    viewModel.ValueTasks = ParameterHelper.GetValueTasks(viewModel, (ISupportedDevice)device.Device);
                    row.PerDeviceValues.Add(new PerDeviceValueModel { Device = device, Name = device.DisplayName, ParameterViewModel = viewModel });
                    perDevice[device].Add(viewModel);
                    cache[(fqn, device)] = viewModel;
                }
            }

            _parameters.AddRange(rows);
            _subcategories.Add(new SettingsSubcategoryModel { Name = group.DisplayName ?? group.Name, Description = group.Description, Category = group.Category ?? "General", Parameters = rows });
        }

        foreach (var (_, viewModels) in perDevice)
        {
            foreach (var viewModel in viewModels)
                await viewModel.InitializeAsync(viewModels);
        }

        var editors = ParameterViewModels;
        foreach (var row in _parameters)
        {
            if (row.Editor is BaseActionViewModel action)
            {
                action.Device = devices.Count == 1 ? devices[0] : null;
                row.Editor.IsReadOnly = true;
            }
            else if (row.PerDeviceValues.FirstOrDefault() is { } first)
            {
                row.Editor.ValueTasks = ParameterHelper.GetValueTasks(row.Editor, (ISupportedDevice)first.Device.Device);
                row.Editor.IsReadOnly = row.Editor is DefaultParameterViewModel;
            }

            await row.Editor.InitializeAsync(editors);
            // Watched only from here on, so the values set while loading are not taken as edits.
            row.Editor.PropertyChanged += (_, e) => OnEditorPropertyChanged(row, e);
            foreach (var perDeviceValue in row.PerDeviceValues)
                perDeviceValue.ParameterViewModel.PropertyChanged += (_, e) => OnPerDeviceValuePropertyChanged(row, perDeviceValue.ParameterViewModel, e);
        }

        // The actions set the values of each device through the lookup.
        _parameterLookupService.RegisterCache(cache);

        _subcategories.Select(x => x.Category).Distinct().ForEach(x => Categories.Add(new SettingsCategoryModel { Name = x }));
        SelectCategory(Categories.FirstOrDefault());
    }

    /// <summary>
    /// The editors are made and read by SetupAsync.
    /// </summary>
    public override Task LoadAsync() => Task.CompletedTask;

    /// <summary>
    /// A value given to the editor for all devices is given to each device.
    /// </summary>
    private static void OnEditorPropertyChanged(ExpandableParameterModel row, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(BaseParameterViewModel.Value))
            return;

        row.Editor.SyncIsCheckedWithValue();
        var value = row.Editor.ExportValue();
        foreach (var perDeviceValue in row.PerDeviceValues)
            perDeviceValue.ParameterViewModel.ImportValue(value);
    }

    private void OnPerDeviceValuePropertyChanged(ExpandableParameterModel row, BaseParameterViewModel viewModel, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(BaseParameterViewModel.Value))
            viewModel.SyncIsCheckedWithValue();
        else if (e.PropertyName == nameof(BaseParameterViewModel.IsChecked))
            viewModel.ValidateErrors();
        else
            return;

        row.Refresh();
        OnPropertyChanged(nameof(ChangeCount));
        OnPropertyChanged(nameof(HasChanges));
    }

    public ICommand SelectCategoryCommand => CreateCommand<SettingsCategoryModel>(SelectCategory);

    private void SelectCategory(SettingsCategoryModel? category)
    {
        Categories.ForEach(x => x.IsSelected = x == category);
        if (IsSearching)
            SearchText = null;
        else
            ShowSubcategories();
    }

    /// <summary>
    /// The groups of the selected category or, while searching, every group's settings whose name
    /// holds the search text. A setting named exactly (a suggestion taken) is scrolled into view.
    /// </summary>
    private void ShowSubcategories()
    {
        Subcategories = IsSearching
            ? _subcategories.Select(x => new SettingsSubcategoryModel
                {
                    Name = x.Name,
                    Description = x.Description,
                    Category = x.Category,
                    Parameters = x.Parameters.Where(p => p.Name.Contains(SearchText!.Trim(), StringComparison.OrdinalIgnoreCase)).ToList()
                })
                .Where(x => x.Parameters.Count > 0).ToList()
            : _subcategories.Where(x => Categories.Any(c => c.IsSelected && c.Name == x.Category)).ToList();

        if (_parameters.FirstOrDefault(x => x.Name == SearchText) is { } named)
            StrongReferenceMessenger.Default.Send(new ScrollToSettingsParameterMessage((named, null)));
    }

    public ICommand ToggleExpandedCommand => CreateCommand<ExpandableParameterModel>(row =>
    {
        if (row != null)
            row.IsExpanded = !row.IsExpanded;
    });

    /// <summary>
    /// Every value goes back to the one read.
    /// </summary>
    public ICommand DiscardCommand => CreateCommand(() => _parameters.Where(x => x.IsIncluded).ForEach(x => x.IsIncluded = false));

    public ICommand ReviewCommand => CreateCommand(Review);

    private void Review()
    {
        ChangedValues = _parameters
            .Select(row => new ParameterConfirmationModel
            {
                DisplayName = row.Name,
                ValueChangedModels = row.PerDeviceValues.Where(x => x.ParameterViewModel.IsChecked).Select(x =>
                {
                    var viewModel = x.ParameterViewModel;
                    viewModel.ValidateErrors();
                    return new DeviceValueChangedModel
                    {
                        DeviceModel = x.Device,
                        FullyQualifiedName = viewModel.Parameter.FullyQualifiedName,
                        NewValue = viewModel.ExportValue(),
                        Exception = viewModel.HasErrors
                            ? new Exception(string.Join(" ", viewModel.GetErrorPropertyNames().SelectMany(p => viewModel.GetErrors(p).Cast<string>())))
                            : null
                    };
                }).ToList()
            })
            .Where(x => x.ValueChangedModels.Count > 0).ToList();
        IsReviewMode = true;
    }

    public ICommand BackCommand => CreateCommand(() => IsReviewMode = false);

    public ICommand ConfirmCommand => CreateCommand(Confirm);

    private async Task Confirm()
    {
        var changes = ChangedValues.SelectMany(x => x.ValueChangedModels).ToList();
        if (changes.Count == 0 || changes.Any(x => x.Exception != null))
        {
            NotifyWarning("Nothing written", changes.Count == 0 ? "No setting was changed." : "Correct the settings in error first.");
            return;
        }

        // The choice is the reconnect-on-reboot setting, which the write reads.
        var settings = await _applicationSettingsService.GetApplicationSettings();
        if (settings.IsReconnectOnRebootEnabled != ReconnectAfterReboot)
        {
            settings.IsReconnectOnRebootEnabled = ReconnectAfterReboot;
            await _applicationSettingsService.SaveApplicationSettings(settings);
        }

        await ProgramAsync(changes.GroupBy(x => x.DeviceModel).Select(x => new DeviceParametersChangedModel
        {
            DeviceModel = x.Key,
            Changes = new(x.Select(change => new DeviceParameterValueChangedDto { FullyQualifiedName = change.FullyQualifiedName, Value = change.NewValue }))
        }).ToList());
    }

    /// <summary>
    /// The values of a CSV file (fully qualified name, value) are given to every device.
    /// </summary>
    public ICommand ImportCommand => CreateCommand(async () =>
    {
        foreach (var imported in await _csvParameterService.GetImportParameters())
        {
            if (_parameters.FirstOrDefault(x => x.Editor.Parameter.FullyQualifiedName == imported.FullyQualifiedName) is not { } row)
                continue;

            row.Editor.ImportValue(imported.Value);
            row.PerDeviceValues.ForEach(x => x.ParameterViewModel.ImportValue(imported.Value));
        }
    });

    public ICommand ExportAllCommand => CreateCommand(() => ExportAsync(_parameters.Where(x => x.Editor is not BaseActionViewModel).Select(x => x.Editor).ToList()));

    /// <summary>
    /// The changed settings, each with the value of the first device it was changed for.
    /// </summary>
    public ICommand ExportCheckedCommand => CreateCommand(() => ExportAsync(Changes.DistinctBy(x => x.ParameterViewModel.Parameter.FullyQualifiedName).Select(x => x.ParameterViewModel).ToList()));

    private Task ExportAsync(List<BaseParameterViewModel> viewModels) =>
        _csvParameterService.ExportParameters(AuthenticatedDevices.Count == 1 ? AuthenticatedDevices[0].DisplayName ?? "Settings" : "Settings", viewModels);
}
