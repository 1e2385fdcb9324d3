/*
 * Runs diagnostics over every device in the list. LoadAsync first builds relay models from each
 * device's relay mode parameters. Each command then hands the whole list to the diagnostic service
 * and follows the progress session it returns. RunAsync shows that session's progress bar, waits
 * for it and raises an error notification if it failed.
 */
using CommunityToolkit.Mvvm.Input;
using RenneZa.Core.App.Models;
using RenneZa.Core.App.ViewModels;
using RenneZa.Device.App.Helpers;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.Common;

namespace RenneZa.Device.App.ViewModels;

/// <summary>
/// The diagnostics window: mic and speaker, relay activation and status, and the last card read,
/// run on every device in the list through IDiagnosticService.
/// </summary>
public partial class DiagnosticDeviceListViewModel(IDiagnosticService diagnosticService,
    IGenericDeviceCommunicationService deviceCommunicationService) : BaseListViewModel<DiagnosticDeviceModel>
{
    [ObservableProperty] private ProgressBarViewModel? _progressBarViewModel;

    /// <summary>
    /// Every device has relay 1, and relay 2 where the unit has a second relay; their modes are the
    /// device's "Relay Mode" settings, the first for relay 1 and the second for relay 2.
    /// </summary>
    public override async Task LoadAsync()
    {
        // Devices load in parallel over a copy of the list, so the loop never walks the live
        // collection.
        await Task.WhenAll(FullBaseList.ToList().Select(async model =>
        {
            var device = (ISupportedDevice)model.DeviceModel.Device;
            // Mode parameters are found by name containing the relay mode path and kept in list
            // order. A device without parameters gets an empty list.
            var relayModes = device.Parameters?.Where(x => x.FullyQualifiedName.Contains("Device.Settings.Relay.Mode")).ToList() ?? [];
            // A missing mode parameter still gives a relay model, only without a RelayMode.
            model.RelayModel1 = await CreateRelayModel(device, relayModes.ElementAtOrDefault(0));
            // RelayModel2 is set only when the service reports a second relay, and otherwise keeps
            // its previous value.
            if (deviceCommunicationService.IsSecondRelaySupported(device))
            {
                model.RelayModel2 = await CreateRelayModel(device, relayModes.ElementAtOrDefault(1));
            }
        }));
        await base.LoadAsync();
    }

    private static async Task<DiagnosticRelayModel> CreateRelayModel(ISupportedDevice device, IAppParameter? relayMode)
    {
        var relayModel = new DiagnosticRelayModel();
        if (relayMode is not null)
        {
            // The parameter becomes a view model and is initialized against this device, so
            // ExportValue yields the device's setting.
            var viewModel = ParameterHelper.ConvertToViewModel(relayMode);
            viewModel.ValueTasks = ParameterHelper.GetValueTasks(viewModel, device);
            await viewModel.InitializeAsync();
            relayModel.RelayMode = viewModel.ExportValue();
        }

        return relayModel;
    }

    public IAsyncRelayCommand TestMicsAndSpeakersCommand => CreateCommand(() => RunAsync(diagnosticService.TestMicsAndSpeakers(FullBaseList.ToList())));

    public IAsyncRelayCommand TestRelay1Command => CreateCommand(() => RunAsync(diagnosticService.TestRelayActivations(FullBaseList.ToList(), MK64Relay.FirstRelay)));

    public IAsyncRelayCommand TestRelay2Command => CreateCommand(() => RunAsync(diagnosticService.TestRelayActivations(FullBaseList.ToList(), MK64Relay.SecondRelay)));

    public IAsyncRelayCommand ReadRelayStatusesCommand => CreateCommand(() => RunAsync(diagnosticService.ReadRelayStatuses(FullBaseList.ToList(), MK64Relay.BothRelays)));

    public IAsyncRelayCommand ReadLastCardInformationCommand => CreateCommand(() => RunAsync(diagnosticService.ReadLastCardInformation(FullBaseList.ToList())));

    private async Task RunAsync(ProgressBarModel session)
    {
        ProgressBarViewModel = CreateProgressBarViewModel(session);
        // With CancellationToken.None, a running diagnostic cannot be cancelled from here.
        await ProgressBarService.WhenAllAsync(session, CancellationToken.None);
        if (session.HasError)
        {
            NotifyError("Diagnostics", session.ErrorMessage ?? string.Empty);
        }
    }
}
