/*
 * Stores offline device records per project in the "Offline Devices" directory; all loading and
 * saving comes from the base data service.
 */
using RenneZa.Device.App.Dto;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.ViewModels;
using RenneZa.Device.MK64;

namespace RenneZa.Device.App.Services;

public class OfflineDeviceService(IProjectService projectService)
    : BaseProjectAppDataService<OfflineDeviceDto>(projectService), IOfflineDeviceService
{
    public override string DirectoryPath => "Offline Devices";
}
