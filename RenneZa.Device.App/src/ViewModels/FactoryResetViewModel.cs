using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using RenneZa.Core.App.ViewModels;
using RenneZa.Device.App.Helpers;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;

namespace RenneZa.Device.App.ViewModels;

/// <summary>
/// The factory reset window: each device in the list has its SIP servers cleared, its flash
/// erased and its unit settings reset, and then restarts, by an IP reset when that is chosen or
/// else by a reboot. A device stops at the first step that fails; Step shows where it is.
/// </summary>
public partial class FactoryResetViewModel(IFactoryResetService factoryResetService,
    IKeyCredentialService keyCredentialService, ILicenseSession licenseSession) : BaseListViewModel<FactoryResetDeviceModel>
{
    [ObservableProperty] private bool _isResetIpSelected;
    [ObservableProperty] private bool _isReconnectAfterReboot = true;

    public IAsyncRelayCommand FactoryResetCommand => CreateCommand(FactoryReset);

    private async Task FactoryReset()
    {
        var models = FullBaseList.ToList();
        if (models.Count == 0 || !await SecurityCodeCredentialHelper.PromptToSaveCredentialsForFactoryResetAsync(
                models.Select(x => x.DeviceModel).ToList(), keyCredentialService, licenseSession))
        {
            return;
        }

        await Task.WhenAll(models.Select(FactoryResetDevice));
    }

    private async Task FactoryResetDevice(FactoryResetDeviceModel model)
    {
        var isReset = await factoryResetService.ClearSipEEParameters(model)
                      && await factoryResetService.InitFlash(model)
                      && await factoryResetService.FactoryResetUnit(model)
                      && (IsResetIpSelected
                          ? await factoryResetService.FactoryResetIp(model, IsReconnectAfterReboot)
                          : await factoryResetService.RebootDevice(model, IsReconnectAfterReboot));
        if (isReset)
        {
            // Posted like the service's step texts, so it comes after them.
            Dispatcher.UIThread.Post(() => model.Step = "Factory reset complete");
        }
    }
}
