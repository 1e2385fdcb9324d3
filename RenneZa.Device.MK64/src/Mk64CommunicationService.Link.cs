using System.Text;
using NLog;
using RenneZa.Device.Common;
using RenneZa.Device.Common.Exceptions;

namespace RenneZa.Device.MK64;

/// <summary>
/// The link to the unit: connect, log in, identity and the ASD text commands, with the protocol
/// values the rest of the code takes as given. README "Device protocol" describes them.
/// </summary>
public partial class Mk64CommunicationService
{
    /// <summary>TCP port of the unit's middleware, used when discovery gave no port.</summary>
    public const int DevicePort = 10001;

    /// <summary>Log in: "LU=&lt;username&gt;", then "LP=&lt;password&gt;"; each is answered
    /// "LU[OK]" / "LP[OK]", a wrong pair with "ER[LOGIN]".</summary>
    public const string LoginUsernameCommand = "LU";
    public const string LoginPasswordCommand = "LP";

    /// <summary>Identity, asked after log in: "ID" is answered "ID[&lt;platform&gt;;&lt;firmware name&gt;;
    /// &lt;firmware version&gt;;&lt;middleware version&gt;;&lt;product code&gt;;&lt;MAC as 12 hex digits&gt;;&lt;name&gt;]".</summary>
    public const string IdentityCommand = "ID";
    public const string LegacyPlatform = "MK60";

    /// <summary>The MAC a unit carries before it is given its own; such a unit is refused.</summary>
    public const string DefaultMacAddress = "0004a3000000";

    /// <summary>"MF=1" puts the middleware's IP settings back to the factory ones; the unit restarts.</summary>
    public const string MiddlewareResetCommand = "MF";

    /// <summary>"SF=1" sets the middleware's serial link to the PIC back to its speed; sent before a
    /// PIC command is tried again.</summary>
    public const string SpeedFixCommand = "SF";

    /// <summary>The nonce command key (CreateKey): key[i] = (security code[i] + AppKeys[i]) ^ AppKeyOps[i]
    /// for the six digits of the security code, then SuffixKeyValues.</summary>
    public static readonly byte[] AppKeys = { 0x3A, 0x51, 0x17, 0x6C, 0x29, 0x44 };
    public static readonly byte[] AppKeyOps = { 0x5A, 0xC3, 0x0F, 0x96, 0x3C, 0xA5 };
    public static readonly byte[] SuffixKeyValues = { 0x7E, 0x13 };

    public const uint FlashBlockSize = 64;
    private const int DefaultTimeoutMs = 3000;
    private const int LongTimeoutMs = 10000;
    private const int FlashTimeoutMs = 5000;
    private const int RetryTime = 200;

    /// <summary>
    /// Opens the link and, unless skipAuth, logs in (see AuthenticateDevice). Connected when not
    /// logged in, for skipAuth; otherwise what the log in gave.
    /// </summary>
    public async Task<DeviceStatus> Connect(MK64Device device, bool isDebugging, bool isReadPic, bool tlsMode = false, bool skipAuth = false)
    {
        if (tlsMode) throw new NotSupportedException("No client certificate is available for TLS");
        try
        {
            device.DeviceSocket = await TcpSocketInterface.CreateSocket(device.IPAddress, device.Port ?? DevicePort).ConfigureAwait(false);
            device.DeviceSocket.Device = device;
            if (await WaitForAvailability(device.DeviceSocket).ConfigureAwait(false) == AnnouncementStatus.DeviceInUse)
            {
                await Disconnect(device, false).ConfigureAwait(false);
                return DeviceStatus.UserAlreadyConnected;
            }
        }
        catch (Exception ex)
        {
            Logger.WriteDeviceLog(LogLevel.Warn, "Failed to connect " + ex.Message, device);
            await Disconnect(device, false).ConfigureAwait(false);
            return DeviceStatus.FailedToConnect;
        }

        if (skipAuth) return DeviceStatus.Connected;

        var status = await AuthenticateDevice(device, isDebugging, isReadPic).ConfigureAwait(false);
        if (status is not (DeviceStatus.Authenticated or DeviceStatus.AuthenticatedButNotAccessControlCode))
        {
            await Disconnect(device, false).ConfigureAwait(false);
            return status;
        }

        return status;
    }

