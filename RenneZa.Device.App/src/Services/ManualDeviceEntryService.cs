/*
 * Keeps manual device entries per project in the "Manual Devices" directory through the base data
 * service. GetManualDevices returns them sorted ascending by Sequence; entries with equal Sequence
 * keep the base order.
 */
using RenneZa.Device.App.Dto;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.ViewModels;

namespace RenneZa.Device.App.Services;

public class ManualDeviceEntryService(IProjectService projectService)
    :BaseProjectAppDataService<ManualDeviceEntryDto>(projectService),IManualDeviceEntryService
{
    public override string DirectoryPath => "Manual Devices";
    
    public async Task<List<ManualDeviceEntryDto>> GetManualDevices(ProjectModel projectModel)
    {
        return (await GetAll(projectModel)).OrderBy(x => x.Sequence).ToList();
    }
    
    
}
