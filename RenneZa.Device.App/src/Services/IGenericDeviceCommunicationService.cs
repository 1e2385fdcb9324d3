using RenneZa.Device.App.Models;
using RenneZa.Device.Common;
using RenneZa.Device.MK64;

namespace RenneZa.Device.App.Services;

/// <summary>
///     Common interface for all devices that can use specific parameter getter/setters
/// </summary>
public interface IGenericDeviceCommunicationService
{
    // Methods shared between all device types
    bool IsDeviceSupported(IDevice device);
    ISupportedDevice GetSupportedDevice(IDevice device);
    /// <summary>
    /// Only pass devices for which IsDeviceSupported returned true.
    /// </summary>
    ISupportedDevice ConvertToSupportedDeviceFamily(IDevice device);
    /// <summary>
    /// skipAuth connects without running AuthenticateDevice.
    /// </summary>
    Task<DeviceStatus> Connect(DeviceModel device, bool skipAuth = false);
    Task<DeviceStatus> AuthenticateDevice(DeviceModel device);
    /// <summary>
    /// clearFlags defaults to true, so a disconnect clears the device flags unless the caller opts
    /// out.
    /// </summary>
    Task<DeviceStatus> Disconnect(DeviceModel device, bool clearFlags = true);

    /// <summary>
    /// forceRefresh skips any cached value and reads from the device again; excludeZero defaults to
    /// true.
    /// </summary>
    Task<string> GetAsciiParameter(ISupportedDevice device,
        WritableParameter                                    parameter,
        bool                                                 forceRefresh  = false,
        bool                                                 excludeZero   = true,
        CancellationToken                                    ctsToken      = default,
        bool                                                 takeLock      = true);
    /// <summary>
    /// Same read as GetAsciiParameter, but the value comes back as raw bytes.
    /// </summary>
    Task<byte[]> GetAsciiParameterAsByteArray(ISupportedDevice device, WritableParameter parameter,
        bool  forceRefresh = false, bool excludeZero = true, CancellationToken ctsToken = default);
    Task<string> SendCommand(ISupportedDevice device, string command,
        CancellationToken                    ctsToken = default);
    /// <summary>
    /// Binary values come back as a long whatever their width on the device.
    /// </summary>
    Task<long> GetBinaryParameter(ISupportedDevice device, WritableParameter parameter,
        bool                                       forceRefresh = false, CancellationToken ctsToken = default, bool takeLock = true);
    Task<bool> GetBoolParameter(ISupportedDevice device, WritableParameter parameter,
        CancellationToken                                ctsToken = default, bool takeLock = true);
    /// <summary>
    /// Returns null when there is no value, so callers need a null check.
    /// </summary>
    Task<object?> GetParameterAsObject(ISupportedDevice device, WritableParameter parameter,
        CancellationToken token = default, bool takeLock = true);


    /// <summary>
    /// immediateWrite defaults to true; pass false to hold the write back instead of sending it at
    /// once.
    /// </summary>
    Task<DeviceInteractionStatus> SetAsciiParameter(ISupportedDevice device, WritableParameter parameter,
        string value,
        bool immediateWrite = true);
    Task<DeviceInteractionStatus> SetBinaryParameter(ISupportedDevice device, WritableParameter parameter,
        long                                                           value,
        bool                                                           immediateWrite = true);
    Task<DeviceInteractionStatus> SetBoolParameter(ISupportedDevice device, WritableParameter parameter,
        bool                                          value,
        bool                                          immediateWrite = true);

    /// <summary>
    /// Separate from RebootDevice, which takes the device lock by default and returns a status.
    /// </summary>
    public Task RebootPIC(DeviceModel device);
    /// <summary>
    /// Pass takeLock false only when the caller already holds the device lock, or the call can wait
    /// on itself. sendCommand false sends no reboot command, for a unit that restarts on its own.
    /// </summary>
    Task<DeviceStatus> RebootDevice(DeviceModel device, bool takeLock = true, bool sendCommand = true);
    Task<IPParameters> GetIPParameters(ISupportedDevice device);

    /// <summary>
    /// skipProcessing returns the memory writes without processing them first.
    /// </summary>
    Task<List<MemoryWrite>> GetMemoryWrite(ISupportedDevice device, bool skipProcessing);
    Task<DeviceInteractionStatus> WriteMemory(ISupportedDevice device, MemoryWrite memoryWrite, bool takeLock = true);
    Task<DeviceInteractionStatus> InitializeFlash(ISupportedDevice device);

    /// <summary>
    /// The nonce is one byte.
    /// </summary>
    Task<byte> GetNonce(ISupportedDevice device);
    (string username, string password, string securityCode) GetDefaultCredentials(ISupportedDevice supportedDevice);

    Task SetUsername(ISupportedDevice device, string username);
    Task SetPassword(ISupportedDevice device, string password);
    Task<RelayTestResponse> TestRelay(ISupportedDevice device, bool isFirstRelay);
    Task<RelayStatusResponse> ReadRelayStatus(ISupportedDevice device, bool isFirstRelay = true);
    /// <summary>
    /// Check this before calling TestRelay or ReadRelayStatus with isFirstRelay set to false.
    /// </summary>
    bool IsSecondRelaySupported(ISupportedDevice device);
    Task<MicrophoneTestResponse> TestMicrophoneAndSpeaker(ISupportedDevice device);
    Task SetCTSMode(ISupportedDevice device, bool isEnabled, bool takeLock = true);
    Task<bool> IsCTSModeEnabled(ISupportedDevice device, bool takeLock = true);

    /// <summary>
    /// Writes the bytes to external flash starting at the given address and returns whether it
    /// succeeded.
    /// </summary>
    Task<bool> SetDeviceExternalFlash(
        ISupportedDevice device,
        uint             address,
        byte[]           value);

