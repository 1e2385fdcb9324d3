using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using RenneZa.Device.Common;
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
        ScheduleDays = new[] { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" }
            .Select(x => new EntryCodeDayModel(x)).ToList();
        foreach (var day in ScheduleDays)
        {
            day.PropertyChanged += (_, _) => OnPropertyChanged(nameof(ScheduleDescription));
        }

        _keylessCode = _cardNumber = _facilityCode = string.Empty;
        CopyFrom(code);
        OriginalTenantName = code.TenantName;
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
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ScheduleTimeText))] private TimeSpan _startTime;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ScheduleTimeText))] private TimeSpan _endTime;
    [ObservableProperty] private string? _tenantName;

    /// <summary>
    /// Marked for the row commands (read last card, export of the checked rows, add to devices).
    /// </summary>
    [ObservableProperty] private bool _isChecked;
    [ObservableProperty] private bool _checkboxVisibility;
    [ObservableProperty] private bool _isMultipleDevices;

    /// <summary>
    /// The days the code works on, Sunday first as in <see cref="EntryCode"/>.
    /// </summary>
    public List<EntryCodeDayModel> ScheduleDays { get; }

    public bool SundayEnabled => ScheduleDays[0].Enabled;
    public bool MondayEnabled => ScheduleDays[1].Enabled;
    public bool TuesdayEnabled => ScheduleDays[2].Enabled;
    public bool WednesdayEnabled => ScheduleDays[3].Enabled;
    public bool ThursdayEnabled => ScheduleDays[4].Enabled;
    public bool FridayEnabled => ScheduleDays[5].Enabled;
    public bool SaturdayEnabled => ScheduleDays[6].Enabled;

    /// <summary>
    /// 00:00 to 00:00 (stored as 24:00) is the whole day.
    /// </summary>
    public string ScheduleTimeText => (int)StartTime.TotalMinutes % 1440 == 0 && (int)EndTime.TotalMinutes % 1440 == 0
        ? "All day"
        : $"{StartTime:hh\\:mm}-{EndTime:hh\\:mm}";

    public string ScheduleDescription => ScheduleDays.Count(x => x.Enabled) switch
    {
        0 => "No days",
        7 => "Every day",
        _ => string.Join(" ", ScheduleDays.Where(x => x.Enabled).Select(x => x.Name[..2]))
    };

    /// <summary>
    /// Something the device holds was edited (the tenant name is kept offline only).
    /// </summary>
    public bool IsAnyMemoryChanges => ToModel() with { TenantName = Original.TenantName } != Original;

    public bool IsEmpty => ToModel().IsEmpty();

    public EntryCode ToModel() => new(RelayFunction, IsRelay1Enabled, IsRelay2Enabled, IsOneTime, EntryType,
        KeylessCode, CardNumber, FacilityCode, SundayEnabled, MondayEnabled, TuesdayEnabled, WednesdayEnabled,
        ThursdayEnabled, FridayEnabled, SaturdayEnabled, StartTime, EndTime, TenantName ?? string.Empty);

    /// <summary>
    /// Takes every field of the code, its tenant name included.
    /// </summary>
    public void CopyFrom(EntryCode code)
    {
        RelayFunction = code.RelayFunction;
        IsRelay1Enabled = code.IsRelay1Enabled;
        IsRelay2Enabled = code.IsRelay2Enabled;
        IsOneTime = code.IsOneTime;
        EntryType = code.EntryType;
        KeylessCode = code.KeylessCode;
        CardNumber = code.CardNumber;
        FacilityCode = code.FacilityCode;
        bool[] days = [code.SundayEnabled, code.MondayEnabled, code.TuesdayEnabled, code.WednesdayEnabled,
            code.ThursdayEnabled, code.FridayEnabled, code.SaturdayEnabled];
        for (var i = 0; i < days.Length; i++)
        {
            ScheduleDays[i].Enabled = days[i];
        }

        StartTime = code.StartTimeMinutes;
        EndTime = code.EndTimeMinutes;
        TenantName = code.TenantName;
    }

    /// <summary>
    /// Puts back the code as read, dropping the edits.
    /// </summary>
    public void RevertChanges()
    {
        CopyFrom(Original);
        TenantName = OriginalTenantName;
    }

    /// <summary>
    /// The code as it stands is now what the device holds.
    /// </summary>
    public void AcceptChanges()
    {
        Original = ToModel();
        OriginalTenantName = TenantName;
    }
}

/// <summary>
/// One day of an entry code's schedule; Enabled is the one per-day flag the views and view models bind.
/// </summary>
public partial class EntryCodeDayModel(string name) : ObservableObject
{
    public string Name { get; } = name;

    [ObservableProperty] private bool _enabled;
}

/// <summary>
/// An entry type as the add dialog offers it.
/// </summary>
public class EntryCodeEntryTypeModel(EntryCodeEntryType model)
{
    public EntryCodeEntryType Model { get; } = model;
    public string Name { get; } = model.GetAttribute<DescriptionAttribute>()?.Description ?? model.ToString();
}

/// <summary>
/// A relay function as the add dialog offers it.
/// </summary>
public class EntryCodeRelayFunctionModel(EntryCodeRelayFunction model)
{
    public EntryCodeRelayFunction Model { get; } = model;
    public string Name { get; } = model.GetAttribute<DescriptionAttribute>()?.Description ?? model.ToString();
}
