/*
 * Handles audio for AudioDeviceModel lists: prompts for an IStorageFile, creates an aggregate
 * upload session from a file name or raw bytes, reads a device's audio file name, and returns
 * progress models for clearing flash or playback.
 */
using RenneZa.Core.App.Models;
using RenneZa.Core.App.Services;
using RenneZa.Device.App.Models;
using Avalonia.Platform.Storage;

namespace RenneZa.Device.App.Services;

public interface IDeviceAudioService : IBaseService
{
    Task<IStorageFile> PromptForAudioFile();
    Task<AggregateProgressBarModel> GetAudioUploadSession(List<AudioDeviceModel> devices, string fileName = null, byte[] audioFile = null);
    Task<string> GetAudioFileName(DeviceModel device);
    ProgressBarModel ClearAudioFlash(List<AudioDeviceModel> devices);
    ProgressBarModel PlayAudio(List<AudioDeviceModel> devices, int audioPlayDelay);

}