    Task<DeviceInteractionStatus> ClearAudioFlash(ISupportedDevice device);
    Task<PlayAudioResponse> PlayAudio(ISupportedDevice device);

    Task OnAnnouncementReceived(DeviceModel deviceModel, AnnouncementStatus announcementStatus);
    /// <summary>
    /// The parameter is typed ISupportedDevice, so any supported device can be passed, not only an
    /// MK64 one.
    /// </summary>
    Task<AlarmMuteStatus> GetAlarmStatus(ISupportedDevice mk64Device);
    Task SetAlarmStatus(ISupportedDevice device, AlarmMuteStatus alarmMuteStatus);
    Task<bool> IsAlarmActive(DeviceModel deviceModel);

    Task ResetIPSettings(DeviceModel deviceModel);

    Task ClearSipEEParameters(DeviceModel deviceModel);
    Task ResetUnitSettings(DeviceModel deviceModel);
    /// <summary>
    /// When this returns true, SwitchToMainSipServer moves the device back to the main server.
    /// </summary>
    Task<bool> IsAlternateSipServer(DeviceModel deviceModel);
    Task SwitchToMainSipServer(DeviceModel deviceModel);

    /// <summary>
    ///     Gets whether the device has flash storage enabled
    /// </summary>
    /// <param name="deviceModel">Device model to poll</param>
    /// <returns>isFlash</returns>
    Task<bool> IsFlashEnabled(DeviceModel deviceModel);

    /// <summary>
    /// Card number and facility code are read as int values.
    /// </summary>
    Task<int> GetCardNumber(DeviceModel deviceModel);
    Task<int> GetFacilityCode(DeviceModel deviceModel);

    Task<NtpBaseTimeResult> GetNtpBaseTime(DeviceModel deviceModel);

    #region BLE Methods

    /// <summary>
    ///     Start BLE pairing mode on the device.
    /// </summary>
    Task<bool> BLEStartPairing(ISupportedDevice device, ushort timeoutSeconds);

    /// <summary>
    ///     Stop BLE pairing mode on the device.
    /// </summary>
    Task<bool> BLEStopPairing(ISupportedDevice device);

    /// <summary>
    ///     Get the current BLE pairing status.
    /// </summary>
    Task<string> BLEGetPairingStatus(ISupportedDevice device);

    /// <summary>
    ///     Get the count of bonded wireless remotes.
    /// </summary>
    Task<int> BLEGetBondedDevicesCount(ISupportedDevice device);

    /// <summary>
    ///     Get all paired wireless remotes.
    /// </summary>
    Task<List<PairedRemote>> BLEGetAllPairedRemotes(ISupportedDevice device);

    /// <summary>
    ///     Get a paired wireless remote by index.
    /// </summary>
    Task<PairedRemote?> BLEGetPairedRemoteByIndex(ISupportedDevice device, byte index);

    /// <summary>
    ///     Get the MAC address of a paired wireless remote by index.
    /// </summary>
    Task<string?> BLEGetRemoteMacAddress(ISupportedDevice device, byte index);

    /// <summary>
    ///     Get battery info of a paired wireless remote by index.
    /// </summary>
    Task<RemoteBatteryInfo?> BLEGetRemoteBatteryInfo(ISupportedDevice device, byte index);

    /// <summary>
    ///     Get last used info of a paired wireless remote by index.
    /// </summary>
    Task<RemoteLastUsedInfo?> BLEGetRemoteLastUsed(ISupportedDevice device, byte index);

    /// <summary>
    ///     Unpair a wireless remote by index.
    /// </summary>
    Task<bool> BLEUnpairRemote(ISupportedDevice device, byte index);

    #endregion

    #region Event Log Methods

    /// <summary>
    ///     Gets the total number of event log entries available on the device.
    /// </summary>
    uint GetTotalEventLogEntries(ISupportedDevice device);

    /// <summary>
    ///     Gets the total number of event log blocks on the device.
    /// </summary>
    uint GetTotalEventLogBlocks(ISupportedDevice device);

    /// <summary>
    ///     Gets an event log block from the device.
    /// </summary>
    Task<byte[]> GetEventLogBlock(ISupportedDevice device, uint blockIndex, CancellationToken cancellationToken = default, bool takeLock = true);

    /// <summary>
    ///     Converts raw flash block data to event log entries for the specific device type.
    /// </summary>
    List<EventLog> ConvertFlashBlocksToEventLogEntries(ISupportedDevice device, List<byte[]> blocks, string[] entryCodeTenantNames, string[] phoneNumberTenantNames);

    /// <summary>
    ///     Gets the event log read position from the device.
    /// </summary>
    Task<int> GetEventLogReadPosition(ISupportedDevice device, bool takeLock = true);

    /// <summary>
    ///     Sets the event log read position on the device.
    /// </summary>
    Task SetEventLogReadPosition(ISupportedDevice device, int position, bool takeLock = true);

    /// <summary>
    ///     Gets the event log end position from the device.
    /// </summary>
    Task<int> GetEventLogEndPosition(ISupportedDevice device, bool takeLock = true);

    #endregion

    #region Event Log Settings

    /// <summary>
    /// These overloads talk to the device itself; IEventLogService has DeviceModel versions that
    /// also work offline.
    /// </summary>
    Task<bool> GetLogDialPadErrors(ISupportedDevice device, bool takeLock = true);
    Task SetLogDialPadErrors(ISupportedDevice device, bool value, bool takeLock = true);
    Task<bool> GetDisplayLiveLogging(ISupportedDevice device, bool takeLock = true);
    Task SetDisplayLiveLogging(ISupportedDevice device, bool value, bool takeLock = true);

    #endregion
}
