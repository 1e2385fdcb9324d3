using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using RenneZa.Core.App.ViewModels;
using RenneZa.Device.App.Extensions;
using RenneZa.Device.App.Models;
using RenneZa.Device.Common;
using RenneZa.Device.MK64;

namespace RenneZa.Device.App.ViewModels;

/// <summary>
/// Add Entry Code window view model.
/// </summary>
public partial class AddEntryCodeViewModel : ViewModelBase
{
    public AddEntryCodeViewModel()
    {
        foreach (var day in Days)
        {
            day.PropertyChanged += (_, _) => ValidateErrors();
        }
    }

    #region Methods
    /// <summary>
    /// char.IsDigit also accepts non-Latin digits, but those sit above 255 and are dropped, so only
    /// '0' to '9' survive and the byte cast can't lose data. "12a34" gives "1234".
    /// </summary>
    private static string ConvertToOnlyNumbers(string value, bool convertEmptyToZero)
    {
        // Set value ascii value, take chars (done), should be digit (done), must be lower than 255 (done).
        value = System.Text.Encoding.ASCII.GetString(
            value
                .Where(char.IsDigit)
                .Where(x => x < 255)
                .Select(x => (byte)x)
                .ToArray()
        );

        // If specified, convert empty back to 0.
        if (convertEmptyToZero && value == string.Empty)
        {
            // Card and facility numbers never end up empty, and the card checks treat "0" as
            // "nothing entered".
            return "0";
        }

        // Return value.
        return value;
    }

    /// <inheritdoc/>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        // Call base.
        base.OnPropertyChanged(e);

