using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using RenneZa.Device.Common.Exceptions;

namespace RenneZa.Device.MK64;

/// <summary>
/// Firmware upgrades: the unit (PIC) firmware through its bootloader, the IP (middleware) image through
/// UploadData, and the remote upgrade the unit pulls itself. README "Device protocol" describes the transfer.
/// </summary>
public partial class Mk64CommunicationService : IMK64FirmwareUpgradeService
{
    /// <summary>IP image transfer: "UB=&lt;length hex&gt; &lt;SHA-256 hex&gt;" opens it ("UB[&lt;length hex&gt;]"),
    /// the image follows as raw bytes in blocks of MiddlewareBlockSize, each answered "UD[&lt;bytes received hex&gt;]",
    /// and "UE=1" has the unit check and install it ("UE[&lt;new version&gt;]") and restart.</summary>
    public const string MiddlewareUploadBeginCommand = "UB";
    public const string MiddlewareUploadDataCommand = "UD";
    public const string MiddlewareUploadEndCommand = "UE";
    public const int MiddlewareBlockSize = 1024;

    /// <summary>
    /// Intel HEX text (an optional first line such as "E16IP V2.15" is skipped) into 64-byte blocks at
    /// 64-aligned byte addresses, bytes the file leaves out as 0xFF. Only the program memory the
    /// bootloader's 2 address bytes reach (below 0x10000) is kept. A record that is not valid HEX, a
    /// wrong checksum or a missing end record throws FormatException.
    /// </summary>
    public List<FirmwareSegment> ProcessFirmwareSegments(byte[] firmwareData)
    {
        var memory = new SortedDictionary<uint, byte>();
        var lines = Encoding.ASCII.GetString(firmwareData).Split('\n');
        uint upperAddress = 0;
        var isEnded = false;
        for (var i = 0; i < lines.Length && !isEnded; i++)
        {
            var line = lines[i].Trim();
            if (line.Length == 0 || i == 0 && !line.StartsWith(':')) continue;

            byte[] record;
            try
            {
                record = line.StartsWith(':') ? Convert.FromHexString(line[1..]) : throw new FormatException();
            }
            catch (FormatException)
            {
                throw new FormatException($"The firmware file is corrupt: line {i + 1} is not a HEX record");
            }
            if (record.Length < 5 || record.Length != record[0] + 5 || record.Sum(b => b) % 256 != 0)
                throw new FormatException($"The firmware file is corrupt: line {i + 1} fails its length or checksum");

            var address = (uint)(record[1] << 8 | record[2]);
            switch (record[3])
            {
                case 0:
                    for (var j = 0; j < record[0]; j++) memory[upperAddress + address + (uint)j] = record[4 + j];
                    break;
                case 1:
                    isEnded = true;
                    break;
                case 2:
                    upperAddress = (uint)(record[4] << 8 | record[5]) << 4;
                    break;
                case 4:
                    upperAddress = (uint)(record[4] << 8 | record[5]) << 16;
                    break;
            }
        }
        if (!isEnded) throw new FormatException("The firmware file is corrupt: it has no end record");

        return memory.Where(x => x.Key < 0x10000)
            .GroupBy(x => x.Key / BootloaderUtilities.BootloaderDataLength)
            .Select(block =>
            {
                var start = block.Key * BootloaderUtilities.BootloaderDataLength;
                var data = Enumerable.Repeat((byte)0xFF, BootloaderUtilities.BootloaderDataLength).ToArray();
                foreach (var (address, value) in block) data[address - start] = value;
                return new FirmwareSegment(start, data);
            })
            .ToList();
    }

    /// <summary>
    /// The IP image (a .bin, or the .bin inside an .MBARX zip) in blocks of MiddlewareBlockSize at their offsets.
    /// </summary>
    public List<FirmwareSegment> ProcessMiddlewareSegments(byte[] firmwareData)
    {
        if (firmwareData.AsSpan().StartsWith("PK\x03\x04"u8))
        {
            using var archive = new ZipArchive(new MemoryStream(firmwareData));
            var binEntry = archive.Entries.FirstOrDefault(x => x.Name.EndsWith(".bin", StringComparison.OrdinalIgnoreCase))
                           ?? throw new FileNotFoundException("Failed to unzip .MBARX file - no .bin file found inside");
            using var image = new MemoryStream();
            using (var entry = binEntry.Open()) entry.CopyTo(image);
            firmwareData = image.ToArray();
        }

        return firmwareData.Chunk(MiddlewareBlockSize)
            .Select((block, i) => new FirmwareSegment((uint)(i * MiddlewareBlockSize), block))
            .ToList();
    }

