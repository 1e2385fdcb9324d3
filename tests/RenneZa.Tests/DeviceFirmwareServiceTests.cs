/*
 * Checks the firmware update service against a local firmware server and one simulated unit.
 * FirmwareServerFixture writes three K17IP hex images and one MK64 image into a temporary folder,
 * points the program at the server through an environment variable, and serves that folder. The
 * test class shares the fixture. Each upgrade test first deletes the cached image so the server
 * must supply it, then connects the unit and runs the upgrade session to completion through the
 * progress bar service. It then expects the unit to be rebooting, reconnects the same model and
 * checks the version the unit reports. The corrupt-file test edits one hex digit and expects the
 * parser's FormatException while the link stays open.
 */
using System.Net;
using System.Text;
using Avalonia.Headless.XUnit;
using CommunityToolkit.Mvvm.DependencyInjection;
using DeviceStandIn;
using RenneZa.Core.App.Models;
using RenneZa.Core.App.Services;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.Common;
using RenneZa.Device.MK64;

namespace RenneZa.Tests;

/// <summary>
/// One stand-in unit (K17IP V1.52) on 127.0.4.10 and the firmware server stand-in on Server, serving three
/// K17IP unit firmwares and one IP image. The program finds the server at RENNEZA_FIRMWARE_SERVER.
/// </summary>
public sealed class FirmwareServerFixture : IDisposable
{
    public const string Server = "http://127.0.4.1:55599/";

    /// <summary>
    /// Holds the served files. Dispose deletes it recursively once the server has stopped.
    /// </summary>
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory();
    private readonly FirmwareServer _server;

    /// <summary>
    /// A single unit. Connected reads its name, family, address, port and MAC back from
    /// Host.Devices[0] instead of repeating these arguments.
    /// </summary>
    public StandInHost Host { get; } = new(1, IPAddress.Parse("127.0.4.10"), 0, new IPEndPoint(IPAddress.Loopback, 0));

    public FirmwareServerFixture()
    {
        // The versions are written as 2.9, 2.15 and 2.20. The index test expects 2.20, 2.15, 2.9,
        // a numeric descending order: a plain string order would put 2.9 first.
        foreach (var version in new[] { "2.9", "2.15", "2.20" })
            File.WriteAllBytes(Path.Combine(_folder.FullName, $"K17IP-V{version}.hex"), Mk64LinkTests.UnitFirmware($"K17IP V{version}"));
        // The MK64 image wraps a bin entry with version 6.7.0. The index test expects it listed
        // with name MK64 and version 6.7.0.
        File.WriteAllBytes(Path.Combine(_folder.FullName, "MK64-R6.7.0-.MBARX"), Mk64LinkTests.Mbarx("MK64-R6.7.0-.bin", "6.7.0"));
        // Set before the server starts and before any test reads the index. Environment variables
        // are process-wide, so every test in this process sees this server.
        Environment.SetEnvironmentVariable("RENNEZA_FIRMWARE_SERVER", Server);
        var uri = new Uri(Server);
        _server = new FirmwareServer(_folder.FullName, new IPEndPoint(IPAddress.Parse(uri.Host), uri.Port));
    }

    /// <summary>
    /// Stops the server before its folder is deleted, so no request is served from files being
    /// removed.
    /// </summary>
    public void Dispose()
    {
        _server.Dispose();
        Host.Dispose();
        _folder.Delete(true);
    }
}

/// <summary>The firmware update job through the program's DeviceFirmwareService.</summary>
public class DeviceFirmwareServiceTests(FirmwareServerFixture fixture) : IClassFixture<FirmwareServerFixture>
{
    /// <summary>
    /// Resolved from the default Ioc container on every access rather than cached in a field.
    /// </summary>
    private static IDeviceFirmwareService Service => Ioc.Default.GetRequiredService<IDeviceFirmwareService>();
    private static IGenericDeviceCommunicationService Link => Ioc.Default.GetRequiredService<IGenericDeviceCommunicationService>();

    /// <summary>The unit as discovery hands it over, connected once it has let the last client go or is back from a restart.</summary>
    private async Task<DeviceModel> Connected(DeviceModel? device = null)
    {
        var unit = fixture.Host.Devices[0];
        // Without a model, builds one from the unit's discovery data. The MAC is upper-cased and
        // cut into two-character pieces joined by colons. When the caller passes a model, that
        // same model is reconnected, for example after a reboot.
        device ??= new DeviceModel(new DiscoveredDevice
        {
            DisplayName = unit.Name, Family = unit.Family, IPAddress = unit.Address.ToString(), Port = unit.Port,
            MACAddress = string.Join(":", unit.Mac.ToUpperInvariant().ChunkSplitString(2)),
        });
        // Retries until Connect reports AuthenticatedButNotAccessControlCode. The unit may still
        // hold the previous client or be restarting.
        for (var attempt = 0; await Link.Connect(device) is not DeviceStatus.AuthenticatedButNotAccessControlCode; attempt++)
        {
            // Up to 40 failed tries 250 ms apart, about ten seconds, before the test fails with
            // the model's last status.
            Assert.True(attempt < 40, $"The unit did not take the link: {device.DeviceStatus}");
            await Task.Delay(250);
        }
        return device;
    }

