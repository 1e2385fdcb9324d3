// Part of the stand-in for MK64 units: its firmware upgrades. The PIC's bootloader (0xAD start, 0xAE write
// block, 0xA5 read back, 0xAF restart; a refusal is the bootloader error 0x58) writes the program memory, and
// after the restart the firmware name and version are read from the identity table there (RETLW words of
// "<name> V<version>" at 0x3FA0). The middleware takes an IP image over the link (UB / raw blocks acknowledged
// with UD / UE) or, for "BG <host> <port hex>", pulls the newest one itself from a firmware server
// (FirmwareServer) on a loopback address. An image starts with the line "MK64 R<x.y.z>", its version.
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenneZa.Device.MK64;

namespace DeviceStandIn;

public sealed partial class StandInDevice
{
    /// <summary>Byte address of the identity table: one RETLW word (the character, then 0x34) per character.</summary>
    public const int IdentityTableAddress = 0x3FA0;

    /// <summary>The PIC's program memory (8K words) at the byte addresses of the HEX file; erased is 0xFF.</summary>
    public byte[] ProgramMemory { get; } = Enumerable.Repeat((byte)0xFF, 0x4000).ToArray();
    public bool IsInBootloader { get; private set; }

    private void WriteIdentityTable() =>
        Encoding.ASCII.GetBytes($"{FirmwareName} V{FirmwareVersion}").SelectMany(c => new[] { c, (byte)0x34 }).ToArray()
            .CopyTo(ProgramMemory, IdentityTableAddress);

    /// <summary>The name and version (without the V) the identity table holds, or null when it holds none.</summary>
    private (string Name, string Version)? ReadIdentityTable()
    {
        var text = new StringBuilder();
        for (var at = IdentityTableAddress; at + 1 < ProgramMemory.Length && ProgramMemory[at + 1] == 0x34; at += 2)
            text.Append((char)ProgramMemory[at]);
        var parts = text.ToString().Split(' ');
        return parts.Length == 2 && parts[1].StartsWith('V') && Version.TryParse(parts[1][1..], out _) ? (parts[0], parts[1][1..]) : null;
    }

    /// <summary>0xAE, in bootloader mode: a 64-aligned block of the program memory.</summary>
    private byte[] WriteProgramBlock(byte[] payload)
    {
        var address = payload[0] | payload[1] << 8;
        if (!IsInBootloader || payload.Length != BootloaderUtilities.BootloaderPayloadLength || address % 64 != 0 || address + 64 > ProgramMemory.Length)
            return Data(PICCommandResponses.BootloaderError);
        return Ok(() => payload.AsSpan(2).CopyTo(ProgramMemory.AsSpan(address)));
    }

    /// <summary>0xA5: the 64 bytes of program memory at the address.</summary>
    private byte[] ReadProgramBlock(byte[] payload)
    {
        var address = payload[0] | payload[1] << 8;
        return address + 64 > ProgramMemory.Length
            ? Data(PICCommandResponses.BootloaderError)
            : Data(PICCommandResponses.OK, ProgramMemory.AsSpan(address, 64).ToArray());
    }

    /// <summary>0xAF: the firmware starts and the unit restarts, unless the identity table names no firmware.</summary>
    private byte[] RestartFirmware(Session session)
    {
        if (ReadIdentityTable() is not { } identity) return Data(PICCommandResponses.BootloaderError);
        (FirmwareName, FirmwareVersion) = identity;
        IsInBootloader = false;
        session.RebootAfterReply = true;
        return Data(PICCommandResponses.OK);
    }

    /// <summary>"UB=&lt;length hex&gt; &lt;SHA-256 hex&gt;": the raw bytes that follow on this link are the image.</summary>
    private static bool BeginUpload(Session session, string value)
    {
        var parts = value.Split(' ');
        if (parts.Length != 2 || !int.TryParse(parts[0], NumberStyles.HexNumber, null, out var length) || length <= 0) return false;
        session.Upload = new Upload(length, parts[1]);
        return true;
    }

