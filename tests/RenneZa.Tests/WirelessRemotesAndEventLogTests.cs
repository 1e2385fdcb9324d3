/*
 * Drives the wireless remotes, pairing and event log screens against a single StandInHost unit
 * inside a headless Avalonia application. Every test shares that unit, so each one starts with
 * ConnectAsync, which clears the unit's bonds, its event log and some EE bytes before linking.
 * Tests write bonds or log records straight into the unit, open the real windows or view models
 * from Ioc.Default, and pump the UI dispatcher through Until while they wait. They then compare
 * what the views list, or what the unit now holds, with the expected values. OpenedFile and SaveTo
 * are DispatchProxy types swapped into a window by reflection, so that export can save a file and
 * open it with no desktop.
 */
using System.Net;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using DeviceStandIn;
using RenneZa.Core.App.Extensions;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.App.ViewModels;
using RenneZa.Device.App.Views;
using RenneZa.Device.Common;

namespace RenneZa.Tests;

/// <summary>A stand-in unit of its own (127.0.18.2, a K17IP with the factory credentials).</summary>
public sealed class RemotesAndEventLogUnit : IDisposable
{
    /// <summary>
    /// Created once for the class and shared by all its tests, so each test resets what it reads in
    /// ConnectAsync.
    /// </summary>
    public StandInHost Host { get; } = new(1, IPAddress.Parse("127.0.18.2"), 0, new IPEndPoint(IPAddress.Loopback, 0));
    public void Dispose() => Host.Dispose();
}

public class WirelessRemotesAndEventLogTests(RemotesAndEventLogUnit fixture) : IClassFixture<RemotesAndEventLogUnit>
{
    private StandInDevice Unit => fixture.Host.Devices[0];
    /// <summary>
    /// Casts the headless application's lifetime; the tests find their open windows through its
    /// Windows list.
    /// </summary>
    private static IClassicDesktopStyleApplicationLifetime Desktop => (IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;
    /// <summary>
    /// A fixed local time in the current year with whole seconds, so timestamps read back from the
    /// log, or written to CSV to the second, compare equal.
    /// </summary>
    private static readonly DateTime At = new(DateTime.Now.Year, 3, 14, 9, 26, 52);

    /// <summary>A connected model of the unit, its bonds and event log emptied.</summary>
    private async Task<DeviceModel> ConnectAsync()
    {
        // Clears every bond slot, then the event log area of Flash (EventLogRecords records of 8
        // bytes each), then four EE bytes from 0x31 and the bytes at 0x24 and 0x39, which later
        // tests read back.
        Array.Clear(Unit.Bonds);
        Array.Clear(Unit.Flash, StandInDevice.EventLogAddress, StandInDevice.EventLogRecords * 8);
        Array.Clear(Unit.EE, 0x31, 4);
        Unit.EE[0x24] = Unit.EE[0x39] = 0;
        // The MAC is parsed from hex and written back as colon-separated uppercase pairs, for
        // instance 5a0001b00001 becomes 5A:00:01:B0:00:01.
        var model = new DeviceModel(new DiscoveredDevice
        {
            DisplayName = Unit.Name, Family = Unit.Family, IPAddress = Unit.Address.ToString(), Port = Unit.Port,
            MACAddress = string.Join(":", Convert.FromHexString(Unit.Mac).Select(b => b.ToString("X2")))
        });
        // Up to 20 tries 250 ms apart, about five seconds, before giving up with TimeoutException.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            if (await Ioc.Default.GetRequiredService<IGenericDeviceCommunicationService>().Connect(model) == DeviceStatus.AuthenticatedButNotAccessControlCode) return model;
            await Task.Delay(250);
        }
        throw new TimeoutException("The unit did not take the link");
    }

