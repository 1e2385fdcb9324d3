/*
 * Keeps two watch lists of device IP addresses and polls both from one background loop that the
 * constructor starts. Addresses added through AddDeviceWatch are pinged about once a minute, and
 * any that fail are dropped and announced with DevicePingFailedMessage. A DeviceRebootMessage puts
 * an address on a quick list that is pinged every five seconds. Once that address answers, it
 * moves to the regular list and IpRebootedMessage is sent eight seconds later. Both lists are
 * shared with callers on other threads, so every change to them happens under _lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using RenneZa.Device.App.Extensions;
using RenneZa.Device.App.Messages;
using CommunityToolkit.Mvvm.Messaging;
using RenneZa.Core.App.Services;


namespace RenneZa.Device.App.Services;
/// <summary>
/// Pairs a quick-watched address with the number of failed quick pings since it was added or last
/// reset.
/// </summary>
internal class IPPingClass
{
    public IPAddress IPAddress { get; set; }
    public int Count { get; set; }
}

public class DeviceWatchService : BaseService, IDeviceWatchService, IRecipient<DeviceRebootMessage>
{
    private readonly IPingService _pingService;

    private readonly INotificationService _notificationService;
    private readonly List<IPAddress> _addresses = [];
    private readonly List<IPPingClass> _quickWatch = [];
    /// <summary>
    /// Counts loop ticks; the regular list is pinged only on ticks that are a multiple of
    /// CheckEveryTimes.
    /// </summary>
    private int _counter;
    /// <summary>
    /// With the five-second delay, 12 ticks make the regular check run about once a minute.
    /// </summary>
    private const int CheckEveryTimes = 12;

    private readonly object _lock = new object();


    public DeviceWatchService(IPingService pingService,
        INotificationService notificationService)
    {
        _pingService = pingService;
        _notificationService = notificationService;
        // The loop is started and never awaited, so its errors surface only through the catch
        // inside it.
        _ = Task.Run(() => WatchIps().ConfigureAwait(false));
    }

    private async Task WatchIps()
    {
        while (true)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);

                // Because of the post-increment, tick 0 (the first, after five seconds) already
                // runs the full check, then ticks 12, 24 and so on.
                if (_counter++ % CheckEveryTimes == 0)
                {
                    List<IPAddress> copyList;
                    // The list is copied under the lock so the ping can run without holding it
                    // while other threads add or remove addresses.
                    lock (_lock) copyList = _addresses.ToList();
                    if (copyList.Count > 0)
                    {
                        var failedConnections = await _pingService
                            .GetFailedConnections(copyList)
                            .ConfigureAwait(false);

                        lock (_lock)
                        {
                            // Remove inside Where sends a message only for addresses still on the
                            // list, so an address removed meanwhile, or repeated in the result, is
                            // reported at most once.
                            failedConnections
                                .Where(failedConnection => _addresses.Remove(failedConnection))
                                .ForEach(failedIp =>
                                {
                                    // send device lost
                                    StrongReferenceMessenger.Default.Send(new DevicePingFailedMessage(failedIp));
                                });
                        }
                    }
                }

                List<IPPingClass> copyQuickList;
                lock (_lock) copyQuickList = _quickWatch.ToList();
                if (_quickWatch.Count > 0)
                {
                    List<IPAddress> quickCheckFailedConnections = await _pingService
                        .GetFailedConnections(copyQuickList.Select(x => x.IPAddress).ToList())
                        .ConfigureAwait(false);

                    lock (_lock)
                    {
                        // Addresses missing from the failed list answered: each is taken off the
                        // quick list and moved to the regular list without being added twice.
                        copyQuickList
                            .Where(x => !quickCheckFailedConnections.Contains(x.IPAddress))
                            .Where(x => _quickWatch.Remove(x))
                            .ForEach(x =>
                            {
                                if (!_addresses.Contains(x.IPAddress)) _addresses.Add(x.IPAddress);
                                // The reboot notice is sent from a continuation eight seconds
                                // later, outside the lock.
                                Task.Delay(8000).ContinueWith(delegate
                                {
                                    StrongReferenceMessenger.Default.Send(new IpRebootedMessage(x.IPAddress.ToString()));
                                });
                            });
                    }

                    lock (_lock) quickCheckFailedConnections.ForEach(failedIP =>
                    {
                        IPPingClass ip = _quickWatch.FirstOrDefault(x => object.Equals(x.IPAddress, failedIP));
                        if (ip is null)
                        {
                            return;
                        }
                        // Post-increment: eleven failed ticks raise the count from 0 to 11, and on
                        // the twelfth failure 11 > 10 drops the address, about a minute of quick
                        // pinging.
                        if (ip.Count++ > 10)
                        {
                            _quickWatch.Remove(ip);
                        }
                    });
                }
            }
            catch (Exception exception)
            {
                // Any exception is reported and the loop carries on with the next tick.
                _notificationService.NotifyError("Ping watcher error", exception.Message);
            }
        }
    }

    public void AddDeviceWatch(IPAddress ipAddress)
    {
        lock (_lock)
        {
            // A repeated address is ignored, so the list holds each address once.
            if (_addresses.Contains(ipAddress))
            {
                return;
            }

            _addresses.Add(ipAddress);
        }
    }

    public void RemoveDeviceWatch(IPAddress ipAddress)
    {
        lock (_lock)
        {
            _addresses.Remove(ipAddress);
        }
    }

    #region IRecipient<TMessage>
    public void Receive(DeviceRebootMessage message)
    {
        lock (_lock)
        {
            // Addresses are matched by string form because the message carries text; a repeated
            // reboot resets the failure count instead of adding a second entry.
            var device = _quickWatch.FirstOrDefault(x => x.IPAddress.ToString() == message.Value.IPAddress);
            if (device != null)
            {
                device.Count = 0;
                return;
            }
            // IPAddress.Parse throws FormatException on text that is not an address; the exception
            // leaves the lock and reaches the caller.
            _quickWatch.Add(new IPPingClass { IPAddress = IPAddress.Parse(message.Value.IPAddress) });
        }
    }
    #endregion
}
