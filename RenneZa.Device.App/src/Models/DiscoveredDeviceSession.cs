/*
 * Tracks devices found by mDNS discovery and keeps their online state current. The constructor
 * subscribes to discovery events and starts an endless background ping loop. Each discovery is
 * handled on the UI thread: it is matched by MAC against both the unconnected and connected lists,
 * then added or updated, with changes announced through the messenger. Every ten seconds the
 * pinger checks the online unconnected devices. A success refreshes LastNetworkDate, and a device
 * silent for over thirty seconds is marked offline.
 */
using System.Net;
using System.Net.NetworkInformation;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Messaging;
using NLog;
using RenneZa.Core.App.Extensions;
using RenneZa.Device.App.Messages;
using RenneZa.Device.Common;

namespace RenneZa.Device.App.Models;

public class DiscoveredDeviceSession : UnconnectedDeviceSession, IDiscoveredDeviceSession
{
    /// <summary>
    /// Delay in milliseconds between ping rounds. It is also waited before the first round.
    /// </summary>
    private const int PingInterval = 10000;
    private Logger _logger = LogManager.GetCurrentClassLogger();

    private readonly IDeviceDiscovery _deviceDiscovery;
    private readonly IConnectedDeviceSession _connectedDeviceSession;

    public DiscoveredDeviceSession(IDeviceDiscovery deviceDiscovery, IConnectedDeviceSession connectedDeviceSession)
    {
       _deviceDiscovery = deviceDiscovery;
       _connectedDeviceSession = connectedDeviceSession;
       _deviceDiscovery.DeviceDiscovered += OnDeviceDiscovered;
       // Not awaited and never cancelled, so the loop runs for as long as the process does.
       this.StartPinger() .FireAndForget();
    }

    /// <summary>
    /// Starts the continuous mDNS scan; each device it finds lands in UnconnectedDevices.
    /// </summary>
    public void StartDiscovery(int scanSeconds) => _deviceDiscovery.StartDiscoveryScanner(scanSeconds);

    /// <summary>
    /// A device found again (by MAC) is updated in place and counts as online. One found at another address,
    /// connected or not, has moved there (a static address written to it): it is reconnected there as after a restart.
    /// As the pinger does, the lists are told only when a device is new, back online or at another address.
    /// </summary>
    public void OnDeviceDiscovered(object? sender, DiscoveredDeviceEventArgs e) => Dispatcher.UIThread.Post(() =>
    {
        var device = e.Device!;
        // Connected devices are searched too, so a device that is already connected is never added
        // to UnconnectedDevices again.
        var known = UnconnectedDevices.Concat(_connectedDeviceSession.ConnectedDevices).FirstOrDefault(x => x.MacAddress == device.MACAddress);
        // Computed before the branches below, which overwrite IpAddress and IsOnline and would
        // hide the change.
        var changed = known is null || !known.IsOnline || known.IpAddress != device.IPAddress;
        if (known is null)
        {
            known = new DeviceModel(device);
            UnconnectedDevices.Add(known);
        }
        else if (known.Device is not ISupportedDevice)
        {
            // An unsupported device's record takes the newest discovery data wholesale. A
            // supported one keeps its Device object, and only its address is changed below.
            known.Device = device;
            known.IpAddress = device.IPAddress;
            known.DisplayName = device.DisplayName;
        }
        else if (known.IpAddress != device.IPAddress)
        {
            // Sets the address on both the model and its device in one assignment before
            // announcing the new address.
            known.Device.IPAddress = known.IpAddress = device.IPAddress;
            StrongReferenceMessenger.Default.Send(new IpRebootedMessage(device.IPAddress));
        }

        known.LastNetworkDate = DateTime.Now;
        known.IsOnline = true;
        if (changed)
            StrongReferenceMessenger.Default.Send(new DeviceConnectionStatusChangedMessage());
    });

    private async Task StartPinger()
    {
        while (true)
        {
            try
            {
                // pause    
                await Task.Delay(PingInterval).ConfigureAwait(false);

                // A copy, so devices added on the UI thread during a round don't alter the list
                // this round walks.
                var unconnected = UnconnectedDevices.ToList();
                // Only devices already online and not NetInactive are pinged. An offline device
                // therefore comes back online only through discovery.
                var onlineDevices = unconnected.Where(d => d.IsOnline && d.DeviceStatus != Common.DeviceStatus.NetInactive).ToList();

                if (!onlineDevices.Any()) continue;
                foreach (var deviceModel in onlineDevices)
                {
                    try
                    {
                        using var ping = new Ping();
                        // A null address becomes an empty string, which fails to parse and is
                        // logged by the catch below.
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
                            // For example, a device last heard 31 s ago is marked offline and
                            // announced, while one heard 20 s ago stays online. A null
                            // LastNetworkDate gives a zero gap, so that device is never marked
                            // offline.
                            if (DateTime.Now - (deviceModel.LastNetworkDate ?? DateTime.Now) > TimeSpan.FromSeconds(30))
                            {
                                deviceModel.IsOnline = false;
                                StrongReferenceMessenger.Default.Send(new DeviceConnectionStatusChangedMessage());
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Caught per device, so one bad address or ping error doesn't end the rest
                        // of the round.
                        _logger.Warn("Ping failed " + deviceModel.IpAddress + " " + e.Message);
                    }
                }
            }
            catch (Exception)
            {
                // Keeps the loop alive after any unexpected error, though the exception's details
                // are not logged.
                _logger.Error("Problem with pinging device");
            }
        }
    }
}
