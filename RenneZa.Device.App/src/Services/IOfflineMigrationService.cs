/*
 * Updates the offline device cache from device models, lists the stored DTOs, and shares a
 * semaphore for coordinating migration work.
 */
using RenneZa.Device.App.Dto;
using RenneZa.Device.App.Models;

namespace RenneZa.Device.App.Services;

public interface IOfflineMigrationService
{
    SemaphoreSlim OfflineMigrationSemaphore { get; }

    Task UpdateOfflineDeviceCache(List<DeviceModel> deviceModels);
    Task<List<OfflineDeviceDto>> GetAllOfflineDtos();
}
