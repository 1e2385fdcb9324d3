using System.Net;
using System.Net.NetworkInformation;
using CommunityToolkit.Mvvm.Messaging;
using NLog;
using RenneZa.Core.App.Extensions;
using RenneZa.Device.App.Messages;
using RenneZa.Device.Common;

namespace RenneZa.Device.App.Models;

public class DiscoveredDeviceSession : UnconnectedDeviceSession, IDiscoveredDeviceSession
{
    private const int PingInterval = 10000;
    private Logger _logger = LogManager.GetCurrentClassLogger();

    public DiscoveredDeviceSession()
    {
       // Not awaited, so construction returns at once and the loop runs for the object's whole
       // lifetime with no way to stop it.
       this.StartPinger() .FireAndForget();
    }

    private async Task StartPinger()
    {
        while (true)
        {
            try
            {
                // pause    
                await Task.Delay(PingInterval).ConfigureAwait(false);

                var unconnected = UnconnectedDevices.ToList();
                // Only devices already marked online are pinged, so the success branch's
                // offline-to-online message cannot fire from this filter.
                var onlineDevices = unconnected.Where(d => d.IsOnline && d.DeviceStatus != Common.DeviceStatus.NetInactive).ToList();

                // With no online devices, the loop skips straight back to the next ten-second
                // delay.
                if (!onlineDevices.Any()) continue;
                foreach (var deviceModel in onlineDevices)
                {
                    try
                    {
                        using var ping = new Ping();
                        var pingResult = await ping.SendPingAsync(IPAddress.Parse(deviceModel.IpAddress ?? string.Empty));

                        if (pingResult.Status == IPStatus.Success)
                        {
                            deviceModel.LastNetworkDate = DateTime.Now;
                            if (deviceModel.IsOnline == false)
                            {
                                StrongReferenceMessenger.Default.Send(new DeviceConnectionStatusChangedMessage());
                            }
                            deviceModel.IsOnline = true;
                        }
                        else
                        {
                            // A device with no last-seen time counts as just seen, so one failed
                            // ping never drops it; it goes offline only after more than 30 seconds
                            // without success.
                            if (DateTime.Now - (deviceModel.LastNetworkDate ?? DateTime.Now) > TimeSpan.FromSeconds(30))
                            {
                                deviceModel.IsOnline = false;
                                StrongReferenceMessenger.Default.Send(new DeviceConnectionStatusChangedMessage());
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.Warn("Ping failed " + deviceModel.IpAddress + " " + e.Message);
                    }
                }
            }
            catch (Exception)
            {
                _logger.Error("Problem with pinging device");
            }
        }
    }
}
