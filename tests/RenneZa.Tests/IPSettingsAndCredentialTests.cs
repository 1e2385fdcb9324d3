/*
 * Tests the multi-device IP address editor, the IP reset and the credentials window against
 * StandInHost units that each test creates and disposes. ConnectAsync builds a DeviceModel for a
 * unit and can set credentials on its MK64Device. It retries while the unit is busy or
 * unreachable, and every model it makes is disconnected in finally. ReadAsync reads IP parameters
 * back from the unit as ASCII, so written values can be compared. Tests with no host check only
 * validation and password generation in the view models.
 */
using System.Net;
using Avalonia.Headless.XUnit;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using DeviceStandIn;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.App.ViewModels;
using RenneZa.Device.Common;
using RenneZa.Device.MK64;

namespace RenneZa.Tests;

/// <summary>
/// The IP address editor and the credentials window, driven through their view models against
/// stand-in units of each test's own on 127.0.13.x.
/// </summary>
public class IPSettingsAndCredentialTests
{
    private static T Get<T>() where T : class => Ioc.Default.GetRequiredService<T>();

    /// <summary>
    /// The using declaration in each test disposes its host when the test ends.
    /// </summary>
    private static StandInHost Host(int count, string firstAddress) =>
        new(count, IPAddress.Parse(firstAddress), 0, new IPEndPoint(IPAddress.Loopback, 0));

    /// <summary>The models the test has connected, disconnected at its end whether it passes or not.</summary>
    private readonly List<DeviceModel> _connected = [];

    /// <summary>Connects to the unit at the address, with the credentials given, once it answers there.</summary>
    private async Task<(DeviceStatus Status, DeviceModel Model)> ConnectAsync(StandInDevice unit, string? address = null,
        (string Username, string Password, string SecurityCode)? credentials = null)
    {
        var communication = Get<IGenericDeviceCommunicationService>();
        var model = new DeviceModel(new DiscoveredDevice
        {
            DisplayName = unit.Name, Family = unit.Family, IPAddress = address ?? unit.Address.ToString(), Port = unit.Port,
            MACAddress = string.Join(":", unit.Mac.ToUpperInvariant().Chunk(2).Select(x => new string(x)))
        });
        // The supported device is created up front and set on the model, so its Username, Password
        // and SecurityCode can be set before the first Connect.
        var device = (MK64Device)communication.GetSupportedDevice(model.Device);
        model.Device = device;
        _connected.Add(model);
        if (credentials is { } c)
            (device.Username, device.Password, device.SecurityCode) = c;
        for (var attempt = 0; ; attempt++)
        {
            var status = await communication.Connect(model);
            // Only UserAlreadyConnected and FailedToConnect are retried, up to 41 tries 250 ms
            // apart; any other status, such as a refused password, returns at once so the test can
            // assert on it.
            if (status is not (DeviceStatus.UserAlreadyConnected or DeviceStatus.FailedToConnect) || attempt == 40) return (status, model);
            await Task.Delay(250);
        }
    }

    private async Task DisconnectAll()
    {
        foreach (var model in _connected) await Get<IGenericDeviceCommunicationService>().Disconnect(model);
    }

    private static async Task<string> ReadAsync(DeviceModel model, Func<IPParameters, FirmwareParameter> parameter)
    {
        var communication = Get<IGenericDeviceCommunicationService>();
        var device = (ISupportedDevice)model.Device;
        // The parameter set is read first, the selector picks one entry, and that entry is read
        // with forceRefresh set.
        return await communication.GetAsciiParameter(device, parameter(await communication.GetIPParameters(device)), forceRefresh: true);
    }

    private static Task Run(System.Windows.Input.ICommand command) => ((IAsyncRelayCommand)command).ExecuteAsync(null);

