using RenneZa.Device.App.Models;
using RenneZa.Device.App.ViewModels;

namespace RenneZa.Device.App.Services;

/// <summary>
///     Service for looking up parameter view models by their FQN and device.
/// </summary>
public interface IParameterLookupService
{
    /// <summary>
    ///     Gets a parameter view model for a specific device.
    /// </summary>
    /// <param name="fqn">The fully qualified name of the parameter.</param>
    /// <param name="device">The device to look up the parameter for.</param>
    /// <returns>The parameter view model if found; null otherwise.</returns>
    BaseParameterViewModel? GetParameterForDevice(string fqn, DeviceModel device);

    /// <summary>
    ///     Gets all parameter view models with the given FQN across all devices.
    /// </summary>
    /// <param name="fqn">The fully qualified name of the parameter.</param>
    /// <returns>All matching parameter view models.</returns>
    IEnumerable<BaseParameterViewModel> GetParametersByFqn(string fqn);

    /// <summary>
    /// Registers the cache from DeviceCommunicationViewModel.
    /// Should be called once when the cache is populated.
    /// </summary>
    void RegisterCache(Dictionary<(string fqn, DeviceModel device), BaseParameterViewModel> cache);

    /// <summary>
    /// Clears the registered cache. Should be called when cache is cleared.
    /// </summary>
    void ClearCache();
}
