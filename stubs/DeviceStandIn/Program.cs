// Stand-in for MK64 units (no unit is reachable here): serves [count] units (2 by default) on 127.0.0.2,
// 127.0.0.3, ... (from RENNEZA_STANDIN_ADDRESS when set) at the MK64 port, and answers mDNS browse queries on RENNEZA_MDNS_ENDPOINT (127.0.0.1:15353
// by default). With a folder as second argument it also serves the firmware files there as the firmware server
// (FirmwareServer) on RENNEZA_FIRMWARE_SERVER (http://127.0.0.1:55599/ by default), a loopback address.
// A line "ga <unit> <code>" sends the announcement GA[code] from that unit, "card <unit> <facility> <number>" holds a
// card to its reader, "code <unit> <digits>" types a code at its keypad and "call <unit> <speed dial>" makes a call of
// 20 s (both go to its event log), "product <unit> <code>" gives it another product code (the program reads it at
// its next login; K17IP code 2 is the keypad unit without dial codes), "alternate <unit> <server>" moves it to an
// alternate SIP server (its own server and proxy kept as the primary ones); Ctrl+C ends it.
using System.Net;
using DeviceStandIn;
using RenneZa.Device.MK64;

var count = args.Length > 0 ? int.Parse(args[0]) : 2;
var mdns = IPEndPoint.Parse(Environment.GetEnvironmentVariable("RENNEZA_MDNS_ENDPOINT") ?? "127.0.0.1:15353");
using var host = new StandInHost(count, IPAddress.Parse(Environment.GetEnvironmentVariable("RENNEZA_STANDIN_ADDRESS") ?? "127.0.0.2"), Mk64CommunicationService.DevicePort, mdns);
var firmwareUri = new Uri(Environment.GetEnvironmentVariable("RENNEZA_FIRMWARE_SERVER") ?? "http://127.0.0.1:55599/");
using var firmware = args.Length > 1 ? new FirmwareServer(args[1], new IPEndPoint(IPAddress.Parse(firmwareUri.Host), firmwareUri.Port)) : null;

Console.WriteLine($"mDNS on {host.MdnsEndpoint}");
if (firmware != null) Console.WriteLine($"firmware server on http://{firmware.Endpoint}/ serving {args[1]}");
foreach (var device in host.Devices)
{
    Console.WriteLine($"{device.Address}:{device.Port}  {device.InstanceName}  {device.FirmwareName}  " +
                      $"log in {device.Settings["AU"]} / {device.Settings["AP"]}, security code {device.SecurityCode}");
}

while (Console.ReadLine() is { } line)
{
    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length == 3 && parts[0] == "ga" && int.TryParse(parts[1], out var unit) && unit >= 1 && unit <= count)
    {
        host.Devices[unit - 1].Announce(parts[2]);
    }
    else if (parts.Length == 4 && parts[0] == "card" && int.TryParse(parts[1], out unit) && unit >= 1 && unit <= count
             && byte.TryParse(parts[2], out var facility) && ushort.TryParse(parts[3], out var number))
    {
        host.Devices[unit - 1].PresentCard(facility, number);
    }
    else if (parts.Length == 3 && parts[0] == "code" && int.TryParse(parts[1], out unit) && unit >= 1 && unit <= count)
    {
        host.Devices[unit - 1].EnterCode(parts[2], DateTime.Now);
    }
    else if (parts.Length == 3 && parts[0] == "call" && int.TryParse(parts[1], out unit) && unit >= 1 && unit <= count
             && byte.TryParse(parts[2], out var speedDial))
    {
        host.Devices[unit - 1].Call(speedDial, true, DateTime.Now);
        host.Devices[unit - 1].Call(speedDial, false, DateTime.Now.AddSeconds(20));
    }
    else if (parts.Length == 3 && parts[0] == "product" && int.TryParse(parts[1], out unit) && unit >= 1 && unit <= count
             && byte.TryParse(parts[2], out var productCode))
    {
        host.Devices[unit - 1].ProductCode = productCode;
    }
    else if (parts.Length == 3 && parts[0] == "alternate" && int.TryParse(parts[1], out unit) && unit >= 1 && unit <= count)
    {
        host.Devices[unit - 1].UseAlternateSipServer(parts[2]);
    }
}
await Task.Delay(Timeout.Infinite);
