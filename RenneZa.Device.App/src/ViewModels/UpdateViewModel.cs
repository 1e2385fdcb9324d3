/*
 * Confirms and runs a switch to the release in ProvidedUpdateInfo. Message and ReleaseNotes
 * describe it, and Update downloads it with progress, then applies it and restarts.
 */
using System.Windows.Input;
using Avalonia.Threading;
using RenneZa.Core.App.ViewModels;
using RenneZa.Device.App.Services;
using Velopack;

namespace RenneZa.Device.App.ViewModels;

/// <summary>
/// Switches the program to the release the settings page chose: download, then install and restart.
/// </summary>
public partial class UpdateViewModel(IUpdateService updateService) : ViewModelBase
{
    /// <summary>
    /// Changing it also raises change notifications for Message and ReleaseNotes, which are
    /// computed from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Message), nameof(ReleaseNotes))]
    private UpdateInfo? _providedUpdateInfo;

    [ObservableProperty] private int _progress;
    [ObservableProperty] private bool _isDownloading;

    public string Message => ProvidedUpdateInfo is null
        ? string.Empty
        : $"{(ProvidedUpdateInfo.IsDowngrade ? "Downgrade" : "Update")} to version {ProvidedUpdateInfo.TargetFullRelease.Version}? The program restarts.";

    public string ReleaseNotes => ProvidedUpdateInfo?.TargetFullRelease.NotesMarkdown ?? string.Empty;

    public ICommand UpdateCommand => CreateCommand(Update);

    private async Task Update()
    {
        if (ProvidedUpdateInfo is null)
            return;

        IsDownloading = true;
        try
        {
            // Progress callbacks are posted to the UI thread before Progress is set. Apply and
            // restart run only after the download finishes without throwing.
            await updateService.DownloadUpdatesAsync(ProvidedUpdateInfo, x => Dispatcher.UIThread.Post(() => Progress = x), CancellationToken.None);
            updateService.ApplyUpdatesAndRestart(ProvidedUpdateInfo.TargetFullRelease);
        }
        finally
        {
            IsDownloading = false;
        }
    }
}
