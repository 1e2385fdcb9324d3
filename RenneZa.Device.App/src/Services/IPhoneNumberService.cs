/*
 * Loads one device's phone numbers with a progress model, reports whether custom dial codes are
 * supported, and updates many devices under one aggregate progress model.
 */
using RenneZa.Core.App.Models;
using RenneZa.Core.App.Services;
using RenneZa.Device.App.Models;

namespace RenneZa.Device.App.Services;

public interface IPhoneNumberService : IBaseService
{
    ProgressBarModel LoadPhoneNumbersFromDevice(DevicePhoneEntryModel model);
    
    public bool SupportsCustomDialCodes(DevicePhoneEntryModel model);
    
    Task<AggregateProgressBarModel> UpdateDevicesPhoneNumbers(List<DevicePhoneEntryModel> devices);
}
