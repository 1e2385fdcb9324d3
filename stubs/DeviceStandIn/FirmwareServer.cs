// Stand-in for the maker's firmware server (not reachable here): a small HTTP server on a loopback address
// that lists the firmware files of one folder and serves them. GET /index.json gives a JSON array with one
// entry per file, built from the folder at each request:
//   unit firmware, *.hex whose first line is "<name> V<x.y>":  FirmwareType "Unit", FirmwareName <name>, FirmwareVersion "R<x.y>"
//   IP image, *.bin or *.MBARX with "-R<x.y.z>-" in its name:  FirmwareType "Compressed", FirmwareName "MK64", FirmwareVersion "R<x.y.z>"
// each with FirmwareFile, the file's name. GET /files/<FirmwareFile> gives the file's bytes.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DeviceStandIn;

public sealed class FirmwareServer : IDisposable
{
    public const string UnitFirmwareType = "Unit";
    public const string IpImageType = "Compressed";

    public sealed record Entry(string FirmwareName, string FirmwareVersion, string FirmwareType, string FirmwareFile);

    private readonly string _folder;
    private readonly TcpListener _listener;

    public IPEndPoint Endpoint => (IPEndPoint)_listener.LocalEndpoint;

    /// <summary>Serves folder on endpoint (port 0 gives a free port), which must be a loopback address.</summary>
    public FirmwareServer(string folder, IPEndPoint endpoint)
    {
        if (!IPAddress.IsLoopback(endpoint.Address)) throw new ArgumentException("The firmware server listens on loopback addresses only");
        _folder = folder;
        _listener = new TcpListener(endpoint);
        _listener.Start();
        _ = AcceptAsync();
    }

    private List<Entry> Index()
    {
        var entries = new List<Entry>();
        foreach (var path in Directory.GetFiles(_folder).Order())
        {
            var name = Path.GetFileName(path);
            if (name.EndsWith(".hex", StringComparison.OrdinalIgnoreCase))
            {
                var header = Regex.Match(File.ReadLines(path).FirstOrDefault() ?? "", @"^(\S+) V(\d+\.\d+)");
                if (header.Success) entries.Add(new Entry(header.Groups[1].Value, "R" + header.Groups[2].Value, UnitFirmwareType, name));
            }
            else if (Regex.Match(name, @"-R(\d+\.\d+\.\d+)-.*\.(bin|MBARX)$", RegexOptions.IgnoreCase) is { Success: true } image)
            {
                entries.Add(new Entry("MK64", "R" + image.Groups[1].Value, IpImageType, name));
            }
        }
        return entries.OrderByDescending(x => Version.Parse(x.FirmwareVersion[1..])).ToList();
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false);
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }
            _ = ServeAsync(client);
        }
    }

    /// <summary>One request per connection: "GET &lt;path&gt;", answered with the body and the connection closed.</summary>
    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                var request = (await reader.ReadLineAsync().ConfigureAwait(false) ?? "").Split(' ');
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync().ConfigureAwait(false)))
                {
                }

                var path = request.Length == 3 && request[0] == "GET" ? Uri.UnescapeDataString(request[1]) : "";
                var file = path.StartsWith("/files/") ? path["/files/".Length..] : null;
                var (status, body) = path == "/index.json"
                    ? ("200 OK", JsonSerializer.SerializeToUtf8Bytes(Index()))
                    : file != null && Path.GetFileName(file) == file && File.Exists(Path.Combine(_folder, file))
                        ? ("200 OK", await File.ReadAllBytesAsync(Path.Combine(_folder, file)).ConfigureAwait(false))
                        : ("404 Not Found", Array.Empty<byte>());
                var type = path == "/index.json" ? "application/json" : "application/octet-stream";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 {status}\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n")).ConfigureAwait(false);
                await stream.WriteAsync(body).ConfigureAwait(false);
            }
            catch (Exception e) when (e is IOException or SocketException)
            {
            }
        }
    }

    public void Dispose() => _listener.Stop();
}
