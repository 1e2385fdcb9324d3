using System.Collections.ObjectModel;
using RenneZa.Device.App.Models;
using RenneZa.WPF.Utilities;

namespace RenneZa.Device.App.ViewModels;

public class AddEntryCodeViewModel : BaseParameterViewModel
{
    #region TenantName
    /// <summary>
    /// Gets or sets the TenantName value.
    /// </summary>
    public string? TenantName { get => _TenantName; set => SetProperty(ref _TenantName, value); }
    string? _TenantName;
    #endregion

    #region EntryTypeOptions
    /// <summary>
    /// Gets the EntryTypeOptions value.
    /// </summary>
    public ObservableCollection<EntryCodeEntryTypeModel>? EntryTypeOptions { get; }
        = new([
            new() { Name = "PIN Code" },
            new() { Name = "KeyFob Code" },
            new() { Name = "WigWag Code" },
            new() { Name = "KeyLess Access Code" },
            new() { Name = "Prox Card" },
            ]);
    #endregion

    #region EntryType
    /// <summary>
    /// Gets or sets the EntryType value.
    /// </summary>
    public EntryCodeEntryTypeModel? EntryType { get => _EntryType; set => SetProperty(ref _EntryType, value); }
    EntryCodeEntryTypeModel? _EntryType;
    #endregion

    #region KeylessCode
    /// <summary>
    /// Gets or sets the KeylessCode value.
    /// </summary>
    public string? KeylessCode { get => _KeylessCode; set => SetProperty(ref _KeylessCode, value); }
    string? _KeylessCode;
    #endregion

    #region CardNumber
    /// <summary>
    /// Gets or sets the CardNumber value.
    /// </summary>
    public string? CardNumber { get => _CardNumber; set => SetProperty(ref _CardNumber, value); }
    string? _CardNumber;
    #endregion

    #region FacilityCode
    /// <summary>
    /// Gets or sets the FacilityCode value.
    /// </summary>
    public string? FacilityCode { get => _FacilityCode; set => SetProperty(ref _FacilityCode, value); }
    string? _FacilityCode;
    #endregion

    #region EntryRelayFunctions
    /// <summary>
    /// Gets the EntryRelayFunctions value.
    /// </summary>
    public ObservableCollection<EntryCodeRelayFunctionModel> EntryRelayFunctions { get; }
        = new([
            new() { Name = "Relay 2 Follows Relay 1"},
            new() { Name = "Relay 2 Opposite of Relay 1"},
            new() { Name = "Relay 2 Delayed"},
            new() { Name = "Relay 2 Delayed follows Relay 1"},
            new() { Name = "2nd Configurable Output"},
            new() { Name = "Disarm Alarm"}
            ]);
    #endregion
    #region RelayFunction
    /// <summary>
    /// Gets or sets the RelayFunction value.
    /// </summary>
    public EntryCodeRelayFunctionModel? RelayFunction { get => _RelayFunction; set => SetProperty(ref _RelayFunction, value); }
    EntryCodeRelayFunctionModel? _RelayFunction;
    #endregion

    #region IsRelay1Enabled
    /// <summary>
    /// Gets or sets the IsRelay1Enabled value.
    /// </summary>
    public bool IsRelay1Enabled { get => _IsRelay1Enabled; set => SetProperty(ref _IsRelay1Enabled, value); }
    /// <summary>
    /// Relay 1 and Relay 2 are separate flags, and nothing here stops both from being off.
    /// </summary>
    bool _IsRelay1Enabled;
    #endregion

    #region IsRelay2Enabled
    /// <summary>
    /// Gets or sets the IsRelay2Enabled value.
    /// </summary>
    public bool IsRelay2Enabled { get => _IsRelay2Enabled; set => SetProperty(ref _IsRelay2Enabled, value); }
    bool _IsRelay2Enabled;
    #endregion

    #region IsOneTime
    /// <summary>
    /// Gets or sets the IsOneTime value.
    /// </summary>
    public bool IsOneTime { get => _IsOneTime; set => SetProperty(ref _IsOneTime, value); }
    /// <summary>
    /// IsOneTime is stored on its own and does not clear the days or the time window.
    /// </summary>
    bool _IsOneTime;
    #endregion

    #region Days
    /// <summary>
    /// Gets the Days value.
    /// </summary>
    public ObservableCollection<EntryCodeDayModel> Days { get; }
        = [
            new() { Name = "Mon" },
            new() { Name = "Tue" },
            new() { Name = "Wed" },
            new() { Name = "Thu" },
            new() { Name = "Fri"},
            new() { Name = "Sat" },
            new() { Name = "Sun" }
        ];
    #endregion

    #region StartTime
    /// <summary>
    /// Gets or sets the StartTime value.
    /// </summary>
    public TimeSpan StartTime { get => _StartTime; set => SetProperty(ref _StartTime, value); }
    /// <summary>
    /// StartTime and EndTime both default to TimeSpan.Zero, and no check here requires EndTime to
    /// come after StartTime.
    /// </summary>
    TimeSpan _StartTime;
    #endregion

    #region EndTime
    /// <summary>
    /// Gets or sets the EndTime value.
    /// </summary>
    public TimeSpan EndTime { get => _EndTime; set => SetProperty(ref _EndTime, value); }
    TimeSpan _EndTime;
    #endregion
}
