// Stands in for one MK64 unit (no unit is reachable here). It listens on its own loopback address and
// answers as the unit's middleware and PIC do, from its own state: the log in, identity and ASD text
// commands ("XX" / "XX=value" answered "XX[value]" or "ER[..]"), the PIC frames ("TS <LEN> <CMD><SEC><payload><CHK>",
// LEN, checksum and security bytes checked, answered "ND[S <LEN> <code><data>]"), the EE, RAM and external
// flash, the test cells that turn a written 0x55 into a result, the unit reset (EE 0xFF <- 0), the last card
// read (RAM 0x3A3-0x3A5), the audio image (from flash address 0), four BLE bonds (pairing status "Done" when it is
// not open), the event log (StandInDevice.EventLog.cs), announcements ("GA[..]"), a move to an alternate SIP server,
// reboot (the link drops and comes back) and firmware upgrades (StandInDevice.Firmware.cs). At each start it
// takes the saved IP settings (a static loopback address becomes the one it listens on; DHCP gives it its own
// address), reports them as the last known ones (WA, WB, WC, WE) and takes the saved security code (SC). The
// protocol values are those of RenneZa.Device.MK64.
using System.Net;
using System.Net.Sockets;
using System.Text;
using RenneZa.Device.Common;
using RenneZa.Device.MK64;

namespace DeviceStandIn;

public sealed partial class StandInDevice
{
    public required string Name { get; init; }
    public required string Family { get; init; }
    public required string Mac { get; init; }
    public required string FirmwareName { get; set; }
    public string FirmwareVersion { get; set; } = "1.52";
    public string MiddlewareVersion { get; set; } = "6.2.1";
    public required byte ProductCode { get; set; }
    /// <summary>The unit's own address, which it has under DHCP.</summary>
    public required IPAddress Address { get; init; }
    /// <summary>The address it listens on: the static one of its IP settings when that is a loopback address.</summary>
    public IPAddress CurrentAddress { get; private set; } = IPAddress.None;
    public int Port { get; private set; }
    public required string SecurityCode { get; set; }
    public bool HasMicrophone { get; init; } = true;
    public bool IsRelayEnabled { get; init; } = true;

    public byte[] EE { get; } = new byte[256];
    public byte[] RAM { get; } = new byte[2048];
    /// <summary>External flash; its speed-dial table (1000 bytes at 16384) leaves the factory empty, every code 0xFF (no entry).</summary>
    public byte[] Flash { get; } = NewFlash();
    /// <summary>The running ASD settings (the credentials are AU and AP); ME=1 saves them, a reboot restores the saved ones.</summary>
    public Dictionary<string, string> Settings { get; private set; } = new();
    public Bond?[] Bonds { get; } = new Bond?[4];
    /// <summary>Whether the audio image has been written (from flash address 0) since the audio was last erased.</summary>
    public bool IsAudioLoaded { get; private set; } = true;

    public sealed record Bond(byte[] Mac, ushort Voltage, DateTime CheckIn);

    private readonly object _sync = new();
    private readonly List<Session> _sessions = new();
    private Dictionary<string, string> _saved = new();
    private byte[] _factoryEE = new byte[256];
    private Session? _owner;
    private TcpListener? _listener;
    private DateTime? _pairingUntil;

    public string InstanceName => $"{Name} ({Family}) ({Mac})";

    /// <summary>Sets the credentials and the settings the unit leaves the factory with.</summary>
    public void Initialize(string username, string password)
    {
        Settings = new Dictionary<string, string>
        {
            ["AU"] = username, ["AP"] = password, ["UR"] = "", ["UX"] = "", ["VH"] = "F", ["TQ"] = "0", ["UO"] = "0",
            ["SP"] = "RXPG: DISABLED", ["CE"] = "0", ["GB"] = "0", ["GC"] = "0",
            // The code settings of the program's parameter file (Assets/FirmwareParameters).
            ["AC"] = "1234", ["SC"] = SecurityCode,
            // The emergency audio file name, empty until an audio file is uploaded.
            ["AF"] = "",
        };
        // The time zone settings of the parameter file: UTC, no DST, DST from the 2nd Sunday of March to the 1st of November.
        new byte[] { 12, 0, 2, 1 }.CopyTo(EE, 0x2D);
        ResetIpSettings();
        ApplySettings();
        _saved = new Dictionary<string, string>(Settings);
        _factoryEE = EE.ToArray();
        ResetRam();
        WriteIdentityTable();
    }

