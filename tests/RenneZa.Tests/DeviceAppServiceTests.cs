using System.Net;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.DependencyInjection;
using DeviceStandIn;
using RenneZa.Core.App.Models;
using RenneZa.Core.App.Services;
using RenneZa.Device.App.Dto;
using RenneZa.Device.App.Helpers;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.App.ViewModels;
using RenneZa.Device.App.ViewModels.Actions;
using RenneZa.Device.Common;
using RenneZa.Device.MK64;

namespace RenneZa.Tests;

/// <summary>
/// Two stand-in units of their own (127.0.5.x), reached through the program's services.
/// </summary>
public sealed class OwnStandInUnits : IDisposable
{
    public StandInHost Host { get; } = new(2, IPAddress.Parse("127.0.5.2"), 0, new IPEndPoint(IPAddress.Loopback, 0));
    public void Dispose() => Host.Dispose();
}

public class DeviceAppServiceTests(OwnStandInUnits units) : IClassFixture<OwnStandInUnits>
{
    private static T Get<T>() where T : class => Ioc.Default.GetRequiredService<T>();

    /// <summary>
    /// A manual entry carries only an id, address and port, so its identity has to be learned at
    /// connect; the discovered form already brings name, family and MAC.
    /// </summary>
    private DeviceModel Unit(int index, bool manual = false)
    {
        var standIn = units.Host.Devices[index];
        IDevice device = manual
            ? new ManualDeviceEntryModel { Id = Guid.NewGuid(), IPAddress = standIn.Address.ToString(), Port = standIn.Port }
            : new DiscoveredDevice
            {
                DisplayName = standIn.Name, Family = standIn.Family, IPAddress = standIn.Address.ToString(),
                Port = standIn.Port, MACAddress = string.Join(":", standIn.Mac.ToUpperInvariant().ChunkSplitString(2))
            };
        return new DeviceModel(device);
    }

    /// <summary>The models the test has connected, disconnected at its end whether it passes or not.</summary>
    private readonly List<DeviceModel> _connected = [];

    /// <summary>Connects once the unit has let the last client go.</summary>
    private async Task<DeviceStatus> ConnectAsync(DeviceModel model)
    {
        // The model is recorded before the first attempt, so even a failed connect is disconnected
        // at the end.
        _connected.Add(model);
        for (var attempt = 0; ; attempt++)
        {
            var status = await Get<IGenericDeviceCommunicationService>().Connect(model);
            // Only UserAlreadyConnected and FailedToConnect are retried; at attempt 20 the status
            // is returned as is, so there are at most 21 tries 250 ms apart, about 5 s.
            if (status is not (DeviceStatus.UserAlreadyConnected or DeviceStatus.FailedToConnect) || attempt == 20) return status;
            await Task.Delay(250);
        }
    }

    private async Task DisconnectAll()
    {
        foreach (var model in _connected) await Get<IGenericDeviceCommunicationService>().Disconnect(model);
    }

    /// <summary>
    /// WaitAsync makes a session that never finishes fail the test with a timeout after 30 s
    /// instead of hanging it.
    /// </summary>
    private static async Task RunAsync(BaseProgressBarModel session) =>
        await Get<IProgressBarService>().WhenAllAsync(session, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(30));

    [AvaloniaFact]
    public async Task AManualEntryConnectsOverTheMk64LinkAndLearnsItsIdentity()
    {
        var model = Unit(0, manual: true);
        try
        {
            Assert.Equal(DeviceStatus.AuthenticatedButNotAccessControlCode, await ConnectAsync(model));

            // Connecting a manual entry must turn its device into an MK64Device and fill in the
            // firmware name and MAC from the unit.
            Assert.IsType<MK64Device>(model.Device);
            Assert.Equal(("K17IP", "18:E8:0F:5A:00:01"), (model.FirmwareName, model.MacAddress));
        }
        finally
        {
            await DisconnectAll();
        }
    }

