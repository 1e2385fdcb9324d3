/*
 * Drives the firmware update window's view model against units served by a shared StandInHost,
 * much as the window itself would. Each test builds rows with Row, which connects a unit with its
 * slot's credentials and records it for DisposeAsync. It then hands the rows to Window, runs
 * LoadAsync and an upgrade, and connects each unit again through Connect to read back the firmware
 * or middleware version it now reports. Every service comes from Ioc.Default, so the container
 * must already be set up when the tests run.
 */
using System.Net;
using System.Text;
using Avalonia.Headless.XUnit;
using CommunityToolkit.Mvvm.DependencyInjection;
using DeviceStandIn;
using RenneZa.Core.App.Services;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.App.ViewModels;
using RenneZa.Device.Common;
using RenneZa.Device.MK64;

namespace RenneZa.Tests;

/// <summary>Three stand-in units of their own (127.0.14.x): K17IP, E16IP, K17IP.</summary>
public sealed class FirmwareWindowUnits : IDisposable
{
    /// <summary>
    /// Created once for the test class through IClassFixture and shared by every test in it;
    /// Dispose releases it.
    /// </summary>
    public StandInHost Host { get; } = new(5, IPAddress.Parse("127.0.14.2"), 0, new IPEndPoint(IPAddress.Loopback, 0));
    public void Dispose() => Host.Dispose();
}

