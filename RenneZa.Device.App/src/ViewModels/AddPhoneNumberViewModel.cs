/*
 * Backs a form that collects a speed dial code, a primary phone number and a roll-over phone
 * number for a tenant. Whenever any of the three inputs changes, all three are validated together.
 * Change hooks posted to the UI thread trim the phone numbers to 20 characters and strip
 * non-digits from the speed dial, and each such rewrite raises another change, so validation runs
 * again. The command sets IsCompleted and invokes Close, and ToDto copies the fields out.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using RenneZa.Core.App.ViewModels;
using RenneZa.Device.App.Dto;
using RenneZa.Device.App.Extensions;

namespace RenneZa.Device.App.ViewModels;

public partial class AddPhoneNumberViewModel : ViewModelBase
{
    [ObservableProperty]
    private bool _hasDialCodes;

    [ObservableProperty]
    private string _tenantName = string.Empty;

    [ObservableProperty]
    private string _primaryPhoneNumber = string.Empty;

    [ObservableProperty]
    private string _rollOverPhoneNumber = string.Empty;

    [ObservableProperty]
    private string _speedDial = string.Empty;

    [ObservableProperty]
    private bool _isCompleted;
    
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Only the three inputs trigger validation, so changing HasDialCodes or DialCodesInUse
        // leaves existing errors as they are.
        if (e.PropertyName is nameof(SpeedDial) or nameof(RollOverPhoneNumber) or nameof(PrimaryPhoneNumber))
        {
            ValidateErrors();
        }
    }

    private void ValidateErrors()
    {
        // All three error lists are cleared first so stale errors vanish, and each branch returns,
        // so at most one error exists after a pass.
        ClearErrors(nameof(RollOverPhoneNumber));
        ClearErrors(nameof(PrimaryPhoneNumber));
        ClearErrors(nameof(SpeedDial));

        // With DialCodesInUse holding "12", a SpeedDial of "12" is flagged whatever the phone
        // numbers hold.
        if (HasDialCodes && DialCodesInUse.Contains(SpeedDial))
        {
            AddError(nameof(SpeedDial), "Speed Dial number is already in use.");
            return;
        }

        if (HasDialCodes && string.IsNullOrEmpty(SpeedDial) && !string.IsNullOrEmpty(RollOverPhoneNumber))
        {
            string error = string.IsNullOrEmpty(PrimaryPhoneNumber)
                ? "Roll Over Phone Number set without Speed Dial or Primary Phone Number"
                : "Roll Over Phone Number set without Speed Dial";
            AddError(nameof(RollOverPhoneNumber), error);
            return;
        }

        if (HasDialCodes && !string.IsNullOrEmpty(SpeedDial) && string.IsNullOrEmpty(PrimaryPhoneNumber))
        {
            AddError(nameof(PrimaryPhoneNumber), "Speed Dial set with no Primary Phone Number");
            return;
        }

        // This check applies even when HasDialCodes is false.
        if (string.IsNullOrEmpty(PrimaryPhoneNumber) && !string.IsNullOrEmpty(RollOverPhoneNumber))
        {
            AddError(nameof(RollOverPhoneNumber), "Roll Over Phone Number set without Primary Phone Number");
            return;
        }
    }

    public ICommand AddPhoneNumberCommand => CreateCommand(AddPhoneNumber);

    public HashSet<string> DialCodesInUse { get; set; }

    private void AddPhoneNumber()
    {
        // IsCompleted is set before Close, so it is already true when any close handler runs.
        IsCompleted = true;
        Close?.Invoke();
    }

    public PhoneEntryDto ToDto()
    {
        return new PhoneEntryDto
        {
            DialCode = SpeedDial, PrimaryPhoneNumber = PrimaryPhoneNumber, RolloverPhoneNumber = RollOverPhoneNumber,
            TenantName = TenantName
        };
    }

    partial void OnPrimaryPhoneNumberChanged(string value)
    {
        // The trim is posted rather than done inline, so the write happens after the current
        // setter finishes. A 25-character entry becomes its first 20 characters.
        if(value?.Length > 20)
            Dispatcher.UIThread.Post(() =>
            {
                if (value?.Length > 20)
                {
                    PrimaryPhoneNumber = value.Substring(0,20);
                }
            });
    }

    partial void OnRollOverPhoneNumberChanged(string value)
    {
        if(value?.Length > 20)
            Dispatcher.UIThread.Post(() =>
            {
                if (value?.Length > 20)
                {
                    RollOverPhoneNumber = value.Substring(0,20);
                }    
            });
    }

    partial void OnSpeedDialChanged(string value)
    {
        // Every change posts a rewrite, including changes made by the rewrite itself. "a1b2"
        // becomes "12", and the next post yields "12" again, which the generated setter ignores as
        // unchanged, ending the cycle.
        Dispatcher.UIThread.Post(() =>
        {
            SpeedDial = string.Join("", value.GetOrEmpty().Where(char.IsDigit));
        });
    }
}
