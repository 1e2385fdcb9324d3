using CommunityToolkit.Mvvm.ComponentModel;
using RenneZa.Device.MK64;

namespace RenneZa.Device.App.Models;

/// <summary>
/// One entry code of a device as edited: the code as read and its fields as they stand now.
/// </summary>
public partial class EntryCodeModel : ObservableObject
{
    public EntryCodeModel(int index, EntryCode code)
    {
        Index = index;
        Original = code;
        _relayFunction = code.RelayFunction;
        _isRelay1Enabled = code.IsRelay1Enabled;
        _isRelay2Enabled = code.IsRelay2Enabled;
        _isOneTime = code.IsOneTime;
        _entryType = code.EntryType;
        _keylessCode = code.KeylessCode;
        _cardNumber = code.CardNumber;
        _facilityCode = code.FacilityCode;
        _sundayEnabled = code.SundayEnabled;
        _mondayEnabled = code.MondayEnabled;
        _tuesdayEnabled = code.TuesdayEnabled;
        _wednesdayEnabled = code.WednesdayEnabled;
        _thursdayEnabled = code.ThursdayEnabled;
        _fridayEnabled = code.FridayEnabled;
        _saturdayEnabled = code.SaturdayEnabled;
        _startTime = code.StartTimeMinutes;
        _endTime = code.EndTimeMinutes;
        _tenantName = OriginalTenantName = code.TenantName;
    }

    public int Index { get; }
    public EntryCode Original { get; private set; }
    public string? OriginalTenantName { get; set; }

    [ObservableProperty] private EntryCodeRelayFunction _relayFunction;
    [ObservableProperty] private bool _isRelay1Enabled;
    [ObservableProperty] private bool _isRelay2Enabled;
    [ObservableProperty] private bool _isOneTime;
    [ObservableProperty] private EntryCodeEntryType _entryType;
    [ObservableProperty] private string _keylessCode;
    [ObservableProperty] private string _cardNumber;
    [ObservableProperty] private string _facilityCode;
    [ObservableProperty] private bool _sundayEnabled;
    [ObservableProperty] private bool _mondayEnabled;
    [ObservableProperty] private bool _tuesdayEnabled;
    [ObservableProperty] private bool _wednesdayEnabled;
    [ObservableProperty] private bool _thursdayEnabled;
    [ObservableProperty] private bool _fridayEnabled;
    [ObservableProperty] private bool _saturdayEnabled;
    [ObservableProperty] private TimeSpan _startTime;
    [ObservableProperty] private TimeSpan _endTime;
    [ObservableProperty] private string? _tenantName;

    /// <summary>
    /// Something the device holds was edited (the tenant name is kept offline only).
    /// </summary>
    public bool IsAnyMemoryChanges => ToModel() with { TenantName = Original.TenantName } != Original;

    public EntryCode ToModel() => new(RelayFunction, IsRelay1Enabled, IsRelay2Enabled, IsOneTime, EntryType,
        KeylessCode, CardNumber, FacilityCode, SundayEnabled, MondayEnabled, TuesdayEnabled, WednesdayEnabled,
        ThursdayEnabled, FridayEnabled, SaturdayEnabled, StartTime, EndTime, TenantName ?? string.Empty);
}
