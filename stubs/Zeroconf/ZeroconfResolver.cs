// Stand-in for the Zeroconf package (not served here): a small mDNS/DNS-SD browse client. It sends a
// PTR query for a service type and gathers the PTR, SRV, TXT and A records of the answers into hosts.
// The query goes to the mDNS group 224.0.0.251:5353 unless RENNEZA_MDNS_ENDPOINT names another
// endpoint (for example 127.0.0.1:5353, where the stand-in devices answer).
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Text;

namespace Zeroconf;

/// <summary>
/// The Zeroconf package's IService also has Name, ServiceName and Ttl, which this stub leaves out;
/// here a service gives only its port and its TXT properties.
/// </summary>
public interface IService
{
    int Port { get; }
    IReadOnlyList<IReadOnlyDictionary<string, string>> Properties { get; }
}

/// <summary>
/// The Zeroconf package's IZeroconfHost also lists every address of a host in IPAddresses; this
/// stub has only the single IPAddress.
/// </summary>
public interface IZeroconfHost
{
    string DisplayName { get; }
    string Id { get; }
    string IPAddress { get; }
    IReadOnlyDictionary<string, IService> Services { get; }
}

public static class ZeroconfResolver
{
    private const ushort TypeA = 1, TypePtr = 12, TypeTxt = 16, TypeSrv = 33;

