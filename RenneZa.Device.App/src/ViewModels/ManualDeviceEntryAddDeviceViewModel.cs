/*
 * Validates an IP address or range typed into the add-device dialog and reports the result back to
 * the list that opened it. Validation runs on load and after every IpText change, and a typed
 * range is rejected when the range service counts more than 1000 addresses. The add command
 * validates again and asks for a Yes/No confirmation when the range holds more than 10 addresses.
 * It then sets IsCompleted and invokes Close, and the caller reads IpText only when IsCompleted is
 * true.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.Input;
using MsBox.Avalonia;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;
using RenneZa.Core.App.Helpers;
using RenneZa.Core.App.ViewModels;
using RenneZa.Device.Common;

namespace RenneZa.Device.App.ViewModels;

public partial class ManualDeviceEntryAddDeviceViewModel(IIPRangeService ipRangeService) : ViewModelBase
{
    private readonly IIPRangeService _ipRangeService = ipRangeService;

    [ObservableProperty] private string _ipText = "";
    [ObservableProperty] private bool _isCompleted = false;

    private void ValidateErrors()
    {
        ClearErrors(nameof(IpText));

        // The validity check runs first, so GetRangeCount is only reached for text the service
        // accepted as an address or range.
        if (!_ipRangeService.IsValidIPRange(IpText))
            AddError(nameof(IpText), "Must be a valid ip address or ip range.");
        else if (_ipRangeService.GetRangeCount(IpText) > 1000)
            AddError(nameof(IpText), "The range of ip addresses is too high (more than 1000)");

        // AddDevicesText is computed rather than stored, so its change notification is raised by
        // hand whenever validation reruns.
        OnPropertyChanged(nameof(AddDevicesText));
    }

    public string AddDevicesText
    {
        get
        {
            if (HasErrors) return "Add Devices...";
            // Any exception from counting is swallowed, and the caption falls back to the generic
            // text.
            try
            {
                var count = _ipRangeService.GetRangeCount(IpText);
                return $"Add {count} Devices";
            }
            catch (Exception)
            {
                // ignored
            }

            return "Add Devices...";
        }
    }

    public ICommand AddIpAddressCommand => CreateCommand(AddIpAddress);

    private async Task AddIpAddress()
    {
        // Validation runs again here so the command acts on the current IpText and its current
        // error state.
        ValidateErrors();
        if (HasErrors)
            return;

        var ipRangeCount = _ipRangeService.GetRangeCount(IpText);
        // A count of 11 or more shows the prompt, while a count of 10 or fewer adds without
        // asking.
        if (ipRangeCount > 10)
        {
            var messageBoxStandardParams = new MessageBoxStandardParams
            {
                ContentTitle = "Add Mass Devices?",
                ContentMessage = $"Warning: This will add {ipRangeCount} devices. Would you like to continue?",
                ButtonDefinitions = ButtonEnum.YesNo,
                WindowIcon = VikingLogo,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            var windowResult = await MessageBoxManager.GetMessageBoxStandard(messageBoxStandardParams).ShowWindowDialogAsync(WindowHelper.GetActiveWindow());
            if (windowResult != ButtonResult.Yes)
                return;
        }
        // If this is left false, as on a No answer, the list view model adds nothing after the
        // window closes.
        IsCompleted = true;
        Close?.Invoke();
    }

    public override Task LoadAsync()
    {
        ValidateErrors();
        return base.LoadAsync();
    }

    /// <summary>
    /// The CommunityToolkit generator calls this after IpText's value changes.
    /// </summary>
    partial void OnIpTextChanged(string value)
    {
        ValidateErrors();
    }
}
