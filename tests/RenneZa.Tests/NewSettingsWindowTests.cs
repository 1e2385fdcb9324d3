using System.Collections.ObjectModel;
using System.Net;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using DeviceStandIn;
using RenneZa.Device.App.Helpers;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.App.ViewModels;
using RenneZa.Device.App.Views;
using RenneZa.Device.Common;

namespace RenneZa.Tests;

/// <summary>
/// Two stand-in units of their own (127.0.11.x), both with the factory log in.
/// </summary>
public sealed class NewSettingsStandInUnits : IDisposable
{
    /// <summary>
    /// Built before the constructor body runs, so the constructor below can already reach both
    /// units.
    /// </summary>
    public StandInHost Host { get; } = new(2, IPAddress.Parse("127.0.11.2"), 0, new IPEndPoint(IPAddress.Loopback, 0));

    public NewSettingsStandInUnits()
    {
        // Only the second unit gets a security code and is initialized with credentials; the first
        // is left as StandInHost builds it.
        Host.Devices[1].SecurityCode = "845464";
        Host.Devices[1].Initialize("user", "password");
    }

    /// <summary>
    /// Runs once, after the last test of the class, because xUnit creates an IClassFixture once per
    /// test class.
    /// </summary>
    public void Dispose() => Host.Dispose();
}

/// <summary>
/// The settings window as ConnectedDeviceListViewModel.ConfigureDevices opens it (classic settings
/// off): the devices' settings loaded, then NewSettingsViewModel.SetupAsync.
/// </summary>
public class NewSettingsWindowTests(NewSettingsStandInUnits units) : IClassFixture<NewSettingsStandInUnits>
{
    /// <summary>
    /// Resolves from the app's Ioc.Default container, so the tests drive the same registrations the
    /// app uses; GetRequiredService throws if a type is not registered.
    /// </summary>
    private static T Get<T>() where T : class => Ioc.Default.GetRequiredService<T>();

    /// <summary>The links this test opened (or tried to), let go in its finally.</summary>
    private readonly List<DeviceModel> _connected = [];

    private async Task<DeviceModel> ConnectAsync(int index)
    {
        var standIn = units.Host.Devices[index];
        var model = new DeviceModel(new DiscoveredDevice
        {
            DisplayName = standIn.Name, Family = standIn.Family, IPAddress = standIn.Address.ToString(), Port = standIn.Port,
            MACAddress = string.Join(":", standIn.Mac.ToUpperInvariant().ChunkSplitString(2))
        });
        // Recorded before the first connect, so the finally disconnects the model even when the
        // retry assertion below fails.
        _connected.Add(model);
        for (var attempt = 0; ; attempt++)
        {
            var status = await Get<IGenericDeviceCommunicationService>().Connect(model);
            if (status == DeviceStatus.AuthenticatedButNotAccessControlCode) return model;
            // Attempts 0 to 39 pass, so a unit that is still not authenticated on the 41st connect
            // (about 10 s of 250 ms pauses) fails with its address and last status.
            Assert.True(attempt < 40, $"{standIn.Address}: {status}");
            await Task.Delay(250);
        }
    }

    /// <summary>The devices' settings loaded (the load window's view model), then the window's view model set up with them.</summary>
    private static async Task<NewSettingsViewModel> OpenAsync(params List<DeviceModel> devices)
    {
        // The parameter groups are read first; SetupAsync receives them in a new
        // ObservableCollection along with the devices.
        var groups = await Get<IDeviceParameterService>().GetVersionedParametersForDevices(devices);
        var load = Get<DeviceLoadParameterListViewModel>();
        load.SetupDevices(devices);
        // WaitAsync throws a TimeoutException after 30 s instead of leaving the test hanging on a
        // load that never ends.
        await load.LoadAsync().WaitAsync(TimeSpan.FromSeconds(30));
        Assert.True(load.Loaded);
        var viewModel = Get<NewSettingsViewModel>();
        await viewModel.SetupAsync(new ObservableCollection<DeviceModel>(devices), new ObservableCollection<GroupedFirmwareParameters>(groups));
        return viewModel;
    }

    private static async Task DisconnectAsync(params List<DeviceModel> devices)
    {
        foreach (var device in devices)
            await Get<IGenericDeviceCommunicationService>().Disconnect(device);
    }

