using CommunityToolkit.Mvvm.ComponentModel;

namespace RenneZa.Device.App.Models;

/// <summary>
/// A device's row in the diagnostics list, with the results of its tests.
/// </summary>
public partial class DiagnosticDeviceModel(DeviceModel deviceModel) : ObservableObject
{
    public DeviceModel DeviceModel { get; } = deviceModel;
    [ObservableProperty] private string? _micSpeakerResult;
    [ObservableProperty] private string? _cardReaderCardNumber;
    [ObservableProperty] private string? _cardReaderFacilityCode;
    [ObservableProperty] private DiagnosticRelayModel? _relayModel1;
    [ObservableProperty] private DiagnosticRelayModel? _relayModel2;
    [ObservableProperty] private bool _isDeviceAlarmTimeToggled;
}

/// <summary>
/// A device's row in the factory reset list; Step says where its reset is.
/// </summary>
public partial class FactoryResetDeviceModel : ObservableObject
{
    public DeviceModel DeviceModel { get; set; } = null!;
    [ObservableProperty] private string _step = string.Empty;
}

/// <summary>
/// A device whose credentials are being changed, which of them it has, and the password chosen for it.
/// </summary>
public partial class DeviceChangeCredentialModel : ObservableObject
{
    public DeviceModel DeviceModel { get; set; } = null!;
    public bool SupportsUsernameAndPassword { get; set; } = true;
    public bool SupportsSecurityCode { get; set; } = true;
    [ObservableProperty] private string? _password;
}

/// <summary>
/// A device in the firmware update list, with what is being put on it.
/// </summary>
public class DeviceFirmwareUpgradeModel(DeviceModel deviceModel)
{
    public DeviceModel DeviceModel { get; } = deviceModel;
    public FirmwareUpgradeModel FirmwareUpgradeModel { get; } = new();
    public FirmwareUpgradeModel MiddlewareUpgradeModel { get; } = new() { FirmwareType = MK64.FirmwareType.MK64 };
}

public partial class FirmwareUpgradeModel : ObservableObject
{
    [ObservableProperty] private string? _newVersion;
    [ObservableProperty] private bool _isCurrentlyUpgrading;
    public MK64.FirmwareType FirmwareType { get; init; } = MK64.FirmwareType.PIC;
    /// <summary>The versions the firmware indexes offer this device, newest first.</summary>
    public Avalonia.Collections.AvaloniaList<string> AvailableVersions { get; } = [];
}
