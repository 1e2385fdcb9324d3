/*
 * Contract for loading one device's entry codes with a progress model and updating many devices
 * asynchronously under one aggregate progress model.
 */
using RenneZa.Core.App.Models;
using RenneZa.Device.App.Models;

namespace RenneZa.Device.App.Services;

public interface IEntryCodeService :RenneZa.Core.App.Services.IBaseService
{
    ProgressBarModel LoadEntryCodesFromDevice(DeviceEntryCodeModel deviceEntryCodeModel);
    
    Task<AggregateProgressBarModel> UpdateDevicesEntryCodes(List<DeviceEntryCodeModel> devices);
}
