/*
 * Finds devices over mDNS by browsing the _mbarx._tcp and _https._tcp services. This happens once
 * through DiscoverDevices, or continuously through the test loop or the scanner subscription. Each
 * found host goes to OnDeviceFound or OnZSeriesDeviceFound, which filter it by MAC prefix or a
 * manufacturer TXT property, work out its name, family and MAC, and hand the result to
 * RaiseDeviceDiscovered. That method runs under a semaphore and keeps a MAC-to-IP map, so it can
 * log new devices and address changes before raising DeviceDiscovered. Dispose stops both the
 * scanner and the test loop.
 */
using System.Linq;
using Zeroconf;
using System.Collections.Concurrent;
using System.Reactive.Disposables;
using NLog;
using System.Reactive.Linq;
using System.Net.Sockets;
using System.Net;
using System.Net.NetworkInformation;

namespace RenneZa.Device.Common;

public class DeviceDiscovery : IDeviceDiscovery, IDisposable
{
    /// <summary>
    /// Subscription returned by ResolveContinuous. StartDiscoveryScanner sets it, and
    /// StopDiscoveryScanner or Dispose ends it.
    /// </summary>
    private IDisposable scannerInstance;
    private bool disposedValue;
    /// <summary>
    /// Cancels the loop started by StartDiscoveryTest. It is null before the first start and after
    /// StopDiscoveryTest.
    /// </summary>
    private CancellationTokenSource _cts;



    /// <summary>
    /// Raised only from RaiseDeviceDiscovered. The found-device callbacks skip all work while it
    /// has no subscribers.
    /// </summary>
    public event EventHandler<DiscoveredDeviceEventArgs>? DeviceDiscovered;

    private static readonly NLog.ILogger Logger = LogManager.GetLogger("DeviceDiscovery");

    /// <summary>
    /// Prefix that a separator-free MAC must start with, ignoring case, for the device to be
    /// reported, unless IsDebugEnabled is set.
    /// </summary>
    private const string MacRange = "18e80f";
    /// <summary>
    /// Value the manufacturer TXT property of an HTTPS host must equal, ignoring case, for the host
    /// to be accepted.
    /// </summary>
    private const string VikingManufacturer = "RenneZa";

    /// <summary>
    /// Browses both services once for scanSeconds, sending queries on every network interface. All
    /// _mbarx hosts are returned, but _https hosts only when IsVikingManufacturer accepts them; no
    /// event is raised.
    /// </summary>
    public async Task<IEnumerable<IZeroconfHost>> DiscoverDevices(int scanSeconds = 60)
    {
        var allInterfaces = NetworkInterface.GetAllNetworkInterfaces();

        var mbarxTask = ZeroconfResolver.ResolveAsync(
            "_mbarx._tcp.local.",
            TimeSpan.FromSeconds(scanSeconds),
            retryDelayMilliseconds: 2000,
            netInterfacesToSendRequestOn: allInterfaces);

        var zSeriesTask = ZeroconfResolver.ResolveAsync(
            "_https._tcp.local.",
            TimeSpan.FromSeconds(scanSeconds),
            retryDelayMilliseconds: 2000,
            netInterfacesToSendRequestOn: allInterfaces);

        // Both browses run at the same time, so the call takes about scanSeconds rather than twice
        // that, and reading Result afterwards does not block.
        await Task.WhenAll(mbarxTask, zSeriesTask);

        var zSeriesVikingDevices = zSeriesTask.Result.Where(IsVikingManufacturer);
        return mbarxTask.Result.Concat(zSeriesVikingDevices);

    }
    /// <summary>
    /// Static, so it applies to every instance. When true, hosts whose MAC lacks the MacRange
    /// prefix are still reported.
    /// </summary>
    public static bool IsDebugEnabled { get; set; }

    /// <summary>
    /// Maps each formatted MAC to the last IP it was seen at. It is read and written only inside
    /// RaiseDeviceDiscovered while the semaphore is held.
    /// </summary>
    private Dictionary<string, string> _lookUpMacDictionary = new Dictionary<string, string>();
    /// <summary>
    /// Lets only one RaiseDeviceDiscovered run at a time. Callbacks from both concurrent browses
    /// can arrive together, and Dictionary does not support concurrent writes.
    /// </summary>
    private SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Cancels any running loop before starting a new one on the thread pool, so only the latest
    /// loop keeps resolving. The started task is not awaited.
    /// </summary>
    public void StartDiscoveryTest()
    {
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        Task.Run(() => ResolveAsync(_cts.Token));

    }