    /// <summary>
    /// Logs in with Username/Password, reads the identity, and, when isReadPic, has the PIC check the
    /// security code (its bytes go in every PIC frame) and sets the reset hold-off.
    /// AuthenticatedButNotAccessControlCode when logged in (the app then checks the product), or the refusal.
    /// </summary>
    public async Task<DeviceStatus> AuthenticateDevice(MK64Device device, bool isDebugging, bool isReadPic)
    {
        try
        {
            if ((await SetASDCommand(device, LoginUsernameCommand, device.Username).ConfigureAwait(false)).StartsWith("ER[") ||
                (await SetASDCommand(device, LoginPasswordCommand, device.Password).ConfigureAwait(false)).StartsWith("ER["))
            {
                return DeviceStatus.UsernamePasswordFailed;
            }

            var identity = (await GetASDCommand(device, IdentityCommand).ConfigureAwait(false)).Split(';', 7);
            if (identity[0] == LegacyPlatform) return DeviceStatus.MK60Unsupported;
            if (identity[5] == DefaultMacAddress) return DeviceStatus.DefaultMacAddress;
            if (identity[5] != identity[5].ToLowerInvariant()) return DeviceStatus.UpperMacAddress;

            device.FirmwareName = identity[1];
            device.FirmwareVersion = identity[2];
            device.MiddlewareVersion = identity[3];
            device.ProductCode = byte.Parse(identity[4]);
            device.UnformattedMACAddress = identity[5];
            device.MACAddress = string.Join(":", identity[5].ToUpperInvariant().ChunkSplitString(2));
            device.DisplayName = identity[6];
            // The emergency (audio-announcing) units.
            device.IsEmergencyDevice = device.FirmwareName is "4TBIP" or "4TBIN" or "E16PG";

            if (!isReadPic) return DeviceStatus.AuthenticatedButNotAccessControlCode;

            try
            {
                await GetNonce(device).ConfigureAwait(false);
            }
            catch (FormatException)
            {
                return DeviceStatus.SecurityCodeFailed;
            }

            device.IsPicAuthenticated = true;
            await SetMK64ResetHoldOff(device, true).ConfigureAwait(false);
            device.AlarmMuteStatus = await GetAlarmStatus(device).ConfigureAwait(false);
            return DeviceStatus.AuthenticatedButNotAccessControlCode;
        }
        catch (Exception ex)
        {
            Logger.WriteDeviceLog(LogLevel.Warn, "Failed to log in " + ex.Message, device);
            return DeviceStatus.NetworkCommunicationFailed;
        }
    }

    /// <summary>
    /// The unit announces on a new link whether someone is logged in ("GA[..8]") or not ("GA[..1]").
    /// </summary>
    private static async Task<AnnouncementStatus> WaitForAvailability(TcpSocketInterface socket)
    {
        var announcement = new TaskCompletionSource<AnnouncementStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnAnnouncement(AnnouncementStatus status)
        {
            if (status is AnnouncementStatus.DeviceInUse or AnnouncementStatus.DeviceAvailable or AnnouncementStatus.Disconnected)
                announcement.TrySetResult(status);
        }

        socket.OnAnnouncementReceived += OnAnnouncement;
        try
        {
            // The announcement may have come before the handler was added.
            socket.NotifyLastGa();
            var status = await announcement.Task.WaitAsync(TimeSpan.FromMilliseconds(DefaultTimeoutMs)).ConfigureAwait(false);
            return status == AnnouncementStatus.Disconnected ? throw new IOException("The unit closed the link") : status;
        }
        finally
        {
            socket.OnAnnouncementReceived -= OnAnnouncement;
        }
    }

    public MK64Device ConvertToDevice(IDevice device)
    {
        var (username, password, securityCode) = GetDefaultCredentials();
        return new MK64Device(device) { Username = username, Password = password, SecurityCode = securityCode };
    }

    /// <summary>
    /// Sends "&lt;command&gt;=&lt;arg&gt;" ("&lt;command&gt; &lt;arg&gt;" with spaceOverrideEquals) and returns the reply
    /// line as it came, "&lt;command&gt;[...]" or "ER[...]".
    /// </summary>
    public async Task<string> SetASDCommand(MK64Device device, string command, string arg, bool spaceOverrideEquals = false, bool lineEnding = true)
    {
        await device.DeviceSocket.SocketAsciiCommandAsync(command + (spaceOverrideEquals ? " " : "=") + arg, lineEnding).ConfigureAwait(false);
        var reply = await GetAsdReply(device, command).ConfigureAwait(false);
        Logger.WriteDeviceLog(LogLevel.Debug, $"ASD Set: {command} -> {reply.TrimEnd()}", device);
        return reply;
    }