    [AvaloniaFact]
    public async Task LoadAndWriteSessionsTakeTheDeviceLockOnceAndAWrittenValueReadsBack()
    {
        var communication = Get<IGenericDeviceCommunicationService>();
        var model = Unit(0);
        try
        {
            Assert.Equal(DeviceStatus.AuthenticatedButNotAccessControlCode, await ConnectAsync(model));
            var device = (ISupportedDevice)model.Device;
            // The versioned parameters have to be fetched first, so that device.Parameters holds
            // the code parameter looked up next.
            await Get<IDeviceParameterService>().GetVersionedParametersForDevices([model]);
            var accessCode = device.Parameters.Single(x => x.FullyQualifiedName == "Device.Codes.Access.Code").Parameters[0];

            var load = Get<IDeviceParameterListService>().CreateDeviceParameterLoadSession(device, CancellationToken.None);
            await RunAsync(load);
            // With immediateWrite false the value is only staged; the write session that follows
            // is what sends it to the unit.
            await communication.SetAsciiParameter(device, accessCode, "4321", immediateWrite: false);
            var write = await Get<IDeviceParameterListService>().CreateDeviceMemoryWriteSession(model);
            await RunAsync(write);

            // The message joins both sessions' errors, so a failure shows which of them went
            // wrong.
            Assert.True(load.IsComplete && write.IsComplete, load.ErrorMessage + " | " + write.ErrorMessage);
            // The loaded settings include ones that need a restart, so the write ends with a reboot.
            var again = Unit(0);
            Assert.Equal(DeviceStatus.AuthenticatedButNotAccessControlCode, await ConnectAsync(again));
            // A new model connected after the reboot, read with forceRefresh, shows the value came
            // from the unit and not from the cache.
            Assert.Equal("4321", await communication.GetAsciiParameter((ISupportedDevice)again.Device, accessCode, forceRefresh: true));
        }
        finally
        {
            await DisconnectAll();
        }
    }

    [AvaloniaFact]
    public async Task NewCredentialsReachTheDeviceAsUsernameAndPassword()
    {
        var model = Unit(0);
        try
        {
            Assert.Equal(DeviceStatus.AuthenticatedButNotAccessControlCode, await ConnectAsync(model));
            var change = new DeviceChangeCredentialModel { DeviceModel = model, SupportsSecurityCode = false };

            // SupportsSecurityCode is false for this change, and the check below looks only at the
            // unit's AU and AP settings.
            var session = Get<ICredentialService>().SaveCredentials([(change, "installer", "s3cret-pass", "845464")]);
            await RunAsync(session);
            Assert.True(session.IsComplete, session.ErrorMessage);

            Assert.Equal(("installer", "s3cret-pass"), (units.Host.Devices[0].Settings["AU"], units.Host.Devices[0].Settings["AP"]));
        }
        finally
        {
            await DisconnectAll();
            units.Host.Devices[0].Initialize("user", "password");
        }
    }

    [AvaloniaFact]
    public async Task WithoutALicenceTheSessionStaysUnlicensedAndTheDefaultProjectIsGlobal()
    {
        var projects = Get<IProjectService>();
        var project = new ProjectModel { Id = Guid.NewGuid(), Name = "Site A" };
        await projects.WriteSequencedProjects([project]);
        var settings = Get<IApplicationSettingsService>();
        var saved = await settings.GetApplicationSettings();
        try
        {
            // The saved settings point at the new project, yet without a licence the default
            // project must still be the global one.
            await settings.SaveApplicationSettings(new ApplicationSettingsModel { SelectedProjectId = project.Id.ToString() });

            await Get<ILicenseSession>().StartSession();

            Assert.False(Get<ILicenseSession>().IsLicensed);
            Assert.Same(projects.GlobalProject, await projects.GetDefaultProject());
        }
        finally
        {
            await settings.SaveApplicationSettings(saved);
        }
    }