    [AvaloniaFact]
    public async Task TwoDevicesGivenStaticAddressesReportTheirNewSettingsAfterTheRestart()
    {
        using var host = Host(2, "127.0.13.2");
        try
        {
            var models = new List<DeviceModel>();
            foreach (var unit in host.Devices)
                models.Add((await ConnectAsync(unit, credentials: (unit.Settings["AU"], unit.Settings["AP"], unit.SecurityCode))).Model);
            var editor = Get<MultiDeviceEditIPAddressViewModel>();
            editor.SetupDevices(models);
            await editor.LoadAsync();

            var shared = editor.MultiIPSettingsViewModel;
            // Before editing, the shared row shows DHCP and the range 127.0.13.*, which covers
            // both units.
            Assert.Equal(("DHCP", "127.0.13.*"), (shared.IpMode, shared.IpAddress));
            (shared.IpMode, shared.SubnetMask, shared.Gateway, shared.DnsServer) = ("Static", "255.255.255.0", "127.0.13.1", "127.0.13.1");
            await Run(editor.AssignIPAddressesCommand);
            // Every loopback address answers a ping, so only the devices' own addresses are free.
            Assert.Equal(["127.0.13.2", "127.0.13.3"], editor.DevicesViewModels.Select(x => x.IPSettingsViewModel.IpAddress));
            editor.DevicesViewModels[0].IPSettingsViewModel.IpAddress = "127.0.13.60";
            editor.DevicesViewModels[1].IPSettingsViewModel.IpAddress = "127.0.13.61";
            await Run(editor.WriteIPSettingsCommand);
            Assert.True(editor.IsCompleted);

            for (var i = 0; i < 2; i++)
            {
                var unit = host.Devices[i];
                // Each unit is reached again at its new address, .60 or .61.
                var (status, model) = await ConnectAsync(unit, $"127.0.13.6{i}", (unit.Settings["AU"], unit.Settings["AP"], unit.SecurityCode));
                Assert.Equal(DeviceStatus.AuthenticatedButNotAccessControlCode, status);
                // IPMode reads "0" after the static write, the same value the reset test writes to
                // make a unit static.
                Assert.Equal(("0", $"127.0.13.6{i}", "255.255.255.0", "127.0.13.1", "127.0.13.1"),
                    (await ReadAsync(model, x => x.IPMode), await ReadAsync(model, x => x.LastKnownIpAddress), await ReadAsync(model, x => x.LastKnownSubnetMask),
                        await ReadAsync(model, x => x.LastKnownGateway), await ReadAsync(model, x => x.LastKnownDNSServer)));
                await Get<IGenericDeviceCommunicationService>().Disconnect(model);
            }
        }
        finally
        {
            await DisconnectAll();
        }
    }

    [AvaloniaFact]
    public async Task AnInvalidAddressOrMaskIsRefusedWithItsMessage()
    {
        var editor = Get<MultiDeviceEditIPAddressViewModel>();
        // The model is never connected; the write stops at validation, so IsCompleted stays false.
        editor.SetupDevices([new DeviceModel(new DiscoveredDevice { IPAddress = "127.0.13.9" })]);
        var row = editor.DevicesViewModels[0].IPSettingsViewModel;
        (row.IpMode, row.IpAddress, row.SubnetMask, row.Gateway) = ("Static", "127.0.13.300", "255.0.255.0", "127.0.13.1");

        await Run(editor.WriteIPSettingsCommand);

        Assert.Equal(["Must be a valid ip address."], row.GetErrors(nameof(row.IpAddress)).Cast<string>());
        Assert.Equal(["Must be a valid subnet mask."], row.GetErrors(nameof(row.SubnetMask)).Cast<string>());
        Assert.False(editor.IsCompleted);
        // Three parts are refused on the shared row, whose message also allows a range.
        editor.MultiIPSettingsViewModel.IpAddress = "127.0.13";
        Assert.Equal(["Must be a valid ip address or ip range."],
            editor.MultiIPSettingsViewModel.GetErrors(nameof(DeviceIPSettingsViewModel.IpAddress)).Cast<string>());
    }