    /// <summary>Puts the PIC into its bootloader (0xAD with the 55/AA pattern); false when it answers with a bootloader error.</summary>
    public async Task<bool> BeginFirmwareUpgrade(MK64Device device)
    {
        var reply = await PicCommand(device, (byte)PICCommands.FirmwareUpdateStart,
            BootloaderUtilities.GetEmptyPayloadBytes(BootloaderUtilities.BootloaderDataLength)).ConfigureAwait(false);
        return reply[0] == (byte)PayloadResponse.Ok;
    }

    /// <summary>Writes one block (0xAE: the byte address, low byte first, and the 64 data bytes).</summary>
    public async Task UploadFirmwareSegment(MK64Device device, FirmwareSegment firmwareSegment)
    {
        var payload = new[] { (byte)firmwareSegment.Address, (byte)(firmwareSegment.Address >> 8) }.Concat(firmwareSegment.Data).ToArray();
        var reply = await PicCommand(device, (byte)PICCommands.FirmwareWriteBlock, payload, FlashTimeoutMs).ConfigureAwait(false);
        CheckBootloaderReply(reply, $"write the block at 0x{firmwareSegment.Address:X4}");
    }

    /// <summary>Has the bootloader start the new firmware (0xAF with the 55/AA pattern); the unit restarts, so the link is closed.</summary>
    public async Task EndFirmwareUpgrade(MK64Device device)
    {
        var reply = await PicCommand(device, (byte)PICCommands.FirmwareRestart,
            BootloaderUtilities.GetEmptyPayloadBytes(BootloaderUtilities.BootloaderDataLength)).ConfigureAwait(false);
        CheckBootloaderReply(reply, "start the firmware");
        await Disconnect(device, false).ConfigureAwait(false);
    }

    /// <summary>Reads back the 64 bytes of program memory at offset (0xA5 with the address, low byte first).</summary>
    public async Task<FirmwareSegment> DownloadFirmwareSegment(MK64Device device, int offset)
    {
        var reply = await PicCommand(device, (byte)PICCommands.FirmwareBlockRead, new[] { (byte)offset, (byte)(offset >> 8) }).ConfigureAwait(false);
        CheckBootloaderReply(reply, $"read the block at 0x{offset:X4}");
        return new FirmwareSegment((uint)offset, reply[1..]);
    }

    private static void CheckBootloaderReply(byte[] reply, string what)
    {
        if (reply[0] == (byte)PayloadResponse.BootloaderError) throw new IOException($"The bootloader refused to {what}");
        if (reply[0] != (byte)PayloadResponse.Ok) throw new IOException($"Unexpected reply 0x{reply[0]:X2} when trying to {what}");
    }

    /// <summary>
    /// Announces the IP image (its length and SHA-256) after clearing the reset hold-off, since the unit
    /// restarts after the upload. The link stays up through the transfer, so onBeforeReconnect is not called.
    /// </summary>
    public async Task<bool> BeginMiddlewareUpgrade(MK64Device device, List<FirmwareSegment> firmwareSegments, Action? onBeforeReconnect = null)
    {
        var image = firmwareSegments.SelectMany(x => x.Data).ToArray();
        await SetMK64ResetHoldOff(device, false).ConfigureAwait(false);
        var reply = await SetASDCommand(device, MiddlewareUploadBeginCommand, $"{image.Length:X} {Convert.ToHexString(SHA256.HashData(image))}").ConfigureAwait(false);
        return !reply.StartsWith("ER[");
    }

    /// <summary>Sends one block; true when the unit has then received exactly the image up to its end.</summary>
    public async Task<bool> UploadMiddlewareSegment(MK64Device device, FirmwareSegment segment)
    {
        await UploadData(device, segment.Data).ConfigureAwait(false);
        var received = await ProcessAsdResponse(device, MiddlewareUploadDataCommand).ConfigureAwait(false);
        return Convert.ToUInt32(received, 16) == segment.Address + segment.Data.Length;
    }

    /// <summary>
    /// Has the unit check and install the image; it then restarts on its own. With reboot the link is
    /// closed here, as after a reboot command; otherwise the caller closes it.
    /// </summary>
    public async Task EndMiddlewareUpgrade(MK64Device device, bool reboot = true)
    {
        var reply = await SetASDCommand(device, MiddlewareUploadEndCommand, "1").ConfigureAwait(false);
        if (reply.StartsWith("ER["))
            throw new ASDCommandFailureException($"The unit refused the IP firmware: {reply.TrimEnd()}", MiddlewareUploadEndCommand);
        if (reboot) await Disconnect(device, false).ConfigureAwait(false);
    }

    public Task TriggerRemoteFirmwareUpgrade(MK64Device device, string host, int port) => TriggerRemoteUpgrade(device, host, port);
}
