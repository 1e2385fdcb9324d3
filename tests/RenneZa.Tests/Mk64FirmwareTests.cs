/*
 * Builds firmware files in memory (Intel HEX text with one checksummed record per 16 bytes, and
 * zip archives holding one IP image) and runs the service's upgrade sequences against the units of
 * the shared host. A unit firmware upgrade parses the file into segments first, then calls Begin,
 * Upload for each segment and End, and reconnects to read what the unit now reports. The failing
 * cases check the exact messages for a corrupt line, a block the bootloader refuses and an image
 * changed after Begin. The remote case serves two archives over loopback and waits for the unit's
 * disconnect announcement before reconnecting.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using DeviceStandIn;
using RenneZa.Device.Common;
using RenneZa.Device.Common.Exceptions;

namespace RenneZa.Tests;

/// <summary>Firmware upgrades of the stand-in units through the 005 upgrade service.</summary>
public partial class Mk64LinkTests
{
    /// <summary>Intel HEX text: the header line, 16-byte data records of each part, the end record.</summary>
    private static byte[] Hex(string header, params (int Address, byte[] Data)[] parts)
    {
        var lines = new List<string> { header };
        foreach (var (address, data) in parts)
        {
            // Pairs each 16-byte chunk with its index i, which gives the record address address +
            // 16 * i. Example: 100 bytes at 0x0800 make six full records and one of 4 bytes, at
            // 0x0800, 0x0810 and so on up to 0x0860.
            foreach (var (chunk, i) in data.Chunk(16).Select((chunk, i) => (chunk, i)))
            {
                // Record fields in order: byte count, address high byte, address low byte, record
                // type 0, then the data. Only the low 16 bits of the address are written.
                var record = new byte[] { (byte)chunk.Length, (byte)((address + 16 * i) >> 8), (byte)(address + 16 * i), 0 }.Concat(chunk).ToArray();
                // The checksum is 256 minus the byte sum mod 256, cast to a byte so that a sum of
                // 0 mod 256 gives 0. Example: a sum of 0x1F3 leaves 0xF3 = 243, and 256 - 243 = 13
                // is written as 0D.
                lines.Add(":" + Convert.ToHexString(record.Append((byte)(256 - record.Sum(b => b) % 256)).ToArray()));
            }
        }
        // The end-of-file record: zero length, address 0, type 01, checksum FF.
        lines.Add(":00000001FF");
        // Lines are joined with CRLF and there is no line break after the end record.
        return Encoding.ASCII.GetBytes(string.Join("\r\n", lines));
    }

    /// <summary>A unit firmware: some code and the identity table naming it.</summary>
    internal static byte[] UnitFirmware(string identity) => Hex(identity,
        (0x0800, Enumerable.Range(0, 100).Select(i => (byte)i).ToArray()),
        (StandInDevice.IdentityTableAddress, Encoding.ASCII.GetBytes(identity).SelectMany(c => new[] { c, (byte)0x34 }).ToArray()));

    /// <summary>An .MBARX zip holding the IP image "name".</summary>
    internal static byte[] Mbarx(string name, string version)
    {
        using var zip = new MemoryStream();
        // The archive and its entry are closed in their own block so that the central directory is
        // written into zip before ToArray reads it. Taking the bytes inside the block would give
        // an unreadable archive.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create))
        using (var entry = archive.CreateEntry(name).Open())
        {
            // The version appears both in the entry name and in the entry's first text line,
            // followed by 3000 patterned bytes.
            entry.Write(Encoding.ASCII.GetBytes($"MK64 R{version}\n").Concat(Enumerable.Range(0, 3000).Select(i => (byte)(i * 7))).ToArray());
        }
        return zip.ToArray();
    }

    [Fact]
    public async Task AUnitFirmwareUpgradeEndsWithTheUnitReportingTheNewVersion()
    {
        var device = await Connected(1);
        try
        {
            // Parsing before Begin means a bad file fails while the unit is still running its
            // firmware.
            var segments = _service.ProcessFirmwareSegments(UnitFirmware("E16IP V2.15"));

            Assert.True(await _service.BeginFirmwareUpgrade(device));
            foreach (var segment in segments) await _service.UploadFirmwareSegment(device, segment);
            await _service.EndFirmwareUpgrade(device);

            // End restarts the unit, so the new name and version are only read on a fresh
            // connection. Connected retries while the unit is away.
            device = await Connected(1);
            Assert.Equal(("E16IP", "2.15"), (device.FirmwareName, device.FirmwareVersion));
        }
        finally
        {
            // A unit left in its bootloader starts its firmware again.
            if (units.Host.Devices[1].IsInBootloader) await _service.EndFirmwareUpgrade(device);
            await _service.Disconnect(device);
        }
    }

    [Fact]
    public void ACorruptHexFileIsRefused()
    {
        var hex = Encoding.ASCII.GetString(UnitFirmware("E16IP V2.16")).Split("\r\n");
        // Index 2 is the third line, the second data record. Character 20 lies in its data field,
        // after the colon and eight header digits. Switching it between '0' and '1' keeps the
        // length but breaks the checksum.
        hex[2] = hex[2][..20] + (hex[2][20] == '0' ? '1' : '0') + hex[2][21..];

        // The lines are joined with a bare LF here, so the parser has to accept either line ending
        // and still count lines from 1.
        var error = Assert.Throws<FormatException>(() => _service.ProcessFirmwareSegments(Encoding.ASCII.GetBytes(string.Join("\n", hex))));
        Assert.Equal("The firmware file is corrupt: line 3 fails its length or checksum", error.Message);
    }

    [Fact]
    public async Task ABlockOutsideTheProgramMemoryIsRefusedAndTheUnitLeavesTheBootloaderWithItsFirmware()
    {
        var device = await Connected(0);
        try
        {
            // 64 bytes at 0x8000 make four contiguous records, which the parser merges into
            // exactly one segment.
            var segment = Assert.Single(_service.ProcessFirmwareSegments(Hex("K17IP V2.20", (0x8000, new byte[64]))));

            Assert.True(await _service.BeginFirmwareUpgrade(device));
            var error = await Assert.ThrowsAsync<IOException>(() => _service.UploadFirmwareSegment(device, segment));
            Assert.Equal("The bootloader refused to write the block at 0x8000", error.Message);
            // End is still called after the refusal. The reconnect below shows the unit back on
            // its old K17IP 1.52 firmware.
            await _service.EndFirmwareUpgrade(device);

            device = await Connected(0);
            Assert.Equal(("K17IP", "1.52"), (device.FirmwareName, device.FirmwareVersion));
        }
        finally
        {
            // A unit left in its bootloader starts its firmware again.
            if (units.Host.Devices[0].IsInBootloader) await _service.EndFirmwareUpgrade(device);
            await _service.Disconnect(device);
        }
    }

    [Fact]
    public async Task AnIpUpgradeEndsWithTheUnitReportingTheNewVersion()
    {
        var device = await Connected(0);
        try
        {
            var segments = _service.ProcessMiddlewareSegments(Mbarx("MK64-R6.3.0-.bin", "6.3.0"));

            // Unlike the unit firmware path, Begin for the IP image is given the whole segment
            // list up front.
            Assert.True(await _service.BeginMiddlewareUpgrade(device, segments));
            foreach (var segment in segments) Assert.True(await _service.UploadMiddlewareSegment(device, segment));
            await _service.EndMiddlewareUpgrade(device);

            device = await Connected(0);
            Assert.Equal("6.3.0", device.MiddlewareVersion);
        }
        finally
        {
            await _service.Disconnect(device);
        }
    }

    [Fact]
    public async Task AnIpImageThatArrivesChangedIsRefusedAtTheEnd()
    {
        var device = await Connected(1);
        try
        {
            var segments = _service.ProcessMiddlewareSegments(Mbarx("MK64-R6.5.0-.bin", "6.5.0"));

            Assert.True(await _service.BeginMiddlewareUpgrade(device, segments));
            // The first data byte of the second segment is flipped after Begin has seen the
            // segments. Each upload is still accepted, and only End reports ER[UE].
            segments[1].Data[0] ^= 0xFF;
            foreach (var segment in segments) Assert.True(await _service.UploadMiddlewareSegment(device, segment));
            var error = await Assert.ThrowsAsync<ASDCommandFailureException>(() => _service.EndMiddlewareUpgrade(device));
            Assert.Equal("The unit refused the IP firmware: ER[UE]", error.Message);
        }
        finally
        {
            await _service.Disconnect(device);
        }
    }

    [Fact]
    public async Task ARemoteUpgradePullsTheNewestIpImageFromTheFirmwareServer()
    {
        var folder = Directory.CreateTempSubdirectory();
        await File.WriteAllBytesAsync(Path.Combine(folder.FullName, "MK64-R6.4.0-.MBARX"), Mbarx("MK64-R6.4.0-.bin", "6.4.0"), TestContext.Current.CancellationToken);
        // Two versions are offered and 6.10.0 is expected to win, so versions must compare by
        // number per component. A string comparison would pick 6.4.0.
        await File.WriteAllBytesAsync(Path.Combine(folder.FullName, "MK64-R6.10.0-.MBARX"), Mbarx("MK64-R6.10.0-.bin", "6.10.0"), TestContext.Current.CancellationToken);
        // Port 0 lets the system choose a free port, which the trigger call reads back from
        // server.Endpoint.
        using var server = new FirmwareServer(folder.FullName, new IPEndPoint(IPAddress.Loopback, 0));
        var device = await Connected(1);
        try
        {
            var dropped = new TaskCompletionSource();
            // Subscribing before the trigger ensures the disconnect announcement cannot be missed.
            // TrySetResult tolerates repeated announcements.
            device.DeviceSocket!.OnAnnouncementReceived += status => { if (status == AnnouncementStatus.Disconnected) dropped.TrySetResult(); };

            await _service.TriggerRemoteFirmwareUpgrade(device, "127.0.0.1", server.Endpoint.Port);
            // Fails the wait if the unit has not dropped the connection within 10 seconds.
            await dropped.Task.WaitAsync(TimeSpan.FromSeconds(10), TestContext.Current.CancellationToken);

            device = await Connected(1);
            Assert.Equal("6.10.0", device.MiddlewareVersion);
        }
        finally
        {
            await _service.Disconnect(device);
            // Deletes the temporary folder together with both archives.
            folder.Delete(true);
        }
    }
}