/// <summary>
/// The firmware update window's view model, driven as the window drives it, against the stand-in units and the
/// firmware server stand-in (K17IP 2.9, 2.15, 2.20 and IP 6.7.0).
/// </summary>
public class UpgradeFirmwareListTests(FirmwareWindowUnits units)
    : IClassFixture<FirmwareWindowUnits>, IClassFixture<FirmwareServerFixture>, IAsyncDisposable
{
    /// <summary>
    /// Resolves the service from the shared Ioc.Default container; GetRequiredService throws
    /// instead of returning null when T is not registered.
    /// </summary>
    private static T Get<T>() where T : class => Ioc.Default.GetRequiredService<T>();

    /// <summary>The units the test connected: they are disconnected after it, whether it passes or not.</summary>
    private readonly List<DeviceModel> _connected = [];

    /// <summary>
    /// xUnit builds a fresh instance for each test and disposes it afterwards, so this drops every
    /// link the test opened, even when an assertion failed partway through.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        foreach (var device in _connected)
            await Get<IGenericDeviceCommunicationService>().Disconnect(device);
    }

    private static async Task Connect(DeviceModel device)
    {
        // Repeats Connect until the unit reports AuthenticatedButNotAccessControlCode, the status
        // these tests treat as linked. The assertion fails once attempt reaches 40, so a unit gets
        // at most 41 tries 250 ms apart, about ten seconds in all.
        for (var attempt = 0; await Get<IGenericDeviceCommunicationService>().Connect(device) is not DeviceStatus.AuthenticatedButNotAccessControlCode; attempt++)
        {
            Assert.True(attempt < 40, $"The unit did not take the link: {device.DeviceStatus}");
            await Task.Delay(250);
        }
    }

    /// <summary>A row of the window for unit n (1-based), connected with the unit's credentials.</summary>
    private async Task<DeviceFirmwareUpgradeModel> Row(int n)
    {
        // Rows are numbered from 1, so Row(5) reads Devices[4].
        var unit = units.Host.Devices[n - 1];
        var device = new DeviceModel(new MK64Device(new DiscoveredDevice
        {
            DisplayName = unit.Name, Family = unit.Family, IPAddress = unit.Address.ToString(), Port = unit.Port,
            MACAddress = string.Join(":", unit.Mac.ToUpperInvariant().ChunkSplitString(2)),
        })
        {
            // Unit 1 uses its own fixed credentials. Every other unit n uses admin, gate-n and the
            // digit n repeated six times, so Row(5) logs in with password gate-5 and security code
            // 555555.
            Username = n == 1 ? "user" : "admin", Password = n == 1 ? "password" : $"gate-{n}",
            SecurityCode = n == 1 ? "845464" : new string((char)('0' + n), 6),
        });
        // Recorded before connecting, so that DisposeAsync still disconnects the unit if Connect
        // fails its assertion.
        _connected.Add(device);
        await Connect(device);
        return new DeviceFirmwareUpgradeModel(device);
    }

    private static UpgradeFirmwareListViewModel Window(params DeviceFirmwareUpgradeModel[] rows)
    {
        var viewModel = Get<UpgradeFirmwareListViewModel>();
        // The tests connect each unit again themselves with Connect after an upgrade and read the
        // versions over those links.
        viewModel.ReconnectAfterReboot = false;
        viewModel.FullBaseList.AddRange(rows);
        return viewModel;
    }

    [AvaloniaFact]
    public async Task TwoUnitsTakeTheirChosenVersionsFromTheServerIndex()
    {
        var (first, third) = (await Row(1), await Row(5));
        var window = Window(first, third);
        await window.LoadAsync();
        // The versions are expected newest first: 2.20, then 2.15, then 2.9. Descending string
        // order would put 2.9 first, so this is not a plain string sort.
        Assert.Equal(["2.20", "2.15", "2.9"], third.FirmwareUpgradeModel.AvailableVersions);
        // Only the fifth unit's choice is changed; the first keeps the version LoadAsync picked,
        // which the final assertion expects to be 2.20.
        third.FirmwareUpgradeModel.NewVersion = "2.15";

        await window.UpgradeUnitFirmware();

        // Connecting again makes FirmwareVersion show what each unit reports after the upgrade.
        await Connect(first.DeviceModel);
        await Connect(third.DeviceModel);
        Assert.Equal(("2.20", "2.15"), (first.DeviceModel.FirmwareVersion, third.DeviceModel.FirmwareVersion));
    }

    [AvaloniaFact]
    public async Task AfterOneUnitsFirmwareFileFailsBothUnitsTakeAnotherVersion()
    {
        // A firmware file cut short in the program's firmware folder, which the window offers as K17IP 2.30.
        var cut = Path.Combine(Get<IDefaultDirectory>().AppDirectory, Get<IDeviceFirmwareService>().DirectoryPath, "PIC-K17IP-2.30");
        // Only the first 200 bytes of a complete image are written, so the file is cut short.
        await File.WriteAllBytesAsync(cut, Mk64LinkTests.UnitFirmware("K17IP V2.30")[..200], TestContext.Current.CancellationToken);
        try
        {
            var (first, third) = (await Row(1), await Row(5));
            var window = Window(first, third);
            await window.LoadAsync();
            // 2.30 is newer than anything on the server, so the cut file becomes the fifth unit's
            // default choice.
            Assert.Equal("2.30", third.FirmwareUpgradeModel.NewVersion);
            first.FirmwareUpgradeModel.NewVersion = "2.20";
            // The cut file makes the whole run throw FormatException, even though the first row is
            // already set to 2.20.
            await Assert.ThrowsAsync<FormatException>(window.UpgradeUnitFirmware);

            // With the cut file no longer chosen, a second run on the same window must bring both
            // units to 2.20 within 60 seconds.
            third.FirmwareUpgradeModel.NewVersion = "2.20";
            await window.UpgradeUnitFirmware().WaitAsync(TimeSpan.FromSeconds(60));

            await Connect(first.DeviceModel);
            await Connect(third.DeviceModel);
            Assert.Equal(("2.20", "2.20"), (first.DeviceModel.FirmwareVersion, third.DeviceModel.FirmwareVersion));
        }
        finally { File.Delete(cut); }
    }

    [AvaloniaFact]
    public async Task TheSelectedUnitTakesALocalHexFile()
    {
        var (first, second) = (await Row(1), await Row(2));
        var window = Window(first, second);
        // Only the selected row should take the local file.
        window.SelectedFilteredBaseList.Add(second);
        window.IsUnitLocalFileSelected = true;
        // GetTempFileName creates an empty file, which the next line fills with an E16IP 2.31
        // image.
        window.UnitLocalFilePath = Path.GetTempFileName();
        await File.WriteAllBytesAsync(window.UnitLocalFilePath, Mk64LinkTests.UnitFirmware("E16IP V2.31"), TestContext.Current.CancellationToken);

        await window.UpgradeUnitFirmware();

        // The unselected first unit still holds its link after the run.
        Assert.Equal(DeviceStatus.AuthenticatedButNotAccessControlCode, first.DeviceModel.DeviceStatus);
        await Connect(second.DeviceModel);
        Assert.Equal(("E16IP", "2.31"), (second.DeviceModel.FirmwareName, second.DeviceModel.FirmwareVersion));
        File.Delete(window.UnitLocalFilePath);
    }

    [AvaloniaFact]
    public async Task AUnitTakesTheIpFirmwareOfALocalBinFile()
    {
        var row = await Row(2);
        var source = Get<IpFirmwareSourceSelectionViewModel>();
        source.IsLocalFileSelected = true;
        // The version 6.8.1 appears both in the file name and in the header line written into the
        // file.
        source.LocalFilePath = Path.Combine(Directory.CreateTempSubdirectory().FullName, "MK64-R6.8.1-.bin");
        // An ASCII header line followed by 2500 filler bytes; the byte cast keeps only the low
        // byte of i * 3, so the values wrap past 255.
        await File.WriteAllBytesAsync(source.LocalFilePath,
            Encoding.ASCII.GetBytes("MK64 R6.8.1\n").Concat(Enumerable.Range(0, 2500).Select(i => (byte)(i * 3))).ToArray(),
            TestContext.Current.CancellationToken);

        // A one-row window; the IP upgrade takes its file from the source view model rather than
        // from the server.
        await Window(row).UpgradeIpFirmware(source);

        await Connect(row.DeviceModel);
        Assert.Equal("6.8.1", row.DeviceModel.MiddlewareVersion);
        Directory.Delete(Path.GetDirectoryName(source.LocalFilePath)!, true);
    }

    [AvaloniaFact]
    public async Task AUnitLeftInBootloaderModeIsBroughtBackWithItsFirmware()
    {
        var row = await Row(5);
        var firmware = (row.DeviceModel.FirmwareName, row.DeviceModel.FirmwareVersion);
        // BeginFirmwareUpgrade puts the fifth unit into its bootloader, which the host confirms
        // through IsInBootloader.
        Assert.True(await Get<IMK64FirmwareUpgradeService>().BeginFirmwareUpgrade((MK64Device)row.DeviceModel.Device));
        Assert.True(units.Host.Devices[4].IsInBootloader);

        // The unit's name and version were captured before, so they can be compared once it comes
        // back.
        await Window(row).ExitBootloaderMode();

        // Leaving bootloader mode leaves the model NotConnected, so the test connects again before
        // comparing firmware.
        Assert.Equal(DeviceStatus.NotConnected, row.DeviceModel.DeviceStatus);
        await Connect(row.DeviceModel);
        Assert.Equal(firmware, (row.DeviceModel.FirmwareName, row.DeviceModel.FirmwareVersion));
    }
}
