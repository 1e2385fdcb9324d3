using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using RenneZa.Core.App.Models;
using RenneZa.Core.App.ViewModels;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;

namespace RenneZa.Device.App.ViewModels;

/// <summary>
/// The phone books of several devices, as the entry-code list shows its devices: the devices, the
/// phone book of the selected one (with the others as its possible targets), and the write to all.
/// </summary>
public partial class PhoneNumberListDatabaseViewModel(IPhoneNumberService phoneNumberService)
    : BaseListViewModel<DevicePhoneEntryModel>
{
    /// <summary>
    /// One view model per device, so a phone book shown again keeps its rows and their handlers.
    /// </summary>
    private readonly Dictionary<DevicePhoneEntryModel, PhoneNumberDatabaseViewModel> _deviceViewModels = new();

    [ObservableProperty] private DevicePhoneEntryModel? _selectedDevice;

    [ObservableProperty] private PhoneNumberDatabaseViewModel? _selectedDeviceViewModel;

    /// <summary>
    /// The last write to the devices.
    /// </summary>
    [ObservableProperty] private AggregateProgressBarModel? _writeProgress;

    /// <summary>
    /// The first device is shown until another is selected.
    /// </summary>
    protected override void OnFullCollectionChanged() => SelectedDevice ??= FullBaseList.FirstOrDefault();

    partial void OnSelectedDeviceChanged(DevicePhoneEntryModel? value)
    {
        if (value != null && !_deviceViewModels.ContainsKey(value))
        {
            var viewModel = Ioc.Default.GetRequiredService<PhoneNumberDatabaseViewModel>();
            viewModel.DeviceModel = value;
            viewModel.IsMultipleDevices = FullBaseList.Count > 1;
            viewModel.AvailableTargetDevices.AddRange(FullBaseList.Where(x => x != value));
            _deviceViewModels[value] = viewModel;
        }

        SelectedDeviceViewModel = value == null ? null : _deviceViewModels[value];
    }

    /// <summary>
    /// Writes the changed phone entries (and dial codes) of every device to it.
    /// </summary>
    [RelayCommand]
    public async Task WritePhoneNumbers()
    {
        try
        {
            WriteProgress = await phoneNumberService.UpdateDevicesPhoneNumbers(FullBaseList.ToList());
            await ProgressBarService.WhenAllAsync(WriteProgress, CancellationToken.None);
        }
        catch (Exception ex)
        {
            NotifyError("Write Phone Numbers", ex.Message);
            return;
        }

        // A failed device has been reported by the service.
        if (WriteProgress.IsComplete)
        {
            NotifySuccess("Write Phone Numbers", "The phone numbers were written to the devices.");
        }
    }
}
