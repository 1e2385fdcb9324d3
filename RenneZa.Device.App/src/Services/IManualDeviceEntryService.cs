/*
 * Per-project data service for manual device entry DTOs that adds a lookup of one project's manual
 * devices.
 */
using RenneZa.Device.App.Dto;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.ViewModels;

namespace RenneZa.Device.App.Services;

public interface IManualDeviceEntryService : IBaseProjectAppDataService<ManualDeviceEntryDto>
{
    Task<List<ManualDeviceEntryDto>> GetManualDevices(ProjectModel projectModel);
}