    private static IPEndPoint QueryEndpoint =>
        IPEndPoint.TryParse(Environment.GetEnvironmentVariable("RENNEZA_MDNS_ENDPOINT") ?? "", out var endpoint)
            ? endpoint
            : new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353);

    /// <summary>
    /// Browses for one service type for scanTime. The query is sent again after retryDelayMilliseconds
    /// while nothing has answered, at most retries more times. Each host is handed to callback when it
    /// is first seen.
    /// </summary>
    public static async Task<IReadOnlyList<IZeroconfHost>> ResolveAsync(string protocol, TimeSpan scanTime = default,
        int retries = 2, int retryDelayMilliseconds = 2000, Action<IZeroconfHost>? callback = null,
        CancellationToken cancellationToken = default, NetworkInterface[]? netInterfacesToSendRequestOn = null)
    {
        var target = QueryEndpoint;
        var hosts = new Dictionary<string, Host>();
        var clients = OpenClients(target, netInterfacesToSendRequestOn);
        using var scan = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        scan.CancelAfter(scanTime == default ? TimeSpan.FromSeconds(2) : scanTime);
        try
        {
            var query = BuildQuery(protocol);
            var receivers = clients.Select(client => ReceiveAsync(client, protocol, hosts, callback, scan.Token)).ToList();
            for (var attempt = 0; attempt <= retries && !scan.IsCancellationRequested; attempt++)
            {
                foreach (var client in clients)
                {
                    await client.SendAsync(query, query.Length, target).ConfigureAwait(false);
                }
                try
                {
                    await Task.Delay(retryDelayMilliseconds, scan.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                lock (hosts)
                {
                    if (hosts.Count > 0) break;
                }
            }
            await Task.WhenAll(receivers).ConfigureAwait(false);
        }
        finally
        {
            clients.ForEach(c => c.Dispose());
        }
        cancellationToken.ThrowIfCancellationRequested();
        lock (hosts)
        {
            return hosts.Values.ToList();
        }
    }

    /// <summary>
    /// Browses again and again, each round as ResolveAsync, until the subscription is disposed.
    /// </summary>
    public static IObservable<IZeroconfHost> ResolveContinuous(string protocol, TimeSpan scanTime = default,
        int retries = 2, int retryDelayMilliseconds = 2000) =>
        Observable.Create<IZeroconfHost>(async (observer, token) =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await ResolveAsync(protocol, scanTime, retries, retryDelayMilliseconds, observer.OnNext, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
            }
        });

    private static List<UdpClient> OpenClients(IPEndPoint target, NetworkInterface[]? interfaces)
    {
        if (!target.Address.IsIPv6Multicast && (target.Address.GetAddressBytes()[0] & 0xF0) != 0xE0)
        {
            return [new UdpClient(new IPEndPoint(IPAddress.Any, 0))];
        }

        // For the multicast group, one socket per IPv4 address of each interface that is up.
        var clients = new List<UdpClient>();
        foreach (var address in (interfaces ?? NetworkInterface.GetAllNetworkInterfaces())
                     .Where(n => n.OperationalStatus == OperationalStatus.Up && n.SupportsMulticast)
                     .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                     .Select(u => u.Address)
                     .Where(a => a.AddressFamily == AddressFamily.InterNetwork))
        {
            try
            {
                var client = new UdpClient(new IPEndPoint(address, 0));
                client.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, address.GetAddressBytes());
                clients.Add(client);
            }
            catch (SocketException)
            {
            }
        }
        return clients;
    }

    private static byte[] BuildQuery(string protocol)
    {
        var packet = new List<byte>(new byte[] { 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 });
        foreach (var label in protocol.TrimEnd('.').Split('.'))
        {
            var bytes = Encoding.UTF8.GetBytes(label);
            packet.Add((byte)bytes.Length);
            packet.AddRange(bytes);
        }
        // Terminator, type PTR, class IN with the unicast-response bit.
        packet.AddRange(new byte[] { 0, 0, (byte)TypePtr, 0x80, 0x01 });
        return packet.ToArray();
    }

    private static async Task ReceiveAsync(UdpClient client, string protocol, Dictionary<string, Host> hosts,
        Action<IZeroconfHost>? callback, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            UdpReceiveResult result;
            try
            {
                result = await client.ReceiveAsync(token).ConfigureAwait(false);
            }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                return;
            }

            Host? host;
            try
            {
                host = ParseResponse(result.Buffer, protocol, result.RemoteEndPoint.Address);
            }
            catch (Exception e) when (e is IndexOutOfRangeException or ArgumentException)
            {
                continue;
            }
            if (host == null) continue;

            bool isNew;
            lock (hosts)
            {
                isNew = !hosts.TryGetValue(host.Id, out var known);
                if (isNew) hosts[host.Id] = host;
                else foreach (var service in host.Services) known!.Services[service.Key] = service.Value;
            }
            if (isNew) callback?.Invoke(host);
        }
    }

    /// <summary>
    /// Reads one DNS message; returns null unless it holds a PTR record for the protocol.
    /// </summary>
    private static Host? ParseResponse(byte[] packet, string protocol, IPAddress sender)
    {
        if (packet.Length < 12 || (packet[2] & 0x80) == 0) return null;
        var protocolName = protocol.TrimEnd('.') + ".";
        int questions = packet[4] << 8 | packet[5];
        int records = (packet[6] << 8 | packet[7]) + (packet[8] << 8 | packet[9]) + (packet[10] << 8 | packet[11]);
        var position = 12;
        for (var i = 0; i < questions; i++)
        {
            ReadName(packet, ref position);
            position += 4;
        }

        var instances = new List<string>();
        var targets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var ports = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var texts = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        var addresses = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < records; i++)
        {
            var name = ReadName(packet, ref position);
            var type = (ushort)(packet[position] << 8 | packet[position + 1]);
            var length = packet[position + 8] << 8 | packet[position + 9];
            var data = position + 10;
            position = data + length;
            if (position > packet.Length) throw new ArgumentException("Record runs past the message");
            switch (type)
            {
                case TypePtr when name.Equals(protocolName, StringComparison.OrdinalIgnoreCase):
                    var at = data;
                    instances.Add(ReadName(packet, ref at));
                    break;
                case TypeSrv:
                    ports[name] = packet[data + 4] << 8 | packet[data + 5];
                    var targetAt = data + 6;
                    targets[name] = ReadName(packet, ref targetAt);
                    break;
                case TypeTxt:
                    var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (var at2 = data; at2 < data + length; at2 += packet[at2] + 1)
                    {
                        var entry = Encoding.UTF8.GetString(packet, at2 + 1, packet[at2]);
                        var equals = entry.IndexOf('=');
                        if (entry.Length > 0) properties[equals < 0 ? entry : entry[..equals]] = equals < 0 ? "" : entry[(equals + 1)..];
                    }
                    texts[name] = properties;
                    break;
                case TypeA when length == 4:
                    addresses[name] = new IPAddress(packet.AsSpan(data, 4)).ToString();
                    break;
            }
        }
        if (instances.Count == 0) return null;

        var instance = instances[0];
        var address = targets.TryGetValue(instance, out var target) && addresses.TryGetValue(target, out var a) ? a
            : addresses.Values.FirstOrDefault() ?? sender.ToString();
        var host = new Host
        {
            DisplayName = instance.EndsWith("." + protocolName, StringComparison.OrdinalIgnoreCase)
                ? instance[..^(protocolName.Length + 1)]
                : instance,
            Id = address,
            IPAddress = address,
        };
        foreach (var name in instances)
        {
            host.Services[name] = new Service(ports.GetValueOrDefault(name), texts.TryGetValue(name, out var txt) ? [txt] : []);
        }
        return host;
    }

    private static string ReadName(byte[] packet, ref int position)
    {
        var labels = new List<string>();
        var at = position;
        int? after = null;
        for (var jumps = 0; packet[at] != 0; )
        {
            if ((packet[at] & 0xC0) == 0xC0)
            {
                after ??= at + 2;
                at = (packet[at] & 0x3F) << 8 | packet[at + 1];
                if (++jumps > 64) throw new ArgumentException("Name compression loop");
                continue;
            }
            labels.Add(Encoding.UTF8.GetString(packet, at + 1, packet[at]));
            at += packet[at] + 1;
        }
        position = after ?? at + 1;
        return string.Join(".", labels) + ".";
    }

    private sealed class Host : IZeroconfHost
    {
        public required string DisplayName { get; init; }
        public required string Id { get; init; }
        public required string IPAddress { get; init; }
        public Dictionary<string, IService> Services { get; } = new(StringComparer.OrdinalIgnoreCase);
        IReadOnlyDictionary<string, IService> IZeroconfHost.Services => Services;
    }

    private sealed record Service(int Port, IReadOnlyList<IReadOnlyDictionary<string, string>> Properties) : IService;
}
