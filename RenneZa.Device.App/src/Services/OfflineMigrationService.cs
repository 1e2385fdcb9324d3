/*
 * Refreshes the stored offline copies of devices from the live devices. UpdateOfflineDeviceCache
 * reads offline parameters from each given device in parallel. Then, holding a one-slot semaphore,
 * it loads every project's offline records through GetAllOfflineDtos and overwrites the values of
 * each record whose MAC address matches. It writes those records back to their project folders and
 * marks the source devices as synced. The semaphore is exposed so other code can take turns with
 * this update.
 */
using RenneZa.Device.App.Dto;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.ViewModels;
using RenneZa.Device.Common;

namespace RenneZa.Device.App.Services;

public class OfflineMigrationService(
    IProjectService projectService,
    IOfflineDeviceService offlineDeviceService,
    IDeviceParameterService deviceParameterService, RenneZa.Core.App.Services.INotificationService notificationService): IOfflineMigrationService
{
    public SemaphoreSlim OfflineMigrationSemaphore { get => _offlineMigrationSemaphore; }
    /// <summary>
    /// Initial and maximum count of 1 lets only one caller hold it at a time.
    /// </summary>
    private readonly SemaphoreSlim _offlineMigrationSemaphore = new SemaphoreSlim(1, 1);
    
    public async Task<List<OfflineDeviceDto>> GetAllOfflineDtos()
    {
        var projectModels = await projectService.GetAllProjectsWithGlobal();
        // Each project is queried concurrently, and every record is tagged with its project so a
        // later write can find its folder.
        var offlineDeviceTasks = projectModels.Select(async (projectModel) =>
        {
            var offlineDevices = await offlineDeviceService.GetAll(projectModel);
            offlineDevices.ForEach(x => x.ProjectModel = projectModel);
            return offlineDevices;
        }).ToList();
        
        await Task.WhenAll(offlineDeviceTasks);
        return offlineDeviceTasks.SelectMany(x => x.Result).ToList();
    }
    
    public async Task UpdateOfflineDeviceCache(List<DeviceModel> deviceModels)
    {
        var tasks = deviceModels.Select(async deviceModel =>
        {
            var model = deviceModel;
            var offlineValues = await deviceParameterService.GetOfflineParametersFromOnlineDevice(
                (ISupportedDevice)deviceModel.Device, 
                filter: null
            );
            
            return (model, offlineValues);
        }).ToList();
        
        // These reads happen outside the try block, so an exception here reaches the caller
        // without a notification.
        await Task.WhenAll(tasks);
        try
        {
            await _offlineMigrationSemaphore.WaitAsync();
            var offlineDeviceDtos = await GetAllOfflineDtos();

            var cacheTasks = new List<Task>();
            foreach (var (deviceModel, offlineValues) in tasks.Select(x => x.Result))
            {
                // One live device can update several records: the same MAC address stored in two
                // projects gives two file writes.
                var sameMacAddresses = offlineDeviceDtos.Where(x => x.MacAddress == deviceModel.MacAddress);
                foreach (var cacheItem in sameMacAddresses)
                {
                    cacheItem.OfflineDeviceValues = offlineValues;
                    var directory = offlineDeviceService.GetProjectSubDirectory(cacheItem.ProjectModel);
                    var task = offlineDeviceService.WriteToFile(cacheItem, $"{cacheItem.Id}.json",  directory);
                    cacheTasks.Add(task);
                }
            }
            
            await Task.WhenAll(cacheTasks);
            // This is reached only after every write has completed, so any exception leaves all
            // statuses unchanged and raises the error notification instead.
            tasks.ForEach(x => x.Result.model.OfflineDeviceStatus = OfflineDeviceStatus.Synced);
        } catch (Exception e)
        {
            notificationService.NotifyError("Cache Write Error", $"Failed to write to offline device: {e.Message}");
        } finally
        {
            _offlineMigrationSemaphore.Release();
        }
    }
}
