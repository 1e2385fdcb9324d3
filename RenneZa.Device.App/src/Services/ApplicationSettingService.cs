/*
 * Loads and saves the application settings as one JSON file named settings.json, whose full path
 * comes from the inherited GetFilePath.
 */
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RenneZa.Core.App.Services;
using RenneZa.Device.App.Models;

namespace RenneZa.Device.App.Services;

public class ApplicationSettingService : AppDataService, IApplicationSettingsService
{
    private const string SettingsFileName = "settings.json";

    public override string DirectoryPath => "Settings";

    public async Task<ApplicationSettingsModel> GetApplicationSettings()
    {
        ApplicationSettingsModel setting = null;
        string filePath = GetFilePath(SettingsFileName);
        // A missing file, or JSON that deserializes to null such as the literal null, falls back
        // to a default-constructed model, so callers never receive null.
        if (File.Exists(filePath))
        {
            setting = JsonConvert.DeserializeObject<ApplicationSettingsModel>(await File.ReadAllTextAsync(filePath));
        }       

        return setting ?? new ApplicationSettingsModel();
    }

    public async Task SaveApplicationSettings(ApplicationSettingsModel appSettings)
    {
        // Overwrites the whole file with the serialized model, with no merge against what was
        // there before.
        await File.WriteAllTextAsync(GetFilePath(SettingsFileName),
            JsonConvert.SerializeObject(appSettings));
    }
}