        // Check we have error relevant change.
        switch (e.PropertyName)
        {
            // A property that feeds ValidateErrors must be listed here (the days refresh the
            // errors through the handler set in the constructor).
            case nameof(RelayFunction):
            case nameof(EntryType):
            case nameof(IsOneTime):
            case nameof(StartTime):
            case nameof(IsRelay1Enabled):
            case nameof(IsRelay2Enabled):
            case nameof(KeylessCode):
            case nameof(CardNumber):
            case nameof(TenantName):
            case nameof(FacilityCode):
            case nameof(EndTime):
                ValidateErrors();
                break;
        }
    }

    /// <summary>
    /// Validates the properties.
    /// </summary>
    private void ValidateErrors()
    {
        // Clear errors.
        ClearErrors(nameof(KeylessCode));
        ClearErrors(nameof(CardNumber));
        ClearErrors(nameof(RelayFunction));
        ClearErrors(nameof(EndTime));
        // Days and EndTime are cleared too because the rules below can add errors to them, and
        // otherwise old messages would linger.
        ClearErrors(nameof(Days));

        // If keyless code is empty and we want responses for it, show error.
        if (string.IsNullOrEmpty(KeylessCode) && (EntryType?.Model is EntryCodeEntryType.KeyOnly or EntryCodeEntryType.CardAndKey))
        {
            // EntryType is non-null here because the pattern matched; a missing Description
            // attribute just leaves the prefix empty.
            AddError(nameof(KeylessCode), $"{EntryType.Model.GetAttribute<DescriptionAttribute>()?.Description} Entry Type selected with no Keyless Code entered");
        }

        // Otherwise if we have value, make sure appropriate entry type selected.
        else if (!string.IsNullOrEmpty(KeylessCode) && EntryType?.Model is null or EntryCodeEntryType.None or EntryCodeEntryType.CardOnly)
        {
            // A null EntryType counts the same as Disabled.
            AddError(nameof(KeylessCode), "Keyless Code entered without Keyless Entry Type selected");
        }

        // If card number is empty and entry type cares about it, show error.
        if (CardNumber == "0" && EntryType?.Model is EntryCodeEntryType.CardOnly or EntryCodeEntryType.CardAndKey)
        {
            // "0" stands for no card, since an empty card number is always turned back into "0".
            AddError(nameof(CardNumber), $"{EntryType.Model.GetAttribute<DescriptionAttribute>()?.Description} Entry Type selected with no Card Number entered");
        }

        // Otherwise if we have value, make sure appropriate entry type selected.
        else if (CardNumber != "0" && EntryType?.Model is null or EntryCodeEntryType.None or EntryCodeEntryType.KeyOnly)
        {
            AddError(nameof(CardNumber), "Card Number entered without Card Entry Type selected");
        }

        // If entry type set and relay function is not then show error.
        if (EntryType is not null && EntryType.Model is not EntryCodeEntryType.None &&
            RelayFunction?.Model is null or EntryCodeRelayFunction.None)
        {
            // No relay function chosen (the list offers no Disabled) counts the same as Disabled.
            AddError(nameof(RelayFunction), "Database Entry with no relay action selected");
        }

        // If relay function is set, but no active day, present error.
        if (RelayFunction is not null && RelayFunction.Model is not EntryCodeRelayFunction.None)
        {
            // If no day is active.
            if (Days.All(x => !x.Enabled))
            {
                // Days are only required once a relay function other than Disabled is chosen.
                AddError(nameof(Days), "Database Entry with no active days");
            }
        }

        // If relay function is set, but no selected relay, present error.
        if (RelayFunction is not null && RelayFunction.Model is not EntryCodeRelayFunction.None
            && !IsRelay1Enabled && !IsRelay2Enabled)
        {
            // This uses the same key and text as the earlier relay check, so both can add the same
            // message.
            AddError(nameof(RelayFunction), "Database Entry with no relay action selected");
        }

        // Calculate start and end time in minutes.
        var start = (int)StartTime.TotalMinutes % TimeSpan.MinutesPerDay;
        // Minutes are taken modulo one day, so 24:30 counts as 30 and seconds are dropped.
        var end = (int)EndTime.TotalMinutes % TimeSpan.MinutesPerDay;

        // If end time is later than start time, all is fine.
        if (start < end)
        {
            // The window can't cross midnight, so 22:00 to 02:00 fails this test and gets an
            // error.
            return;
        }

        // If start and end time are both zero, the whole day is covered.
        if (start == 0 && end == 0)
        {
            // Only 00:00 to 00:00 means the whole day; equal non-zero times such as 08:00 to 08:00
            // are rejected.
            return;
        }

        // Otherwise error out.
        AddError(nameof(EndTime), "Stop Time must be later than Start Time");
    }

    /// <summary>
    /// Convert to dto.
    /// </summary>
    /// <returns>Dto instance.</returns>
    public EntryCode ToDto()
        => new(
            RelayFunction?.Model ?? EntryCodeRelayFunction.None,
            IsRelay1Enabled,
            IsRelay2Enabled,
            IsOneTime,
            EntryType?.Model ?? EntryCodeEntryType.None,
            KeylessCode,
            CardNumber,
            FacilityCode,
            Days[0].Enabled,
            Days[1].Enabled,
            Days[2].Enabled,
            Days[3].Enabled,
            Days[4].Enabled,
            Days[5].Enabled,
            Days[6].Enabled,
            StartTime,
            EndTime,
            TenantName
        );
    #endregion

    #region Commands
    /// <summary>
    /// Gets the command that handles adding entry code.
    /// </summary>
    public ICommand AddEntryCodeCommand => CreateCommand(AddEntryCode);

    /// <summary>
    /// Adds entry code and closes.
    /// </summary>
    private void AddEntryCode()
    {
        // Indicate we have intention to add entry code.
        IsCompleted = true;

        // Close.
        Close?.Invoke();
    }
    #endregion

    #region Data Bindings
    /// <summary>
    /// Gets the Entry relay functions.
    /// </summary>
    public ObservableCollection<EntryCodeRelayFunctionModel> EntryRelayFunctions { get; } = Enum
        .GetValues<EntryCodeRelayFunction>()
        .Where(x => x != EntryCodeRelayFunction.None)
        .Select(x => new EntryCodeRelayFunctionModel(x))
        .ToObservableCollection();

    /// <summary>
    /// Gets the entry type options.
    /// </summary>
    public ObservableCollection<EntryCodeEntryTypeModel> EntryTypeOptions { get; } = Enum
        .GetValues<EntryCodeEntryType>()
        .Where(x => x != EntryCodeEntryType.None)
        .Select(x => new EntryCodeEntryTypeModel(x))
        .ToObservableCollection();

    /// <summary>
    /// Gets the entry code days.
    /// </summary>
    public ObservableCollection<EntryCodeDayModel> Days { get; } = new()
    {
        new("Sunday"),
        new("Monday"),
        new("Tuesday"),
        new("Wednesday"),
        new("Thursday"),
        new("Friday"),
        new("Saturday"),
    };

    /// <summary>
    /// Gets or sets the entry index.
    /// </summary>
    [ObservableProperty]
    private int _index;

    /// <summary>
    /// Gets or sets the relay function.
    /// </summary>
    [ObservableProperty]
    private EntryCodeRelayFunctionModel? _relayFunction;

    /// <summary>
    /// Gets or sets the entry type.
    /// </summary>
    [ObservableProperty]
    private EntryCodeEntryTypeModel? _entryType;

    /// <summary>
    /// Gets or sets if relay 1 should be controlled by this code.
    /// </summary>
    [ObservableProperty]
    private bool _isRelay1Enabled;

    /// <summary>
    /// Gets or sets if relay 2 should be controlled by this code.
    /// </summary>
    [ObservableProperty]
    private bool _isRelay2Enabled;

    /// <summary>
    /// Gets or sets is one-time card.
    /// </summary>
    [ObservableProperty]
    private bool _isOneTime;

    /// <summary>
    /// Gets or sets the keyless code.
    /// </summary>
    [ObservableProperty]
    private string _keylessCode = "";

    /// <inheritdoc/>
    partial void OnKeylessCodeChanged(string value)
    {
        // Always only contains numbers; scheduled like the card number, since a box being typed in
        // takes no new value from inside its own change.
        Dispatcher.UIThread.Post(() => KeylessCode = ConvertToOnlyNumbers(KeylessCode, false));

        // If longer than allowed, trim.
        if (KeylessCode.Length > 6)
        {
            // The trim is queued on the UI thread instead of done here, so the value can briefly
            // stay longer than six digits until the posted action runs.
            Dispatcher.UIThread.Post(() =>
            {
                // This is checked again because the code may have changed between posting and
                // running, and only a value still over six digits gets cut.
                if (KeylessCode.Length > 6)
                {
                    KeylessCode = KeylessCode[..6];
                }
            });
        }
    }

    /// <summary>
    /// Gets or sets the card number.
    /// </summary>
    [ObservableProperty]
    private string _cardNumber = "0";

    /// <inheritdoc/>
    partial void OnCardNumberChanged(string value)
    {
        // Always only contains numbers.
        value = ConvertToOnlyNumbers(value, true);

        // If associated ushort max, return that instead.
        if (int.TryParse(value, out var code) && code > ushort.MaxValue)
        {
            // This clamps to the ushort range, so "70000" becomes "65535".
            value = ushort.MaxValue.ToString();
        }

        // Schedule update.
        Dispatcher.UIThread.Post(() => CardNumber = value);
    }

    /// <summary>
    /// Gets or sets the facility code.
    /// </summary>
    [ObservableProperty]
    private string _facilityCode = "0";

    /// <inheritdoc/>
    partial void OnFacilityCodeChanged(string value)
    {
        // Always only contains numbers.
        value = ConvertToOnlyNumbers(value, true);

        // If associated byte max, return that instead.
        if (int.TryParse(value, out var code) && code > byte.MaxValue)
        {
            // This clamps to the byte range, so "300" becomes "255".
            value = byte.MaxValue.ToString();
        }

        // Schedule update.
        Dispatcher.UIThread.Post(() => FacilityCode = value);
    }

    /// <summary>
    /// Gets or sets the start time.
    /// </summary>
    [ObservableProperty]
    private TimeSpan _startTime;

    /// <summary>
    /// Gets or sets the end time.
    /// </summary>
    [ObservableProperty]
    private TimeSpan _endTime;

    /// <summary>
    /// Gets or sets the tenant name.
    /// </summary>
    [ObservableProperty]
    private string _tenantName = "";

    /// <summary>
    /// Gets or sets if we have closed the dialog indicating that we want to perform add.
    /// </summary>
    [ObservableProperty]
    private bool _isCompleted;
    #endregion
}
