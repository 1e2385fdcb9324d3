/*
 * Reads entry codes from an MK64 device and writes edited ones back, each as a series of progress
 * tasks. Loading takes the device semaphore in its first task, reads every flash block, converts
 * the blocks to entry codes, fills in tenant names from the current project's offline record and
 * then releases the lock. Updating takes each device's lock up front, sets the changed codes,
 * queues one task per pending memory write and saves the codes to the offline files before
 * releasing the lock. Both paths guard the offline files with the migration semaphore, and error
 * handlers release the device lock.
 */
using Avalonia.Threading;
using DynamicData;
using RenneZa.Core.App.Services;
using RenneZa.Device.App.Dto;
using RenneZa.Device.App.Exceptions;
using RenneZa.Device.App.Extensions;
using RenneZa.Device.App.Models;
using RenneZa.Device.Common;
using RenneZa.Device.MK64;
using EntryCode = RenneZa.Device.MK64.EntryCode;
using Task = System.Threading.Tasks.Task;

namespace RenneZa.Device.App.Services;

public class EntryCodeService : BaseService, IEntryCodeService
{
    private IGenericDeviceCommunicationService _genericDeviceCommunicationService;
    private IMk64CommunicationService _mk64CommunicationService;
    private IOfflineMigrationService _offlineMigrationService;
    private ICurrentProjectSession _currentProjectSession;
    private IOfflineDeviceService _offlineDeviceService;

    public EntryCodeService(IGenericDeviceCommunicationService genericDeviceCommunicationService,
        IMk64CommunicationService mk64CommunicationService,
        IOfflineMigrationService offlineMigrationService,
        ICurrentProjectSession currentProjectSession,
        IOfflineDeviceService offlineDeviceService
        )
    {
        _genericDeviceCommunicationService = genericDeviceCommunicationService;
        _mk64CommunicationService = mk64CommunicationService;
        _offlineMigrationService = offlineMigrationService;
        _currentProjectSession = currentProjectSession;
        _offlineDeviceService = offlineDeviceService;
    }

    /// <summary>
    /// Builds the task list but runs nothing itself; the first task takes the device lock when the
    /// returned session runs, and the last task or OnError releases it.
    /// </summary>
    public Core.App.Models.ProgressBarModel LoadEntryCodesFromDevice(DeviceEntryCodeModel model)
    {
        // Non-MK64 devices are rejected before any task exists, so no lock is held on this path.
        if (!_mk64CommunicationService.IsDeviceFamily(model.DeviceModel.Device))
        {
            throw new UnsupportedDeviceFamilyException();
        }

        var device = (MK64Device)model.DeviceModel.Device;

        uint totalBlocks = _mk64CommunicationService.GetTotalEntryCodeBlocks(device);
        var totalEntryCodes = _mk64CommunicationService.GetTotalEntryCodes(device);

        var tasks = new List<Core.App.Models.ProgressTask>();

        // Blocks are appended as each GetBlock call finishes, and the conversion step receives
        // them in this list order; the capacity is only the expected count.
        var totalFlashBlocks = new List<byte[]>((int) totalBlocks);

        tasks.Add(new Core.App.Models.ProgressTask(async () =>
        {
            await device.DeviceSemaphore.WaitAsync();
            // If CTS mode is on, it is switched off before any block is read.
            if (await _genericDeviceCommunicationService.IsCTSModeEnabled(device, false))
            {
                await _genericDeviceCommunicationService.SetCTSMode(device, false, false);
            }
        }));

        async Task GetBlock(uint block)
        {
            var data = await _mk64CommunicationService.GetEntryCodeBlock(device, block)
                .ConfigureAwait(false);
            totalFlashBlocks.Add(data);
        }

        // Adds one task per block, numbered 0 to totalBlocks-1.
        tasks.AddRange(Enumerable.Range(0, (int)totalBlocks)
            .Select(x => new Core.App.Models.ProgressTask(() => GetBlock((uint)x))));

        async Task CreateEntryCodes()
        {
            var entryCodes = _mk64CommunicationService.ConvertFlashBlocksToEntryCodes(totalFlashBlocks);

            var localRecords = new List<EntryCode>();

            try
            {
                await _offlineMigrationService.OfflineMigrationSemaphore.WaitAsync();
                var offlineDeviceDtos = await _offlineMigrationService.GetAllOfflineDtos();
                var deviceRecords = offlineDeviceDtos
                    .Where(x => x.MacAddress == model.DeviceModel.MacAddress)
                    .ToList();
                // Only the current project's record is used; with no project or no matching
                // record, localRecords stays empty and no tenant names are filled in.
                ProjectModel? currentProject = await _currentProjectSession.GetCurrentProject();

                if (currentProject != null)
                {
                    var currentEntryCodeRecords = deviceRecords.FirstOrDefault(x => Equals(x?.ProjectModel?.Id, currentProject?.Id));
                    if (currentEntryCodeRecords != null)
                    {
                        localRecords.AddRange(currentEntryCodeRecords.EntryCodes.GetOrEmpty());
                    }
                }
            }
            finally
            {
                _offlineMigrationService.OfflineMigrationSemaphore.Release();
            }

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Codes past totalEntryCodes in the last block are dropped, and numbering starts
                // at 1.
                model.EntryCodes.AddRange(entryCodes.Take((int) totalEntryCodes)
                    .Select((x, i) => new EntryCodeModel(i + 1, x)));

                // Names are matched by position: with 10 device codes and 4 local records, codes 1
                // to 4 get names and the rest keep theirs.
                var minTotal = Math.Min(model.EntryCodes.Count, localRecords.Count);

                for (int i = 0; i < minTotal; i++)
                {
                    model.EntryCodes[i].OriginalTenantName = localRecords[i].TenantName;
                    model.EntryCodes[i].TenantName = localRecords[i].TenantName;
                }
            });

