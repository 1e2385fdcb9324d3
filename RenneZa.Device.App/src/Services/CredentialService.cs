/*
 * Turns a batch of credential changes into one progress session of device tasks. SaveCredentials
 * expands each device entry through GetSaveTasks into at most three tasks, depending on what the
 * device supports, and passes the full list to CreateProgressSession from BaseService. The work
 * sits inside lambdas, so nothing is sent to a device until the session runs the tasks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenneZa.Core.App.Models;
using RenneZa.Core.App.Services;
using RenneZa.Device.App.Models;
using RenneZa.Device.Common;
using RenneZa.Device.MK64;

namespace RenneZa.Device.App.Services;

public class CredentialService : BaseService, ICredentialService
{
    private IGenericDeviceCommunicationService _deviceCommunicationService;

    public CredentialService(IGenericDeviceCommunicationService deviceCommunicationService)
    {
        _deviceCommunicationService = deviceCommunicationService;
    }

    public ProgressBarModel SaveCredentials(IEnumerable<(DeviceChangeCredentialModel Device, string Username, string Password, string SecurityCode)> devices)
    {
        IEnumerable<ProgressTask> tasks = devices.SelectMany(x =>
        {
            var (device, username, password, securityCode) = x;
            return GetSaveTasks(device, username, password, securityCode);
        });
        // ToList runs every GetSaveTasks iterator at this point, so the device casts and task
        // names are built before the session starts.
        return CreateProgressSession(tasks.ToList());
    }

    private IEnumerable<ProgressTask> GetSaveTasks(DeviceChangeCredentialModel device, string username, string password,
        string securityCode)
    {
        // The cast throws during that materialization if the model's device does not implement
        // ISupportedDevice.
        ISupportedDevice supportedDevice = (ISupportedDevice)device.DeviceModel.Device;
        if (device.SupportsUsernameAndPassword)
        {
            string name = $"Setting username for {device.DeviceModel.DisplayName}";
            // Username and password are set as two separate tasks, each with Retries set to 2, so
            // one can fail without the other.
            yield return new ProgressTask(() => _deviceCommunicationService.SetUsername(supportedDevice, username),
                name)
            {
                Retries = 2
            };
            
            string passwordTaskName = $"Setting password for {device.DeviceModel.DisplayName}";
            yield return new ProgressTask(() => _deviceCommunicationService.SetPassword(supportedDevice, password),
                passwordTaskName)
            {
                Retries = 2
            };
        }

        if (device.SupportsSecurityCode)
        {
            string name = $"Setting security code for {device.DeviceModel.DisplayName}";
            // One task writes the ASCII parameter, copies the new code onto an MK64 instance's
            // SecurityCode and then reboots the device, so a retry repeats all three steps.
            yield return new ProgressTask(async () =>
                {
                    // First throws when no parameter has this fully qualified name, which fails
                    // the task.
                    var param = supportedDevice.Parameters?.First(x => x.FullyQualifiedName == "Device.Codes.Security.Code");
                    await _deviceCommunicationService.SetAsciiParameter(supportedDevice,
                        param.Parameters.First(), securityCode,
                        true);
                    if (supportedDevice is MK64Device mk64)
                    {
                        mk64.SecurityCode = securityCode;
                    }

                    await _deviceCommunicationService.RebootDevice(device.DeviceModel, true);
                }, name)
            {
                Retries = 2
            };
        }
    }
}
