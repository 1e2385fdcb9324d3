/*
 * A marker interface gives offline device data its own project data service.
 */
using RenneZa.Device.App.Dto;
using RenneZa.Device.App.ViewModels;

namespace RenneZa.Device.App.Services;

public interface IOfflineDeviceService : IBaseProjectAppDataService<OfflineDeviceDto>;
