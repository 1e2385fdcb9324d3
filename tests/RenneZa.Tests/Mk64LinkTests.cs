/*
 * Shares one host with two units across all MK64 tests through an xUnit collection fixture, so the
 * tests run one at a time against the same unit state. Each test builds a device record as
 * discovery would, fills in the credentials for that unit index, and connects. Connecting retries
 * while the unit still holds a previous client or is rebooting, and each test disconnects in
 * finally. Tests that change unit memory, settings or password put them back afterwards, because
 * later tests on the same unit expect the starting values. Memory changes made through the service
 * stay pending until WriteAll drains the service's write list.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using DeviceStandIn;
using RenneZa.Device.Common;
using RenneZa.Device.MK64;

namespace RenneZa.Tests;

/// <summary>
/// Two stand-in units on 127.0.4.2 and 127.0.4.3 (free ports) and their mDNS answerer, shared by the
/// MK64 tests, which run one after another.
/// </summary>
public sealed class StandInUnits : IDisposable
{
    /// <summary>The units discovery finds: their MACs are their own (18:E8:0F:5B:00:0n), as the other hosts' units are connected while discovery runs.</summary>
    public StandInHost Host { get; } = new(2, IPAddress.Parse("127.0.4.2"), 0, new IPEndPoint(IPAddress.Loopback, 0), "18e80f5b");

    /// <summary>
    /// The variable is set once, before any test in the collection runs. It is process-wide and is
    /// not cleared on Dispose.
    /// </summary>
    public StandInUnits() => Environment.SetEnvironmentVariable("RENNEZA_MDNS_ENDPOINT", Host.MdnsEndpoint.ToString());

    public void Dispose() => Host.Dispose();
}

/// <summary>
/// The name ties this fixture to the [Collection] attribute below, which covers both partial files
/// of Mk64LinkTests.
/// </summary>
[CollectionDefinition(nameof(StandInUnits))]
public sealed class StandInCollection : ICollectionFixture<StandInUnits>;

[Collection(nameof(StandInUnits))]
public partial class Mk64LinkTests(StandInUnits units)
{
    // What the stand-in host gives its units 1 and 2.
    private static readonly (string User, string Password, string Code)[] Credentials =
        [("user", "password", "845464"), ("admin", "gate-2", "222222")];

    /// <summary>
    /// xUnit creates a new class instance per test, so each test gets its own service over the same
    /// shared units.
    /// </summary>
    private readonly Mk64CommunicationService _service = new();

    /// <summary>The unit as discovery hands it over, with the credentials it was given.</summary>
    private MK64Device Unit(int index)
    {
        var standIn = units.Host.Devices[index];
        var device = _service.ConvertToDevice(new DiscoveredDevice
        {
            DisplayName = standIn.Name, Family = standIn.Family, IPAddress = standIn.Address.ToString(), Port = standIn.Port,
        });
        (device.Username, device.Password, device.SecurityCode) = Credentials[index];
        // Gives the MAC in upper case with colons every two characters, e.g. 18:E8:0F:5B:00:02.
        device.MACAddress = string.Join(":", standIn.Mac.ToUpperInvariant().ChunkSplitString(2));
        return device;
    }

    /// <summary>Connects once the unit has let the last client go (or is back from a reboot).</summary>
    private async Task<DeviceStatus> Connect(MK64Device device)
    {
        // At most 21 attempts 250 ms apart, so the wait is about five seconds before giving up.
        for (var attempt = 0; ; attempt++)
        {
            var status = await _service.Connect(device, false, true);
            // Any other status, including login failures, is returned at once. After the last
            // attempt the last status is returned as it is, so the caller's assertion reports it.
            if (status is not (DeviceStatus.UserAlreadyConnected or DeviceStatus.FailedToConnect) || attempt == 20) return status;
            await Task.Delay(250);
        }
    }

    private async Task<MK64Device> Connected(int index, MK64Device? device = null)
    {
        device ??= Unit(index);
        // This status is what a successful login gives with these credentials, and every test that
        // needs a session expects it.
        Assert.Equal(DeviceStatus.AuthenticatedButNotAccessControlCode, await Connect(device));
        return device;
    }

    private async Task WriteAll(MK64Device device)
    {
        foreach (var write in await _service.GetMemoryWriteList(device))
        {
            // Every pending write must report Success, or the test stops at the failing one.
            Assert.Equal(DeviceInteractionStatus.Success, await _service.WriteMemory(device, write));
        }
    }

    [Fact]
    public async Task ConnectLogsInAndTakesTheUnitsIdentity()
    {
        var device = await Connected(1);

        try
        {
            // The (byte?) cast makes the tuple types match ProductCode so that tuple equality
            // compares the values.
            Assert.Equal(("E16IP", (byte?)0, "18:E8:0F:5B:00:02", "Stand-in 2"), (device.FirmwareName, device.ProductCode, device.MACAddress, device.DisplayName));
            Assert.True(device.IsPicAuthenticated);
        }
        finally
        {
            Assert.Equal(DeviceStatus.Disconnected, await _service.Disconnect(device));
        }
    }

    [Fact]
    public async Task ConnectRefusesAWrongPasswordAWrongSecurityCodeAndAUnitInUse()
    {
        var wrongPassword = Unit(0);
        wrongPassword.Password = "wrong";
        // Login failures are not retried by Connect, so this returns on the first attempt.
        Assert.Equal(DeviceStatus.UsernamePasswordFailed, await Connect(wrongPassword));

        var wrongCode = Unit(0);
        wrongCode.SecurityCode = "123456";
        Assert.Equal(DeviceStatus.SecurityCodeFailed, await Connect(wrongCode));

        var first = await Connected(0);
        try
        {
            // This calls the service directly, because the retrying helper would wait about five
            // seconds for the first client to leave.
            Assert.Equal(DeviceStatus.UserAlreadyConnected, await _service.Connect(Unit(0), false, true));
        }
        finally
        {
            await _service.Disconnect(first);
        }
    }

    [Fact]
    public async Task ParametersSavedThroughTheWriteListReadBackAfterReconnect()
    {
        var name = new WritableParameter { Address = 0x40, MemoryBlockSize = 8, MemoryType = "EE", DataType = "Ascii" };
        // A Bool flag is one bit of an EE byte, here bit 3 of byte 0x39.
        var liveLogging = new WritableParameter { Address = 0x39, FlagBitMask = "3", MemoryType = "EEFlag", DataType = "Bool" };
        var delay = new WritableParameter { Address = 0x120, MemoryBlockSize = 1, MemoryType = "RAM", DataType = "Binary" };
        var device = await Connected(0);
        try
        {
            Assert.Equal("", await _service.GetAsciiParameter(device, name));
            Assert.False(await _service.GetBoolParameter(device, liveLogging));

            // These sets are only queued. WriteAll sends them before the disconnect, so the
            // reconnect reads them back from the unit.
            await _service.SetAsciiParameter(device, name, "Lobby", false);
            await _service.SetBoolParameter(device, liveLogging, true, false);
            await _service.SetBinaryParameter(device, delay, 7, false);
            await WriteAll(device);
            await _service.Disconnect(device);

            device = await Connected(0);
            Assert.Equal("Lobby", await _service.GetAsciiParameter(device, name));
            Assert.True(await _service.GetBoolParameter(device, liveLogging));
            Assert.Equal(7, await _service.GetBinaryParameter(device, delay));
        }
        finally
        {
            await _service.Disconnect(device);
        }
    }

    [Fact]
    public async Task AFlagReadIsTakenFromTheCacheUntilRefreshed()
    {
        var flag = new WritableParameter { Address = 0x50, FlagBitMask = "0", MemoryType = "EEFlag", DataType = "Bool" };
        var device = await Connected(1);
        try
        {
            Assert.False(await _service.GetBoolParameter(device, flag));

            // Changes the unit's memory behind the service. The next read returns the cached
            // false, and only the refresh argument makes it read the unit again.
            units.Host.Devices[1].EE[0x50] = 1;
            Assert.False(await _service.GetBoolParameter(device, flag));
            Assert.True(await _service.GetBoolParameter(device, flag, true));
        }
        finally
        {
            await _service.Disconnect(device);
        }
    }

    [Fact]
    public async Task AFlashBlockReadsAs64StoredBytesEvenWhenTheyHoldND()
    {
        // Bytes 10 and 11 are set to the characters N and D, which must come back as ordinary
        // data.
        var stored = Enumerable.Range(0, 64).Select(i => (byte)(i * 3)).ToArray();
        stored[10] = (byte)'N';
        stored[11] = (byte)'D';
        // Offset 65536 of Flash is where event log block 0 is read from.
        stored.CopyTo(units.Host.Devices[0].Flash, 65536);
        var device = await Connected(0);

        try
        {
            Assert.Equal(stored, await _service.GetEventLogBlock(device, 0));
        }
        finally
        {
            await _service.Disconnect(device);
        }
    }

    [Fact]
    public async Task APhoneNumberWriteKeepsTheNextEntry()
    {
        "5550001"u8.ToArray().CopyTo(units.Host.Devices[0].Flash, 20040);
        // Offset 20040, written above, holds the first number of entry 1, which this write must
        // leave intact.
        var device = await Connected(0);
        try
        {
            // Both blocks are read first, so the service holds the contents that the entry 0 write
            // shares with entry 1.
            await _service.GetPhoneNumberBlock(device, 0);
            await _service.GetPhoneNumberBlock(device, 1);

            await _service.SetPhoneNumber(device, new PhoneEntry("5551234", "5559876"), 0);
            await WriteAll(device);
            await _service.Disconnect(device);

            device = await Connected(0);
            var entries = _service.ConvertFlashBlocksToPhoneEntries([await _service.GetPhoneNumberBlock(device, 0), await _service.GetPhoneNumberBlock(device, 1)]);
            // Entry 1 keeps 5550001 with an empty second number, next to the new entry 0.
            Assert.Equal([new PhoneEntry("5551234", "5559876"), new PhoneEntry("5550001", "")], entries.Take(2));
        }
        finally
        {
            await _service.Disconnect(device);
        }
    }

    [Fact]
    public async Task ANewPasswordSentAsANonceCommandIsTheOneThatLogsIn()
    {
        var device = await Connected(1);
        try
        {
            await _service.SetPassword(device, "gate-2b");
            await _service.Disconnect(device);

            // The old password now fails. Connect returns this status without retrying.
            Assert.Equal(DeviceStatus.UsernamePasswordFailed, await Connect(Unit(1)));
            var changed = Unit(1);
            changed.Password = "gate-2b";
            device = await Connected(1, changed);
        }
        finally
        {
            // Restoring Settings["AP"] after this puts back the password that Credentials[1]
            // expects for later tests.
            await _service.Disconnect(device);
            // The unit's password back as the host gave it.
            units.Host.Devices[1].Settings["AP"] = Credentials[1].Password;
        }
    }

    [Fact]
    public async Task ASettingSavedBeforeARebootIsThereWhenTheUnitComesBack()
    {
        // This parameter is addressed by the command UR rather than by a memory address.
        var sipServer = new WritableParameter { ASDCommand = "UR", DataType = "Ascii" };
        var device = await Connected(1);
        try
        {
            Assert.Equal(RegistrationStatus.NotRegistered, await _service.GetRegistrationStatus(device));
            await _service.SetAsciiParameter(device, sipServer, "127.0.0.9");

            // While the unit reboots, Connect keeps getting FailedToConnect and retries until the
            // unit answers.
            Assert.Equal(DeviceStatus.Rebooting, await _service.RebootDevice(device));

            device = await Connected(1);
            Assert.Equal("127.0.0.9", await _service.GetAsciiParameter(device, sipServer));
            // After the reboot the unit holds the saved server and reports Registered, where
            // before it reported NotRegistered.
            Assert.Equal(RegistrationStatus.Registered, await _service.GetRegistrationStatus(device));
        }
        finally
        {
            await _service.Disconnect(device);
        }
    }

    [Fact]
    public async Task RelayAndMicrophoneTestsReportTheUnitsResults()
    {
        var device = await Connected(0);

        try
        {
            Assert.Equal(RelayTestResponse.Activated, await _service.TestRelay(device, true));
            Assert.Equal(RelayStatusResponse.Activated, await _service.ReadRelayStatus(device));
            // The relay is left activated. Later tests on unit 0 do not read it.
            Assert.Equal(MicrophoneTestResponse.Passed, await _service.TestMicrophoneAndSpeaker(device));
        }
        finally
        {
            await _service.Disconnect(device);
        }
    }

    [Fact]
    public async Task PairingAddsARemoteAndRemovingTheBondTakesItAway()
    {
        var device = await Connected(0);

        try
        {
            Assert.True(await _service.BLEStartPairing(device, 30));
            var remote = Assert.Single(await _service.BLEGetAllPairedRemotes(device));
            Assert.Equal("5B:00:01:B0:00:01", remote.MacAddress);
            // The bond is removed by the index the remote was listed under, after which the count
            // is 0.
            Assert.True(await _service.BLERemoveBond(device, remote.Index));
            Assert.Equal(0, await _service.BLEGetBondedDevicesCount(device));
        }
        finally
        {
            await _service.Disconnect(device);
        }
    }

    [Fact]
    public async Task ATimeZoneByteOfNoOptionWithDstOnGivesNoOffset()
    {
        // Builds 1-byte EE Binary parameters in the Time.Zone group at a given address.
        FirmwareParameter TimeZone(string name, uint address) =>
            new() { Group = "Time.Zone", Name = name, Address = address, MemoryBlockSize = 1, MemoryType = "EE", DataType = "Binary" };
        var ee = units.Host.Devices[0].EE;
        (ee[0x2D], ee[0x2E]) = (0xFF, 1);
        var device = await Connected(0);
        try
        {
            var timeZone = TimeZone("Time.Zone", 0x2D);
            // The options run from 0 to 24, so the stored 0xFF matches none of them while the DST
            // byte is 1, and the base time must report a time zone error.
            timeZone.EnumOption = new EnumerableOptions { Options = Enumerable.Range(0, 25).Select(i => new EnumerableOption { Value = i.ToString() }).ToList() };
            device.Parameters = [timeZone, TimeZone("DST", 0x2E), TimeZone("DST.Start", 0x2F), TimeZone("DST.End", 0x30)];

            Assert.True((await _service.GetNtpBaseTime(device)).IsTimezoneError);
        }
        finally
        {
            await _service.Disconnect(device);
            (ee[0x2D], ee[0x2E]) = (12, 0);
        }
    }

    [Fact]
    public async Task RecalculatedCallPrioritiesAreWrittenToTheMemoryTheirParametersName()
    {
        var standIn = units.Host.Devices[0];
        // ToArray copies EE so that finally can restore it, since the recalculated writes may
        // touch more than the two RAM bytes.
        var ee = standIn.EE.ToArray();
        var incoming = new FirmwareParameter { Name = "Incoming.Call.Priority.Standard", Address = 0x100, MemoryBlockSize = 1, MemoryType = "RAM", DataType = "Binary" };
        var outgoing = new FirmwareParameter { Name = "Outgoing.Call.Priority.Standard", Address = 0x101, MemoryBlockSize = 1, MemoryType = "RAM", DataType = "Binary" };
        (standIn.RAM[0x100], standIn.RAM[0x101]) = (1, 3);
        var device = await Connected(0);
        try
        {
            device.Parameters = [incoming, outgoing];
            // Reading both parameters loads their current stored values, 1 and 3, into the
            // service.
            await _service.GetBinaryParameter(device, incoming);
            await _service.GetBinaryParameter(device, outgoing);

            // Incoming 3rd: the outgoing timeslot moves with it; then outgoing 5th: the incoming one moves.
            await _service.SetBinaryParameter(device, incoming, 3, false);
            foreach (var write in await _service.GetMemoryWriteList(device, false)) await _service.WriteMemory(device, write);
            // Setting incoming to 3 stores it as 4 and moves outgoing from 3 to 2.
            Assert.Equal((4, 2), (standIn.RAM[0x100], standIn.RAM[0x101]));
            await _service.SetBinaryParameter(device, outgoing, 5, false);
            foreach (var write in await _service.GetMemoryWriteList(device, false)) await _service.WriteMemory(device, write);
            // Setting outgoing to 5 stores it as 6 and moves incoming from 4 to 3.
            Assert.Equal((3, 6), (standIn.RAM[0x100], standIn.RAM[0x101]));
        }
        finally
        {
            await _service.Disconnect(device);
            (standIn.RAM[0x100], standIn.RAM[0x101]) = (0, 0);
            ee.CopyTo(standIn.EE, 0);
        }
    }

    [Fact]
    public async Task AWriteLeavesUOAsItIsOnAUnitWithMiddleware10()
    {
        var standIn = units.Host.Devices[1];
        // The middleware version is saved so that finally can put it and UO back after this test.
        var middleware = standIn.MiddlewareVersion;
        (standIn.MiddlewareVersion, standIn.Settings["UO"]) = ("10.0.1", "1");
        var device = await Connected(1);
        try
        {
            device.Parameters = [new FirmwareParameter { Group = "SIP", Name = "Server", ASDCommand = "UR", DataType = "Ascii" }];

            // With middleware 10.0.1 and UO at 1, the UR parameter produces no write at all.
            Assert.Empty(await _service.GetMemoryWriteList(device, false));
        }
        finally
        {
            await _service.Disconnect(device);
            (standIn.MiddlewareVersion, standIn.Settings["UO"]) = (middleware, "0");
        }
    }

    [Fact]
    public async Task ReadingATextSettingAsksForNoRebootAndChangingItDoes()
    {
        var name = new WritableParameter { Address = 0x40, MemoryBlockSize = 8, MemoryType = "EE", DataType = "Ascii" };
        var device = await Connected(1);
        try
        {
            await _service.GetAsciiParameter(device, name);
            // Reading a value must not mark the unit as needing a reboot; only the set below does.
            Assert.False(device.IsRebootRequired);

            await _service.SetAsciiParameter(device, name, "Gate", false);
            Assert.True(device.IsRebootRequired);
        }
        finally
        {
            await _service.Disconnect(device);
        }
    }

    [Fact]
    public async Task AnMdnsBrowseFindsBothUnitsWithTheirFamiliesAndMacs()
    {
        using var discovery = new DeviceDiscovery();
        // Events may arrive on other threads. Keying by IP means repeated answers from one unit
        // count once.
        var found = new ConcurrentDictionary<string, IDevice>();
        var both = new TaskCompletionSource();
        discovery.DeviceDiscovered += (_, e) =>
        {
            found[e.Device.IPAddress] = e.Device;
            if (found.Count == 2) both.TrySetResult();
        };

        discovery.StartDiscoveryScanner(1);
        // Fails if both units are not found within 10 seconds.
        await both.Task.WaitAsync(TimeSpan.FromSeconds(10));
        discovery.StopDiscoveryScanner();

        // Each unit is checked for its name, family and MAC, in IP order.
        Assert.Equal(
            [("Stand-in 1", "VIK02", "18:E8:0F:5B:00:01"), ("Stand-in 2", "VIK01", "18:E8:0F:5B:00:02")],
            new[] { "127.0.4.2", "127.0.4.3" }.Select(ip => (found[ip].DisplayName, found[ip].Family, found[ip].MACAddress)));
    }

    [Fact]
    public async Task ADiscoveryLoopDisposedBeforeItsFirstBrowseFindsNothing()
    {
        var disposed = new DeviceDiscovery();
        var foundByDisposed = 0;
        disposed.DeviceDiscovered += (_, _) => Interlocked.Increment(ref foundByDisposed);
        disposed.StartDiscoveryTest();
        // Disposed straight after starting, before its first browse could report anything.
        disposed.Dispose();
        // A loop started after it, and so browsing after it, finds both units.
        using var live = new DeviceDiscovery();
        var found = new ConcurrentDictionary<string, bool>();
        var both = new TaskCompletionSource();
        live.DeviceDiscovered += (_, e) =>
        {
            found[e.Device.IPAddress] = true;
            if (found.Count == 2) both.TrySetResult();
        };
        live.StartDiscoveryTest();

        // Waiting until the live loop has found both units gives the disposed loop the same time
        // to report, so the zero below is meaningful.
        await both.Task.WaitAsync(TimeSpan.FromSeconds(20));

        Assert.Equal(0, foundByDisposed);
    }

    [Fact]
    public void AUdpDiscoveryStartThatFindsNoNetworkCardCanBeTriedAgain()
    {
        // Only where no card would be bound (and sent from): the tests' own network namespace.
        Assert.SkipWhen(NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up
            && n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.GetIPProperties().UnicastAddresses
                .Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address))),
            "this machine has a network card");
        using var discovery = new UDPDiscoveryService();
        // The first start fails because no active card is found.
        Assert.Throws<InvalidOperationException>(() => discovery.StartAsync());

        Assert.False(discovery.IsRunning);
        // A second start fails the same way, showing the failed start left the service not
        // running.
        Assert.StartsWith("No active network cards", Assert.Throws<InvalidOperationException>(() => discovery.StartAsync()).Message);
    }
}
