/*
 * Tests the settings view models against two simulated units. It covers loading parameters,
 * editing option, integer and flag editors, writing to one or two units in online and offline
 * mode, refusing an out-of-range value, an NTP read action, lock behaviour when a load is
 * abandoned, and that every editor kind has a view. ConnectAsync records each model in _connected
 * before connecting, so DisconnectAsync in each finally reaches failed attempts and models
 * replaced after a reboot. LoadAsync fetches versioned parameters and runs the load window's view
 * model. WriteAsync starts the write, polls until it is completed, unloads the program view model,
 * then awaits the command. Results are checked by reading the units' EE and RAM directly.
 */
using System.Net;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using DeviceStandIn;
using RenneZa.Device.App.Dto;
using RenneZa.Device.App.Helpers;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.App.ViewModels;
using RenneZa.Device.App.ViewModels.Actions;
using RenneZa.Device.App.Views;
using RenneZa.Device.Common;

namespace RenneZa.Tests;

/// <summary>
/// Two stand-in units of their own (127.0.10.x), both with the factory log in.
/// </summary>
public sealed class SettingsStandInUnits : IDisposable
{
    public StandInHost Host { get; } = new(2, IPAddress.Parse("127.0.10.2"), 0, new IPEndPoint(IPAddress.Loopback, 0));

    public SettingsStandInUnits()
    {
        // The second unit gets this security code and is initialised with this user name and
        // password.
        Host.Devices[1].SecurityCode = "845464";
        Host.Devices[1].Initialize("user", "password");
    }

    public void Dispose() => Host.Dispose();
}

