using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;

namespace RenneZa.Device.App.ViewModels;

/// <summary>
/// Loads the phone books (and dial codes where the device has them) of the chosen devices, one
/// progress session each.
/// </summary>
public class DeviceLoadListPhoneNumberViewModel(IPhoneNumberService phoneNumberService) : BaseDeviceLoadListViewModel
{
    public override string Title => "Loading Phone Numbers";

    public void SetupSession(List<DevicePhoneEntryModel> devices) =>
        Sessions = devices.Select(phoneNumberService.LoadPhoneNumbersFromDevice).ToList();
}