    [AvaloniaFact]
    public async Task ResetIPSettingsReturnsADeviceToItsDefaults()
    {
        using var host = Host(1, "127.0.13.20");
        try
        {
            var unit = host.Devices[0];
            var communication = Get<IGenericDeviceCommunicationService>();
            var (_, model) = await ConnectAsync(unit);
            var device = (ISupportedDevice)model.Device;
            var ipParameters = await communication.GetIPParameters(device);
            // Mode "0" with the static address .70, applied by the reboot, moves the unit off its
            // .20 address.
            await communication.SetAsciiParameter(device, ipParameters.IPMode, "0");
            await communication.SetAsciiParameter(device, ipParameters.StaticIpAddress, "127.0.13.70");
            await communication.RebootDevice(model);
            (_, model) = await ConnectAsync(unit, "127.0.13.70");

            await communication.ResetIPSettings(model);

            var (status, again) = await ConnectAsync(unit);
            Assert.Equal(DeviceStatus.AuthenticatedButNotAccessControlCode, status);
            // After the reset the unit answers at .20 again and IPMode reads "1".
            Assert.Equal(("1", "127.0.13.20"), (await ReadAsync(again, x => x.IPMode), await ReadAsync(again, x => x.LastKnownIpAddress)));
        }
        finally
        {
            await DisconnectAll();
        }
    }

    [AvaloniaFact]
    public async Task NewPasswordAndSecurityCodeLogInAndTheOldOnesAreRefused()
    {
        using var host = Host(1, "127.0.13.30");
        try
        {
            var unit = host.Devices[0];
            var (_, model) = await ConnectAsync(unit);
            // Versioned parameters are fetched for the model before it goes into the credentials
            // window.
            await Get<IDeviceParameterService>().GetVersionedParametersForDevices([model]);
            var window = Get<DeviceChangeCredentialViewModel>();
            window.FullBaseList.Add(new DeviceChangeCredentialModel { DeviceModel = model });
            // One typed password for every row; the user name and security code are set on the
            // window.
            window.ApplyPasswords(new SetPasswordViewModel { PasswordText = "n3w-pass" });
            (window.Username, window.SecurityCode) = ("installer", "135790");

            await Run(window.SaveCredentialsCommand);

            Assert.True(window.IsCompleted && window.ProgressBarViewModel!.ProgressBarModel!.IsComplete, window.ProgressBarViewModel?.ProgressBarModel?.ErrorMessage);
            var (status, again) = await ConnectAsync(unit, credentials: ("installer", "n3w-pass", "135790"));
            Assert.Equal(DeviceStatus.AuthenticatedButNotAccessControlCode, status);
            await Get<IGenericDeviceCommunicationService>().Disconnect(again);
            // The old password with the new code fails with UsernamePasswordFailed, and the old
            // code with the new password fails with SecurityCodeFailed; ConnectAsync returns each
            // status at once.
            Assert.Equal(DeviceStatus.UsernamePasswordFailed, (await ConnectAsync(unit, credentials: ("user", "password", "135790"))).Status);
            Assert.Equal(DeviceStatus.SecurityCodeFailed, (await ConnectAsync(unit, credentials: ("installer", "n3w-pass", "845464"))).Status);
        }
        finally
        {
            await DisconnectAll();
        }
    }

    [AvaloniaFact]
    public void RandomPasswordsDifferPerDeviceAndOneRandomPasswordIsShared()
    {
        var window = Get<DeviceChangeCredentialViewModel>();
        for (var i = 0; i < 3; i++)
            window.FullBaseList.Add(new DeviceChangeCredentialModel { DeviceModel = new DeviceModel(new DiscoveredDevice { IPAddress = $"127.0.13.4{i}" }) });

        // Random passwords per device give three different values for three rows.
        window.ApplyPasswords(new SetPasswordViewModel { IsSetPasswordChecked = false, IsGenerateRandomPasswordPerDeviceChecked = true });
        Assert.Equal(3, window.FullBaseList.Select(x => x.Password).Distinct().Count());

        // One shared random password gives a single value, which must not be empty.
        window.ApplyPasswords(new SetPasswordViewModel { IsSetPasswordChecked = false, IsGenerateRandomPasswordChecked = true });
        Assert.Single(window.FullBaseList.Select(x => x.Password).Distinct());
        Assert.False(string.IsNullOrEmpty(window.FullBaseList[0].Password));
    }
}
