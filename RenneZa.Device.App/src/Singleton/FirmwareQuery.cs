using Newtonsoft.Json;
using RenneZa.Device.MK64;

namespace RenneZa.Device.App.Singleton;

/// <summary>
/// The program's client of the firmware server: RENNEZA_FIRMWARE_SERVER, by default the upgrade server
/// (http://upgrades.example:55599/). "index.json" lists the firmwares, "files/&lt;name&gt;" gives one.
/// </summary>
public static class FirmwareQuery
{
    private static readonly HttpClient Client = new();

    /// <summary>The server's firmware types: "Unit" is the unit (PIC) firmware, "Mp3" and "Compressed" an IP image.</summary>
    private static readonly Dictionary<string, FirmwareType> Types = new()
    {
        ["Unit"] = FirmwareType.PIC, ["Mp3"] = FirmwareType.MK64, ["Compressed"] = FirmwareType.MK64
    };

    private static Uri Server => new(Environment.GetEnvironmentVariable("RENNEZA_FIRMWARE_SERVER") ?? "http://upgrades.example:55599/");

    public static async Task<List<OnlineFirmware>> QueryFirmwareVersionsOnline()
    {
        var index = JsonConvert.DeserializeObject<List<IndexEntry>>(await Client.GetStringAsync(new Uri(Server, "index.json")).ConfigureAwait(false)) ?? [];
        return index.Where(x => x.FirmwareType != null && Types.ContainsKey(x.FirmwareType))
            .Select(x => new OnlineFirmware(x.FirmwareName, x.FirmwareVersion, Types[x.FirmwareType!], x.FirmwareFile))
            .ToList();
    }

    public static Task<byte[]> GetFileAsync(string? fileName) =>
        Client.GetByteArrayAsync(new Uri(Server, "files/" + Uri.EscapeDataString(fileName ?? "")));

    public record OnlineFirmware(string? FirmwareName, string? FirmwareVersion, FirmwareType FirmwareType, string? FirmwareFile);

    private record IndexEntry(string? FirmwareName, string? FirmwareVersion, string? FirmwareType, string? FirmwareFile);
}