    /// <summary>
    /// The text inside the "&lt;command&gt;[...]" reply; an "ER[...]" reply throws.
    /// </summary>
    private async Task<string> ProcessAsdResponse(MK64Device device, string command)
    {
        var reply = await GetAsdReply(device, command).ConfigureAwait(false);
        if (reply.StartsWith("ER["))
        {
            throw new ASDCommandFailureException($"{command} was refused: {reply.TrimEnd()}", command);
        }

        return reply.Substring(command.Length + 1, reply.LastIndexOf(']') - command.Length - 1);
    }

    private static async Task<string> GetAsdReply(MK64Device device, string command)
    {
        using var cts = new CancellationTokenSource(DefaultTimeoutMs);
        try
        {
            while (true)
            {
                var message = (await device.DeviceSocket.GetMessageAsync(cts.Token).ConfigureAwait(false)).Message;
                if (message.StartsWith(command + "[") || message.StartsWith("ER[")) return message;
            }
        }
        catch (OperationCanceledException)
        {
            throw new TimeoutException($"No reply to {command}");
        }
    }

    private async Task ASDSpeedFix(MK64Device device)
    {
        await SetASDCommand(device, SpeedFixCommand, "1").ConfigureAwait(false);
    }

    private async Task SetMK64ResetHoldOff(MK64Device device, bool isEnabled)
    {
        var address = MK64ResetHoldOffParameter.Address!.Value;
        var mask = (byte)MK64ResetHoldOffParameter.BitMask!.Value;
        var value = await GetDeviceRAM(device, address).ConfigureAwait(false);
        await SetDeviceRAM(device, (ushort)address, (byte)(isEnabled ? value | mask : value & ~mask)).ConfigureAwait(false);
    }

    public async Task MiddlewareReset(MK64Device device)
    {
        await SetASDCommand(device, MiddlewareResetCommand, "1").ConfigureAwait(false);
        await Disconnect(device, false).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends a block as it is, with no framing (the middleware upload primitive).
    /// </summary>
    public async Task UploadData(MK64Device device, byte[] block)
    {
        await device.DeviceSocket.SocketCommandAsync(block, false).ConfigureAwait(false);
    }

    public Task UpdateFirmware(MK64Device device, string firmwareVersion) =>
        throw new NotSupportedException("MK64 firmware is upgraded through IMK64FirmwareUpgradeService");

    public async Task<NtpBaseTimeResult> GetNtpBaseTime(MK64Device mk64Device)
    {
        var time = await GetNtpBaseTimeStringFromRam(mk64Device).ConfigureAwait(false);
        if (time == null)
        {
            return new NtpBaseTimeResult { DisplayText = "No NTP time", ToolTip = "The unit has not received a time from its NTP server", IsNtpError = true };
        }

        var offset = await GetDeviceTimezoneOffset(mk64Device, DateTime.UtcNow).ConfigureAwait(false);
        return offset == null
            ? new NtpBaseTimeResult { DisplayText = time, ToolTip = "The unit's time zone could not be read", IsTimezoneError = true }
            : new NtpBaseTimeResult { DisplayText = time, ToolTip = $"UTC{offset:+0.##;-0.##;+0}" };
    }

    /// <summary>
    /// Phone numbers are written as ASCII (SetPhoneNumber), so they are read back as ASCII up to the
    /// first 0x00 or blank (0xFF) byte.
    /// </summary>
    private static string ConvertBytesToAsciiString(byte[] bytes) =>
        Encoding.ASCII.GetString(bytes.TakeWhile(b => b is not (0x00 or 0xFF)).ToArray());

    /// <summary>
    /// Queues the values held for a call priority parameter of the newly chosen VH mode, so that they
    /// are written even when they were not changed.
    /// </summary>
    private void ApplyCallPriorityParameter(IAppParameter parameter, MK64Device device, List<MemoryWrite> writes, List<byte> priorities)
    {
        foreach (var subParameter in parameter.Parameters.Where(x => x.Address.HasValue))
        {
            var value = GetNextPicValue(device, subParameter.Address!.Value, subParameter.MemoryDataType);
            if (value.HasValue && !device.PICParameterCache.ContainsKey(device.GetCacheFormatString(subParameter.Address.Value, subParameter.MemoryDataType)))
            {
                writes.Add(new PICMemoryWrite { Address = subParameter.Address, MemoryType = subParameter.MemoryDataType.ToString(), Value = new[] { value.Value } });
            }
        }
    }

    /// <summary>
    /// The unit holds only the inbound and outbound timeslots, which are queued before this call; the
    /// remaining order is the user's list for the next recalculation, so nothing more is written.
    /// </summary>
    private void ApplyCallPriorities(MK64Device device, List<MemoryWrite> writes, List<byte> priorities)
    {
    }
}