    [AvaloniaFact]
    public void ParameterHelperPicksTheEditorForEachKindOfParameter()
    {
        // Each parameter is read from JSON with OptionalConverter and turned into the generic form
        // that ParameterHelper takes.
        IAppParameter Json(string json) => System.Text.Json.JsonSerializer
            .Deserialize<JsonParameter>(json, new System.Text.Json.JsonSerializerOptions { Converters = { new OptionalConverter() } })!
            .ConvertToGenericParameter(null);

        Assert.IsType<OptionParameterViewModel>(ParameterHelper.ConvertToViewModel(Json("""{"Name":"Mode","EnumOption":{"Options":[]}}""")));
        // The same enum shape under this name gets the priority editor instead of the plain option
        // editor.
        Assert.IsType<PriorityOptionParameterViewModel>(ParameterHelper.ConvertToViewModel(Json("""{"Name":"Incoming.Call.Priority.Standard","EnumOption":{"Options":[]}}""")));
        Assert.IsType<IntParameterViewModel>(ParameterHelper.ConvertToViewModel(Json("""{"Name":"Volume","IntOption":{"Min":"0","Max":"9"}}""")));
        Assert.IsType<BinaryParameterViewModel>(ParameterHelper.ConvertToViewModel(Json("""{"Name":"Days","BinOption":{"Options":[]}}""")));
        // IsAction picks the action view model, and a parameter with no option falls to the
        // default editor.
        Assert.IsType<ReadNtpBaseTimeActionViewModel>(ParameterHelper.ConvertToViewModel(Json("""{"Name":"ReadNtpBaseTime","IsAction":true}""")));
        Assert.IsType<DefaultParameterViewModel>(ParameterHelper.ConvertToViewModel(Json("""{"Name":"Address"}""")));
    }

    [AvaloniaFact]
    public async Task MasterPasswordEncryptsSavedCredentialsAndAWrongOneIsRefused()
    {
        var store = Get<IDeviceCredentialService>();
        var keys = Get<IKeyCredentialService>();
        var (before, key) = (await store.GetCredentialsAsync(), keys.DerivedKey);
        try
        {
            await store.WriteCredentialsAsync(new DeviceCredentialsDto
            {
                Credentials = new() { ["18:E8:0F:5A:00:01"] = new DeviceCredentialDto { EncryptedUserId = "user", EncryptedPassword = "password" } }
            });

            // Enabling encryption must rewrite the saved password so the stored text no longer
            // equals it.
            Assert.True(await keys.EnableEncryptionAsync("first-master"));
            var saved = (await store.GetCredentialsAsync())!.Credentials["18:E8:0F:5A:00:01"];
            Assert.NotEqual("password", saved.EncryptedPassword);
            // A wrong current password is refused with false; the right one re-encrypts, and the
            // password then decrypts with the key derived from the new master password.
            Assert.False(await keys.ChangeMasterPasswordAsync("wrong-master", "second-master"));
            Assert.True(await keys.ChangeMasterPasswordAsync("first-master", "second-master"));
            saved = (await store.GetCredentialsAsync())!.Credentials["18:E8:0F:5A:00:01"];
            Assert.Equal("password", EncryptionHelper.Decrypt(KeyDerivationHelper.DeriveKey("second-master"), saved.EncryptedPassword!, saved.Salt!));
        }
        finally
        {
            // The saved logins and the session's master key as they were.
            await store.WriteCredentialsAsync(before ?? new DeviceCredentialsDto { Credentials = [] });
            // The store may have held nothing, in which case an empty set is written; the
            // session's derived key is set back as well.
            keys.DerivedKey = key;
        }
    }
}

[Collection(nameof(StandInUnits))]
public class DiscoverySessionTests(StandInUnits units)
{
    [AvaloniaFact]
    public async Task DiscoveredUnitsLandInTheSessionWithTheirFamilies()
    {
        var session = Ioc.Default.GetRequiredService<IDiscoveredDeviceSession>();
        session.StartDiscovery(1);

        var macs = units.Host.Devices.Select(x => string.Join(":", x.Mac.ToUpperInvariant().ChunkSplitString(2))).ToList();
        // Polls at most 400 times, 25 ms apart, about 10 s, running the UI thread's queued work
        // each round so discovery results posted there are applied.
        for (var i = 0; i < 400 && !macs.All(m => session.UnconnectedDevices.Any(d => d.MacAddress == m)); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }

        // The families are listed in the host's unit order, found by each unit's MAC.
        Assert.Equal(["VIK02", "VIK01"], macs.Select(m => session.UnconnectedDevices.Single(d => d.MacAddress == m).Device.Family));
        Assert.All(session.UnconnectedDevices, d => Assert.True(d.IsOnline));
    }
}
