/*
 * Saves and loads a single device credentials record in one file, using the path and read/write
 * helpers inherited from AppDataService. A missing file is reported as no credentials rather than
 * as an error.
 */
using System.IO;
using RenneZa.Core.App.Services;
using RenneZa.Device.App.Dto;

namespace RenneZa.Device.App.Services;

public class DeviceCredentialService : AppDataService, IDeviceCredentialService
{
    private const string DeviceCredentialFileName = "device_credentials.json";
    public override string DirectoryPath => "Device Credentials";

    public bool IsExistingCredentialCache()
    {
        return File.Exists(GetCredentialFilePath());
    }

    private string GetCredentialFilePath()
    {
        return GetFilePath(DeviceCredentialFileName);
    }

    public async Task<DeviceCredentialsDto?> GetCredentialsAsync()
    {
        // The existence check makes a missing cache return null instead of attempting the read.
        if (!IsExistingCredentialCache())
        {
            return null;
        }

        return await ReadFromFile<DeviceCredentialsDto?>(GetCredentialFilePath());
    }

    public async Task WriteCredentialsAsync(DeviceCredentialsDto dto)
    {
        await WriteToFile(dto, DeviceCredentialFileName);
    }
}
