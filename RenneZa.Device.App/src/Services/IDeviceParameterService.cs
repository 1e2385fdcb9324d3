/*
 * Supplies firmware parameter data: all FirmwareInformation, the MK64 IP parameters, grouped
 * offline parameters for one or many products or versioned for a set of devices, and changed-value
 * DTOs read from an online device.
 */
using RenneZa.Device.App.Dto;
using RenneZa.Device.App.Models;
using RenneZa.Device.Common;

namespace RenneZa.Device.App.Services;

public interface IDeviceParameterService : IBaseAssetService
{
    Task<List<FirmwareInformation>> GetAllFirmwareInformation();
    Task<IPParameters> GetMK64IPParameters();
    Task<List<GroupedFirmwareParameters>> GetOfflineParametersFromProduct( Product product, List<FirmwareInformation> productInformation = null);
    Task<List<GroupedFirmwareParameters>> GetOfflineParametersFromProducts(List<Product> products);
    Task<List<DeviceParameterValueChangedDto>> GetOfflineParametersFromOnlineDevice(ISupportedDevice device, Func<IAppParameter, bool> filter = null);
    Task<List<GroupedFirmwareParameters>> GetVersionedParametersForDevices(List<DeviceModel> devices, List<FirmwareInformation> parameterInformation = null);

}
