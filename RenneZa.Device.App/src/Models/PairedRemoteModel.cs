using RenneZa.Device.Common;

namespace RenneZa.Device.App.Models;

/// <summary>
/// A remote paired to a device (004 PairedRemote) as a row the remotes list can refresh in place.
/// </summary>
public partial class PairedRemoteModel(PairedRemote remote) : ObservableObject
{
    public byte Index { get; } = remote.Index;
    [ObservableProperty] private int _displayIndex = remote.DisplayIndex;
    [ObservableProperty] private string? _macAddress = remote.MacAddress;
    [ObservableProperty] private bool _isPaired = remote.IsPaired;
    [ObservableProperty] private double _batteryVoltage = remote.BatteryVoltage;
    [ObservableProperty] private ushort _rawVoltage = remote.RawVoltage;
    [ObservableProperty] private BatteryStatus _batteryStatus = remote.BatteryStatus;
    [ObservableProperty] private DateTime? _lastUsed = remote.LastUsed;
    [ObservableProperty] private uint _millisecondsSinceLastCheckIn = remote.MillisecondsSinceLastCheckIn;
}
