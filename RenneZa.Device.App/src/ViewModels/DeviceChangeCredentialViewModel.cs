using System.Windows.Input;
using CommunityToolkit.Mvvm.DependencyInjection;
using RenneZa.Core.App.Extensions;
using RenneZa.Core.App.ViewModels;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.App.Views;
using RenneZa.Device.Common;
using RenneZa.Device.MK64;

namespace RenneZa.Device.App.ViewModels;

/// <summary>
/// New username, passwords and security code for the devices in the list. A field left empty keeps
/// each device's current value.
/// </summary>
public partial class DeviceChangeCredentialViewModel(
    ICredentialService credentialService,
    IKeyCredentialService keyCredentialService,
    ILicenseSession licenseSession,
    IRandomPasswordService randomPasswordService) : BaseListViewModel<DeviceChangeCredentialModel>
{
    [ObservableProperty] public partial string? Username { get; set; }
    [ObservableProperty] public partial string? SecurityCode { get; set; }
    [ObservableProperty] public partial ProgressBarViewModel? ProgressBarViewModel { get; set; }
    [ObservableProperty] public partial bool IsCompleted { get; set; }

    public ICommand SetPasswordsCommand => CreateCommand(SetPasswords);

    private async Task SetPasswords()
    {
        var window = Ioc.Default.GetRequiredService<SetPasswordWindow>();
        await window.ShowWithActiveWindow<SetPasswordViewModel>(vm => vm.IsMultipleDevices = FullBaseList.Count > 1);
        if (window.DataContext is SetPasswordViewModel { IsCompleted: true } setPasswordViewModel)
        {
            ApplyPasswords(setPasswordViewModel);
        }
    }

    /// <summary>
    /// The chosen password for every device, one random password for all, or a random one each.
    /// </summary>
    public void ApplyPasswords(SetPasswordViewModel setPasswordViewModel)
    {
        var password = setPasswordViewModel.IsGenerateRandomPasswordChecked
            ? randomPasswordService.GenerateRandomPassword()
            : setPasswordViewModel.PasswordText;
        foreach (var row in FullBaseList)
        {
            row.Password = setPasswordViewModel.IsGenerateRandomPasswordPerDeviceChecked
                ? randomPasswordService.GenerateRandomPassword()
                : password;
        }
    }

    public ICommand SaveCredentialsCommand => CreateCommand(SaveCredentials);

    /// <summary>
    /// Writes the credentials (a device restarts for its security code); with a licence the user is
    /// then asked to keep them in the credential manager.
    /// </summary>
    private async Task SaveCredentials()
    {
        ClearErrors(nameof(SecurityCode));
        if (!string.IsNullOrEmpty(SecurityCode) && !(SecurityCode.Length == 6 && SecurityCode.All(char.IsAsciiDigit)))
        {
            AddError(nameof(SecurityCode), "The security code must be 6 digits.");
            return;
        }

        var devices = FullBaseList.Select(x =>
        {
            var device = (MK64Device)x.DeviceModel.Device;
            return (x, string.IsNullOrEmpty(Username) ? device.Username : Username,
                string.IsNullOrEmpty(x.Password) ? device.Password : x.Password,
                string.IsNullOrEmpty(SecurityCode) ? device.SecurityCode : SecurityCode);
        }).ToList();

        var session = credentialService.SaveCredentials(devices);
        ProgressBarViewModel = CreateProgressBarViewModel(session);
        await ProgressBarService.WhenAllAsync(session, CancellationToken.None);

        if (licenseSession.IsLicensed)
        {
            await keyCredentialService.PromptForSaveCredentials(FullBaseList.Select(x => x.DeviceModel).ToList(),
                await keyCredentialService.IsCredentialEncryptionEnabledAsync());
        }

        IsCompleted = true;
    }
}