    /// <summary>
    /// Repeats until cancelled: waits two seconds, then browses both services for up to 60 seconds
    /// with two retries, reporting hosts through the callbacks as they arrive. Any exception is
    /// logged, including the cancellation thrown from Task.Delay. Once cancellation has been
    /// requested, the while condition then ends the loop.
    /// </summary>
    private async Task ResolveAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                await Task.Delay(2000, cancellationToken);
                // Perform resolution

                var allInterfaces = NetworkInterface.GetAllNetworkInterfaces();

                // The callbacks fire per host while the browse is still running, unlike
                // DiscoverDevices, which returns hosts only at the end.
                var mbarxTask = ZeroconfResolver.ResolveAsync(
                                "_mbarx._tcp.local.",
                                scanTime: TimeSpan.FromSeconds(60),
                                retries: 2,
                                retryDelayMilliseconds: 2000,
                                callback: OnDeviceFound, 
                                cancellationToken: cancellationToken,
                                netInterfacesToSendRequestOn: allInterfaces);

                var zSeriesTask = ZeroconfResolver.ResolveAsync(
                                "_https._tcp.local.",
                                scanTime: TimeSpan.FromSeconds(60),
                                retries: 2,
                                retryDelayMilliseconds: 2000,
                                callback: OnZSeriesDeviceFound,
                                cancellationToken: cancellationToken,
                                netInterfacesToSendRequestOn: allInterfaces);



