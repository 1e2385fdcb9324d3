/*
 * Loads and saves ApplicationSettingsModel asynchronously as an IAppDataService, so it inherits
 * that base contract.
 */
using RenneZa.Core.App.Services;
using RenneZa.Device.App.Models;

namespace RenneZa.Device.App.Services;

public interface IApplicationSettingsService : IAppDataService
{
    Task<ApplicationSettingsModel> GetApplicationSettings();
    Task SaveApplicationSettings(ApplicationSettingsModel appSettings);
}
