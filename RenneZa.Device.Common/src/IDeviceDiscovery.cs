/*
 * Finds devices over Zeroconf: DiscoverDevices returns found hosts after a scan of 60 seconds by
 * default, while the scanner methods report finds through DeviceDiscovered.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zeroconf;

namespace RenneZa.Device.Common
{
    public interface IDeviceDiscovery : IDisposable
    {
        event EventHandler<DiscoveredDeviceEventArgs> DeviceDiscovered;
        Task<IEnumerable<IZeroconfHost>> DiscoverDevices(int scanSeconds = 60);
        void StartDiscoveryScanner(int seconds);
        void StartDiscoveryTest();
        void StopDiscoveryScanner();
    }
}
