using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using RenneZa.Core.App.ViewModels;
using RenneZa.Device.App.Dto;

namespace RenneZa.Device.App.Models;

/// <summary>
/// One phone entry of a device as edited: the numbers as read (Original*) and as they stand now.
/// </summary>
public partial class PhoneEntryModel : ViewModelBase
{
    public PhoneEntryModel(string index, string primaryPhoneNumber, string rollOverPhoneNumber, bool supportsDialCodes)
    {
        Index = index;
        SupportsDialCodes = supportsDialCodes;
        _primaryPhoneNumber = OriginalPrimaryPhoneNumber = primaryPhoneNumber;
        _rollOverPhoneNumber = OriginalRollOverPhoneNumber = rollOverPhoneNumber;
    }

    public string Index { get; }
    public bool SupportsDialCodes { get; }

    [ObservableProperty] private string _primaryPhoneNumber;
    [ObservableProperty] private string _rollOverPhoneNumber;
    [ObservableProperty] private string _speedDial = string.Empty;
    [ObservableProperty] private string _tenantName = string.Empty;
    public string OriginalPrimaryPhoneNumber { get; set; }
    public string OriginalRollOverPhoneNumber { get; set; }
    public string OriginalSpeedDial { get; set; } = string.Empty;
    public string OriginalTenantName { get; set; } = string.Empty;

    /// <summary>
    /// Something the device holds was edited (the tenant name is kept offline only).
    /// </summary>
    public bool IsMemoryChanged => PrimaryPhoneNumber != OriginalPrimaryPhoneNumber
                                   || RollOverPhoneNumber != OriginalRollOverPhoneNumber
                                   || SpeedDial != OriginalSpeedDial;

    /// <summary>
    /// Nothing is set in the row: no numbers, speed dial or tenant name.
    /// </summary>
    public bool IsEmptyRow => string.IsNullOrEmpty(PrimaryPhoneNumber) && string.IsNullOrEmpty(RollOverPhoneNumber)
                              && string.IsNullOrEmpty(SpeedDial) && string.IsNullOrEmpty(TenantName);

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.PropertyName is nameof(SpeedDial) or nameof(RollOverPhoneNumber) or nameof(PrimaryPhoneNumber))
        {
            ValidateErrors();
        }
    }

    /// <summary>
    /// The rules of AddPhoneNumberViewModel: a roll-over number needs a primary one, and a speed
    /// dial needs a primary number; one error at a time.
    /// </summary>
    public void ValidateErrors()
    {
        ClearErrors(nameof(RollOverPhoneNumber));
        ClearErrors(nameof(PrimaryPhoneNumber));

        if (SupportsDialCodes && !string.IsNullOrEmpty(SpeedDial) && string.IsNullOrEmpty(PrimaryPhoneNumber))
        {
            AddError(nameof(PrimaryPhoneNumber), "Speed Dial set with no Primary Phone Number");
            return;
        }

        if (string.IsNullOrEmpty(PrimaryPhoneNumber) && !string.IsNullOrEmpty(RollOverPhoneNumber))
        {
            AddError(nameof(RollOverPhoneNumber), "Roll Over Phone Number set without Primary Phone Number");
        }
    }

    public void Clear()
    {
        PrimaryPhoneNumber = string.Empty;
        RollOverPhoneNumber = string.Empty;
        SpeedDial = string.Empty;
        TenantName = string.Empty;
    }

    /// <summary>
    /// Takes an imported or added entry, its dial code as the speed dial.
    /// </summary>
    public void Import(PhoneEntryDto dto)
    {
        PrimaryPhoneNumber = dto.PrimaryPhoneNumber ?? string.Empty;
        RollOverPhoneNumber = dto.RolloverPhoneNumber ?? string.Empty;
        SpeedDial = dto.DialCode ?? string.Empty;
        TenantName = dto.TenantName ?? string.Empty;
    }

    public void Import(PhoneEntryWithoutDialCodeDto dto)
    {
        PrimaryPhoneNumber = dto.PrimaryPhoneNumber ?? string.Empty;
        RollOverPhoneNumber = dto.RolloverPhoneNumber ?? string.Empty;
        TenantName = dto.TenantName ?? string.Empty;
    }

    /// <summary>
    /// Puts back the values as read, dropping the edits.
    /// </summary>
    public void CopyFromModel()
    {
        PrimaryPhoneNumber = OriginalPrimaryPhoneNumber;
        RollOverPhoneNumber = OriginalRollOverPhoneNumber;
        SpeedDial = OriginalSpeedDial;
        TenantName = OriginalTenantName;
    }
}
