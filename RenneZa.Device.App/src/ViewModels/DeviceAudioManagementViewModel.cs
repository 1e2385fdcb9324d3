using CommunityToolkit.Mvvm.Input;
using RenneZa.Core.App.Models;
using RenneZa.Core.App.ViewModels;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;

namespace RenneZa.Device.App.ViewModels;

/// <summary>
/// The emergency audio window: the audio file each device holds, uploading a new one to every
/// device in the list, playing it (on the devices that play audio) and clearing it.
/// </summary>
public partial class DeviceAudioManagementViewModel(IDeviceAudioService deviceAudioService) : BaseListViewModel<AudioDeviceModel>
{
    [ObservableProperty] private ProgressBarViewModel? _progressBarViewModel;

    /// <summary>
    /// The wait in milliseconds before each device plays.
    /// </summary>
    [ObservableProperty] private int _audioPlayDelay;

    public override async Task LoadAsync()
    {
        await Task.WhenAll(FullBaseList.ToList().Select(async model =>
        {
            try
            {
                model.AudioFileName = await deviceAudioService.GetAudioFileName(model.DeviceModel);
            }
            catch (Exception e)
            {
                model.Result = e.Message;
            }
        }));
        await base.LoadAsync();
    }

    public IAsyncRelayCommand UploadAudioCommand => CreateCommand(async () =>
        await RunAsync(await deviceAudioService.GetAudioUploadSession(FullBaseList.ToList())));

    public IAsyncRelayCommand PlayAudioCommand => CreateCommand(async () =>
    {
        var devices = FullBaseList.Where(x => x.IsAudioPlaybackEnabled).ToList();
        if (devices.Count == 0)
        {
            NotifyInformation("Play Audio", "None of the devices can play audio.");
            return;
        }

        await RunAsync(deviceAudioService.PlayAudio(devices, AudioPlayDelay));
    });

    public IAsyncRelayCommand ClearAudioCommand => CreateCommand(() => RunAsync(deviceAudioService.ClearAudioFlash(FullBaseList.ToList())));

    private async Task RunAsync(BaseProgressBarModel session)
    {
        ProgressBarViewModel = CreateProgressBarViewModel(session);
        await ProgressBarService.WhenAllAsync(session, CancellationToken.None);
        // An upload reports its errors per device itself.
        if (session is ProgressBarModel { HasError: true })
        {
            NotifyError("Audio", session.ErrorMessage ?? string.Empty);
        }
    }
}
