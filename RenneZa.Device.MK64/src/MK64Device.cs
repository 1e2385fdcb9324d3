/*
 * Holds what the app knows about one MK64 unit: the discovery fields copied in by the constructor,
 * versions and login data, alarm and registration state, and two pairs of parameter caches. On
 * every lookup a pending value set through an Update method overrides the value read off the unit
 * through a Set method. A Remove method drops only the pending value, so the read value shows
 * again. The DeviceSocket setter moves the announcement subscription to each new socket, so
 * OnAnnouncementReceived follows the current link.
 */
using System.Globalization;
using RenneZa.Device.Common;

namespace RenneZa.Device.MK64;

/// <summary>
/// An MK64 unit: what discovery found, the link and login state, and the parameter caches. The
/// pending caches hold values set but not yet written; the read caches hold values read off the unit.
/// Both are keyed by "MemoryType:HexAddress" for PIC bytes and by the ASD command for ASD values.
/// </summary>
public class MK64Device : ISupportedDevice
{
    private TcpSocketInterface? _deviceSocket;

    /// <summary>
    /// Fields are assigned once here; later changes on the discovery object are not followed.
    /// </summary>
    public MK64Device(IDevice device)
    {
        DisplayName = device.DisplayName;
        IPAddress = device.IPAddress;
        MACAddress = device.MACAddress;
        UnformattedMACAddress = device.UnformattedMACAddress;
        Family = device.Family;
        Id = device.Id;
        IsSupported = device.IsSupported;
        Port = device.Port;
        Status = device.Status;
        LastSeen = device.LastSeen;
    }

    public string DisplayName { get; set; }
    public string? Family { get; set; }
    public string Id { get; set; }
    public string IPAddress { get; set; }
    public bool IsSupported { get; set; }
    public bool IsSelected { get; set; }
    public DateTime? LastSeen { get; set; }
    public string? MACAddress { get; set; }
    public string UnformattedMACAddress { get; set; }
    public int? Port { get; set; }
    public DeviceStatus Status { get; set; }

    /// <summary>
    /// Starts with one free slot and allows at most one holder at a time.
    /// </summary>
    public SemaphoreSlim DeviceSemaphore { get; set; } = new(1, 1);
    public bool IsRebootRequired { get; set; }
    /// <summary>
    /// Null when the version text does not parse as an invariant-culture number: "1.41" gives
    /// 1.41m, while "V1.41" gives null.
    /// </summary>
    public decimal? MiddlewareVersionDecimal => ToDecimal(MiddlewareVersion);
    public decimal? FirmwareVersionDecimal => ToDecimal(FirmwareVersion);
    /// <summary>
    /// A null message counts as not registered, as does any message containing NOT_REGISTERED in
    /// any letter case.
    /// </summary>
    public RegistrationStatus RegistrationStatus =>
        RegistrationMessage?.Contains("NOT_REGISTERED", StringComparison.OrdinalIgnoreCase) ?? true
            ? RegistrationStatus.NotRegistered
            : RegistrationStatus.Registered;
    public event Action<AnnouncementStatus>? OnAnnouncementReceived;
    public bool IsAlarmNotified { get; set; }
    public List<IAppParameter> Parameters { get; set; } = new();
    public string FirmwareName { get; set; }
    public string FirmwareVersion { get; set; }
    public string MiddlewareVersion { get; set; }
    public byte? ProductCode { get; set; }

    public string Username { get; set; }
    public string Password { get; set; }
    public string SecurityCode { get; set; }
    public string? PendingSecurityCode { get; set; }
    public bool IsPicAuthenticated { get; set; }
    public bool EnvironmentRequiresSave { get; set; }
    public string? RegistrationMessage { get; set; }
    public DateTime LastBLECommandTime { get; set; }
    public AlarmMuteStatus AlarmMuteStatus { get; set; }
    public bool IsEmergencyDevice { get; set; }

    /// <summary>
    /// The link; the unit's announcements on it are passed on through OnAnnouncementReceived.
    /// </summary>
    public TcpSocketInterface? DeviceSocket
    {
        get => _deviceSocket;
        set
        {
            // Detaching first means a replaced socket no longer raises this device's event.
            // Reassigning the same socket leaves exactly one subscription.
            if (_deviceSocket != null) _deviceSocket.OnAnnouncementReceived -= RaiseAnnouncement;
            _deviceSocket = value;
            if (_deviceSocket != null) _deviceSocket.OnAnnouncementReceived += RaiseAnnouncement;
        }
    }

    public Dictionary<string, byte> PICParameterCache { get; } = new();
    public Dictionary<string, byte> PICReadParameterCache { get; } = new();
    public Dictionary<string, string> ASDParameterCache { get; } = new();
    public Dictionary<string, string> ASDReadParameterCache { get; } = new();

    /// <summary>
    /// Address 0x24 in EE memory gives "EE:24": the enum name, a colon and uppercase hex without
    /// padding.
    /// </summary>
    public string GetCacheFormatString(uint address, MemoryDataType memoryDataType) => $"{memoryDataType}:{address:X}";

    public bool IsASDParameterCached(string command) =>
        ASDParameterCache.ContainsKey(command) || ASDReadParameterCache.ContainsKey(command);

    /// <summary>
    /// Unlike GetCachedPICByte, this throws KeyNotFoundException when the command is in neither
    /// cache, so check IsASDParameterCached first.
    /// </summary>
    public string GetCachedASDParameter(string command) =>
        ASDParameterCache.TryGetValue(command, out var value) ? value : ASDReadParameterCache[command];

    /// <summary>
    /// Records a value read off the unit; a pending value for the same command still wins on
    /// lookup.
    /// </summary>
    public void SetCachedASDParameter(string command, string value) => ASDReadParameterCache[command] = value;

    public void UpdateCachedASDParameter(string command, string value) => ASDParameterCache[command] = value;

    public void RemoveCachedASDParameter(string command) => ASDParameterCache.Remove(command);

    public bool IsPICByteCached(uint address, MemoryDataType memoryDataType)
    {
        var key = GetCacheFormatString(address, memoryDataType);
        return PICParameterCache.ContainsKey(key) || PICReadParameterCache.ContainsKey(key);
    }

    /// <summary>
    /// The pending value if there is one, else the value read; 0 when the byte is in neither cache.
    /// </summary>
    public byte GetCachedPICByte(uint address, MemoryDataType memoryDataType)
    {
        var key = GetCacheFormatString(address, memoryDataType);
        // Example: with pending 5 and read 9 for the same key this returns 5; after
        // RemoveCachedPICParameter the same call returns 9.
        return PICParameterCache.TryGetValue(key, out var value) ? value : PICReadParameterCache.GetValueOrDefault(key);
    }

    public void SetCachedPICByte(uint address, MemoryDataType memoryDataType, byte value) =>
        PICReadParameterCache[GetCacheFormatString(address, memoryDataType)] = value;

    public void UpdateCachedPICParameter(uint address, MemoryDataType memoryDataType, byte value) =>
        PICParameterCache[GetCacheFormatString(address, memoryDataType)] = value;

    public void RemoveCachedPICParameter(uint address, MemoryDataType memoryDataType) =>
        PICParameterCache.Remove(GetCacheFormatString(address, memoryDataType));

    private void RaiseAnnouncement(AnnouncementStatus status) => OnAnnouncementReceived?.Invoke(status);

    private static decimal? ToDecimal(string? version) =>
        decimal.TryParse(version, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : null;
}
