/*
 * Builds progress sessions for a unit's emergency audio. An upload runs one stream per unit, all
 * at once. Erasing and playing run one task per unit in sequence and stop at the first unit that
 * fails. Each unit's AudioDeviceModel gets a result text, and its file name once the work
 * succeeds.
 */
using Avalonia.Platform.Storage;
using RenneZa.Core.App.Helpers;
using RenneZa.Core.App.Models;
using RenneZa.Core.App.Services;
using RenneZa.Device.App.Models;
using RenneZa.Device.Common;
using RenneZa.Device.MK64;

namespace RenneZa.Device.App.Services;

/// <summary>
/// The emergency audio of a unit: the audio image lies in its external flash from address 0, and
/// the name of the file it came from is kept in the unit's ASD setting "AF".
/// </summary>
public class DeviceAudioService(IGenericDeviceCommunicationService deviceCommunicationService) : BaseService, IDeviceAudioService
{
    /// <summary>
    /// A 130-byte file becomes blocks at addresses 0, 64 and 128, of 64, 64 and 2 bytes.
    /// </summary>
    private const uint FlashBlockSize = 64;
    private static readonly WritableParameter AudioFileNameParameter = new() { ASDCommand = "AF", DataType = nameof(ParameterDataType.Ascii) };

    public async Task<IStorageFile> PromptForAudioFile()
    {
        var files = await TopLevelHelper.GetTopLevel().StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select Audio File",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("Audio") { Patterns = ["*.mp3", "*.wav"] }]
        });
        // FirstOrDefault gives null when the picker is closed without a choice, and
        // GetAudioUploadSession checks for that.
        return files.FirstOrDefault()!;
    }

    public async Task<AggregateProgressBarModel> GetAudioUploadSession(List<AudioDeviceModel> devices, string fileName = null, byte[] audioFile = null)
    {
        // Given bytes skip the prompt and use fileName as passed. A null name is saved as an empty
        // string.
        if (audioFile is null)
        {
            var file = await PromptForAudioFile();
            // Cancelling the picker yields a session with no streams.
            if (file is null)
                return CreateAggregateProgressSession([], "Upload Audio");
            fileName = file.Name;
            await using var stream = await file.OpenReadAsync();
            using var memory = new MemoryStream();
            await stream.CopyToAsync(memory);
            audioFile = memory.ToArray();
        }

        var streams = devices.Select(model =>
        {
            var device = (ISupportedDevice)model.DeviceModel.Device;
            var stream = new ProgressTaskStream
            {
                Context = model,
                OnError = error => NotificationService.NotifyError("Audio Upload Error", $"{model.DeviceModel.DisplayName}: {error}")
            };
            // Erasing comes first, then the blocks, then the name. A stream stops at its first
            // task that fails all its attempts.
            stream.Tasks.Add(new ProgressTask(() => deviceCommunicationService.ClearAudioFlash(device), "Erasing audio"));
            for (uint address = 0; address < audioFile.Length; address += FlashBlockSize)
            {
                var block = audioFile.AsSpan((int)address, (int)Math.Min(FlashBlockSize, audioFile.Length - address)).ToArray();
                // Each block needs its own copy of the address. The for variable is shared by all
                // closures, so without the copy every task would write at the final address.
                var blockAddress = address;
                stream.Tasks.Add(new ProgressTask(async () =>
                {
                    // A false result becomes an exception so that the runner retries the block, up
                    // to three attempts in all.
                    if (!await deviceCommunicationService.SetDeviceExternalFlash(device, blockAddress, block))
                        throw new IOException($"Flash write at {blockAddress} failed");
                }) { Retries = 3 });
            }
            stream.Tasks.Add(new ProgressTask(async () =>
            {
                await deviceCommunicationService.SetAsciiParameter(device, AudioFileNameParameter, fileName ?? string.Empty);
                // This is reached only after every block is written, so the model shows the name
                // only for a complete upload.
                model.AudioFileName = fileName ?? string.Empty;
                model.Result = "Uploaded";
            }, "Saving file name"));
            return stream;
        }).ToList();

        // The percent uses integer division over all units' tasks. Two units with a 130-byte file
        // have 10 tasks, and 3 finished tasks show 30%.
        return CreateAggregateProgressSession(streams, "Upload Audio",
            messageUpdateFormat: x => $"Uploading audio {x.CurrentIndex * 100 / x.Total}%");
    }

    public async Task<string> GetAudioFileName(DeviceModel device) =>
        await deviceCommunicationService.GetAsciiParameter((ISupportedDevice)device.Device, AudioFileNameParameter, forceRefresh: true);

    public ProgressBarModel ClearAudioFlash(List<AudioDeviceModel> devices) =>
        CreateProgressSession(devices.Select(model => new ProgressTask(async () =>
        {
            var result = await deviceCommunicationService.ClearAudioFlash((ISupportedDevice)model.DeviceModel.Device);
            if (result != DeviceInteractionStatus.Success)
                throw new IOException($"{model.DeviceModel.DisplayName}: audio flash was not erased");
            // This is reached only after a successful erase, so a failed erase leaves the stored
            // name as it was.
            await deviceCommunicationService.SetAsciiParameter((ISupportedDevice)model.DeviceModel.Device, AudioFileNameParameter, string.Empty);
            model.AudioFileName = string.Empty;
            model.Result = "Erased";
        }, $"Erasing {model.DeviceModel.DisplayName}")).ToList(), "Clear Audio");

    public ProgressBarModel PlayAudio(List<AudioDeviceModel> devices, int audioPlayDelay) =>
        CreateProgressSession(devices.Select(model => new ProgressTask(async () =>
        {
            // The delay comes before each unit, so units play one after another at least
            // audioPlayDelay milliseconds apart.
            await Task.Delay(audioPlayDelay);
            var result = await deviceCommunicationService.PlayAudio((ISupportedDevice)model.DeviceModel.Device);
            // The response is recorded before the check, so a failing unit still shows why it
            // failed.
            model.Result = result.ToString();
            if (result != PlayAudioResponse.Completed)
                throw new IOException($"{model.DeviceModel.DisplayName}: {result}");
        }, $"Playing on {model.DeviceModel.DisplayName}")).ToList(), "Play Audio");
}