    /// <summary>A card held to the reader: the PIC keeps the last one read in RAM (facility 0x3A3, number 0x3A4 high, 0x3A5 low).</summary>
    public void PresentCard(byte facility, ushort number)
    {
        lock (_sync)
        {
            RAM[0x3A3] = facility;
            RAM[0x3A4] = (byte)(number >> 8);
            RAM[0x3A5] = (byte)number;
        }
    }

    /// <summary>
    /// The unit moves to an alternate SIP server (as when its own one fails): its server and proxy (UR, UX) stay in EE
    /// as the primary ones, with the alternate server (SIP.EE.Server 0x40, SIP.EE.Alternate.Server 0x60 and
    /// SIP.EE.Proxy 0x80 of the program's parameter file, 32 bytes each), and it uses the alternate as both.
    /// </summary>
    public void UseAlternateSipServer(string server)
    {
        lock (_sync)
        {
            if (Settings["UR"] == server) return;
            foreach (var (address, text) in new[] { (0x40, Settings["UR"]), (0x60, server), (0x80, Settings["UX"]) })
                Encoding.ASCII.GetBytes(text.PadRight(32, '\0')[..32]).CopyTo(EE, address);
            Settings["UR"] = Settings["UX"] = server;
        }
    }

    public void Start(int port = Mk64CommunicationService.DevicePort)
    {
        _listener = new TcpListener(CurrentAddress, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptAsync(_listener);
    }

    public void Stop()
    {
        _listener?.Stop();
        lock (_sync) _sessions.ForEach(s => s.Client.Dispose());
    }

    /// <summary>Sends an announcement ("GA[code]") on every open link. A first digit 1-5 announces an alarm
    /// (AnnouncementStatus), which the alarm input shows until the next announcement (RAM 45 = 0x10, RAM 1480 bit 0).</summary>
    public void Announce(string code)
    {
        lock (_sync)
        {
            var isAlarm = code.Length > 1 && code[0] is >= '1' and <= '5';
            RAM[45] = (byte)(isAlarm ? RAM[45] | 0x10 : RAM[45] & ~0x10);
            RAM[1480] = (byte)(isAlarm ? RAM[1480] | 1 : RAM[1480] & ~1);
            _sessions.ForEach(s => s.Send(Encoding.ASCII.GetBytes($"GA[{code}]\n")));
        }
    }

    /// <summary>Drops every link and answers again after the restart; RAM and the unsaved settings are lost.</summary>
    public async Task RebootAsync()
    {
        // It takes no new link at once; the open ones drop a moment later, after the last answer is out.
        _listener?.Stop();
        await Task.Delay(200).ConfigureAwait(false);
        Stop();
        await Task.Delay(1000).ConfigureAwait(false);
        lock (_sync)
        {
            Settings = new Dictionary<string, string>(_saved);
            ResetRam();
            ApplySettings();
        }
        Start(Port);
    }

    private static byte[] NewFlash()
    {
        var flash = new byte[128 * 1024];
        Array.Fill(flash, (byte)0xFF, 16384, 1000);
        return flash;
    }

    /// <summary>The factory IP and VLAN settings (of the program's parameter file): IP mode DHCP ("1"; "0" is static).</summary>
    private void ResetIpSettings()
    {
        foreach (var (command, value) in new Dictionary<string, string>
                 {
                     ["IM"] = "1", ["IA"] = Address.ToString(), ["IB"] = "255.0.0.0", ["IG"] = "127.0.0.1", ["IN"] = "127.0.0.1",
                     ["VE"] = "0", ["VI"] = "1", ["VA"] = "0", ["VS"] = "0", ["VR"] = "0",
                 })
            Settings[command] = value;
    }

    /// <summary>
    /// What a start takes from the settings: a static loopback address (IM "0", IA) becomes the address it
    /// listens on, with IB, IG and IN; otherwise (DHCP) it has its own address. The last known settings report
    /// them. SC is the security code from now on.
    /// </summary>
    private void ApplySettings()
    {
        var isStatic = Settings["IM"] == "0" && IPAddress.TryParse(Settings["IA"], out var staticAddress) && IPAddress.IsLoopback(staticAddress);
        CurrentAddress = isStatic ? IPAddress.Parse(Settings["IA"]) : Address;
        Settings["WA"] = CurrentAddress.ToString();
        Settings["WB"] = isStatic ? Settings["IB"] : "255.0.0.0";
        Settings["WC"] = isStatic ? Settings["IG"] : "127.0.0.1";
        Settings["WE"] = isStatic ? Settings["IN"] : "127.0.0.1";
        SecurityCode = Settings["SC"];
    }

    /// <summary>RAM starts cleared, with the NTP base time (989-994) from the clock.</summary>
    private void ResetRam()
    {
        Array.Clear(RAM);
        var now = DateTime.UtcNow;
        var minutes = now.Hour * 60 + now.Minute;
        new byte[] { (byte)(now.Year % 100), (byte)now.Month, (byte)now.Day, (byte)minutes, (byte)(minutes >> 8), (byte)(1 << (int)now.DayOfWeek) }
            .CopyTo(RAM, 989);
    }

    private async Task AcceptAsync(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }
            _ = ServeAsync(new Session(client));
        }
    }

    private async Task ServeAsync(Session session)
    {
        lock (_sync)
        {
            _sessions.Add(session);
            session.Send(Encoding.ASCII.GetBytes(_owner == null ? "GA[01]\n" : "GA[08]\n"));
        }

        var buffer = new List<byte>();
        var chunk = new byte[1024];
        try
        {
            var stream = session.Client.GetStream();
            while (!session.IsClosing)
            {
                var count = await stream.ReadAsync(chunk).ConfigureAwait(false);
                if (count == 0) break;
                buffer.AddRange(chunk.Take(count));
                while (!session.IsClosing)
                {
                    byte[]? reply;
                    if (session.Upload is { IsComplete: false } upload)
                    {
                        // The IP image comes as raw bytes; each block received is acknowledged.
                        if (!upload.Take(buffer)) break;
                        reply = Text($"{Mk64CommunicationService.MiddlewareUploadDataCommand}[{upload.Image.Count:X}]\n");
                    }
                    else if (TakeRequest(buffer) is not { } request) break;
                    else lock (_sync)
                    {
                        try
                        {
                            reply = request.IsFrame ? HandleFrame(session, request.Bytes) : HandleLine(session, Encoding.ASCII.GetString(request.Bytes).TrimEnd('\r'));
                        }
                        catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException)
                        {
                            reply = Text("ER[FORMAT]\n");
                        }
                    }
                    if (reply != null) session.Send(reply);
                    if (session.RebootAfterReply) _ = RebootAsync();
                }
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or SocketException)
        {
        }
        finally
        {
            lock (_sync)
            {
                _sessions.Remove(session);
                if (_owner == session) _owner = null;
            }
            session.Client.Dispose();
        }
    }

    /// <summary>A PIC frame ("TS " + hex LEN + " " + LEN bytes, no line end) or a text line up to LF.</summary>
    private static (bool IsFrame, byte[] Bytes)? TakeRequest(List<byte> buffer)
    {
        if (buffer.Count >= 3 && buffer[0] == 'T' && buffer[1] == 'S' && buffer[2] == ' ')
        {
            var space = buffer.IndexOf((byte)' ', 3);
            if (space < 0) return null;
            var length = Convert.ToInt32(Encoding.ASCII.GetString(buffer.GetRange(3, space - 3).ToArray()), 16);
            if (buffer.Count < space + 1 + length) return null;
            var frame = buffer.GetRange(0, space + 1 + length).ToArray();
            buffer.RemoveRange(0, frame.Length);
            return (true, frame);
        }

        var end = buffer.IndexOf((byte)'\n');
        if (end < 0) return null;
        var line = buffer.GetRange(0, end).ToArray();
        buffer.RemoveRange(0, end + 1);
        return (false, line);
    }

    private byte[]? HandleLine(Session session, string line)
    {
        var split = line.IndexOfAny(new[] { '=', ' ' });
        var command = split < 0 ? line : line[..split];
        var value = split < 0 ? null : line[(split + 1)..];
        string Reply(string text) => $"{command}[{text}]\n";

        if (command == Mk64CommunicationService.LoginUsernameCommand)
        {
            session.Username = value;
            return Text(Reply("OK"));
        }

        if (command == Mk64CommunicationService.LoginPasswordCommand)
        {
            if (_owner != null && _owner != session) return Text("ER[IN USE]\n");
            if (session.Username != Settings["AU"] || value != Settings["AP"]) return Text("ER[LOGIN]\n");
            _owner = session;
            session.Send(Text(Reply("OK")));
            return Text("GA[04]\n");
        }

        if (_owner != session) return Text("ER[LOGIN]\n");

        switch (command)
        {
            case Mk64CommunicationService.IdentityCommand:
                return Text(Reply($"MK64;{FirmwareName};{FirmwareVersion};{MiddlewareVersion};{ProductCode};{Mac};{Name}"));
            case "SR":
                return Text(Reply(string.IsNullOrEmpty(Settings["UR"]) ? "NOT_REGISTERED" : "REGISTERED"));
            case "Q":
                session.IsClosing = true;
                return null;
            case "ME" when value == "1":
                _saved = new Dictionary<string, string>(Settings);
                return Text(Reply(value));
            case "MR" when value == "1":
                session.RebootAfterReply = true;
                return Text(Reply(value));
            case Mk64CommunicationService.MiddlewareResetCommand when value == "1":
                ResetIpSettings();
                _saved = new Dictionary<string, string>(Settings);
                session.RebootAfterReply = true;
                return Text(Reply(value));
            case "AU" or "AP":
                return Text($"ER[{command}]\n");
            case Mk64CommunicationService.MiddlewareUploadBeginCommand when value != null:
                return BeginUpload(session, value) ? Text(Reply(value.Split(' ')[0])) : Text($"ER[{command}]\n");
            case Mk64CommunicationService.MiddlewareUploadEndCommand when value == "1":
                return EndUpload(session) is { } version ? Text(Reply(version)) : Text($"ER[{command}]\n");
            case "BG" when value != null:
                return PullMiddleware(value) ? Text(Reply(value)) : Text($"ER[{command}]\n");
        }

        if (value != null)
        {
            Settings[command] = value;
            return Text(Reply(value));
        }

        return Settings.TryGetValue(command, out var setting) ? Text(Reply(setting)) : Text($"ER[{command}]\n");
    }

    private byte[] HandleFrame(Session session, byte[] frame)
    {
        if (_owner != session) return Text("ER[LOGIN]\n");

        // The checksum makes "ND[E <LEN> <body>]\n" sum to a multiple of 256 (the form the PIC is sent).
        var body = frame.AsSpan(Array.IndexOf(frame, (byte)' ', 3) + 1);
        var lengthText = frame.AsSpan(3, frame.Length - body.Length - 4);
        if (body.Length < 8) return Text("ER[LEN]\n");
        var sum = Encoding.ASCII.GetBytes("ND[E ]\n").Sum(b => b) + 0x20;
        foreach (var b in lengthText) sum += b;
        foreach (var b in body) sum += b;
        if (sum % 256 != 0) return Text("ER[CHK]\n");

        var security = EmbeddedDataFormatter.GetPayloadSecurityBytes(SecurityCode, Mac);
        if (!body.Slice(1, 6).SequenceEqual(security)) return Text("ER[SEC]\n");

        var payload = body[7..^1].ToArray();
        var data = IsInBootloader && (PICCommands)body[0] is not (PICCommands.FirmwareUpdateStart or PICCommands.FirmwareWriteBlock
            or PICCommands.FirmwareBlockRead or PICCommands.FirmwareRestart)
            ? Data(PICCommandResponses.BootloaderError)
            : (PICCommands)body[0] switch
        {
            PICCommands.NonceRequest => Data(PICCommandResponses.IntEEData, session.Nonce = (byte)Random.Shared.Next(1, 256)),
            PICCommands.RAMRead => Data(PICCommandResponses.RAMData, RAM[payload[0] | payload[1] << 8]),
            PICCommands.RAMWrite => Ok(() => RAM[payload[0] | payload[1] << 8] = payload[2]),
            PICCommands.IntEEDataRead => Data(PICCommandResponses.IntEEData, EE[payload[0]]),
            PICCommands.IntEEDataWrite => Ok(() => WriteEE(payload[0], payload[1])),
            PICCommands.ExtFlashDataRead => Data(PICCommandResponses.ExtEEData, Flash.AsSpan(FlashAddress(payload), 64).ToArray()),
            PICCommands.ExtFlashDataWrite => Ok(() => WriteFlash(payload)),
            PICCommands.ExtFlashEraseMsg when IsPattern(payload, 0x33, 0xCC) => Ok(() => IsAudioLoaded = false),
            PICCommands.FlashInit when IsPattern(payload, 0x99, 0x66) => Ok(() =>
            {
                Array.Clear(Flash);
                IsAudioLoaded = false;
            }),
            PICCommands.NonceCommand => NonceCommand(session, payload),
            PICCommands.BLEPassthrough => Ble(session, payload),
            PICCommands.FirmwareUpdateStart when IsPattern(payload, 0x55, 0xAA) => Ok(() => IsInBootloader = true),
            PICCommands.FirmwareWriteBlock => WriteProgramBlock(payload),
            PICCommands.FirmwareBlockRead => ReadProgramBlock(payload),
            PICCommands.FirmwareRestart when IsPattern(payload, 0x55, 0xAA) => RestartFirmware(session),
            _ => null,
        };
        if (data == null) return Text($"ER[{body[0]:X2}]\n");

        var reply = new List<byte>(Encoding.ASCII.GetBytes("ND[S "));
        reply.AddRange(EmbeddedDataFormatter.GetHexAsciiString(data.Length));
        reply.Add((byte)' ');
        reply.AddRange(data);
        reply.AddRange("]\n"u8.ToArray());
        return reply.ToArray();
    }

    private static int FlashAddress(byte[] payload) => payload[0] | payload[1] << 8 | payload[2] << 16;

    /// <summary>A 64-byte block; one at address 0 is the start of an audio image.</summary>
    private void WriteFlash(byte[] payload)
    {
        payload.AsSpan(3, 64).CopyTo(Flash.AsSpan(FlashAddress(payload)));
        if (FlashAddress(payload) == 0) IsAudioLoaded = true;
    }

    private static bool IsPattern(byte[] payload, byte even, byte odd) =>
        payload.Length == 64 && payload.Select((b, i) => b == (i % 2 == 0 ? even : odd)).All(x => x);

    private static byte[] Data(PICCommandResponses code, params byte[] data) => data.Prepend((byte)code).ToArray();

    private static byte[] Ok(Action write)
    {
        write();
        return Data(PICCommandResponses.OK);
    }

    /// <summary>EE writes; a 0x55 written to a test cell is replaced by the result shortly after.</summary>
    private void WriteEE(byte address, byte value)
    {
        EE[address] = value;
        if (address == 0xCC && value == 0) RestartPic();
        if (address == 0xFF && value == 0) ResetUnit();
        if (value != 0x55) return;
        var result = address switch
        {
            0x23 or 0x26 => HasMicrophone ? (byte)0xCC : (byte)0x35,
            0x25 or 0x27 or 0x3A => IsRelayEnabled ? (byte)0xCC : (byte)0x33,
            0x28 => IsAudioLoaded ? (byte)0xCC : (byte)0x33,
            _ => (byte?)null,
        };
        if (result == null) return;
        _ = CompleteTestAsync(address, result.Value);
    }

    /// <summary>Unit reset: the EE settings the unit left the factory with and the default security code; the PIC restarts.</summary>
    private void ResetUnit()
    {
        _factoryEE.CopyTo(EE, 0);
        Settings["SC"] = _saved["SC"] = SecurityCode = "845464";
        ResetRam();
    }

    /// <summary>A PIC restart clears RAM but for the permanent alarm mute flags (RAM 0x2D bits 4 and 6, RAM 0x3E bit 2), which last.</summary>
    private void RestartPic()
    {
        var (muted2D, muted3E) = (RAM[0x2D] & 0x50, RAM[0x3E] & 0x04);
        ResetRam();
        RAM[0x2D] |= (byte)muted2D;
        RAM[0x3E] |= (byte)muted3E;
    }

    /// <summary>The result replaces the 0x55; a relay that works also shows as activated in RAM 272 for 2 s.</summary>
    private async Task CompleteTestAsync(byte address, byte result)
    {
        await Task.Delay(300).ConfigureAwait(false);
        var isRelayActivated = address is 0x25 or 0x27 or 0x3A && result == 0xCC;
        var relayBit = address == 0x3A ? (byte)0x01 : (byte)0x02;
        lock (_sync)
        {
            EE[address] = result;
            if (isRelayActivated) RAM[272] |= relayBit;
        }
        if (!isRelayActivated) return;
        await Task.Delay(2000).ConfigureAwait(false);
        lock (_sync) RAM[272] &= (byte)~relayBit;
    }

    /// <summary>B0: the nonce last given, then "AU=name\n" or "AP=password\n" in the nibble cipher keyed by the security code.</summary>
    private byte[] NonceCommand(Session session, byte[] payload)
    {
        if (session.Nonce == 0 || payload[0] != session.Nonce) return Text("ER[NONCE]\n");
        session.Nonce = 0;
        var text = Encoding.ASCII.GetString(NibbleCipher.Apply(SecurityCode, payload[1..])).TrimEnd('\n');
        if (!(text.StartsWith("AU=") || text.StartsWith("AP="))) return Text("ER[B0]\n");
        Settings[text[..2]] = text[3..];
        return Data(PICCommandResponses.OK);
    }

    /// <summary>B1: escaped (0x1B before 0x00 and 0x1B) BLE command and data, then a checksum that makes the escaped bytes sum to 0.</summary>
    private byte[] Ble(Session session, byte[] frame)
    {
        var bytes = new List<byte>();
        for (var i = 0; i < frame.Length - 1; i++) bytes.Add(frame[i] == 0x1B ? frame[++i] : frame[i]);
        if (frame.Sum(b => b) % 256 != 0 || bytes.Count == 0) return BleReply(BLEGenericResponse.Checksum);

        var data = bytes.Skip(1).ToArray();
        var index = data.Length > 0 ? data[0] - 1 : -1;
        var confirmed = data.Take(2).SequenceEqual(new byte[] { 0xAA, 0x55 });
        Bond? bond = index is >= 0 and < 4 ? Bonds[index] : null;
        switch ((BLECommand)bytes[0])
        {
            case BLECommand.StartPairing when data.Length == 2 && (data[0] << 8 | data[1]) is >= 10 and <= 180:
                _pairingUntil = DateTime.Now.AddSeconds(data[0] << 8 | data[1]);
                // A remote in reach bonds at once into the first free slot, which ends pairing; with all four
                // slots taken pairing stays open until its time is up.
                var free = Array.IndexOf(Bonds, null);
                if (free >= 0) Bonds[free] = new Bond(Convert.FromHexString(Mac)[3..].Concat(new byte[] { 0xB0, (byte)free, 0x01 }).ToArray(), 907, DateTime.Now);
                if (free >= 0) _pairingUntil = null;
                return BleReply(BLEGenericResponse.Ok);
            case BLECommand.StopPairing:
                _pairingUntil = null;
                return BleReply(BLEGenericResponse.Ok);
            case BLECommand.GetPairingStatus:
                // The status text follows the reply as a line of its own.
                var status = _pairingUntil > DateTime.Now ? $"Pairing {(_pairingUntil - DateTime.Now).Value.Seconds} s" : "Done";
                _ = Task.Delay(100).ContinueWith(_ => session.Send(Text(status + "\n")));
                return BleReply(BLEGenericResponse.Ok);
            case BLECommand.Reset or BLECommand.RemoveAllBonds when confirmed:
                Array.Clear(Bonds);
                return BleReply(BLEGenericResponse.Ok);
            case BLECommand.RemoveBond when confirmed && data.Length == 3 && data[2] is >= 1 and <= 4:
                Bonds[data[2] - 1] = null;
                return BleReply(BLEGenericResponse.Ok);
            case BLECommand.GetBondedDevicesCount:
                return BleReply(BLEGenericResponse.Data, (byte)Bonds.Count(b => b != null));
            case BLECommand.GetBondedDevice when index is >= 0 and < 4:
                return BleReply(BLEGenericResponse.Data, bond?.Mac.Reverse().ToArray() ?? new byte[6]);
            case BLECommand.GetCheckinTime when bond != null:
                var ms = (uint)(DateTime.Now - bond.CheckIn).TotalMilliseconds;
                return BleReply(BLEGenericResponse.Data, (byte)(ms >> 24), (byte)(ms >> 16), (byte)(ms >> 8), (byte)ms);
            case BLECommand.GetVoltage when bond != null:
                return BleReply(BLEGenericResponse.Data, (byte)(bond.Voltage >> 8), (byte)bond.Voltage);
            case BLECommand.GetRemoteVersion or BLECommand.GetLastButtons when bond != null:
                return BleReply(BLEGenericResponse.Data, 1, 0);
            default:
                return BleReply(BLEGenericResponse.Format);
        }
    }

    private static byte[] BleReply(BLEGenericResponse status, params byte[] data) =>
        Data(PICCommandResponses.BLEResponse, data.Prepend((byte)status).ToArray());

    private static byte[] Text(string text) => Encoding.ASCII.GetBytes(text);

    private sealed class Session(TcpClient client)
    {
        public TcpClient Client { get; } = client;
        public string? Username { get; set; }
        public byte Nonce { get; set; }
        public bool IsClosing { get; set; }
        public bool RebootAfterReply { get; set; }
        public Upload? Upload { get; set; }

        public void Send(byte[] bytes)
        {
            try
            {
                lock (this) Client.GetStream().Write(bytes);
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
            {
            }
        }
    }
}
