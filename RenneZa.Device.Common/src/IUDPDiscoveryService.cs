/*
 * UDP discovery raises DeviceDiscovered for each find and ExceptionOccured for errors; StartAsync
 * returns void and cannot be awaited, while StopAsync returns a Task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RenneZa.Device.Common;

public interface IUDPDiscoveryService : IDisposable
{
    event EventHandler<DiscoveredDeviceEventArgs> DeviceDiscovered;
    event EventHandler<System.IO.ErrorEventArgs> ExceptionOccured;
    void StartAsync(CancellationToken cancellationToken = default);
    Task StopAsync();
}
