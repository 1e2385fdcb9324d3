/*
 * Adds or removes watching of a device by its IPAddress.
 */
using System.Net;
using RenneZa.Core.App.Services;

namespace RenneZa.Device.App.Services;

public interface IDeviceWatchService: IBaseService
{
    void AddDeviceWatch(IPAddress ipAddress);
    void RemoveDeviceWatch(IPAddress ipAddress);
}
