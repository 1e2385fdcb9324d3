using System.Net;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DeviceStandIn;
using RenneZa.Device.App;
using RenneZa.Device.App.Dto;
using RenneZa.Device.App.Messages;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.App.ViewModels;
using RenneZa.Device.App.Views;
using RenneZa.Device.Common;
using RenneZa.Device.MK64;
using static RenneZa.Tests.Ui;

namespace RenneZa.Tests;

/// <summary>
/// Two stand-in units of their own (127.0.29.x).
/// </summary>
public sealed class PageUnits : IDisposable
{
    public StandInHost Host { get; } = new(2, IPAddress.Parse("127.0.29.2"), 0, new IPEndPoint(IPAddress.Loopback, 0));

    public void Dispose() => Host.Dispose();
}

/// <summary>
/// The connected devices page, the main window's first page, with the commands of its menu.
/// </summary>
public class ConnectedDevicesPageTests(PageUnits units) : IClassFixture<PageUnits>, IClassFixture<FirmwareServerFixture>
{
    /// <summary>The main window with its page and the units it connected; disposed, the units are disconnected and the window closed.</summary>
    private sealed record PageSession(MainWindow Window, ConnectedDeviceListViewModel Page, List<DeviceModel> Devices) : IAsyncDisposable
    {
        /// <summary>
        /// Disconnects the units before closing the window, so the next test finds them free to
        /// connect.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await DisconnectAll(Devices);
            Window.Close();
        }
    }

    /// <summary>The main window with its first page shown and both units connected by it (unit 2 with its saved login).</summary>
    private async Task<PageSession> ConnectBothAsync()
    {
        // The login is keyed by the MAC in the same colon-separated form that Model gives, so unit
        // 2's model finds it when the page connects; unit 1 has no entry here.
        await Get<IDeviceCredentialService>().WriteCredentialsAsync(new DeviceCredentialsDto
        {
            Credentials = new() { ["18:E8:0F:5A:00:02"] = new DeviceCredentialDto { EncryptedUserId = "admin", EncryptedPassword = "gate-2", EncryptedSecurityCode = "222222" } }
        });
        var (window, page) = await OpenPageAsync();
        // The models are built once and kept, so the status the page sets on them is what the
        // retry loop and the tests read back.
        var devices = units.Host.Devices.Select(Model).ToList();
        // A unit takes a moment to see the link of an earlier test go.
        for (var attempt = 0; attempt < 40 && devices.Any(x => x.DeviceStatus != DeviceStatus.AuthenticatedButNotAccessControlCode); attempt++)
        {
            // Only units not yet connected are passed again; 40 attempts 250 ms apart give the
            // retries about 10 s, plus the time each connect takes.
            await page.Connect(devices.Where(x => x.DeviceStatus != DeviceStatus.AuthenticatedButNotAccessControlCode).ToList());
            await Task.Delay(250);
        }
        // Being connected and being listed on the page need not happen together, so this waits
        // until both models appear in the filtered list.
        await Until(() => devices.All(page.FilteredBaseList.Contains));
        var session = new PageSession(window, page, devices);
        // On a failed connect the session is disposed before the assertion throws, since the
        // caller never receives it and could not release the units or close the window.
        if (devices.Any(x => x.DeviceStatus != DeviceStatus.AuthenticatedButNotAccessControlCode))
            await session.DisposeAsync();
        Assert.Equal([DeviceStatus.AuthenticatedButNotAccessControlCode, DeviceStatus.AuthenticatedButNotAccessControlCode], devices.Select(x => x.DeviceStatus));
        return session;
    }

    /// <summary>
    /// The page is taken from the window's MainWindowViewModel, and is only returned once it
    /// reports Loaded.
    /// </summary>
    private static async Task<(MainWindow Window, ConnectedDeviceListViewModel Page)> OpenPageAsync()
    {
        var window = App.CreateMainWindow();
        window.Show();
        var page = ((MainWindowViewModel)window.DataContext!).ConnectedDeviceList;
        await Until(() => page.Loaded);
        return (window, page);
    }

    internal static DeviceModel Model(StandInDevice x) => new(new DiscoveredDevice
    {
        DisplayName = x.Name, Family = x.Family, IPAddress = x.Address.ToString(), Port = x.Port,
        MACAddress = string.Join(":", x.Mac.ToUpperInvariant().ChunkSplitString(2))
    });

    /// <summary>
    /// Clearing first makes the command act on this one device only, whatever an earlier step left
    /// selected; the cast to IAsyncRelayCommand lets the test await the whole command rather than
    /// only start it.
    /// </summary>
    private static async Task RunOnSelected(ConnectedDeviceListViewModel page, System.Windows.Input.ICommand command, DeviceModel device)
    {
        page.SelectedFilteredBaseList.Clear();
        page.SelectedFilteredBaseList.Add(device);
        await ((IAsyncRelayCommand)command).ExecuteAsync(null);
    }

    [AvaloniaFact]
    public async Task DisconnectTakesOneDeviceOffThePageAndLeavesTheOther()
    {
        await using var session = await ConnectBothAsync();
        var (_, page, devices) = session;

        await RunOnSelected(page, page.DisconnectDevicesCommand, devices[0]);
        await Until(() => !page.FilteredBaseList.Contains(devices[0]));

        // The filter keeps only this test's models, so other entries on the page don't matter;
        // unit 2 must still be listed.
        Assert.Equal([devices[1]], page.FilteredBaseList.Where(devices.Contains));
        Assert.Equal(DeviceStatus.Disconnected, devices[0].DeviceStatus);
    }

    [AvaloniaFact]
    public async Task ARebootedDeviceComesBackConnectedWhenReconnectAfterRebootIsOn()
    {
        // Reconnect after reboot is a saved application setting, so it is switched on here and off
        // again in finally for the other tests.
        var settings = Get<IApplicationSettingsService>();
        var saved = await settings.GetApplicationSettings();
        saved.IsReconnectOnRebootEnabled = true;
        await settings.SaveApplicationSettings(saved);
        try
        {
            await using var session = await ConnectBothAsync();
            var (_, page, devices) = session;
            Get<IDeviceWatchService>(); // as the start-up does

            await RunOnSelected(page, page.RebootDevicesCommand, devices[1]);
            // The Rebooting status is already set by the time the command's task ends.
            Assert.Equal(DeviceStatus.Rebooting, devices[1].DeviceStatus);
            // The watch pings every 5 s and reports a unit that answers again 8 s later.
            for (var wait = 0; wait < 3; wait++)
                await Until(() => devices[1].DeviceStatus == DeviceStatus.AuthenticatedButNotAccessControlCode);

            // The loop above only gives the wait time; this assertion decides the result. Reading
            // the alarm status from the unit shows that the link works after the reboot, not just
            // that the flag changed.
            Assert.Equal(DeviceStatus.AuthenticatedButNotAccessControlCode, devices[1].DeviceStatus);
            Assert.Equal(AlarmMuteStatus.Unmute, await Get<IGenericDeviceCommunicationService>().GetAlarmStatus((ISupportedDevice)devices[1].Device));
        }
        finally
        {
            saved.IsReconnectOnRebootEnabled = false;
            await settings.SaveApplicationSettings(saved);
        }
    }

    [AvaloniaFact]
    public async Task AUnitConnectedAgainBeforeItsRestartIsReportedStaysConnected()
    {
        var reported = new TaskCompletionSource();
        var recipient = new object();
        // StrongReferenceMessenger keeps this registration until UnregisterAll in finally; only a
        // message with unit 2's address completes the task, so reports for other units are
        // ignored.
        StrongReferenceMessenger.Default.Register<IpRebootedMessage>(recipient, (_, m) =>
        {
            if (m.Value == units.Host.Devices[1].Address.ToString()) reported.TrySetResult();
        });
        try
        {
            Get<IDeviceWatchService>(); // as the start-up does
            // The first session reboots unit 2 and is disposed at once; the second session's
            // connect retries cover the unit's restart, so unit 2 is connected again when the
            // watch reports the restart.
            await using (var first = await ConnectBothAsync())
                await RunOnSelected(first.Page, first.Page.RebootDevicesCommand, first.Devices[1]);
            await using var session = await ConnectBothAsync();

            // The watch reports the restart 8 s after the unit answers again.
            for (var wait = 0; wait < 3; wait++)
                await Until(() => reported.Task.IsCompleted);
            // Runs work queued on the UI thread, so whatever the report set off has been applied
            // before the status is checked.
            Dispatcher.UIThread.RunJobs();

            Assert.True(reported.Task.IsCompleted);
            // The late report must leave the unit that was already connected again in its
            // connected status.
            Assert.Equal(DeviceStatus.AuthenticatedButNotAccessControlCode, session.Devices[1].DeviceStatus);
        }
        finally
        {
            StrongReferenceMessenger.Default.UnregisterAll(recipient);
        }
    }

    [AvaloniaFact]
    public async Task AUnitWhoseLinkDropsIsShownLostOnceAndAJobOnItIsRefused()
    {
        await using var session = await ConnectBothAsync();
        var (window, page, devices) = session;

        await units.Host.Devices[0].RebootAsync();
        await Until(() => devices[0].DeviceStatus == DeviceStatus.ConnectionLost && Shown(window).Contains("Connection lost"));
        // Exactly one Connection lost card, and no Not connected card yet.
        Assert.Equal(["Connection lost"], Shown(window).Where(x => x is "Connection lost" or "Not connected"));
        // A mute job on the lost unit is what brings up the Not connected card.
        await RunOnSelected(page, page.TemporaryMuteAlarmCommand, devices[0]);
        await Until(() => Shown(window).Contains("Not connected"));

        // A card goes after 5 s, so the first may have gone by now; it did not come again.
        Assert.Equal(["Not connected"], Shown(window).Where(x => x is "Not connected"));
        // At most one, since the first card may already have gone; two would mean the loss was
        // reported twice.
        Assert.True(Shown(window).Count(x => x == "Connection lost") <= 1);
        // Unit 1's drop leaves unit 2 connected.
        Assert.Equal(DeviceStatus.AuthenticatedButNotAccessControlCode, devices[1].DeviceStatus);
    }

    /// <summary>
    /// Gives the titles of the notification cards now in the window's visual tree, one per card; a
    /// card whose content isn't a Notification gives null.
    /// </summary>
    private static List<string?> Shown(Avalonia.Controls.Window window) => window.GetVisualDescendants()
        .OfType<Avalonia.Controls.Notifications.NotificationCard>().Select(x => (x.Content as Avalonia.Controls.Notifications.Notification)?.Title).ToList();

    [AvaloniaFact]
    public async Task ARemoteIpUpgradeFromACustomServerEndsWithTheUnitReconnectedOnItsNewVersion()
    {
        await using var session = await ConnectBothAsync();
        var devices = session.Devices;
        Get<IDeviceWatchService>(); // as the start-up does
        // The upgrade list holds only unit 2, so unit 1 is left as it is.
        var upgrade = Get<UpgradeFirmwareListViewModel>();
        upgrade.ReconnectAfterReboot = true;
        upgrade.FullBaseList.Add(new DeviceFirmwareUpgradeModel(devices[1]));
        var source = Get<IpFirmwareSourceSelectionViewModel>();
        (source.IsCustomServerSelected, source.CustomServerUrl) = (true, new Uri(FirmwareServerFixture.Server).Host);

        // The custom server is given by host name only, taken from the firmware fixture's server
        // address.
        await upgrade.UpgradeIpFirmware(source);
        for (var wait = 0; wait < 3; wait++)
            await Until(() => devices[1].DeviceStatus == DeviceStatus.AuthenticatedButNotAccessControlCode);

        // 6.7.0 is the version the test expects the unit to report after the upgrade; the status
        // and the version are checked together.
        Assert.Equal((DeviceStatus.AuthenticatedButNotAccessControlCode, "6.7.0"), (devices[1].DeviceStatus, devices[1].MiddlewareVersion));
    }

    [AvaloniaFact]
    public async Task AUnitGivenANewStaticAddressIsFoundAndReconnectedThere()
    {
        // Discovery finds this host's unit: its MAC is its own.
        using var host = new StandInHost(1, IPAddress.Parse("127.0.29.20"), 0, new IPEndPoint(IPAddress.Loopback, 0), "18e80f5c");
        // The earlier value, possibly null, is kept and set back in finally; the variable points
        // discovery at this host's mdns endpoint.
        var mdns = Environment.GetEnvironmentVariable("RENNEZA_MDNS_ENDPOINT");
        Environment.SetEnvironmentVariable("RENNEZA_MDNS_ENDPOINT", host.MdnsEndpoint.ToString());
        var settings = Get<IApplicationSettingsService>();
        var saved = await settings.GetApplicationSettings();
        saved.IsReconnectOnRebootEnabled = true;
        await settings.SaveApplicationSettings(saved);
        // This test opens its own window instead of using ConnectBothAsync, so it disconnects and
        // closes the window itself in finally.
        var (window, page) = await OpenPageAsync();
        DeviceModel? device = null;
        try
        {
            Get<IDeviceWatchService>(); // as the start-up does
            Get<IDiscoveredDeviceSession>().StartDiscovery(1);
            // The unit is taken from the page's unconnected list once discovery has put it there.
            await Until(() => page.UnconnectedDevices.Any(x => x.IpAddress == "127.0.29.20"));
            device = page.UnconnectedDevices.Single(x => x.IpAddress == "127.0.29.20");
            await page.Connect([device]);
            var editor = Get<MultiDeviceEditIPAddressViewModel>();
            editor.SetupDevices([device]);
            await editor.LoadAsync();
            var row = editor.DevicesViewModels[0].IPSettingsViewModel;
            (row.IpMode, row.IpAddress, row.SubnetMask, row.Gateway, row.DnsServer) = ("Static", "127.0.29.40", "255.0.0.0", "127.0.0.1", "127.0.0.1");

            // Once the static settings are written, the same model is expected to be connected
            // again at the new address, which the reconnect setting switched on above allows.
            await ((IAsyncRelayCommand)editor.WriteIPSettingsCommand).ExecuteAsync(null);
            for (var wait = 0; wait < 3; wait++)
                await Until(() => device is { DeviceStatus: DeviceStatus.AuthenticatedButNotAccessControlCode, IpAddress: "127.0.29.40" });

            Assert.Equal((DeviceStatus.AuthenticatedButNotAccessControlCode, "127.0.29.40"), (device.DeviceStatus, device.IpAddress));
        }
        finally
        {
            Environment.SetEnvironmentVariable("RENNEZA_MDNS_ENDPOINT", mdns);
            saved.IsReconnectOnRebootEnabled = false;
            await settings.SaveApplicationSettings(saved);
            // device is still null if the test failed before the unit was found; the host itself
            // is disposed only after this finally, so the disconnect still reaches it.
            if (device != null)
                await DisconnectAll([device]);
            window.Close();
        }
    }

    [AvaloniaFact]
    public async Task SettingsOpensTheSettingsWindowOnceTheLoadWindowHasReadTheDevices()
    {
        await using var session = await ConnectBothAsync();
        var (_, page, devices) = session;

        // The command's task is held rather than awaited, because the settings window opens while
        // it runs; it is awaited after the window is closed, so the command's end and any error it
        // throws reach the test.
        var configuring = RunOnSelected(page, page.ConfigureDevicesCommand, devices[0]);
        try
        {
            await Until(() => Windows.OfType<NewSettingsWindow>().Any(x => x.IsVisible));

            var settings = Windows.OfType<NewSettingsWindow>().Single(x => x.IsVisible);
            // The settings window gets exactly the selected device.
            Assert.Equal([devices[0]], ((NewSettingsViewModel)settings.DataContext!).AuthenticatedDevices);
            settings.Close();
            await configuring;
        }
        finally
        {
            // Closes any leftover settings windows so later tests' Single lookups find only one
            // visible window.
            Windows.OfType<NewSettingsWindow>().ToList().ForEach(x => x.Close());
        }
    }

    [AvaloniaFact]
    public async Task AUnitOnItsAlternateSipServerIsFlaggedAndRevertedToItsPrimaryServer()
    {
        var unit = units.Host.Devices[0];
        var found = (unit.Settings["UR"], unit.Settings["UX"]);
        (unit.Settings["UR"], unit.Settings["UX"]) = ("127.0.29.50", "127.0.29.51");
        // With UR and UX set to known values, the unit is switched to another server, the case the
        // page should flag.
        unit.UseAlternateSipServer("127.0.29.60");
        try
        {
            await using var session = await ConnectBothAsync();
            var (window, page, devices) = session;
            // Reads the text of unit 1's row in the SIP Server column of the window's first
            // DataGrid.
            string SipServerCell() => ((TextBlock)window.GetVisualDescendants().OfType<DataGrid>().First().Columns.Single(x => x.Header as string == "SIP Server")
                .GetCellContent(window.GetVisualDescendants().OfType<DataGridRow>().Single(x => x.DataContext == devices[0]))!).Text!;
            bool IsWarned() => window.GetVisualDescendants().OfType<NotificationCard>().Any(x => ((Notification)x.Content!).Title == "Alternate SIP Server");

            await Until(IsWarned);
            Assert.True(IsWarned());
            Assert.Equal("Alternate", SipServerCell());
            // Reverting must write UR and UX back to the values set before the switch, after which
            // the cell must read Primary.
            await RunOnSelected(page, page.RevertToPrimarySipServerCommand, devices[0]);

            Assert.Equal(("127.0.29.50", "127.0.29.51"), (unit.Settings["UR"], unit.Settings["UX"]));
            Assert.Equal("Primary", SipServerCell());
        }
        finally
        {
            (unit.Settings["UR"], unit.Settings["UX"]) = found;
        }
    }

    [AvaloniaFact]
    public async Task TemporaryMuteIsReadBackFromTheDevice()
    {
        await using var session = await ConnectBothAsync();
        var (_, page, devices) = session;

        try
        {
            await RunOnSelected(page, page.TemporaryMuteAlarmCommand, devices[0]);

            // Both the model and a fresh read from the unit show the mute, and unit 2 stays
            // unmuted, so the command touched only the selected device.
            Assert.Equal(AlarmMuteStatus.TemporaryMute, devices[0].AlarmMuteStatus);
            Assert.Equal(AlarmMuteStatus.TemporaryMute, await Get<IGenericDeviceCommunicationService>().GetAlarmStatus((ISupportedDevice)devices[0].Device));
            Assert.Equal(AlarmMuteStatus.Unmute, await Get<IGenericDeviceCommunicationService>().GetAlarmStatus((ISupportedDevice)devices[1].Device));
        }
        finally
        {
            // The unit keeps its mute: later tests have it unmuted, so that an alarm asks to be silenced.
            await RunOnSelected(page, page.ActivateAlarmCommand, devices[0]);
        }
    }

    [AvaloniaFact]
    public async Task PermanentMuteOnBothKindsOfUnitIsReadBackAtTheNextConnectUntilUnmuted()
    {
        try
        {
            // Unit 1 (K17IP) restarts its PIC by EE, unit 2 (E16IP) by CE; the flag outlasts both.
            Assert.Equal([AlarmMuteStatus.PermanentMute, AlarmMuteStatus.PermanentMute], await RunThenReconnectAsync(x => x.PermanentMuteAlarmCommand));
            // The same run-then-reconnect path with ActivateAlarm must clear the mute on both
            // units.
            Assert.Equal([AlarmMuteStatus.Unmute, AlarmMuteStatus.Unmute], await RunThenReconnectAsync(x => x.ActivateAlarmCommand));
        }
        finally
        {
            // Left muted, a unit would not ask a later test to silence its alarm.
            foreach (var unit in units.Host.Devices) (unit.RAM[0x2D], unit.RAM[0x3E]) = (0, 0);
        }
    }

    /// <summary>Runs the page's command on both units, then connects them again and gives their alarm status as read.</summary>
    private async Task<List<AlarmMuteStatus>> RunThenReconnectAsync(Func<ConnectedDeviceListViewModel, System.Windows.Input.ICommand> command)
    {
        await using (var session = await ConnectBothAsync())
        {
            // Both units are selected, so one command covers both kinds.
            session.Page.SelectedFilteredBaseList.Clear();
            session.Page.SelectedFilteredBaseList.AddRange(session.Devices);
            await ((IAsyncRelayCommand)command(session.Page)).ExecuteAsync(null);
        }
        // The second session builds new models, so the status comes from what the units report at
        // connect, not from the models the command changed.
        await using var again = await ConnectBothAsync();
        return again.Devices.Select(x => x.AlarmMuteStatus).ToList();
    }

    [AvaloniaFact]
    public async Task ConnectedUnitsShowTheirProductNamesFromTheProductFile()
    {
        await using var session = await ConnectBothAsync();

        // The names follow the host's unit order, unit 1 then unit 2.
        Assert.Equal(["K17IP Keypad Entry Phone", "E16IP Entry Phone"], session.Devices.Select(x => x.ProductName));
    }

    [AvaloniaFact]
    public async Task AUnitOfAProductTheProductFileLacksIsRefused()
    {
        var standIn = units.Host.Devices[0];
        var identity = (standIn.FirmwareName, standIn.ProductCode);
        (standIn.FirmwareName, standIn.ProductCode) = ("X99IP", 7);
        var (window, page) = await OpenPageAsync();
        var device = Model(standIn);
        try
        {
            // A unit takes a moment to see the link of an earlier test go.
            for (var attempt = 0; attempt < 40 && device.DeviceStatus != DeviceStatus.AuthenticatedButInvalidDevice; attempt++)
            {
                await page.Connect([device]);
                await Task.Delay(250);
            }

            // The product name falls back to the firmware name and code joined by " | ", and the
            // unit stays off the page's list.
            Assert.Equal((DeviceStatus.AuthenticatedButInvalidDevice, "X99IP | 7"), (device.DeviceStatus, device.ProductName));
            Assert.DoesNotContain(device, page.FilteredBaseList);
        }
        finally
        {
            (standIn.FirmwareName, standIn.ProductCode) = identity;
            await DisconnectAll([device]);
            window.Close();
        }
    }

    [AvaloniaFact]
    public async Task AnAlarmAnnouncedOnSipShowsInAlarmAndSipStatusAndAsksToSilenceIt()
    {
        await using var session = await ConnectBothAsync();
        var devices = session.Devices;
        try
        {
            // Before the announcement the unit is registered and has no SIP error.
            Assert.Equal(("Registered", false), (devices[0].SipStatus, devices[0].HasSipStatusError));

            // Announcing 24 brings up the failure window, which is closed at once so it does not
            // stay open over the later steps.
            units.Host.Devices[0].Announce("24");
            await Until(() => Windows.Any(x => x.Title == "SIP Registration or Network Failure"));
            Windows.Single(x => x.Title == "SIP Registration or Network Failure").Close();

            // While the announcement stands, the model shows it as a SIP one and marks the SIP
            // status as an error.
            Assert.Equal((AnnouncementStatus.Sip, "Not Registered", true), (devices[0].AnnouncementStatus, devices[0].SipStatus, devices[0].HasSipStatusError));
            // Announcing 04 returns the unit to idle and its SIP status to Registered.
            units.Host.Devices[0].Announce("04");
            await Until(() => devices[0].AnnouncementStatus == AnnouncementStatus.Idle);
            Assert.Equal("Registered", devices[0].SipStatus);
        }
        finally
        {
            // The alarm input is cleared and its prompt closed.
            units.Host.Devices[0].Announce("04");
            // Closes any prompt left open if the test failed before closing it.
            Windows.Where(x => x.Title == "SIP Registration or Network Failure").ToList().ForEach(x => x.Close());
        }
    }
}
