/*
 * Reads and writes the phone number and speed-dial tables of MK64-family devices, and reports each
 * run as a progress session built by the base service. Loading queues a chain of tasks. The first
 * takes the device lock and turns off CTS mode, then each phone block and each speed-dial block is
 * read, and the last task decodes them, merges tenant names from offline records and fills the
 * model on the UI thread. Updating takes each device's lock and writes changed entries and dial
 * codes directly. It then queues the device's memory writes and a final task that saves the
 * entries to offline JSON files. The device semaphore stays held from the first task to the last,
 * and ReleaseLockIfTaken frees it from the final task or from error handlers.
 */
using Avalonia.Threading;
using DynamicData;
using RenneZa.Core.App.Models;
using RenneZa.Core.App.Services;
using RenneZa.Device.App.Dto;
using RenneZa.Device.App.Exceptions;
using RenneZa.Device.App.Extensions;
using RenneZa.Device.App.Models;
using RenneZa.Device.MK64;
using RenneZa.Device.App.ViewModels;
using RenneZa.Device.Common;

namespace RenneZa.Device.App.Services;

public class PhoneNumberService(
    IGenericDeviceCommunicationService genericDeviceCommunicationService,
    IMk64CommunicationService mk64CommunicationService,
    IOfflineMigrationService offlineMigrationService,
    IOfflineDeviceService offlineDeviceService,
    ICurrentProjectSession currentProjectSession)
    : BaseService(), IPhoneNumberService
{
    public ProgressBarModel LoadPhoneNumbersFromDevice(DevicePhoneEntryModel model)
    {
        // The family check runs before any task is built, so an unsupported device fails without
        // taking the lock.
        if (!mk64CommunicationService.IsDeviceFamily(model.DeviceModel.Device))
        {
            throw new UnsupportedDeviceFamilyException();
        }

        var device = (MK64Device)model.DeviceModel.Device;
        var totalPhoneBlocks = mk64CommunicationService.GetTotalPhoneBlocks(device);
        var totalPhoneEntries = mk64CommunicationService.GetTotalPhoneEntries(device);
        var tasks = new List<ProgressTask>();

        // The capacity is only a size hint, because the list starts empty and the read tasks fill
        // it in the order they append.
        var totalBlocks = new List<byte[]>((int)totalPhoneBlocks);
        // This stays null when dial codes are unsupported; it is only enumerated when they are
        // supported, and then it has been assigned.
        List<byte[]>? totalDialBlocks = null;

        tasks.Add(new ProgressTask(async () =>
        {
            // The lock taken here is not released in this task; the final task or OnError frees
            // it.
            await device.DeviceSemaphore.WaitAsync();
            if (await genericDeviceCommunicationService.IsCTSModeEnabled(device, false))
            {
                await genericDeviceCommunicationService.SetCTSMode(device, false, false);
            }
        }));

        // One task is created per phone block, for block numbers 0 to totalPhoneBlocks - 1.
        tasks.AddRange(Enumerable.Range(0, (int)totalPhoneBlocks).Select(x => new ProgressTask(async () =>
        {
            var block = await mk64CommunicationService.GetPhoneNumberBlock(device, (uint)x).ConfigureAwait(false);
            totalBlocks.Add(block);
        })));

        if (SupportsCustomDialCodes(model))
        {
            var totalDialCodeBlocks = mk64CommunicationService.GetTotalSpeedDialBlocks(device);
            totalDialBlocks = new List<byte[]>((int)totalDialCodeBlocks);

            tasks.AddRange(Enumerable.Range(0, (int)totalDialCodeBlocks).Select(x => new ProgressTask(async () =>
            {
                var block = await mk64CommunicationService.GetSpeedDialBlock(device, (uint)x).ConfigureAwait(false);
                totalDialBlocks.Add(block);
            })));
        }

        //once all blocks are loaded, decode and update UI
        tasks.Add(new ProgressTask(async () =>
        {
            var phoneEntries = mk64CommunicationService.ConvertFlashBlocksToPhoneEntries(totalBlocks);
            // indices[i] gives the device index of the i-th decoded entry.
            var indices = mk64CommunicationService.GetPhoneIndices(device);
            var localRecords = new List<PhoneEntryDto>();

            try
            {
                //attempt to load offline tenant names
                await offlineMigrationService.OfflineMigrationSemaphore.WaitAsync().ConfigureAwait(false);

                var offlineDeviceDtos = await offlineMigrationService.GetAllOfflineDtos().ConfigureAwait(false);
                var currentDeviceDtos = offlineDeviceDtos.Where(x => x.MacAddress == model.DeviceModel.MacAddress)
                    .ToList();
                var currentProject = await currentProjectSession.GetCurrentProject().ConfigureAwait(false);

                // Tenant names are merged only while a project is open.
                if (currentProject != null)
                {
                    // The record saved under the current project is preferred, otherwise the first
                    // record for this MAC is used. For example, with records under projects A and
                    // B, B gives B's record, while an open project C falls back to the first
                    // record.
                    var deviceDto = currentDeviceDtos.FirstOrDefault(x => x?.ProjectModel?.Id == currentProject?.Id) ?? currentDeviceDtos.FirstOrDefault();

                    if (deviceDto != null)
                    {
                        localRecords.AddRange(deviceDto.PhoneEntries.GetOrEmpty());
                    }
                }
            }
            finally
            {
                offlineMigrationService.OfflineMigrationSemaphore.Release();
            }

            // The model is changed only inside this function, which runs on the UI thread.
            void UpdateEntries()
            {
                var supportsDialCodes = SupportsCustomDialCodes(model);

                // Only totalPhoneEntries entries are kept from the decoded blocks, and each is
                // paired by position with its device index.
                model.PhoneEntries.AddRange(
                    phoneEntries.Take((int)totalPhoneEntries).Select((x, i) =>
                        new PhoneEntryModel(indices[i], x.PrimaryPhoneNumber, x.RollOverPhoneNumber,
                            supportsDialCodes)));

                if (supportsDialCodes)
                {
                    // In the flattened dial blocks, a byte's position is the dial code and its
                    // value is the entry position it points to, capped at 1000 codes. Grouping by
                    // entry gives each entry its lowest code: bytes [3, 7, 3] set entry 3 to "0"
                    // and entry 7 to "1".
                    var groups = totalDialBlocks?.SelectMany(x => x).Take(1000)
                        .Select((phoneIndex, dialCodeIndex) => (phoneIndex, dialCodeIndex)).GroupBy(x => x.phoneIndex);

                    foreach (var dialCodeGrouping in groups)
                    {
                        // A group whose key is not the position of a loaded entry is skipped.
                        if (dialCodeGrouping.Key < model.PhoneEntries.Count)
                        {
                            var phoneEntryModel = model.PhoneEntries[dialCodeGrouping.Key];
                            // SpeedDial and OriginalSpeedDial get the same value, so a freshly
                            // loaded code counts as unchanged.
                            phoneEntryModel.SpeedDial = dialCodeGrouping.First().dialCodeIndex.ToString();
                            phoneEntryModel.OriginalSpeedDial = dialCodeGrouping.First().dialCodeIndex.ToString();
                        }
                    }
                }

                //picks up tenant names from offline storage (works only for records present on device)
                for (var i = 0; i < Math.Min(model.PhoneEntries.Count, localRecords.Count); i++)
                {
                    // Names are matched by list position, not by phone number; with 10 entries and
                    // 4 records, only the first 4 entries get names.
                    model.PhoneEntries[i].OriginalTenantName = localRecords[i].TenantName;
                    model.PhoneEntries[i].TenantName = localRecords[i].TenantName;
                }

                // Validation runs last, after numbers, codes and names are all set.
                model.PhoneEntries.ForEach(x => x.ValidateErrors());
            }

            if (Dispatcher.UIThread.CheckAccess())
            {
                UpdateEntries();
            }
            else
            {
                // Awaiting the dispatcher keeps the lock release below until the model has been
                // updated.
                await Dispatcher.UIThread.InvokeAsync(UpdateEntries);
            }

            ReleaseLockIfTaken(model);
        }));

        var progressModel = CreateProgressSession(tasks, model.DeviceModel.DisplayName, null, (progress) =>
        {
            const double entriesPerStep = 1.6;
            // Example: with 63 entries, ceil(64 / 1.6) = 40 phone steps. Step 0 is the CTS task,
            // task 11 shows "16/63", and steps past 40 show "Loading Dial Codes".
            var phoneSteps = (int)Math.Ceiling((totalPhoneEntries + 1u) / entriesPerStep);

            if (progress.Item1 == 0)
            {
                return "Setting CTS Mode";
            }

            var step = progress.Item1 - 1;
            if (step > phoneSteps)
            {
                return "Loading Dial Codes";
            }

            var loadedEntries = (long)(step * entriesPerStep);
            if (loadedEntries > totalPhoneEntries)
            {
                loadedEntries = totalPhoneEntries;
            }

            return $"Loading Phone Number {loadedEntries}/{totalPhoneEntries}";
        });
        // A failure in any task releases the lock that the first task took.
        progressModel.OnError = (error) => { ReleaseLockIfTaken(model); };
        return progressModel;
    }

    public bool SupportsCustomDialCodes(DevicePhoneEntryModel model)
    {
        // Custom dial codes need the "K17IP" firmware with any product code except 2.
        return model.DeviceModel.FirmwareName == "K17IP" && model.DeviceModel.ProductCode != 2;
    }

    public async Task<AggregateProgressBarModel> UpdateDevicesPhoneNumbers(List<DevicePhoneEntryModel> devices)
    {
        // Each device's lock acquisition and direct writes finish before the aggregate session is
        // built.
        var tasks = devices.Select(GetTaskStreamForDevice).ToList();
        try
        {
            await Task.WhenAll(tasks);
        }
        catch
        {
            // The streams never run, so the devices that were prepared let their locks go here.
            devices.Where((_, i) => tasks[i].IsCompletedSuccessfully).ToList().ForEach(ReleaseLockIfTaken);
            throw;
        }

        // Every task has completed at this point, so reading Result does not block.
        var streams = tasks.Select(x => x.Result).ToList();

        return CreateAggregateProgressSession(streams, null,
            messageUpdateFormat: (tuple) => { return "Uploading Phone Numbers and Dial Codes"; });
    }

    private async Task<ProgressTaskStream> GetTaskStreamForDevice(DevicePhoneEntryModel deviceModel)
    {
        var device = (MK64Device)deviceModel.DeviceModel.Device;
        // A failing queued write reports the error and frees this device's lock.
        var progressStream = new ProgressTaskStream()
        {
            OnError = (error) =>
            {
                NotificationService.NotifyError("Update Error", $"Failed to update device - {error}");
                ReleaseLockIfTaken(deviceModel);
            }
        };

        async Task WriteChangedEntriesToDevice()
        {
            // The index is the entry's position in the list, and it is used as the device slot.
            foreach (var (entry, index) in deviceModel.PhoneEntries.Select((entry, index) => (entry, index))
                         .Where(x => x.entry.IsMemoryChanged))
            {
                var phoneEntry = new PhoneEntry(entry.PrimaryPhoneNumber, entry.RollOverPhoneNumber);
                await mk64CommunicationService.SetPhoneNumber(device, phoneEntry, index).ConfigureAwait(false);
                // The written values become the originals right after each successful write.
                entry.OriginalPrimaryPhoneNumber = phoneEntry.PrimaryPhoneNumber;
                entry.OriginalRollOverPhoneNumber = phoneEntry.RollOverPhoneNumber;
            }

            if (!SupportsCustomDialCodes(deviceModel))
            {
                return;
            }

            // The table maps each of the 1000 codes to an entry position, and 0xFF marks a code no
            // entry claims. Example: entry 5 with SpeedDial "12" sets dialCodes[12] = 5.
            var dialCodes = Enumerable.Range(0, 1000).Select(_ => (byte)0xFF).ToList();
            foreach (var (entry, index) in deviceModel.PhoneEntries.Select((entry, index) => (entry, index)))
            {
                // If two entries claim the same code, the later entry wins. Codes that are not
                // numeric, are negative or are 1000 or above are dropped silently.
                if (int.TryParse(entry.SpeedDial, out var dialCode) && dialCode >= 0 && dialCode < dialCodes.Count)
                {
                    dialCodes[dialCode] = (byte)index;
                }
            }

            foreach (var (entry, _) in deviceModel.PhoneEntries.Select((entry, index) => (entry, index))
                         .Where(x => x.entry.IsMemoryChanged))
            {
                // The full table is sent once for each changed entry, and not at all when no entry
                // changed.
                await mk64CommunicationService.SetDialCodes(device, dialCodes).ConfigureAwait(false);
                entry.OriginalSpeedDial = entry.SpeedDial;
            }
        }

        // The device lock is taken before the direct writes and is held across the queued memory
        // writes. It is released by the final task or by OnError, or here if the writes fail.
        await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false); //release lock upon completion
        try
        {
            //write changed phone numbers and dial codes prior starting
            await WriteChangedEntriesToDevice();

            // The memory write list is fetched only after the direct writes have finished.
            var memoryWrites = await mk64CommunicationService.GetMemoryWriteList(device, true).ConfigureAwait(false);
            // These writes run later, when the aggregate session executes the stream.
            progressStream.Tasks.AddRange(memoryWrites.Select(x => new ProgressTask(() => genericDeviceCommunicationService.WriteMemory(device, x, false))));
        }
        catch
        {
            // The lock is released here because the caller's catch only frees devices whose
            // preparation succeeded.
            ReleaseLockIfTaken(deviceModel);
            throw;
        }

        //store offline data and release lock upon completion
        progressStream.Tasks.Add(new ProgressTask(async () =>
        {
            // The offline save comes first, so the lock is held until the files are written.
            await WriteOfflinePhoneNumbers(deviceModel);
            ReleaseLockIfTaken(deviceModel);
        }));

        return progressStream;
    }

    /// <summary>
    /// The semaphore is released only when its count is zero, so the final task, OnError and the
    /// catch blocks don't raise it twice for one run.
    /// </summary>
    private void ReleaseLockIfTaken(DevicePhoneEntryModel deviceModel)
    {
        var device = (ISupportedDevice)deviceModel.DeviceModel.Device;
        if (device.DeviceSemaphore.CurrentCount == 0)
        {
            device.DeviceSemaphore.Release();
        }
    }

    private async Task WriteOfflinePhoneNumbers(DevicePhoneEntryModel phoneEntryModel)
    {
        try
        {
            await offlineMigrationService.OfflineMigrationSemaphore.WaitAsync().ConfigureAwait(false);

            var offlineDeviceDtos = await offlineMigrationService.GetAllOfflineDtos().ConfigureAwait(false);
            // Every offline record with this MAC gets the current entries, whatever project it is
            // saved under.
            offlineDeviceDtos.Where(x => x.MacAddress == phoneEntryModel.DeviceModel.MacAddress)
                .ToList().ForEach(deviceDto =>
                {
                    //append latest data to it
                    var phoneEntries = phoneEntryModel.PhoneEntries.Select(p => new PhoneEntryDto()
                    {
                        DialCode = p.SpeedDial,
                        PrimaryPhoneNumber = p.PrimaryPhoneNumber,
                        RolloverPhoneNumber = p.RollOverPhoneNumber,
                        TenantName = p.TenantName
                    }).ToList();

                    deviceDto.PhoneEntries = phoneEntries;
                });

            // Every offline record is rewritten, not only the matching ones, as "{Id}.json" in its
            // project's subdirectory.
            await Task.WhenAll(offlineDeviceDtos.Select(x =>
            {
                var subDir = offlineDeviceService.GetProjectSubDirectory(x.ProjectModel);

                return offlineDeviceService.WriteToFile(x, $"{x.Id}.json", subDir);
            })).ConfigureAwait(false);
        }
        finally
        {
            // The semaphore is released in finally, so a failed save does not block later loads or
            // saves.
            offlineMigrationService.OfflineMigrationSemaphore.Release();
        }
    }

}