    private static async Task Until(Func<bool> condition)
    {
        // Polls up to 400 times 25 ms apart, about ten seconds, running the queued UI dispatcher
        // jobs each time so that work posted to the UI thread keeps moving while the test waits.
        for (var i = 0; i < 400 && !condition(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }
        // Checked once more after the loop, so a timeout fails the test instead of passing
        // silently.
        Assert.True(condition());
    }

    private static Window Host()
    {
        // A plain shown window to sit under the windows the tests open; the export test also puts
        // its file picker and launcher on this one.
        var host = new Window();
        host.Show();
        return host;
    }

    private static async Task<EventLogViewModel> LoadedEventLog(DeviceModel model)
    {
        // Loads the records without opening the event log window.
        var viewModel = Ioc.Default.GetRequiredService<EventLogViewModel>();
        viewModel.Device = model;
        await viewModel.LoadAsync();
        return viewModel;
    }

    /// <summary>Closes every open window of the kind (with the dialogs it owns).</summary>
    private static void CloseAll<T>() where T : Window
    {
        // Copied with ToList first, because closing a window removes it from Desktop.Windows while
        // the loop runs.
        foreach (var window in Desktop.Windows.OfType<T>().ToList()) window.Close();
    }

    private static async Task PairThroughTheWindow(WirelessRemotesViewModel remotes)
    {
        // Not awaited, because the command only completes when the pairing window it opens closes.
        // The test waits for the window to appear, drives it, and then waits for this task.
        var pairingOpen = ((IAsyncRelayCommand)remotes.OpenPairingWindowCommand).ExecuteAsync(null);
        await Until(() => Desktop.Windows.OfType<PairingWindow>().Any());
        // The pairing window's DataContext is the view model whose commands start pairing.
        var pairing = (PairingViewModel)Desktop.Windows.OfType<PairingWindow>().Single().DataContext!;
        await ((IAsyncRelayCommand)pairing.BeginPairingCommand).ExecuteAsync(null);
        // The pairing window closes itself once the list has found the new remote.
        await Until(() => pairingOpen.IsCompleted);
    }

    [AvaloniaFact]
    public async Task PairingBondsARemoteThatIsListedWithBatteryAndCheckInAndUnpairingTakesItAway()
    {
        var model = await ConnectAsync();
        var host = Host();
        try
        {
            var remotes = Ioc.Default.GetRequiredService<WirelessRemotesViewModel>();
            // Setting Device must raise PropertyChanged for Title.
            Assert.PropertyChanged(remotes, nameof(WirelessRemotesViewModel.Title), () => remotes.Device = model);
            await Ioc.Default.GetRequiredService<WirelessRemotesWindow>().ShowWithActiveWindow<WirelessRemotesViewModel>(viewModel: remotes, openType: WindowExtensions.OpenType.Window);
            await Until(() => remotes.Loaded);
            // Empty because ConnectAsync cleared every bond slot.
            Assert.Empty(remotes.FullBaseList);

            await PairThroughTheWindow(remotes);

            var remote = Assert.Single(remotes.FullBaseList);
            // The bonded remote must show as paired with this MAC, at 3.2 V with Good battery, and
            // with a check-in time within the last minute.
            Assert.Equal(("5A:00:01:B0:00:01", true), (remote.MacAddress, remote.IsPaired));
            Assert.Equal((3.2, BatteryStatus.Good), (remote.BatteryVoltage, remote.BatteryStatus));
            Assert.InRange(remote.LastUsed!.Value, DateTime.Now.AddMinutes(-1), DateTime.Now);
            // The header counts paired remotes against four slots, the same number the stop test
            // fills.
            Assert.Equal("Paired Remotes (1/4)", remotes.PairedRemotesHeader);

            // Unpairing asks for confirmation. The Yes button is found by searching the visual
            // tree of every open window, and its command is run directly.
            remotes.UnpairRemoteCommand.Execute(remote);
            Button? yes = null;
            await Until(() => (yes = Desktop.Windows.SelectMany(w => w.GetVisualDescendants()).OfType<Button>()
                .FirstOrDefault(b => b.Content as string == "Yes")) != null);
            yes!.Command!.Execute(yes.CommandParameter);
            await Until(() => remotes.FullBaseList.Count == 0);
            // After the list empties, the unit itself must hold no bonds.
            Assert.All(Unit.Bonds, bond => Assert.Null(bond));
        }
        finally
        {
            CloseAll<WirelessRemotesWindow>();
            host.Close();
            await Ioc.Default.GetRequiredService<IGenericDeviceCommunicationService>().Disconnect(model);
        }
    }

    [AvaloniaFact]
    public async Task AfterASecondPairingTheFirstRemoteKeepsItsBatteryAndCheckIn()
    {
        var model = await ConnectAsync();
        var host = Host();
        try
        {
            var remotes = Ioc.Default.GetRequiredService<WirelessRemotesViewModel>();
            remotes.Device = model;
            await Ioc.Default.GetRequiredService<WirelessRemotesWindow>().ShowWithActiveWindow<WirelessRemotesViewModel>(viewModel: remotes, openType: WindowExtensions.OpenType.Window);
            await Until(() => remotes.Loaded);
            await PairThroughTheWindow(remotes);
            // The first remote's check-in time, taken before the second pairing.
            var checkIn = remotes.FullBaseList.Single().LastUsed;

            await PairThroughTheWindow(remotes);

            // The second pairing adds another MAC. The first remote, found by its MAC, must keep
            // its battery reading and the exact check-in time taken earlier.
            var first = remotes.FullBaseList.Single(r => r.MacAddress == "5A:00:01:B0:00:01");
            Assert.Equal((2, 3.2, BatteryStatus.Good, checkIn), (remotes.FullBaseList.Count, first.BatteryVoltage, first.BatteryStatus, first.LastUsed));
        }
        finally
        {
            CloseAll<WirelessRemotesWindow>();
            host.Close();
            await Ioc.Default.GetRequiredService<IGenericDeviceCommunicationService>().Disconnect(model);
        }
    }

    [AvaloniaFact]
    public async Task StopEndsAPairingStillOpenWhileItIsPolled()
    {
        var model = await ConnectAsync();
        try
        {
            // With every slot taken no remote can bond, so pairing stays open.
            for (var i = 0; i < 4; i++) Unit.Bonds[i] = new StandInDevice.Bond([1, 2, 3, 4, 5, (byte)i], 907, DateTime.Now);
            // Pairing is driven through the view model alone, with no window.
            var pairing = Ioc.Default.GetRequiredService<PairingViewModel>();
            pairing.Device = model;

            // Started without awaiting; the test waits until the status begins with Pairing and a
            // space before it stops pairing.
            var begun = ((IAsyncRelayCommand)pairing.BeginPairingCommand).ExecuteAsync(null);
            await Until(() => pairing.PairingStatus.StartsWith("Pairing "));
            // Stop must finish within five seconds.
            await ((IAsyncRelayCommand)pairing.StopPairingCommand).ExecuteAsync(null).WaitAsync(TimeSpan.FromSeconds(5));

            Assert.Equal(("Pairing stopped", false), (pairing.PairingStatus, pairing.IsPairing));
            // Awaiting the begin task shows that it ended once pairing stopped, rather than
            // hanging.
            await begun;
        }
        finally
        {
            await Ioc.Default.GetRequiredService<IGenericDeviceCommunicationService>().Disconnect(model);
        }
    }

    [AvaloniaFact]
    public async Task TheEventLogWindowListsEachRecordDecodedToItsDateDoorAndKind()
    {
        var model = await ConnectAsync();
        var host = Host();
        try
        {
            // Code 3 opens both doors with 1234.
            new byte[] { 0x99, 0x12, 0x34, 0x00 }.CopyTo(Unit.Flash, 2 * StandInDevice.EntryCodeSize);
            // The bytes copied above sit at offset 2 * EntryCodeSize, the third code slot, which
            // the access record later shows as position 3. Each EnterCode or Call then adds one
            // log record at the time given.
            Unit.EnterCode("1234", At);
            Unit.Call(5, true, At.AddMinutes(70));
            Unit.EnterCode("907", At.AddDays(1));

            // The configure callback sets Device. The window is then found through Desktop.Windows
            // so its view model can be read.
            await Ioc.Default.GetRequiredService<EventLogWindow>().ShowWithActiveWindow<EventLogViewModel>(
                vm => vm.Device = model, openType: WindowExtensions.OpenType.Window);
            var window = Desktop.Windows.OfType<EventLogWindow>().Single();
            var eventLog = (EventLogViewModel)window.DataContext!;
            // Waits until all three records are listed.
            await Until(() => eventLog.FullBaseList.Count == 3);

            Assert.Equal("Event Log - Stand-in 1", window.Title);
            var (access, call, error) = (eventLog.FullBaseList[0], eventLog.FullBaseList[1], eventLog.FullBaseList[2]);
            // The list keeps the order in which the records were written.
            Assert.Equal((At, "Keyless", "1 + 2 Activated", "3", false), (access.Timestamp, access.LogType, access.DoorStatus, access.PositionInfo, access.IsError));
            // Call number 5 shows up as SpeedDialInfo.
            Assert.Equal((At.AddMinutes(70), "Call Begin", "5"), (call.Timestamp, call.LogType, call.SpeedDialInfo));
            // The day-later entry of 907 is listed as a keyless error.
            Assert.Equal((At.AddDays(1), "Error - Keyless 907", true), (error.Timestamp, error.LogType, error.IsError));
        }
        finally
        {
            CloseAll<EventLogWindow>();
            host.Close();
            await Ioc.Default.GetRequiredService<IGenericDeviceCommunicationService>().Disconnect(model);
        }
    }

    [AvaloniaFact]
    public async Task ExportWritesTheListedRowsToTheChosenCsvFile()
    {
        var model = await ConnectAsync();
        var host = Host();
        try
        {
            // Number 0xFF is listed as an inbound call, with Inbound as SpeedDialInfo and empty
            // door and position fields.
            Unit.Call(0xFF, true, At);
            // A new temporary folder, so the file does not exist before export.
            var file = Path.Combine(Directory.CreateTempSubdirectory("renneza-event-log").FullName, "log.csv");
            // The host window's file picker saves to that file.
            typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(host, SaveTo.Create<IStorageProvider>(file));
            // The reflection swap above gives the host window a SaveTo storage provider, so any
            // save picker on it returns this file. Use then puts OpenedFile in place, so opening
            // the file records its lines.
            OpenedFile.Use(host);
            var eventLog = await LoadedEventLog(model);

            await ((IAsyncRelayCommand)eventLog.ExportCommand).ExecuteAsync(null);

            // Expected CSV: a header naming the row properties, then one row with At formatted as
            // yyyy-MM-dd HH:mm:ss, empty text for missing fields, and IsError written as False.
            string[] rows = ["Timestamp,LogType,DoorStatus,SpeedDialInfo,PositionInfo,IsError", $"{At:yyyy-MM-dd HH:mm:ss},Inbound Call Begin,,Inbound,,False"];
            Assert.Equal(rows, File.ReadAllLines(file));
            // The file is opened once it is written whole.
            Assert.Equal(rows, OpenedFile.Lines);
        }
        finally
        {
            // Puts the window's own platform implementation back before the window closes.
            OpenedFile.Restore(host);
            host.Close();
            await Ioc.Default.GetRequiredService<IGenericDeviceCommunicationService>().Disconnect(model);
        }
    }

    [AvaloniaFact]
    public async Task MarkAllAsReadMovesTheReadPositionSoOnlyALaterRecordIsUnread()
    {
        var model = await ConnectAsync();
        try
        {
            // Two code entries produce two log records.
            Unit.EnterCode("42", At);
            Unit.EnterCode("43", At);
            var eventLog = await LoadedEventLog(model);
            Assert.Equal(2, eventLog.FullBaseList.Count);

            await ((IAsyncRelayCommand)eventLog.MarkAllAsReadCommand).ExecuteAsync(null);
            // Bytes 0x31 and 0x32 are read as one little-endian number. After two records it must
            // be 16, that is two records times the 8 bytes each takes in the cleared log area.
            Assert.Equal(16, Unit.EE[0x31] | Unit.EE[0x32] << 8);
            // A record written after the mark, then downloaded with UnreadOnly on, must be the
            // only one listed.
            Unit.Call(7, false, At);
            eventLog.UnreadOnly = true;
            await ((IAsyncRelayCommand)eventLog.DownloadCommand).ExecuteAsync(null);

            Assert.Equal("Call End", Assert.Single(eventLog.FullBaseList).LogType);
        }
        finally
        {
            await Ioc.Default.GetRequiredService<IGenericDeviceCommunicationService>().Disconnect(model);
        }
    }

    [AvaloniaFact]
    public async Task TurningDialPadErrorLoggingOffStopsTheUnitLoggingWrongCodes()
    {
        var model = await ConnectAsync();
        try
        {
            var eventLog = await LoadedEventLog(model);
            // On by default once ConnectAsync has cleared EE bytes 0x24 and 0x39.
            Assert.True(eventLog.LogDialPadErrors);

            eventLog.LogDialPadErrors = false;
            eventLog.DisplayLiveLogging = true;
            // Waits until bit 0x40 of EE byte 0x24 and bit 0x08 of EE byte 0x39 are set on the
            // unit after the two property changes.
            await Until(() => (Unit.EE[0x24] & 0x40) != 0 && (Unit.EE[0x39] & 0x08) != 0);
            Unit.EnterCode("999", At);

            // Byte 0x33, cleared by ConnectAsync, must still be 0 after the wrong code.
            Assert.Equal(0, Unit.EE[0x33]);
        }
        finally
        {
            await Ioc.Default.GetRequiredService<IGenericDeviceCommunicationService>().Disconnect(model);
        }
    }

    /// <summary>
    /// Stands in for the desktop opening a file (a headless window opens none): the window's platform part, with
    /// a launcher that keeps the lines the file held when it was opened.
    /// </summary>
    public class OpenedFile : DispatchProxy
    {
        /// <summary>
        /// Reflection handle on the backing field of TopLevel's PlatformImpl, which lets Use and
        /// Restore replace the window's platform implementation and put it back.
        /// </summary>
        private static readonly FieldInfo Impl = typeof(TopLevel).GetField("<PlatformImpl>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance)!;
        private object? _impl;
        /// <summary>
        /// Lines of the file last launched, or null until a launch. It is static, so it is shared
        /// by every window using the proxy.
        /// </summary>
        public static string[]? Lines { get; private set; }

        public static void Use(TopLevel window)
        {
            // A proxy typed as IWindowImpl; the window's current implementation is kept in _impl
            // for forwarding calls and for Restore.
            var impl = Create<IWindowImpl, OpenedFile>();
            ((OpenedFile)(object)impl)._impl = Impl.GetValue(window);
            Impl.SetValue(window, impl);
            Lines = null;
        }

        public static void Restore(TopLevel window)
        {
            // Only undoes a swap that Use made; a window that was never wrapped is left alone.
            if (Impl.GetValue(window) is OpenedFile opened) Impl.SetValue(window, opened._impl);
        }

        /// <summary>
        /// Asking for the ILauncher feature returns another OpenedFile proxy. Its LaunchUriAsync
        /// reads the file at the URI's local path into Lines and reports true, since ReadAllLines
        /// never returns null. Every other call goes on to the wrapped implementation.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "TryGetFeature" when (Type)args![0]! == typeof(ILauncher) => Create<ILauncher, OpenedFile>(),
            "LaunchUriAsync" => Task.FromResult((Lines = File.ReadAllLines(((Uri)args![0]!).LocalPath)) != null),
            _ => method.Invoke(_impl, args)
        };
    }

    /// <summary>Stands in for a window's file picker (and the file and folder it gives): a save goes to the one file given.</summary>
    public class SaveTo : DispatchProxy
    {
        /// <summary>
        /// The path that every proxy made by Create stands for.
        /// </summary>
        private string _file = "";

        public static T Create<T>(string file) where T : class
        {
            // One proxy class serves as IStorageProvider, IStorageFile and IStorageFolder; the
            // interface asked for decides which members get called.
            var item = Create<T, SaveTo>();
            ((SaveTo)(object)item)._file = file;
            return item;
        }

        /// <summary>
        /// The save picker returns a file proxy for the same path, the folder lookup returns a
        /// folder proxy for its directory, OpenWriteAsync creates or truncates the file, and Path
        /// gives its URI. Any other member returns null.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "SaveFilePickerAsync" => Task.FromResult<IStorageFile?>(Create<IStorageFile>(_file)),
            "TryGetFolderFromPathAsync" => Task.FromResult<IStorageFolder?>(Create<IStorageFolder>(Path.GetDirectoryName(_file)!)),
            "OpenWriteAsync" => Task.FromResult<Stream>(File.Create(_file)),
            "get_Path" => new Uri(_file),
            _ => null
        };
    }
}