                await Task.WhenAll(mbarxTask, zSeriesTask);


            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }
    }

    /// <summary>
    /// Browses only the _mbarx service, repeating every given number of seconds with two retries,
    /// and sends each host to OnDeviceFound. The new subscription replaces the stored one.
    /// </summary>
    public void StartDiscoveryScanner(int seconds)
    {
        scannerInstance = ZeroconfResolver.ResolveContinuous("_mbarx._tcp.local.", TimeSpan.FromSeconds(seconds), 2, 2000).Subscribe(OnDeviceFound);
    }

    public void StopDiscoveryScanner()
    {
        // Requires a prior StartDiscoveryScanner call, because scannerInstance is null until then.
        scannerInstance.Dispose();
    }

    public void StopDiscoveryTest()
    {
        // Requires a running test loop. Clearing _cts lets a later StartDiscoveryTest create a
        // fresh source.
        _cts.Cancel();
        _cts.Dispose();
        _cts = null;
    }

    /// <summary>
    /// Checks if the host contains Viking device properties in its services.
    /// </summary>
    /// <param name="host">The IZeroconfHost instance.</param>
    static bool IsVikingManufacturer(IZeroconfHost host)
    {
        // True if any property set of any service has a matching manufacturer entry, so one
        // matching service is enough.
        return host.Services.Values.SelectMany(s => s.Properties).Any(p =>
                    p.TryGetValue("manufacturer", out var value) &&
                    value.Equals(VikingManufacturer, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Extracts properties from the first TXT record found in the host's services.
    /// </summary>
    /// <param name="host">The IZeroconfHost instance.</param>
    /// <returns>A dictionary of TXT record properties, or null if none found.</returns>
    static IReadOnlyDictionary<string, string>? GetTxtProperties(IZeroconfHost host)
    {
        // Flatten all properties from all services (usually TXT records)
        return host.Services.Values
                    .SelectMany(s => s.Properties)
                    .FirstOrDefault();
    }
    
    /// <summary>
    /// Handles HTTPS-based z-Series device discovery events.
    /// </summary>
    /// <param name="device">The zeroconf device instance.</param>
    private async void OnZSeriesDeviceFound(IZeroconfHost device)
    {
        // As an async void callback this method cannot be awaited, so every exception is caught
        // and logged here instead of escaping.
        try
        {
            // Hosts without an address are dropped, and nothing is built while no one listens for
            // DeviceDiscovered.
            if (DeviceDiscovered == null || string.IsNullOrEmpty(device.IPAddress))
                return;

            // Early filter for Viking devices only
            if (!IsVikingManufacturer(device))
                return;

            // Extract MAC address from service TXT properties
            var props = GetTxtProperties(device);
            // props is null when the host has no TXT properties. In that case, or when a key is
            // absent, mac and model stay null.
            string? mac = null, model = null;
            props?.TryGetValue("mac", out mac);
            props?.TryGetValue("model", out model);

            // Use display name from properties or fallback to device name
            string displayName = device.DisplayName ?? model;

            // Determine MAC address
            string macString;
            string unformattedMac;

            // A TXT mac such as 18-E8-0F-AA-BB-CC is cleaned to 18E80FAABBCC and kept as the
            // unformatted MAC. It is also upper-cased, split with ChunkSplitString(2) and joined
            // with colons for the formatted form.
            if (!string.IsNullOrEmpty(mac))
            {
                // Preferred path: use TXT record MAC
                var cleanedMac = mac.Replace(":", "").Replace("-", "");
                if (!cleanedMac.StartsWith(MacRange, StringComparison.OrdinalIgnoreCase) && !IsDebugEnabled)
                {
                    Logger.Debug($"Non Viking Device {cleanedMac} detected via HTTPS mDNS");
                    return;
                }

                unformattedMac = cleanedMac;
                macString = string.Join(":", cleanedMac.ToUpper().ChunkSplitString(2));
            }
            else
            {
                // Fallback: lookup MAC manually
                try
                {
                    // On macOS no lookup is tried, and both MAC strings are left empty for the
                    // user to fill in.
                    if (OperatingSystem.IsMacOS())
                    {
                        macString = string.Empty;
                        unformattedMac = string.Empty;
                    }
                    else
                    {
                        // Dashes are removed, so on this path the formatted and unformatted MAC
                        // are the same. A null lookup result leaves both null, and
                        // RaiseDeviceDiscovered then drops the device.
                        var lookedUpMac = await NetworkUtility.GetMacAddress(device.IPAddress);

                        macString = lookedUpMac?.Replace("-", "");
                        unformattedMac = macString;
                    }
                }
                catch(Exception ex)
                {
                    // Older macs will fail the GetMacAddress lookup so just return a blank
                    // and let the user type it in.
                    Logger.Log(LogLevel.Error, "Exception grabbing mac address from IP Address: " + ex.Message);
                    // Empty rather than null, so the device is still raised. All devices with a
                    // blank MAC share one key in the MAC-to-IP map.
                    macString = string.Empty;
                    unformattedMac = string.Empty;
                }

                
            }

            // Raise the discovery event
            var args = new DiscoveredDeviceEventArgs
            {
                Device = new DiscoveredDevice
                {
                    DisplayName = displayName,
                    Id = device.Id,
                    Family = "ZSERIES",  // Assuming all devices at this address are of ZSERIES family
                    MACAddress = macString,
                    UnformattedMACAddress = unformattedMac,
                    IPAddress = device.IPAddress,
                    Port = device.Services.Values.FirstOrDefault(x => x.Port > 0)?.Port,
                    Status = DeviceStatus.Discovered
                }
            };

            await RaiseDeviceDiscovered(args);
        }
        catch (Exception ex)
        {
            Logger.Log(LogLevel.Error,ex);
        }
    }


    private async void OnDeviceFound(IZeroconfHost device)
    {
        try
        {
            if (DeviceDiscovered == null || string.IsNullOrEmpty(device.IPAddress))
                return;

            // Extract DisplayName info (Model(Mac)) from the device name
            var displayName = device.DisplayName;
            var familyEnd = 0;
            var familyStart = 0;
            var family = "";


            // Expects a name like "Door X (VIK02)(18e80f123456)". The first '(' is at 7, so
            // familyStart is 8, familyEnd is 13 and family is "VIK02". The display name becomes
            // the first 6 characters, "Door X", dropping the space before '('. A name without '('
            // makes familyStart 0, a Substring call then throws, and the catch logs it and skips
            // the host.
            familyStart = displayName.IndexOf('(') + 1;
            familyEnd = displayName.IndexOf(')', familyStart);
            family = displayName.Substring(familyStart, familyEnd-familyStart);

            displayName = displayName.Substring(0, familyStart - 2);
            // The MAC comes from the next pair of parentheses after the family: here 15 to 27,
            // giving "18e80f123456". Without a second '(' macStart becomes 0, and the lookup
            // fallback is used.
            var macStart = device.DisplayName.IndexOf('(', familyEnd) + 1;
            var macEnd = device.DisplayName.IndexOf(')', macStart);

            string mac;
            string unformattedMac;
            // VIKMX devices always take the lookup path, even when their name carries a MAC.
            if (family != "VIKMX" && (macEnd > 0) && (macStart > 0))
            {
                 var tempMac = device.DisplayName.Substring(macStart, macEnd - macStart);
                 if(!tempMac.StartsWith(MacRange, StringComparison.OrdinalIgnoreCase) && !IsDebugEnabled)
                 {
                    Logger.Debug($"Non Viking Device {tempMac} detected");
                    return;
                }

                 unformattedMac = tempMac;
                 tempMac = tempMac.ToUpper();
                 
                
                 mac = string.Join(":", tempMac.ChunkSplitString(2));
            }
            else
            {
                try
                {
                    if (OperatingSystem.IsMacOS())
                    {
                        mac = string.Empty;
                        unformattedMac = string.Empty;
                    }
                    else
                    {
                        // Blocks on the lookup instead of awaiting it. A failure comes out of Wait
                        // as an AggregateException and is caught below.
                        var macLookup = NetworkUtility.GetMacAddress(device.IPAddress);
                        macLookup.Wait();
                        mac = macLookup?.Result?.Replace("-","");
                        unformattedMac = mac;
                    }
                }
                catch (Exception ex)
                {
                    // Older macs will fail the GetMacAddress lookup so just return a blank
                    // and let the user type it in.
                    Logger.Log(LogLevel.Error,"Exception grabbing mac address from IP Address: " + ex.Message);
                    mac = string.Empty;
                    unformattedMac = string.Empty;

                }

            }

            var args = new DiscoveredDeviceEventArgs()
            {
                Device = new DiscoveredDevice()
                {
                    DisplayName = displayName,
                    Id = device.Id,
                    Family = family,
                    MACAddress = mac,
                    UnformattedMACAddress = unformattedMac,
                    IPAddress = device.IPAddress,
                    Port = device.Services.Values.FirstOrDefault(x => x.Port > 0)?.Port,
                    Status = DeviceStatus.Discovered
                }
            };

            await RaiseDeviceDiscovered(args);
        }
        catch (Exception ex)
        {
            Logger.Log(LogLevel.Error, ex);
        }

    }



    /// <summary>
    /// Under the semaphore, drops devices that lack a MAC or IP. An unknown MAC is added to the map
    /// with an info log, and a known MAC whose IP changed is updated and logged. DeviceDiscovered
    /// is raised every time, so repeat sightings at the same IP also reach subscribers.
    /// </summary>
    private async Task RaiseDeviceDiscovered(DiscoveredDeviceEventArgs args)
    {
        try
        {
            await _semaphoreSlim.WaitAsync();

            // Returning here still runs the finally block, so the semaphore is released.
            if (args.Device?.MACAddress == null || args.Device.IPAddress == null) 
                return;

            if (_lookUpMacDictionary.TryGetValue(args.Device.MACAddress, out var lookupIpAddress))
            {
                if (args.Device.IPAddress != lookupIpAddress)
                {
                        _lookUpMacDictionary[args.Device.MACAddress] = args.Device.IPAddress;
                        Logger.WriteDeviceLog(LogLevel.Info, $"Device moved IP Addresses {args.Device.DisplayName} {args.Device.MACAddress} from {lookupIpAddress} to {args.Device.IPAddress}", args.Device);
                }


            }
            else
            {
                Logger.WriteDeviceLog(LogLevel.Info, $"New Device Discovered  {args.Device.DisplayName} {args.Device.MACAddress} {args.Device.IPAddress} {args.Device.Family} ", args.Device);
                _lookUpMacDictionary.Add(args.Device.MACAddress, args.Device.IPAddress);
            }

            // Handlers run while the semaphore is held, so they are called one at a time.
            DeviceDiscovered?.Invoke(this, args);

        }
        finally
        {
            _semaphoreSlim.Release();
        }
    }

    /// <summary>
    /// disposedValue makes repeat calls do nothing. Only the managed path is used, since the class
    /// has no finalizer.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                // dispose managed state (managed objects)
                scannerInstance?.Dispose();
                _cts?.Cancel();
            }

            disposedValue = true;
        }
    }

    public void Dispose()
    {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