    /// <summary>"UE=1": a whole image that matches its SHA-256 is installed and the unit restarts; its version, or null.</summary>
    private string? EndUpload(Session session)
    {
        var upload = session.Upload;
        session.Upload = null;
        if (upload is not { IsComplete: true } ||
            !Convert.ToHexString(SHA256.HashData(upload.Image.ToArray())).Equals(upload.Hash, StringComparison.OrdinalIgnoreCase) ||
            Install(upload.Image.ToArray()) is not { } version)
        {
            return null;
        }
        session.RebootAfterReply = true;
        return version;
    }

    /// <summary>Takes an image whose first line is "MK64 R&lt;x.y.z&gt;" as the middleware; its version, or null.</summary>
    private string? Install(byte[] image)
    {
        var header = Encoding.ASCII.GetString(image, 0, Math.Min(image.Length, 64)).Split('\n')[0].TrimEnd('\r').Split(' ');
        if (header.Length != 2 || header[0] != "MK64" || !header[1].StartsWith('R') || !Version.TryParse(header[1][1..], out _)) return null;
        MiddlewareVersion = header[1][1..];
        return MiddlewareVersion;
    }

    /// <summary>"BG &lt;host&gt; &lt;port hex&gt;": the host must be a loopback address; the pull runs after the answer.</summary>
    private bool PullMiddleware(string value)
    {
        var parts = value.Split(' ');
        if (parts.Length != 2 || !IPAddress.TryParse(parts[0], out var host) || !IPAddress.IsLoopback(host) ||
            !int.TryParse(parts[1], NumberStyles.HexNumber, null, out var port))
        {
            return false;
        }
        _ = PullAsync(new UriBuilder("http", host.ToString(), port).Uri);
        return true;
    }

    /// <summary>Fetches the newest IP image ("Compressed") of the server's index, installs it and restarts; on any failure the unit stays as it is.</summary>
    private async Task PullAsync(Uri server)
    {
        try
        {
            using var http = new HttpClient(new HttpClientHandler { UseProxy = false }) { BaseAddress = server, Timeout = TimeSpan.FromSeconds(30) };
            using var index = JsonDocument.Parse(await http.GetStringAsync("index.json").ConfigureAwait(false));
            var newest = index.RootElement.EnumerateArray()
                .Where(x => x.GetProperty("FirmwareType").GetString() == FirmwareServer.IpImageType)
                .MaxBy(x => Version.Parse(x.GetProperty("FirmwareVersion").GetString()!.TrimStart('R')));
            var file = await http.GetByteArrayAsync("files/" + Uri.EscapeDataString(newest.GetProperty("FirmwareFile").GetString()!)).ConfigureAwait(false);
            lock (_sync)
            {
                if (Install(Unzip(file)) == null) throw new InvalidDataException("not an IP image");
            }
            await RebootAsync().ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"{Name}: remote upgrade from {server} failed: {e.Message}");
        }
    }

    /// <summary>The .bin inside an .MBARX zip; any other file as it is.</summary>
    private static byte[] Unzip(byte[] file)
    {
        if (!file.AsSpan().StartsWith("PK\x03\x04"u8)) return file;
        using var archive = new ZipArchive(new MemoryStream(file));
        var entry = archive.Entries.First(x => x.Name.EndsWith(".bin", StringComparison.OrdinalIgnoreCase));
        using var image = new MemoryStream();
        using (var stream = entry.Open()) stream.CopyTo(image);
        return image.ToArray();
    }

    /// <summary>An IP image coming over one link: its length and SHA-256 as announced, and the bytes so far.</summary>
    private sealed class Upload(int length, string hash)
    {
        public string Hash { get; } = hash;
        public List<byte> Image { get; } = new();
        public bool IsComplete => Image.Count == length;

        /// <summary>Takes bytes up to the end of the current block; true when a block (or the image) is complete.</summary>
        public bool Take(List<byte> buffer)
        {
            if (buffer.Count == 0) return false;
            var blockSize = Mk64CommunicationService.MiddlewareBlockSize;
            var count = Math.Min(buffer.Count, Math.Min(length - Image.Count, blockSize - Image.Count % blockSize));
            Image.AddRange(buffer.GetRange(0, count));
            buffer.RemoveRange(0, count);
            return IsComplete || Image.Count % blockSize == 0;
        }
    }
}
