/*
 * Drives the device list windows headlessly in Avalonia. It covers the discovered-device window
 * (selection across scans, a restart report and connecting with saved credentials), a closed
 * window's family filter, and the manual-entry window adding an IP range and connecting it. The Ui
 * helpers pump the UI dispatcher while polling, resolve services from the default Ioc container,
 * list the desktop lifetime's windows and undo connections. Each test shows a plain host Window
 * before the window under test and closes both in its finally. The units it connected are
 * disconnected and removed from the shared connected list, so later tests start without them.
 */
using System.Net;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.DependencyInjection;
using DeviceStandIn;
using RenneZa.Core.App.Extensions;
using RenneZa.Device.App.Dto;
using RenneZa.Device.App.Messages;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.App.ViewModels;
using RenneZa.Device.App.Views;
using RenneZa.Device.Common;
using RenneZa.Device.MK64;

namespace RenneZa.Tests;

internal static class Ui
{
    /// <summary>Lets the UI thread run until the condition holds (or about ten seconds pass).</summary>
    public static async Task Until(Func<bool> condition)
    {
        // At most 400 rounds of 25 ms, about ten seconds. It returns quietly when the condition
        // never holds, so callers assert afterwards.
        for (var i = 0; i < 400 && !condition(); i++)
        {
            // Runs queued UI-thread jobs each round, so bindings and posted work advance while the
            // test waits.
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }
    }

    public static T Get<T>() where T : class => Ioc.Default.GetRequiredService<T>();

    /// <summary>
    /// Casts the application lifetime to the classic desktop lifetime, and throws if the app runs
    /// under another lifetime.
    /// </summary>
    public static IReadOnlyList<Window> Windows => ((IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).Windows;

    /// <summary>Disconnects the devices and takes them off the connected list.</summary>
    public static async Task DisconnectAll(IEnumerable<DeviceModel> devices)
    {
        // Copied first because the Remove below changes ConnectedDevices, which callers usually
        // pass in filtered with Where.
        foreach (var device in devices.ToList())
        {
            // A model that never got as far as a connect holds only what discovery found: it has no link.
            if (device.Device is ISupportedDevice)
                await Get<IGenericDeviceCommunicationService>().Disconnect(device);
            // Removed even when it was never linked, so the connected list no longer holds it.
            Get<IDeviceCacheSession>().ConnectedDeviceSession.ConnectedDevices.Remove(device);
        }
    }
}

/// <summary>
/// Shares the StandInUnits fixture with the other classes in that xUnit collection. xUnit runs
/// tests of one collection one after another.
/// </summary>
[Collection(nameof(StandInUnits))]
public class DiscoveredDeviceListTests(StandInUnits units)
{
    [AvaloniaFact]
    public async Task TheDiscoveredWindowKeepsItsSelectionAcrossScansAndRestartReportsAndConnectsTheSelectedDevicesWithTheirSavedCredentials()
    {
        var session = Ui.Get<IDiscoveredDeviceSession>();
        // MACs are formatted as discovery reports them, upper case with colons, so they can be
        // compared with MacAddress.
        var macs = units.Host.Devices.Select(x => string.Join(":", x.Mac.ToUpperInvariant().ChunkSplitString(2))).ToList();
        // Saves credentials for the second unit only, keyed by its MAC. The connect at the end
        // must pick these up for it.
        await Ui.Get<IDeviceCredentialService>().WriteCredentialsAsync(new DeviceCredentialsDto
        {
            Credentials = new() { [macs[1]] = new DeviceCredentialDto { EncryptedUserId = "admin", EncryptedPassword = "gate-2", EncryptedSecurityCode = "222222" } }
        });
        // Unit 2 is new to the session: it is found only after the window has opened.
        session.UnconnectedDevices.RemoveAll(session.UnconnectedDevices.Where(x => x.MacAddress == macs[1]).ToList());
        // Counts discovery answers from these two units only. Interlocked keeps the count exact if
        // handlers run concurrently.
        var answers = 0;
        EventHandler<DiscoveredDeviceEventArgs> counted = (_, e) =>
        {
            if (macs.Contains(e.Device?.MACAddress!)) Interlocked.Increment(ref answers);
        };
        var host = new Window();
        host.Show();
        var window = Ui.Get<DiscoveredDeviceListWindow>();
        var viewModel = Ui.Get<DiscoveredDeviceListViewModel>();
        try
        {
            await window.ShowWithActiveWindow<DiscoveredDeviceListViewModel>(viewModel: viewModel, openType: WindowExtensions.OpenType.Window);
            session.StartDiscovery(1);
            // The window has loaded (its load rebuilds the list) and lists both units.
            await Ui.Until(() => viewModel.Loaded && macs.All(m => viewModel.FilteredBaseList.Any(x => x.MacAddress == m)));
            // The rebuild of the list for the unit found last is posted: it is done before the rows are selected.
            Dispatcher.UIThread.RunJobs();

            // The window holds a single DataGrid. Rows are selected through it so the window's own
            // selection handling fills SelectedFilteredBaseList.
            var grid = window.GetLogicalDescendants().OfType<DataGrid>().Single();
            viewModel.FilteredBaseList.Where(x => macs.Contains(x.MacAddress!)).ToList().ForEach(x => grid.SelectedItems.Add(x));
            // Attached only after the rows are selected, so every counted answer comes from a scan
            // that ran while the selection was in place.
            Ui.Get<IDeviceDiscovery>().DeviceDiscovered += counted;
            // Discovery answers for both units again, scan after scan.
            await Ui.Until(() => answers >= 3 * macs.Count);
            Dispatcher.UIThread.RunJobs();
            // Ui.Until does not fail by itself, so the count is asserted here.
            Assert.True(answers >= 3 * macs.Count);
            // The selected MACs are sorted and compared with macs as listed, so this holds only
            // when Host.Devices lists the units in MAC order.
            Assert.Equal(macs, viewModel.SelectedFilteredBaseList.Select(x => x.MacAddress!).Order());
            // A restart report for a unit no page row waits for reconnects nothing, and the rows stay selected.
            Ui.Get<ConnectedDeviceListViewModel>().Receive(new IpRebootedMessage("127.0.4.9"));
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(macs, viewModel.SelectedFilteredBaseList.Select(x => x.MacAddress!).Order());

            // Connects the selected rows, unit 2 with the credentials saved above.
            await viewModel.ConnectDevicesCommand.ExecuteAsync(null);

            var connected = viewModel.ConnectedDevices.Where(x => macs.Contains(x.MacAddress!)).ToList();
            // Both units reach AuthenticatedButNotAccessControlCode.
            Assert.Equal([DeviceStatus.AuthenticatedButNotAccessControlCode, DeviceStatus.AuthenticatedButNotAccessControlCode], connected.Select(x => x.DeviceStatus));
            // Connected units leave the discovered list.
            Assert.DoesNotContain(viewModel.FilteredBaseList, x => macs.Contains(x.MacAddress!));
        }
        finally
        {
            // Detached before closing, so the handler no longer counts once the test ends.
            Ui.Get<IDeviceDiscovery>().DeviceDiscovered -= counted;
            window.Close();
            host.Close();
            await Ui.DisconnectAll(viewModel.ConnectedDevices.Where(x => macs.Contains(x.MacAddress!)));
        }
    }

