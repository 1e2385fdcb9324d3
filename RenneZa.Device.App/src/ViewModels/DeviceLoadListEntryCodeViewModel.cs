using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;

namespace RenneZa.Device.App.ViewModels;

/// <summary>
/// Loads the entry codes of the chosen devices, one progress session each.
/// </summary>
public class DeviceLoadListEntryCodeViewModel(IEntryCodeService entryCodeService) : BaseDeviceLoadListViewModel
{
    public override string Title => "Loading Entry Codes";

    public void SetupSession(List<DeviceEntryCodeModel> devices) =>
        Sessions = devices.Select(entryCodeService.LoadEntryCodesFromDevice).ToList();
}