    /// <summary>Deletes what the program cached of the firmware, so that it is fetched from the server.</summary>
    private static void ClearCache(string name) =>
        File.Delete(Path.Combine(Ioc.Default.GetRequiredService<IDefaultDirectory>().AppDirectory, Service.DirectoryPath, name));

    [AvaloniaFact]
    public async Task TheOnlineIndexIsReadFromTheFirmwareServer()
    {
        var index = await Service.GetOnlineFirmwareIndex();

        Assert.Equal(FirmwareIndexType.Online, index.Type);
        // The MK64 image comes first, then the K17IP images from newest to oldest. FileName keeps
        // the served name exactly as written by the fixture.
        Assert.Equal(
        [
            ("MK64", "6.7.0", FirmwareType.MK64, "MK64-R6.7.0-.MBARX"), ("K17IP", "2.20", FirmwareType.PIC, "K17IP-V2.20.hex"),
            ("K17IP", "2.15", FirmwareType.PIC, "K17IP-V2.15.hex"), ("K17IP", "2.9", FirmwareType.PIC, "K17IP-V2.9.hex"),
        ], index.FirmwareInformations.Select(x => (x.Name, x.Version, x.Type, x.FileName)));
    }

    [AvaloniaFact]
    public async Task AUnitUpgradeTakesTheChosenVersionFromTheServerAndTheUnitReportsIt()
    {
        // Cleared before LoadOnlineFirmwares, so version 2.15 can only come from the server.
        ClearCache("PIC-K17IP-2.15");
        await Service.LoadOnlineFirmwares();
        var device = await Connected();
        try
        {
            var upgrade = new DeviceFirmwareUpgradeModel(device);
            // Only the unit firmware version is chosen. The middleware part of the upgrade model
            // is left untouched.
            upgrade.FirmwareUpgradeModel.NewVersion = "2.15";

            var session = await Service.UpgradeDevicesFirmware([upgrade], false, UnitFirmwareSource.DownloadFromZenvizo);
            // Waits for every job in the session, bounded by the test's cancellation token.
            await Ioc.Default.GetRequiredService<IProgressBarService>().WhenAllAsync(session, TestContext.Current.CancellationToken);

            // Right after the session the unit is rebooting. Connected(device) then waits for the
            // same model to come back before its reported name and version are read.
            Assert.Equal(DeviceStatus.Rebooting, device.DeviceStatus);
            await Connected(device);
            Assert.Equal(("K17IP", "2.15"), (device.FirmwareName, device.FirmwareVersion));
        }
        finally
        {
            // Always disconnects and clears the cache, so the next run fetches 2.15 from the
            // server again.
            await Link.Disconnect(device);
            ClearCache("PIC-K17IP-2.15");
        }
    }

    [AvaloniaFact]
    public async Task AnIpUpgradeFromTheServerEndsWithTheUnitReportingTheNewVersion()
    {
        ClearCache("MK64-6.7.0");
        await Service.LoadOnlineFirmwares();
        var device = await Connected();
        try
        {
            var upgrade = new DeviceFirmwareUpgradeModel(device);
            // Only the middleware (IP) version is chosen this time, the counterpart of the unit
            // upgrade test.
            upgrade.MiddlewareUpgradeModel.NewVersion = "6.7.0";

            var session = await Service.UpgradeDevicesMiddleware([upgrade], false, IpFirmwareSource.DownloadFromZenvizo);
            await Ioc.Default.GetRequiredService<IProgressBarService>().WhenAllAsync(session, TestContext.Current.CancellationToken);

            // As with the unit upgrade, the model is rebooting first and only reports the new
            // MiddlewareVersion after reconnecting.
            Assert.Equal(DeviceStatus.Rebooting, device.DeviceStatus);
            await Connected(device);
            Assert.Equal("6.7.0", device.MiddlewareVersion);
        }
        finally
        {
            await Link.Disconnect(device);
            ClearCache("MK64-6.7.0");
        }
    }

    [AvaloniaFact]
    public async Task ACorruptHexFileIsRefusedWithTheParsersError()
    {
        var device = await Connected();
        // Builds a valid hex image for V2.30 and splits it into lines at CRLF.
        var hex = Encoding.ASCII.GetString(Mk64LinkTests.UnitFirmware("K17IP V2.30")).Split("\r\n");
        hex[2] = hex[2][..20] + (hex[2][20] == '0' ? '1' : '0') + hex[2][21..];
        var file = Path.GetTempFileName();
        try
        {
            // Rejoined with CRLF, so the file differs from a valid image in that one character
            // only.
            await File.WriteAllTextAsync(file, string.Join("\r\n", hex), TestContext.Current.CancellationToken);

            // No version is set on the upgrade model. The image comes from the local file path,
            // and the parse failure surfaces as a FormatException from UpgradeDevicesFirmware
            // itself.
            var error = await Assert.ThrowsAsync<FormatException>(() =>
                Service.UpgradeDevicesFirmware([new DeviceFirmwareUpgradeModel(device)], false, UnitFirmwareSource.LocalFile, file));

            Assert.Equal("The firmware file is corrupt: line 3 fails its length or checksum", error.Message);
            // Disconnect returning Disconnected shows the link was still open after the refused
            // upgrade. The finally block disconnects again regardless.
            Assert.Equal(DeviceStatus.Disconnected, await Link.Disconnect(device));
        }
        finally
        {
            await Link.Disconnect(device);
            File.Delete(file);
        }
    }
}