    [AvaloniaFact]
    public async Task AClosedDiscoveredWindowNoLongerFollowsTheFamilyFilter()
    {
        var host = new Window();
        host.Show();
        // Resolved twice. The test treats the two as separate instances, one for a window that is
        // closed and one that stays open.
        var (closed, open) = (Ui.Get<DiscoveredDeviceListViewModel>(), Ui.Get<DiscoveredDeviceListViewModel>());
        // DeviceFamilies is static, so the same family objects are shared with the closed model
        // and with later tests.
        var family = DiscoveredDeviceListViewModel.DeviceFamilies[0];
        var refreshes = 0;
        System.ComponentModel.PropertyChangedEventHandler counted = (_, e) =>
        {
            // Counts only SelectedDevicesString notifications raised by the closed window's model.
            if (e.PropertyName == nameof(closed.SelectedDevicesString)) refreshes++;
        };
        DiscoveredDeviceListWindow? window = null;
        try
        {
            var first = Ui.Get<DiscoveredDeviceListWindow>();
            await first.ShowWithActiveWindow<DiscoveredDeviceListViewModel>(viewModel: closed, openType: WindowExtensions.OpenType.Window);
            await Ui.Until(() => closed.Loaded);
            first.Close();
            // Lets the first window's close handling run before the second window opens.
            Dispatcher.UIThread.RunJobs();
            window = Ui.Get<DiscoveredDeviceListWindow>();
            await window.ShowWithActiveWindow<DiscoveredDeviceListViewModel>(viewModel: open, openType: WindowExtensions.OpenType.Window);
            await Ui.Until(() => open.Loaded);
            // Attached only once the second window has loaded, so refreshes from its loading are
            // not counted.
            closed.PropertyChanged += counted;

            // With the first family toggled off, the open window lists no families ("Devices
            // (None)"). The closed model must not refresh at all.
            open.ToggleDeviceFamilyCommand.Execute(family);

            Assert.Equal("Devices (None)", open.SelectedDevicesString);
            Assert.Equal(0, refreshes);
        }
        finally
        {
            closed.PropertyChanged -= counted;
            // Restored because the family objects are static and the toggle above changed them for
            // every later test.
            family.IsSelected = true;
            window?.Close();
            host.Close();
        }
    }
}

public sealed class ManualEntryUnits : IDisposable
{
    /// <summary>Two units on the device port, both with the factory credentials, as a site that was never set up.</summary>
    public StandInHost Host { get; } = new(2, IPAddress.Parse("127.0.9.2"), Mk64CommunicationService.DevicePort, new IPEndPoint(IPAddress.Loopback, 0));