/// <summary>
/// The classic settings windows' view models, as ConnectedDeviceListViewModel.ConfigureDevices and
/// MigrateOfflineChanges drive them.
/// </summary>
public class DeviceSettingsTests(SettingsStandInUnits units) : IClassFixture<SettingsStandInUnits>
{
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
        // Recorded before connecting, so the finally also disconnects a model whose connect never
        // succeeded.
        _connected.Add(model);
        // Retries up to 40 times, 250 ms apart. A unit back from a reboot may refuse for a while.
        for (var attempt = 0; ; attempt++)
        {
            var status = await Get<IGenericDeviceCommunicationService>().Connect(model);
            if (status == DeviceStatus.AuthenticatedButNotAccessControlCode) return model;
            Assert.True(attempt < 40, $"{standIn.Address}: {status}");
            await Task.Delay(250);
        }
    }

    /// <summary>The parameters of the devices, loaded by the load window's view model.</summary>
    private static async Task<List<GroupedFirmwareParameters>> LoadAsync(params List<DeviceModel> devices)
    {
        // The groups come from the parameter service and are returned to the caller. The load view
        // model only has to finish Loaded within 30 seconds, or WaitAsync throws TimeoutException.
        var groups = await Get<IDeviceParameterService>().GetVersionedParametersForDevices(devices);
        var load = Get<DeviceLoadParameterListViewModel>();
        load.SetupDevices(devices);
        await load.LoadAsync().WaitAsync(TimeSpan.FromSeconds(30));
        Assert.True(load.Loaded);
        return groups;
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        // At most 600 × 50 ms, 30 seconds. The condition is then asserted, so a timeout fails here
        // instead of in a later step.
        for (var i = 0; i < 600 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    /// <summary>Writes, waits for the devices to be written (and rebooted), then ends the wait for their return.</summary>
    private static async Task WriteAsync(DeviceParameterListViewModel viewModel)
    {
        // Started but not awaited, so the command keeps running while the test polls IsCompleted.
        var write = ((IAsyncRelayCommand)viewModel.WriteCommand).ExecuteAsync(null);
        await WaitUntil(() => viewModel.IsCompleted);
        // The ! assumes the write has created DeviceProgramParameterListViewModel by the time
        // IsCompleted holds. Unloading it lets the pending command finish instead of waiting for
        // the units to return.
        await viewModel.DeviceProgramParameterListViewModel!.UnloadAsync();
        await write.WaitAsync(TimeSpan.FromSeconds(5));
    }

    private async Task DisconnectAsync()
    {
        // Disconnects every recorded model, including ones superseded by a later ConnectAsync.
        foreach (var model in _connected) await Get<IGenericDeviceCommunicationService>().Disconnect(model);
    }

    /// <summary>
    /// Single throws unless exactly one editor of type T carries that fully qualified name.
    /// </summary>
    private static T Editor<T>(DeviceParameterListViewModel viewModel, string fqn) =>
        viewModel.ParameterViewModels.Where(x => x.Parameter.FullyQualifiedName == fqn).OfType<T>().Single();

    [AvaloniaFact]
    public async Task OneDeviceLoadsItsSettingsAndAChangedOptionAndIntegerReadBackAfterItsReboot()
    {
        DeviceParameterListWindow? window = null;
        try
        {
            var model = await ConnectAsync(0);
            var viewModel = Get<DeviceParameterListViewModel>();
            viewModel.AuthenticatedDevices = [model];
            viewModel.GroupedFirmwareParameters = [.. await LoadAsync(model)];
            window = new DeviceParameterListWindow { DataContext = viewModel };
            window.Show();
            await viewModel.LoadAsync();
            Dispatcher.UIThread.RunJobs();

            Assert.NotEmpty(window.GetVisualDescendants().OfType<OptionParameterView>());
            // No parameter falls back to the view locator's "Failed to find view" text.
            Assert.DoesNotContain(window.GetVisualDescendants().OfType<TextBlock>(), x => x.Text == "Failed to find view");
            var mode = Editor<OptionParameterViewModel>(viewModel, "Device.Settings.Inbound.Call.Mode");
            var vlan = Editor<IntParameterViewModel>(viewModel, "VLAN.Id");
            // Before editing, the unit reports Ring for the call mode and 1 for the VLAN id.
            Assert.Equal(("Ring", "1"), (mode.SelectedItem?.DisplayName, vlan.ValueDisplay));
            mode.SelectedItem = mode.Options!.Single(x => x.DisplayName == "Auto Answer");
            vlan.ValueDisplay = "100";
            // Both edited editors are ticked, which marks them for writing.
            Assert.True(mode.IsChecked && vlan.IsChecked);
            await WriteAsync(viewModel);

            // The old model's link ended with the reboot, so a fresh model is connected. Both stay
            // in _connected.
            var again = await ConnectAsync(0);
            // Loading parameters fills device.Parameters, which Location searches.
            await Get<IDeviceParameterService>().GetVersionedParametersForDevices([again]);
            var device = (ISupportedDevice)again.Device;
            var communication = Get<IGenericDeviceCommunicationService>();
            // Takes the first writable location of the named parameter.
            WritableParameter Location(string fqn) => device.Parameters.Single(x => x.FullyQualifiedName == fqn).Parameters[0];
            // The option reads back as the long 1, while the VLAN id reads back as the string
            // "100".
            Assert.Equal(1L, await communication.GetParameterAsObject(device, Location("Device.Settings.Inbound.Call.Mode")));
            Assert.Equal("100", await communication.GetParameterAsObject(device, Location("VLAN.Id")));
        }
        finally { window?.Close(); await DisconnectAsync(); }
    }

    [AvaloniaFact]
    public async Task WithTwoDevicesOneChangedValueIsWrittenToBoth()
    {
        try
        {
            List<DeviceModel> devices = [await ConnectAsync(0), await ConnectAsync(1)];
            await LoadAsync(devices);
            // Online mode with both units in the migration list, so one edit is written to each.
            var viewModel = Get<AdvancedDeviceProgramParameterViewModel>();
            viewModel.DisplayMode = AdvancedProgramDisplayMode.OnlineMode;
            devices.ForEach(x => viewModel.OfflineDeviceListMigrationViewModel.FullBaseList.Add(new DeviceParametersChangedModel { DeviceModel = x }));
            await viewModel.LoadAsync();

            var relay = Editor<OptionParameterViewModel>(viewModel, "Device.Settings.Relay.Mode");
            relay.SelectedItem = relay.Options!.Single(x => x.DisplayName == "Door Strike");
            await WriteAsync(viewModel);

            // Both units' EE byte at 0x2A holds 1 after Door Strike is written.
            Assert.All(units.Host.Devices, x => Assert.Equal(1, x.EE[0x2A]));
        }
        finally { await DisconnectAsync(); }
    }

    [AvaloniaFact]
    public async Task ALoadWindowClosedWhileAnotherJobHoldsTheDeviceLeavesThatJobItsLock()
    {
        try
        {
            var model = await ConnectAsync(0);
            var device = (ISupportedDevice)model.Device;
            // Another job has the device.
            await device.DeviceSemaphore.WaitAsync();
            try
            {
                var load = Get<DeviceLoadParameterListViewModel>();
                load.SetupDevices([model]);
                // The load starts but is not awaited. UnloadAsync runs while it still waits for
                // the semaphore.
                var loading = load.LoadAsync();
                await load.UnloadAsync();

                // The abandoned load ends with OperationCanceledException.
                await Assert.ThrowsAsync<OperationCanceledException>(() => loading);
                // The count is still 0, so the cancelled load did not release a lock it never
                // took.
                Assert.Equal(0, device.DeviceSemaphore.CurrentCount);
            }
            finally
            {
                // Releases only if the test still holds it, so the semaphore is never released
                // twice.
                if (device.DeviceSemaphore.CurrentCount == 0) device.DeviceSemaphore.Release();
            }
        }
        finally { await DisconnectAsync(); }
    }

    [AvaloniaFact]
    public async Task AnIntegerOutOfRangeShowsItsErrorAndNothingIsWritten()
    {
        Window? window = null;
        try
        {
            var model = await ConnectAsync(0);
            var viewModel = Get<DeviceParameterListViewModel>();
            viewModel.AuthenticatedDevices = [model];
            viewModel.GroupedFirmwareParameters = [.. await LoadAsync(model)];
            await viewModel.LoadAsync();
            var volume = Editor<IntParameterViewModel>(viewModel, "Device.Settings.Speaker.Volume");
            // The window shows the editor's view model alone, so the view locator builds its
            // TextBox.
            window = new Window { Content = volume };
            window.Show();
            var box = window.GetVisualDescendants().OfType<TextBox>().Single();

            // 11 is one above the parameter's maximum of 10.
            box.Text = "11";
            Dispatcher.UIThread.RunJobs();
            // The write command runs with the invalid value still entered.
            await ((IAsyncRelayCommand)viewModel.WriteCommand).ExecuteAsync(null);

            Assert.True(DataValidationErrors.GetHasErrors(box));
            Assert.Equal(["Speaker Volume must be between 0 and 10."], volume.GetErrors(nameof(volume.ValueDisplay)).Cast<string>());
            // No program view model was created and the unit's EE byte at 0x2C is still 0, so
            // nothing was written.
            Assert.Null(viewModel.DeviceProgramParameterListViewModel);
            Assert.Equal(0, units.Host.Devices[0].EE[0x2C]);
        }
        finally { window?.Close(); await DisconnectAsync(); }
    }

    [AvaloniaFact]
    public async Task TheNtpBaseTimeActionReadsTheDevicesTime()
    {
        try
        {
            var model = await ConnectAsync(1);
            var viewModel = Get<DeviceParameterListViewModel>();
            viewModel.AuthenticatedDevices = [model];
            viewModel.GroupedFirmwareParameters = [.. await LoadAsync(model)];
            await viewModel.LoadAsync();
            var action = viewModel.ParameterViewModels.OfType<ReadNtpBaseTimeActionViewModel>().Single();

            await ((IAsyncRelayCommand)action.ExecuteCommand).ExecuteAsync(null);

            var ram = units.Host.Devices[1].RAM;
            // Minutes of the day are stored little-endian in RAM bytes 992 and 993. For example
            // 0x2C and 0x02 give 44 + 512 = 556, shown as 09:16.
            var minutes = ram[992] | ram[993] << 8;
            Assert.False(action.ResultIsError, action.ResultToolTip);
            // The text must contain RAM byte 991 followed by a space, and end with "20" plus byte
            // 989, then the time as hh:mm.
            Assert.Contains($"{ram[991]} ", action.ResultText);
            Assert.EndsWith($"20{ram[989]} {minutes / 60:D2}:{minutes % 60:D2}", action.ResultText);
            Assert.Equal("UTC+0", action.ResultToolTip);
        }
        finally { await DisconnectAsync(); }
    }

    [AvaloniaFact]
    public async Task OfflineModeWritesEachDeviceTheChangesKeptForIt()
    {
        try
        {
            var model = await ConnectAsync(1);
            await LoadAsync(model);
            var viewModel = Get<AdvancedDeviceProgramParameterViewModel>();
            // Offline mode writes each device only the changes stored in its
            // DeviceParametersChangedModel, here volume 7.
            viewModel.DisplayMode = AdvancedProgramDisplayMode.OfflineMode;
            viewModel.OfflineDeviceListMigrationViewModel.FullBaseList.Add(new DeviceParametersChangedModel
            {
                DeviceModel = model,
                Changes = [new DeviceParameterValueChangedDto { FullyQualifiedName = "Device.Settings.Speaker.Volume", Value = "7" }]
            });
            await viewModel.LoadAsync();

            await WriteAsync(viewModel);

            // The unit's EE byte at 0x2C now holds 7.
            Assert.Equal(7, units.Host.Devices[1].EE[0x2C]);
        }
        finally { await DisconnectAsync(); }
    }

    [AvaloniaFact]
    public void TickingAllFlagsOfAFlagParameterSetsEachFlagBit()
    {
        // Builds a flag editor from JSON through the same converter path as real parameters, with
        // masks "0" and "8".
        var days = (BinaryParameterViewModel)ParameterHelper.ConvertToViewModel(System.Text.Json.JsonSerializer.Deserialize<JsonParameter>(
                """{"Name":"Days","DataType":"Binary","BinOption":{"Options":[{"DisplayName":"Sunday","FlagBitMask":"0"},{"DisplayName":"Monday","FlagBitMask":"8"}]}}""",
                new System.Text.Json.JsonSerializerOptions { Converters = { new OptionalConverter() } })!
            .ConvertToGenericParameter(null));

        days.Options[0].IsEnabled = true;

        // 257 is 0x101: bits 0 and 8 are set, the positions given by the two FlagBitMask values.
        Assert.Equal<object>(257u, days.Value);
    }

    [AvaloniaFact]
    public void EveryKindOfParameterEditorHasAView()
    {
        // Parses a JSON parameter with OptionalConverter and converts it to the generic parameter
        // model.
        IAppParameter Json(string json) => System.Text.Json.JsonSerializer
            .Deserialize<JsonParameter>(json, new System.Text.Json.JsonSerializerOptions { Converters = { new OptionalConverter() } })!
            .ConvertToGenericParameter(null);
        // The ViewLocator registered among the application's data templates.
        var locator = Application.Current!.DataTemplates.OfType<RenneZa.Core.App.DataTemplates.ViewLocator>().Single();

        // Covers option, priority, integer, flag, plain, and both action parameters. A TextBlock
        // result counts as no view found.
        Assert.All(new[]
        {
            """{"Name":"Mode","EnumOption":{"Options":[]}}""", """{"Name":"Incoming.Call.Priority.Standard","EnumOption":{"Options":[]}}""",
            """{"Name":"Volume","IntOption":{"Min":"0","Max":"9"}}""", """{"Name":"Days","BinOption":{"Options":[]}}""",
            """{"Name":"Address"}""", """{"Name":"ReadNtpBaseTime","IsAction":true}""", """{"Name":"SyncTimezoneFromPC","IsAction":true}"""
        }, json => Assert.IsNotType<TextBlock>(locator.Build(ParameterHelper.ConvertToViewModel(Json(json)))));
    }
}