    /// <summary>
    /// Setting SearchText filters Subcategories, and Assert.Single then requires exactly one
    /// visible parameter with that exact name. The filter stays set afterwards, which later checks
    /// such as the VLAN-only subcategory list depend on.
    /// </summary>
    private static ExpandableParameterModel Setting(NewSettingsViewModel viewModel, string name)
    {
        viewModel.SearchText = name;
        return Assert.Single(viewModel.Subcategories.SelectMany(x => x.Parameters), x => x.Name == name);
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        // Polls every 50 ms for at most 600 rounds (about 30 s); the final assertion turns a
        // timeout into a failed test rather than an exception.
        for (var i = 0; i < 600 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    /// <summary>Reviews and confirms, waits for the devices to be written (and rebooted), then ends the wait for their return.</summary>
    private static async Task ConfirmAsync(NewSettingsViewModel viewModel)
    {
        // Confirm is started and not awaited, because it only returns once the wait for the
        // rebooted devices ends. That wait is ended here by UnloadAsync after IsCompleted, so
        // awaiting confirm first would never return.
        viewModel.ReviewCommand.Execute(null);
        var confirm = ((IAsyncRelayCommand)viewModel.ConfirmCommand).ExecuteAsync(null);
        await WaitUntil(() => viewModel.IsCompleted);
        await viewModel.DeviceProgramParameterListViewModel!.UnloadAsync();
        // Once unloaded, confirm gets 5 s to finish; anything longer throws a TimeoutException.
        await confirm.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [AvaloniaFact]
    public async Task ASettingFoundByNameAndChangedForOneDeviceIsReviewedAndWrittenToThatDeviceOnly()
    {
        NewSettingsWindow? window = null;
        try
        {
            // Both units are connected and shown together, so one setting is edited while the
            // other device is left alone.
            List<DeviceModel> devices = [await ConnectAsync(0), await ConnectAsync(1)];
            var viewModel = await OpenAsync(devices);
            window = new NewSettingsWindow { DataContext = viewModel };
            window.Show();

            var vlan = Setting(viewModel, "VLAN Id");
            Assert.Equal(["VLAN"], viewModel.Subcategories.Select(x => x.Name));
            vlan.IsExpanded = true;
            // RunJobs runs the dispatcher queue so the expanded row's editors exist in the visual
            // tree before they are counted.
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(3, window.GetVisualDescendants().OfType<IntParameterView>().Count());
            ((IntParameterViewModel)vlan.PerDeviceValues[1].ParameterViewModel).ValueDisplay = "100";
            // Only the second device's value changed, so the devices now differ (IsMixed) and the
            // setting joins the change set, giving a ChangeCount of 1.
            Assert.True(vlan.IsMixed && vlan.IsIncluded);
            Assert.Equal(1, viewModel.ChangeCount);

            viewModel.ReviewCommand.Execute(null);
            // Exactly one changed setting holding exactly one per-device change: the edit must not
            // spread to the first device.
            var change = Assert.Single(Assert.Single(viewModel.ChangedValues).ValueChangedModels);
            Assert.Equal(("VLAN Id", "Stand-in 2", "100"), (viewModel.ChangedValues[0].SettingName, change.ParameterName, change.ParameterValue));
            await ConfirmAsync(viewModel);

            // Confirm writes and reboots the unit, so a fresh link is opened and its parameters
            // are read again to fill device.Parameters before the value is read back.
            var again = await ConnectAsync(1);
            await Get<IDeviceParameterService>().GetVersionedParametersForDevices([again]);
            var device = (ISupportedDevice)again.Device;
            var communication = Get<IGenericDeviceCommunicationService>();
            // Reads VLAN.Id straight from the unit through the communication service, not from the
            // view model.
            Assert.Equal("100", await communication.GetParameterAsObject(device, device.Parameters.Single(x => x.FullyQualifiedName == "VLAN.Id").Parameters[0]));
            // The first unit's stored "VI" setting must still be "1", showing nothing was written
            // to it.
            Assert.Equal("1", units.Host.Devices[0].Settings["VI"]);
        }
        finally { window?.Close(); await DisconnectAsync(_connected); }
    }

    [AvaloniaFact]
    public async Task TheSettingsOfOneDeviceExportedToCsvAndImportedIntoTheOtherAreWrittenToIt()
    {
        // Set on the first unit before connecting, so the settings it exports differ from the
        // second unit's and the import has something to change.
        units.Host.Devices[0].EE[0x29] = 2;
        var file = Path.Combine(Directory.CreateTempSubdirectory("renneza-settings").FullName, "settings.csv");
        Window? host = null;
        try
        {
            List<DeviceModel> devices = [await ConnectAsync(0), await ConnectAsync(1)];
            var exporting = await OpenAsync(devices[0]);
            // Created before the export, because Host replaces the storage provider that the
            // export and import pickers use.
            host = Host(file);
            await ((IAsyncRelayCommand)exporting.ExportAllCommand).ExecuteAsync(null);
            // The export must hold the inbound call mode row as the first unit reports it.
            Assert.Contains("Device.Settings.Inbound.Call.Mode,Access Code", File.ReadAllLines(file));

            // The second device is opened in a view model of its own, so the import can only take
            // its values from the file.
            var importing = await OpenAsync(devices[1]);
            await ((IAsyncRelayCommand)importing.ImportCommand).ExecuteAsync(null);
            Assert.True(Setting(importing, "Inbound Call Mode").IsIncluded);
            await ConfirmAsync(importing);

            // The second unit now holds the same EE byte value the first was given before the
            // export.
            Assert.Equal(2, units.Host.Devices[1].EE[0x29]);
        }
        finally { host?.Close(); await DisconnectAsync(_connected); }
    }

    [AvaloniaFact]
    public async Task DiscardPutsTheReadValuesBackAndNothingIsWritten()
    {
        try
        {
            List<DeviceModel> devices = [await ConnectAsync(0), await ConnectAsync(1)];
            var viewModel = await OpenAsync(devices);
            var relay = Setting(viewModel, "Relay 1 Mode");
            var editor = (OptionParameterViewModel)relay.Editor;
            // Choosing an option on the setting's shared editor changes it for both devices, which
            // is why two changes are counted.
            editor.SelectedItem = editor.Options!.Single(x => x.DisplayName == "Alarm");
            Assert.Equal(2, viewModel.ChangeCount);

            // Discard is followed by Review and Confirm to show that a confirm with nothing left
            // to change writes nothing.
            viewModel.DiscardCommand.Execute(null);
            viewModel.ReviewCommand.Execute(null);
            await ((IAsyncRelayCommand)viewModel.ConfirmCommand).ExecuteAsync(null);

            Assert.Equal((0, false), (viewModel.ChangeCount, relay.IsIncluded));
            Assert.All(relay.PerDeviceValues, x => Assert.Equal("Disabled", x.ParameterViewModel.ExportValue()));
            Assert.Empty(viewModel.ChangedValues);
            // No program view model is created when there are no changes, so no device is
            // contacted.
            Assert.Null(viewModel.DeviceProgramParameterListViewModel);
            // The checked EE byte stays 0 on every unit.
            Assert.All(units.Host.Devices, x => Assert.Equal(0, x.EE[0x2A]));
        }
        finally { await DisconnectAsync(_connected); }
    }

    [AvaloniaFact]
    public async Task AValueOutOfRangeShowsItsErrorInTheReviewAndNothingIsWritten()
    {
        try
        {
            var device = await ConnectAsync(0);
            // A single device is enough, because the value is refused before anything is sent.
            var viewModel = await OpenAsync(device);
            ((IntParameterViewModel)Setting(viewModel, "Speaker Volume").Editor).ValueDisplay = "11";

            viewModel.ReviewCommand.Execute(null);
            // Confirm still runs, but the out-of-range value leaves only an error on its change
            // and starts no write.
            await ((IAsyncRelayCommand)viewModel.ConfirmCommand).ExecuteAsync(null);

            var change = Assert.Single(Assert.Single(viewModel.ChangedValues).ValueChangedModels);
            Assert.Equal("Speaker Volume must be between 0 and 10.", change.Error?.Message);
            Assert.Null(viewModel.DeviceProgramParameterListViewModel);
            // The unit's EE byte keeps its starting value of 0.
            Assert.Equal(0, units.Host.Devices[0].EE[0x2C]);
        }
        finally { await DisconnectAsync(_connected); }
    }

    /// <summary>A window whose file pickers open and save the one file given.</summary>
    private static Window Host(string file)
    {
        // The window is shown first, then TopLevel's private _storageProvider field is replaced
        // through reflection, so StorageProvider hands out the FileTo proxy. If that field is
        // renamed, GetField returns null and SetValue throws.
        var host = new Window();
        host.Show();
        typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(host, FileTo.Create<IStorageProvider>(file));
        return host;
    }

    /// <summary>Stands in for a window's file pickers (and the file and folder they give).</summary>
    public class FileTo : DispatchProxy
    {
        /// <summary>
        /// The path every picker result and stream refers to; it is set once by Create, right after
        /// the proxy is made.
        /// </summary>
        private string _file = "";

        public static T Create<T>(string file) where T : class
        {
            // DispatchProxy.Create builds an object that implements T and routes every call to
            // Invoke. It is cast through object to FileTo so the path can be stored on it.
            var item = Create<T, FileTo>();
            ((FileTo)(object)item)._file = file;
            return item;
        }

        /// <summary>
        /// Dispatches on the member name alone. The pickers return new proxies over the same path
        /// (the folder lookup gets its directory), OpenWriteAsync creates or truncates the file,
        /// OpenReadAsync opens it for reading, and the Path getter gives a file Uri. Every other
        /// member returns null.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "SaveFilePickerAsync" => Task.FromResult<IStorageFile?>(Create<IStorageFile>(_file)),
            "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>([Create<IStorageFile>(_file)]),
            "TryGetFolderFromPathAsync" => Task.FromResult<IStorageFolder?>(Create<IStorageFolder>(Path.GetDirectoryName(_file)!)),
            "OpenWriteAsync" => Task.FromResult<Stream>(File.Create(_file)),
            "OpenReadAsync" => Task.FromResult<Stream>(File.OpenRead(_file)),
            "get_Path" => new Uri(_file),
            _ => null
        };
    }
}