    public ManualEntryUnits()
    {
        // The second unit gets this security code and is initialised with this user name and
        // password.
        Host.Devices[1].SecurityCode = "845464";
        Host.Devices[1].Initialize("user", "password");
    }

    public void Dispose() => Host.Dispose();
}

public class ManualDeviceEntryListTests : IClassFixture<ManualEntryUnits>
{
    [AvaloniaFact]
    public async Task ARangeAddedInTheManualWindowIsStoredAndItsDevicesConnect()
    {
        // Snapshots the open windows, so the finally closes only windows this test opened.
        var open = Ui.Windows.ToList();
        var parent = new Window();
        parent.Show();
        var viewModel = Ui.Get<ManualDeviceEntryListViewModel>();
        try
        {
            await viewModel.LoadAsync();

            // The command opens the add-device window. The test waits for it to appear and takes
            // its view model from DataContext.
            viewModel.CreateNewManualEntryCommand.Execute(null);
            await Ui.Until(() => Ui.Windows.OfType<ManualDeviceEntryAddDeviceWindow>().Any());
            var add = (ManualDeviceEntryAddDeviceViewModel)Ui.Windows.OfType<ManualDeviceEntryAddDeviceWindow>().Single().DataContext!;
            add.IpText = "127.0.9.2-3";
            add.AddIpAddressCommand.Execute(null);
            // Waits until both addresses are listed in FullBaseList.
            await Ui.Until(() => viewModel.FullBaseList.Count(x => x.IpAddress!.StartsWith("127.0.9.")) == 2);

            // DiscoverFiles("Global") finds two files, matching the two addresses in the range.
            Assert.Equal(2, Ui.Get<IManualDeviceEntryService>().DiscoverFiles("Global").Count());
            // Selects by adding to SelectedFilteredBaseList directly, with no grid involved.
            viewModel.SelectedFilteredBaseList.AddRange(viewModel.FullBaseList.Where(x => x.IpAddress!.StartsWith("127.0.9.")));
            await viewModel.ConnectDevicesCommand.ExecuteAsync(null);

            var connected = viewModel.ConnectedDevices.Where(x => x.IpAddress!.StartsWith("127.0.9.")).ToList();
            // Display names come from the units, sorted before comparing.
            Assert.Equal(["Stand-in 1", "Stand-in 2"], connected.Select(x => x.DisplayName).Order());
            Assert.All(connected, x => Assert.IsType<MK64Device>(x.Device));
        }
        finally
        {
            await Ui.DisconnectAll(viewModel.ConnectedDevices.Where(x => x.IpAddress!.StartsWith("127.0.9.")));
            // Closes every window opened during the test, including the add-device window.
            Ui.Windows.Except(open).ToList().ForEach(x => x.Close());
        }
    }

    [AvaloniaFact]
    public void AnEmptyOrMalformedAddressIsRefused()
    {
        var add = Ui.Get<ManualDeviceEntryAddDeviceViewModel>();

        // 256 is outside the 0 to 255 range of an IPv4 octet, so the address is refused with the
        // single message shown.
        add.IpText = "127.0.0.256";
        Assert.Equal(["Must be a valid ip address or ip range."], add.GetErrors(nameof(add.IpText)).Cast<string>());
        // An empty text also fails validation. Only HasErrors is checked, not the message.
        add.IpText = "";
        Assert.True(add.HasErrors);
        // A valid single address clears the errors.
        add.IpText = "127.0.9.2";
        Assert.False(add.HasErrors);
    }
}
