/*
 * Checks the diagnostics, factory reset and audio management view models against three simulated
 * units. Connected creates the MK64Device through GetSupportedDevice and gives it the unit's
 * current AU and AP settings and security code. Because of that, a reconnect after a factory reset
 * uses whatever the unit holds now. It then retries the connect and loads the parameters the view
 * models look up. Each test adds row models to a view model's FullBaseList, runs one command, then
 * checks the rows and the unit's memory. Every recorded model is disconnected in the finally.
 */
using System.Net;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.DependencyInjection;
using DeviceStandIn;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.App.ViewModels;
using RenneZa.Device.Common;
using RenneZa.Device.MK64;

namespace RenneZa.Tests;

/// <summary>
/// Three stand-in units of their own (127.0.15.x): a K17IP with a microphone and a card reader, an
/// E16IP without a microphone, and an E16PG that plays audio.
/// </summary>
public sealed class DiagnosticUnits : IDisposable
{
    /// <summary>
    /// Three units addressed from 127.0.15.2.
    /// </summary>
    public StandInHost Host { get; } = new(3, IPAddress.Parse("127.0.15.2"), 0, new IPEndPoint(IPAddress.Loopback, 0));
    public void Dispose() => Host.Dispose();
}

public class DiagnosticsResetAudioTests(DiagnosticUnits units) : IClassFixture<DiagnosticUnits>
{
    private static T Get<T>() where T : class => Ioc.Default.GetRequiredService<T>();

    /// <summary>The models the test has connected, disconnected at its end whether it passes or not.</summary>
    private readonly List<DeviceModel> _connected = [];

    /// <summary>The unit connected with the credentials and security code it has now.</summary>
    private async Task<DeviceModel> Connected(int index)
    {
        var standIn = units.Host.Devices[index];
        // The cast throws InvalidCastException if the service returns anything other than an
        // MK64Device.
        var device = (MK64Device)Get<IGenericDeviceCommunicationService>().GetSupportedDevice(new DiscoveredDevice
        {
            DisplayName = standIn.Name, Family = standIn.Family, IPAddress = standIn.Address.ToString(), Port = standIn.Port,
            MACAddress = string.Join(":", standIn.Mac.ToUpperInvariant().ChunkSplitString(2))
        });
        (device.Username, device.Password, device.SecurityCode) = (standIn.Settings["AU"], standIn.Settings["AP"], standIn.SecurityCode);
        var model = new DeviceModel(device);
        // Recorded before connecting, so a failed connect is still disconnected at the end.
        _connected.Add(model);
        for (var attempt = 0; ; attempt++)
        {
            var status = await Get<IGenericDeviceCommunicationService>().Connect(model);
            if (status == DeviceStatus.AuthenticatedButNotAccessControlCode) break;
            Assert.True(attempt < 40, status.ToString());
            await Task.Delay(250);
        }
        // Loads the unit's versioned parameters, which the diagnostic and reset commands read from
        // the device.
        await Get<IDeviceParameterService>().GetVersionedParametersForDevices([model]);
        return model;
    }

    private static async Task Disconnect(params DeviceModel[] models)
    {
        foreach (var model in models) await Get<IGenericDeviceCommunicationService>().Disconnect(model);
    }

    [AvaloniaFact]
    public async Task MicAndSpeakerTestPassesOnAUnitWithAMicrophoneAndSkipsOneWithout()
    {
        try
        {
            DeviceModel withMic = await Connected(0), withoutMic = await Connected(1);
            var viewModel = Get<DiagnosticDeviceListViewModel>();
            viewModel.FullBaseList.AddRange([new DiagnosticDeviceModel(withMic), new DiagnosticDeviceModel(withoutMic)]);

            await viewModel.TestMicsAndSpeakersCommand.ExecuteAsync(null);

            // Results follow row order: the first unit passes, the second has no microphone.
            Assert.Equal(["Passed", "No Microphone"], viewModel.FullBaseList.Select(x => x.MicSpeakerResult));
        }
        finally
        {
            await Disconnect([.. _connected]);
        }
    }

