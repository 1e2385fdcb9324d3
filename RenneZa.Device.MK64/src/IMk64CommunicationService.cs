/*
 * Contract for talking to an MK64 device beyond the common device service: ASCII get/set commands,
 * binary PIC commands, relay, audio, alarm and SIP status, BLE remote pairing, and flash-backed
 * tables for phone numbers, speed dials, entry codes and event logs. Each table is read block by
 * block and then converted into entries.
 */
using RenneZa.Device.Common;

namespace RenneZa.Device.MK64;

public interface IMk64CommunicationService : IDeviceCommunicationService<MK64Device>, IDeviceValidator
{
    Task<string> GetASDCommand(MK64Device device, string command);

    /// <summary>
    /// Two optional flags tune how the command text is built and terminated; both default to the
    /// usual form.
    /// </summary>
    Task<string> SetASDCommand(MK64Device device, string command, string arg, bool spaceOverrideEquals = false, bool lineEnding = true);

    Task<byte> GetNonce(MK64Device device);

    Task<RelayTestResponse> TestRelay(MK64Device device, bool isFirstRelay = true);

    Task<RelayStatusResponse> ReadRelayStatus(MK64Device device, bool isFirstRelay = true);

    bool IsSecondRelaySupported(MK64Device device);

    Task<MicrophoneTestResponse> TestMicrophoneAndSpeaker(MK64Device device);

    Task SetCTSMode(MK64Device device, bool isEnabled);

    Task<bool> IsCTSModeEnabled(MK64Device device);

    Task<bool> SetDeviceExternalFlash(MK64Device device, uint address, byte[] value);

    Task<DeviceInteractionStatus> ClearAudioFlash(MK64Device device);

    Task<PlayAudioResponse> PlayAudio(MK64Device device);

    Task<RegistrationStatus> GetRegistrationStatus(MK64Device mk64Device);

    Task<bool> IsAlarmActive(MK64Device mk64Device, AnnouncementStatus currentStatus);

    Task<AlarmMuteStatus> GetAlarmStatus(MK64Device mk64Device);

    Task SetAlarmStatus(MK64Device device, AlarmMuteStatus alarmMuteStatus);

    /// <summary>
    /// Sends a raw command byte with a payload and returns the reply bytes. Optional arguments
    /// override the timeout, allow waiting without sending, name the PayloadResponse code expected
    /// back, and turn retries off.
    /// </summary>
    Task<byte[]> PicCommand(MK64Device device, byte command, byte[] payload, int? overrideTimeOut = null, bool sendCommand = true, PayloadResponse? expectedResponse = null, bool retry = true);

    Task UploadData(MK64Device device, byte[] block);

    Task MiddlewareReset(MK64Device device);

    Task ClearSipEEParameters(MK64Device device);

    Task<bool> IsAlternateSipServer(MK64Device mk64Device);

    Task SwitchToMainSipServer(MK64Device device);

    Task UnitReset(MK64Device mk64Device);

    Task<bool> IsFlashEnabled(MK64Device mk64Device);

    Task<int> GetCardNumber(MK64Device mk64Device);

    Task<int> GetFacilityCode(MK64Device mk64Device);

    Task<NtpBaseTimeResult> GetNtpBaseTime(MK64Device mk64Device);

    /// <summary>
    /// The synchronous totals bound the block indices passed to the matching Get...Block methods.
    /// </summary>
    uint GetTotalPhoneEntries(MK64Device mk64Device);

    uint GetTotalPhoneBlocks(MK64Device mk64Device);

    uint GetTotalEntryCodes(MK64Device mk64Device);

    uint GetTotalSpeedDialBlocks(MK64Device mk64Device);

    uint GetTotalEntryCodeBlocks(MK64Device mk64Device);

    Task<byte[]> GetPhoneNumberBlock(MK64Device device, uint blockIndex);

    Task SetPhoneNumber(MK64Device device, PhoneEntry phoneEntry, int index);

    Task SetDialCodes(MK64Device device, List<byte> dialCodes);

    Task SetEntryCode(MK64Device device, EntryCode entryCode, int index);

    Task<byte[]> GetSpeedDialBlock(MK64Device device, uint blockIndex);

    Task<byte[]> GetEntryCodeBlock(MK64Device device, uint blockIndex);

    /// <summary>
    /// Turns blocks collected from GetPhoneNumberBlock into entries; ConvertFlashBlocksToEntryCodes
    /// does the same for GetEntryCodeBlock.
    /// </summary>
    List<PhoneEntry> ConvertFlashBlocksToPhoneEntries(List<byte[]> blocks);

    List<EntryCode> ConvertFlashBlocksToEntryCodes(List<byte[]> blocks);

    List<string> GetPhoneIndices(MK64Device device);

    /// <summary>
    /// The pairing window is given in whole seconds, limited by ushort to at most 65535.
    /// </summary>
    Task<bool> BLEStartPairing(MK64Device device, ushort timeoutSeconds);

    Task<bool> BLEStopPairing(MK64Device device);

    Task<string> BLEGetPairingStatus(MK64Device device);

    Task<int> BLEGetBondedDevicesCount(MK64Device device);

    Task<List<PairedRemote>> BLEGetAllPairedRemotes(MK64Device device);

    /// <summary>
    /// The index-based BLE queries return null when no result is produced for that index.
    /// </summary>
    Task<PairedRemote?> BLEGetPairedRemoteByIndex(MK64Device device, byte index);

    Task<string?> BLEGetRemoteMacAddress(MK64Device device, byte index);

    Task<RemoteBatteryInfo?> BLEGetRemoteBatteryInfo(MK64Device device, byte index);

    Task<RemoteLastUsedInfo?> BLEGetRemoteLastUsed(MK64Device device, byte index);

    Task<bool> BLERemoveBond(MK64Device device, byte index);

    Task<bool> BLERemoveAllBonds(MK64Device device);

    uint GetTotalEventLogEntries(MK64Device mk64Device);

    uint GetTotalEventLogBlocks(MK64Device mk64Device);

    Task<byte[]> GetEventLogBlock(MK64Device device, uint blockIndex);

    /// <summary>
    /// Event-log conversion takes both tenant-name arrays, so entries can be labelled from
    /// entry-code and phone-number tables read earlier.
    /// </summary>
    List<EventLog> ConvertFlashBlocksToEventLogEntries(List<byte[]> blocks, MK64Device device, string[] entryCodeTenantNames, string[] phoneNumberTenantNames);

    /// <summary>
    /// The read and end positions together mark which event-log entries remain to be read.
    /// </summary>
    Task<int> GetEventLogReadPosition(MK64Device device);

    Task SetEventLogReadPosition(MK64Device device, int position);

    Task<int> GetEventLogEndPosition(MK64Device device);

    Task<bool> GetLogDialPadErrors(MK64Device device);

    Task SetLogDialPadErrors(MK64Device device, bool value);

    Task<bool> GetDisplayLiveLogging(MK64Device device);

    Task SetDisplayLiveLogging(MK64Device device, bool value);

    /// <summary>
    /// Same parameters as TriggerRemoteFirmwareUpgrade on the upgrade service.
    /// </summary>
    Task TriggerRemoteUpgrade(MK64Device mk64Device, string host, int port);
}
