// Part of the stand-in for MK64 units: runs several stand-in units, the first on firstAddress
// (127.0.0.2 by default) and each next one on the next address, and answers mDNS browse queries for
// _mbarx._tcp.local. on a loopback endpoint with one reply per unit (PTR, SRV, TXT and A records).
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DeviceStandIn;

public sealed class StandInHost : IDisposable
{
    public const string ServiceType = "_mbarx._tcp.local";

    private readonly UdpClient _mdns;

    public IReadOnlyList<StandInDevice> Devices { get; }
    public IPEndPoint MdnsEndpoint => (IPEndPoint)_mdns.Client.LocalEndPoint!;

    /// <summary>
    /// Unit 1 has the factory credentials (user / password / 845464); each other unit n has
    /// admin / gate-n / n repeated six times. Port 0 gives each unit a free port (its SRV record names it).
    /// Unit n's MAC is macPrefix and n in four hex digits; as a MAC names one unit, hosts that one program
    /// sees at the same time need different prefixes.
    /// </summary>
    public StandInHost(int count, IPAddress firstAddress, int port, IPEndPoint mdnsEndpoint, string macPrefix = "18e80f5a")
    {
        var first = firstAddress.GetAddressBytes();
        Devices = Enumerable.Range(1, count).Select(n =>
        {
            var device = new StandInDevice
            {
                Name = $"Stand-in {n}",
                Family = n % 2 == 1 ? "VIK02" : "VIK01",
                // Unit 3 is an emergency paging unit, one that plays audio.
                FirmwareName = n == 3 ? "E16PG" : n % 2 == 1 ? "K17IP" : "E16IP",
                ProductCode = (byte)(n % 2),
                Mac = $"{macPrefix}{n:x4}",
                Address = new IPAddress(new[] { first[0], first[1], first[2], (byte)(first[3] + n - 1) }),
                SecurityCode = n == 1 ? "845464" : new string((char)('0' + n % 10), 6),
                HasMicrophone = n % 2 == 1,
            };
            device.Initialize(n == 1 ? "user" : "admin", n == 1 ? "password" : $"gate-{n}");
            device.Start(port);
            return device;
        }).ToList();

        _mdns = new UdpClient(mdnsEndpoint);
        _ = AnswerAsync();
    }

    private async Task AnswerAsync()
    {
        while (true)
        {
            UdpReceiveResult query;
            try
            {
                query = await _mdns.ReceiveAsync().ConfigureAwait(false);
            }
            catch (Exception e) when (e is ObjectDisposedException or SocketException)
            {
                return;
            }
            if (!AsksFor(query.Buffer, ServiceType)) continue;
            foreach (var device in Devices)
            {
                var reply = Reply(device);
                await _mdns.SendAsync(reply, reply.Length, query.RemoteEndPoint).ConfigureAwait(false);
            }
        }
    }

    /// <summary>True for a query whose first question is a PTR (or ANY) for the service type.</summary>
    private static bool AsksFor(byte[] packet, string name)
    {
        if (packet.Length < 17 || (packet[2] & 0x80) != 0 || (packet[4] << 8 | packet[5]) == 0) return false;
        var labels = new List<string>();
        var at = 12;
        while (at < packet.Length && packet[at] != 0 && packet[at] < 64)
        {
            labels.Add(Encoding.UTF8.GetString(packet, at + 1, Math.Min(packet[at], packet.Length - at - 1)));
            at += packet[at] + 1;
        }
        if (at + 3 > packet.Length) return false;
        var type = packet[at + 1] << 8 | packet[at + 2];
        return string.Join(".", labels).Equals(name, StringComparison.OrdinalIgnoreCase) && type is 12 or 255;
    }

    private static byte[] Reply(StandInDevice device)
    {
        var instance = new[] { device.InstanceName }.Concat(ServiceType.Split('.')).ToArray();
        var target = new[] { $"mk64-{device.Mac}", "local" };
        var packet = new List<byte> { 0, 0, 0x84, 0, 0, 0, 0, 1, 0, 0, 0, 3 };
        Record(packet, ServiceType.Split('.'), 12, Name(instance));
        Record(packet, instance, 33, new byte[] { 0, 0, 0, 0, (byte)(device.Port >> 8), (byte)device.Port }.Concat(Name(target)).ToArray());
        Record(packet, instance, 16, Text($"mac={device.Mac}").Concat(Text($"model={device.FirmwareName}")).ToArray());
        Record(packet, target, 1, device.CurrentAddress.GetAddressBytes());
        return packet.ToArray();
    }

    private static void Record(List<byte> packet, string[] name, ushort type, byte[] data)
    {
        packet.AddRange(Name(name));
        packet.AddRange(new byte[] { (byte)(type >> 8), (byte)type, 0, 1, 0, 0, 0, 120, (byte)(data.Length >> 8), (byte)data.Length });
        packet.AddRange(data);
    }

    private static byte[] Name(string[] labels) =>
        labels.SelectMany(l => Text(l)).Append((byte)0).ToArray();

    /// <summary>One length-prefixed string (a DNS label or a TXT entry).</summary>
    private static byte[] Text(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        return bytes.Prepend((byte)bytes.Length).ToArray();
    }

    public void Dispose()
    {
        _mdns.Dispose();
        foreach (var device in Devices) device.Stop();
    }
}