            // The lock is released only after the UI update has completed.
            ReleaseLockIfTaken(model);
        }

        string UpdateMessageToUser((int, int) arg)
        {
            double entryCodesPerStep = 4.923076923076923;
            // A first tuple value of 0 is the CTS task; for a value of 3, (3-1)*4.923... is 9.85,
            // which truncates to 9 and shows as 9/total, and the count is capped at
            // totalEntryCodes.
            if (arg.Item1 == 0)
            {
                return "Setting CTS Mode";
            }
            var size = (long) (((arg.Item1-1) * entryCodesPerStep));
            if (size > totalEntryCodes)
            {
                size = totalEntryCodes;
            }
            return $"Loading Entry Codes {(size)}/{totalEntryCodes}";
        }

        tasks.Add(new Core.App.Models.ProgressTask(CreateEntryCodes));

        var progressSession =  CreateProgressSession(tasks, model.DeviceModel.DisplayName, messageUpdateFormat: UpdateMessageToUser);

        // A failed task releases the device lock here, since CreateEntryCodes will not reach its
        // own release.
        progressSession.OnError = error =>
        {
            ReleaseLockIfTaken(model);
        };
        return progressSession;
    }
    public async Task<Core.App.Models.AggregateProgressBarModel> UpdateDevicesEntryCodes(List<DeviceEntryCodeModel> devices)
    {
        // Every device is prepared concurrently, and each preparation takes its device lock and
        // sets the changed codes before any stream runs.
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

        // Every stream shows the same fixed message.
        return CreateAggregateProgressSession(tasks.Select(x => x.Result).ToList(), messageUpdateFormat: tuple => $"Uploading Entry Codes");
    }

    private async Task<Core.App.Models.ProgressTaskStream> GetTaskStreamForDevice(DeviceEntryCodeModel deviceModel)
    {
        var device = (MK64Device)deviceModel.DeviceModel.Device;

        var progressStream = new Core.App.Models.ProgressTaskStream
        {
            OnError = error =>
            {
                NotificationService.NotifyError("Update Error", $"Failed to update device - {error}");
                ReleaseLockIfTaken(deviceModel);
            }
        };

        async Task WriteEntryCodes()
        {
            // Only codes with memory changes are sent, each with its position in the list as the
            // index.
            foreach (var entryCode in deviceModel.EntryCodes.Select((x, i) => (x, i)).Where(x => x.x.IsAnyMemoryChanges))
            {
                await _mk64CommunicationService.SetEntryCode(device, entryCode.x.ToModel(), entryCode.i)
                    .ConfigureAwait(false);
            }
        }

        // The lock is taken before the codes are set, and is held until SaveOfflineEntryCodes
        // finishes; if setting them fails, it is let go here.
        await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            await WriteEntryCodes();

            var writes = await _mk64CommunicationService.GetMemoryWriteList(device, true)
                .ConfigureAwait(false);

            // Each pending memory write becomes its own task, which the aggregate session runs
            // later.
            progressStream.Tasks.AddRange(writes.Select(x => new Core.App.Models.ProgressTask(() => _genericDeviceCommunicationService.WriteMemory(device, x, false))));
        }
        catch
        {
            ReleaseLockIfTaken(deviceModel);
            throw;
        }

        async Task SaveOfflineEntryCodes()
        {
            await WriteOfflineEntryCodes(deviceModel);
            // The device lock taken above is released only after the offline copy is saved, or by
            // OnError.
            ReleaseLockIfTaken(deviceModel);
        }

        progressStream.Tasks.Add(new Core.App.Models.ProgressTask(SaveOfflineEntryCodes));
        return progressStream;
    }

    /// <summary>
    /// Releases only when the count is zero, so a second call from OnError or the final task after
    /// a release leaves the count unchanged.
    /// </summary>
    private void ReleaseLockIfTaken(DeviceEntryCodeModel deviceModel)
    {
        var device = (ISupportedDevice)deviceModel.DeviceModel.Device;
        if (device.DeviceSemaphore.CurrentCount == 0)
        {
            device.DeviceSemaphore.Release();
        }
    }

    private async Task WriteOfflineEntryCodes(DeviceEntryCodeModel deviceEntryModel)
    {
        try
        {
            await _offlineMigrationService.OfflineMigrationSemaphore.WaitAsync().ConfigureAwait(false);
            var dtos = await _offlineMigrationService.GetAllOfflineDtos().ConfigureAwait(false);
           
            // Every offline record with this device's MAC address, in any project, gets the full
            // current list of codes and not only the changed ones.
            dtos.Where(x => x.MacAddress == deviceEntryModel.DeviceModel.MacAddress).ToList()
                .ForEach(x =>
                {
                    var entryCodes = deviceEntryModel.EntryCodes.Select(p => p.ToModel()).ToList();
                    x.EntryCodes = entryCodes;

                });

            // Every returned record is rewritten, each to its Id plus .json in its project's
            // subdirectory.
            await Task.WhenAll(dtos.Select(x =>
            {
                var subDirectory = _offlineDeviceService.GetProjectSubDirectory(x.ProjectModel);
                return _offlineDeviceService.WriteToFile(x, $"{x.Id}.json", subDirectory);
            })).ConfigureAwait(false);
        }
        finally
        {
            _offlineMigrationService.OfflineMigrationSemaphore.Release();
        }
    }
}
