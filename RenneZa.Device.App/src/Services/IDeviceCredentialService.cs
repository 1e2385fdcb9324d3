/*
 * Checks for cached credentials and reads or writes DeviceCredentialsDto asynchronously.
 */
using RenneZa.Core.App.Services;
using RenneZa.Device.App.Dto;

namespace RenneZa.Device.App.Services;

public interface IDeviceCredentialService : IAppDataService
{
    bool IsExistingCredentialCache();
    Task<DeviceCredentialsDto> GetCredentialsAsync();
    Task WriteCredentialsAsync(DeviceCredentialsDto dto);
}
