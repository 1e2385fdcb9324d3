using RenneZa.Core.App.ViewModels;

namespace RenneZa.Device.App.ViewModels;

/// <summary>
/// The devices of a bulk write, each with the changes it is to be given.
/// </summary>
public class OfflineDeviceListMigrationViewModel : BaseListViewModel<DeviceParametersChangedModel>;