    [AvaloniaFact]
    public async Task RelayTestReportsTheRelayOfItsModeActivated()
    {
        // Set before connecting, so the relay mode read during LoadAsync finds 1, reported as Door
        // Strike.
        units.Host.Devices[0].EE[0x2A] = 1;
        try
        {
            var model = await Connected(0);
            var viewModel = Get<DiagnosticDeviceListViewModel>();
            viewModel.FullBaseList.Add(new DiagnosticDeviceModel(model));
            // LoadAsync fills the rows' relay models before the relay test runs.
            await viewModel.LoadAsync();

            await viewModel.TestRelay1Command.ExecuteAsync(null);

            var row = viewModel.FullBaseList[0];
            Assert.Equal(("Door Strike", "Activated"), (row.RelayModel1!.RelayMode, row.RelayModel1.LastReadRelayStatus));
            Assert.NotNull(row.RelayModel2);
        }
        finally
        {
            await Disconnect([.. _connected]);
        }
    }

    [AvaloniaFact]
    public async Task LastCardReadShowsTheCardTheUnitHolds()
    {
        // Facility code 12 and card number 34567. The assert reads them back in the order number,
        // facility.
        units.Host.Devices[0].PresentCard(12, 34567);
        try
        {
            var model = await Connected(0);
            var viewModel = Get<DiagnosticDeviceListViewModel>();
            viewModel.FullBaseList.Add(new DiagnosticDeviceModel(model));

            await viewModel.ReadLastCardInformationCommand.ExecuteAsync(null);

            Assert.Equal(("34567", "12"), (viewModel.FullBaseList[0].CardReaderCardNumber, viewModel.FullBaseList[0].CardReaderFacilityCode));
        }
        finally
        {
            await Disconnect([.. _connected]);
        }
    }

    [AvaloniaFact]
    public async Task FactoryResetReturnsAChangedSettingAndTheSecurityCodeToTheirDefaults()
    {
        var standIn = units.Host.Devices[1];
        // Changed from its default before the reset, so the reset has something to put back.
        standIn.EE[0x2A] = 2;
        try
        {
            var model = await Connected(1);
            var viewModel = Get<FactoryResetViewModel>();
            viewModel.FullBaseList.Add(new FactoryResetDeviceModel { DeviceModel = model });

            await viewModel.FactoryResetCommand.ExecuteAsync(null);
            // Runs posted UI work so the row's Step shows its final value.
            Dispatcher.UIThread.RunJobs();

            Assert.Equal("Factory reset complete", viewModel.FullBaseList[0].Step);
            // The unit's security code is back to the value the fixture gave the second unit.
            Assert.Equal("845464", standIn.SecurityCode);
            // A fresh connect with the credentials the unit holds after the reset.
            var again = await Connected(1);
            var relayMode = ((ISupportedDevice)again.Device).Parameters.First(x => x.FullyQualifiedName == "Device.Settings.Relay.Mode");
            // forceRefresh reads the relay mode from the unit instead of any cached value. It must
            // be 0 again.
            Assert.Equal(0, await Get<IGenericDeviceCommunicationService>().GetBinaryParameter((ISupportedDevice)again.Device, relayMode.Parameters[0], forceRefresh: true));
        }
        finally
        {
            await Disconnect([.. _connected]);
        }
    }

    [AvaloniaFact]
    public async Task AnUploadedAudioFilePlaysAndAfterClearingThereIsNoFileToPlay()
    {
        try
        {
            var model = await Connected(2);
            var viewModel = Get<DeviceAudioManagementViewModel>();
            viewModel.FullBaseList.Add(new AudioDeviceModel(model));
            var row = viewModel.FullBaseList[0];

            // Clearing first means playback reports NoFileUploaded and an empty file name.
            await viewModel.ClearAudioCommand.ExecuteAsync(null);
            await viewModel.PlayAudioCommand.ExecuteAsync(null);
            Assert.Equal(("NoFileUploaded", ""), (row.Result, row.AudioFileName));

            // 150 bytes with values 0 to 149, so each byte's value equals its offset.
            var upload = await Get<IDeviceAudioService>().GetAudioUploadSession([row], "chime.wav", Enumerable.Range(0, 150).Select(i => (byte)i).ToArray());
            await Get<RenneZa.Core.App.Services.IProgressBarService>().WhenAllAsync(upload, CancellationToken.None);
            // Reset to null so the file name must be read back from the unit by LoadAsync.
            row.AudioFileName = null;
            await viewModel.LoadAsync();
            await viewModel.PlayAudioCommand.ExecuteAsync(null);

            Assert.Equal(("Completed", "chime.wav"), (row.Result, row.AudioFileName));
            // The last uploaded byte, value 149, is at flash index 149.
            Assert.Equal(149, units.Host.Devices[2].Flash[149]);
        }
        finally
        {
            // Spreads _connected into an array and disconnects each model.
            await Disconnect([.. _connected]);
        }
    }
}
