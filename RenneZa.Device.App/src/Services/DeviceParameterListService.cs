/*
 * Builds progress sessions that read a device's parameters and write its pending memory changes,
 * and sends confirmed parameter changes to devices. Each session starts with a task that waits on
 * the device semaphore and ends with a task that releases it, and OnError releases it too. Because
 * the semaphore is already held, every inner device call passes takeLock: false. A local lockTaken
 * flag, captured by those lambdas, records whether this session holds the semaphore.
 * ApplyMemoryWritesToCache groups successful changes by device, runs the device groups
 * concurrently, and writes one at a time within a group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using RenneZa.Core.App.Models;
using RenneZa.Core.App.Services;
using RenneZa.Device.App;
using RenneZa.Device.App.Models;
using RenneZa.Device.Common;
using RenneZa.Device.MK64;

namespace RenneZa.Device.App.Services;

public class DeviceParameterListService(
    IGenericDeviceCommunicationService deviceCommunicationService,
    IOfflineMigrationService offlineMigrationService)
    : BaseService, IDeviceParameterListService
{
    private readonly IGenericDeviceCommunicationService _genericDeviceCommunicationService = deviceCommunicationService;
    private readonly IOfflineMigrationService _offlineMigrationService = offlineMigrationService;

    public ProgressBarModel CreateDeviceParameterLoadSession(ISupportedDevice device, CancellationToken ctsToken)
    {
        // The acquire task, the release task and OnError all capture this one variable. It becomes
        // true only after WaitAsync completes, so a cancelled wait leaves it false and nothing is
        // released.
        var lockTaken = false;
        // Tasks are listed in the order acquire, parameter reads, release. The reads pass
        // takeLock: false because the first task already holds the semaphore.
        var statusModel = CreateProgressSession(
        [
            new ProgressTask(
                async () => { await device.DeviceSemaphore.WaitAsync(ctsToken); lockTaken = true; },
                null
                ),
            .. device.Parameters.SelectMany(appParameter => CreateParameterLoadTasks(device, appParameter, ctsToken)),
            new ProgressTask(
                () =>
                {
                    ReleaseLockIfTaken(device, ref lockTaken);
                    return Task.CompletedTask;
                },
                null)
        ], device.DisplayName, device.MACAddress);
        
        // Releases the semaphore when the session ends on an error. If the lock was already
        // released, the flag check makes this call do nothing.
        statusModel.OnError = _ =>
        {
            ReleaseLockIfTaken(device, ref lockTaken);
        };

        return statusModel;
    }

    /// <summary>
    /// Lazy iterator that yields one read task, retried up to three times, for each underlying
    /// parameter. SelectMany in the caller flattens these into the session.
    /// </summary>
    private IEnumerable<ProgressTask> CreateParameterLoadTasks(ISupportedDevice device, IAppParameter appParameter, CancellationToken ctsToken)
    {
        // A single-parameter entry is labelled with its display name alone, for example "Loading
        // X". Multi-parameter entries get 1-based indices, for example "Loading X[1]" and "Loading
        // X[2]".
        if (appParameter.Parameters.Count == 1)
        {
            yield return new ProgressTask(
            () => _genericDeviceCommunicationService.GetParameterAsObject(device,
                appParameter.Parameters.First(),
                ctsToken, takeLock: false), $"Loading {appParameter.DisplayName}")
            {
                Retries = 3,
            };
        }
        else
        {
            // ++i runs when each label string is built at yield time, not inside the lambda, so
            // the indices come out 1, 2, 3 in order. The foreach variable is fresh on each
            // iteration, so each lambda reads its own parameter.
            var i = 0;
            foreach (var parameter in appParameter.Parameters)
            {
                yield return new ProgressTask(
                    () => _genericDeviceCommunicationService.GetParameterAsObject(device,
                        parameter,
                        ctsToken, takeLock: false),
                    $"Loading {appParameter.DisplayName}[{++i}]")
                {
                    Retries = 3, 
                };
            }
        }
    }

    /// <summary>
    /// GetMemoryWrite is awaited here, while the task list is built. The list of writes is
    /// therefore fetched before the session's acquire task runs, without holding the semaphore.
    /// </summary>
    public async Task<ProgressBarModel> CreateDeviceMemoryWriteSession(
        DeviceModel deviceModel,
        CancellationToken ctsToken = default,
        bool reconnectOnReboot = false)
    {
        var device = (ISupportedDevice)deviceModel.Device;
        var lockTaken = false;
        List<ProgressTask> tasks =
        [
            new ProgressTask(async () => { await device.DeviceSemaphore.WaitAsync(ctsToken); lockTaken = true; }, null),
            .. (await _genericDeviceCommunicationService.GetMemoryWrite(device, false)).Select((write) =>
            {
                // For any MemoryWrite that is neither an ASD nor a PIC write, the task name stays
                // null.
                string? name = null;

                if (write is ASDMemoryWrite asd)
                {
                    name = $"ASD Set {asd.ASDCommand}={asd.ValueString}";
                }
                else if (write is PICMemoryWrite pic)
                {
                    // Values are joined with spaces. For example, Address 10 with Value [1, 2]
                    // gives "PIC Set 10=1 2".
                    name = $"PIC Set {pic.Address}={string.Join(" ", pic.Value)}";
                }
                
                return new ProgressTask(() => WriteMemoryWrite(device, write, ctsToken), name)
                    {
                        Retries = 3,
                    };
            })
        ];
        
        Logger.WriteDeviceLog(NLog.LogLevel.Debug, "Created memory write session", device);

        // This closing task reboots only when the device reports it is needed. It promotes a
        // pending MK64 security code first, then releases the semaphore, then refreshes the
        // offline cache.
        var taskReboot = new ProgressTask(async () =>
        {
            if (device.IsRebootRequired)
            {
                deviceModel.ConnectAfterReboot = reconnectOnReboot;
                // The pending code becomes the current code just before the reboot and is then
                // cleared, so the promotion happens once.
                if (deviceModel.Device is MK64Device mk64 && mk64.PendingSecurityCode is not null)
                {
                    mk64.SecurityCode = mk64.PendingSecurityCode;
                    mk64.PendingSecurityCode = null;
                }
                
                // Passes takeLock: false because this session still holds the semaphore at this
                // point.
                await _genericDeviceCommunicationService.RebootDevice(deviceModel, takeLock: false).ConfigureAwait(false);
            }

            // The lock is released after the reboot and before the cache update, so the cache work
            // does not hold the device semaphore.
            ReleaseLockIfTaken(device, ref lockTaken);
            await _offlineMigrationService.UpdateOfflineDeviceCache([deviceModel]).ConfigureAwait(false);
        }, "Rebooting if required");
        
        tasks.Add(taskReboot);
        var statusModel = CreateProgressSession(tasks, device.DisplayName);
        statusModel.OnError = _ =>
        {
            ReleaseLockIfTaken(device, ref lockTaken);
        };

        return statusModel;
    }

    /// <summary>
    /// A status other than Success is turned into an exception, so the task counts as failed rather
    /// than quietly succeeding.
    /// </summary>
    private async Task WriteMemoryWrite(ISupportedDevice device, MemoryWrite write, CancellationToken ctsToken)
    {
        try
        {
            var result = await _genericDeviceCommunicationService.WriteMemory(device, write, takeLock: false).ConfigureAwait(false);
            if (result != DeviceInteractionStatus.Success)
            {
                throw new Exception($"Memory Write Exception: {write.ParameterName} - {write.MemoryDataType}");
            }
        }
        catch (Exception)
        {
            // Any ASD write failure waits one cancellable second before rethrowing. A failure of
            // the "TQ" command is swallowed after that delay, so the task counts as done.
            if (write is ASDMemoryWrite asd)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), ctsToken);
                if (asd.ASDCommand == "TQ")
                {
                    return;
                }
            }

            // A bare throw rethrows the original exception with its stack trace intact.
            throw;
        }
    }

    /// <summary>
    /// The release happens only while this session holds the lock. This means the final task and
    /// OnError can both call it, and neither frees a lock another session holds.
    /// </summary>
    private void ReleaseLockIfTaken(ISupportedDevice supportedDevice, ref bool lockTaken)
    {
        if (lockTaken)
        {
            // The flag is cleared before Release, so a second call from OnError or the final task
            // finds it false.
            lockTaken = false;
            supportedDevice.DeviceSemaphore.Release();
        }
    }

    /// <summary>
    /// Only ValueChangedModels whose Exception is null are applied. They are grouped by
    /// DeviceModel, and each group runs as its own async lambda. Task.WhenAll waits for every group
    /// and then rethrows if any group failed.
    /// </summary>
    public async Task ApplyMemoryWritesToCache(List<ParameterConfirmationModel> confirmationModels)
    {
        await Task.WhenAll(confirmationModels.SelectMany(x => x.ValueChangedModels.Where(v => v.Exception == null))
                .Select(x => (x.DeviceModel, x.Parameters, x.NewValues))
                .GroupBy(x => x.DeviceModel, x => (x.Parameters, x.NewValues))
                .Select(async (IGrouping<DeviceModel, (List<WritableParameter> Parameters, List<object?> NewValues)> grouping) =>
                {
                    var supportedDevice = (ISupportedDevice)grouping.Key.Device;

                    foreach (var parameterSet in grouping)
                    {
                        var parameters = parameterSet.Parameters;
                        var newValueList = parameterSet.NewValues;
                        // Zip pairs parameters and values by position and stops at the shorter
                        // list, so extra entries in the longer list are ignored.
                        foreach (var (parameter, newValue) in parameters.Zip(newValueList))
                        {
                            var newValueString = newValue?.ToString();

                            Task<DeviceInteractionStatus> setValueTask;
                            switch (parameter.ParameterDataType)
                            {
                                case ParameterDataType.Ascii:
                                    setValueTask =
                                        _genericDeviceCommunicationService.SetAsciiParameter(supportedDevice, parameter,
                                            newValueString ?? string.Empty, false);
                                    break;
                                case ParameterDataType.Bool:
                                    // A null value is rejected. "0" and "1" map directly; anything
                                    // else goes to bool.TryParse, which accepts "true" or "False"
                                    // in any case. For example, "yes" throws.
                                    if (newValue is null) throw new Exception("Bool parameter value cannot be null");
                                    bool boolValue;
                                    switch (newValueString)
                                    {
                                        case "0":
                                            boolValue = false;
                                            break;
                                        case "1":
                                            boolValue = true;
                                            break;
                                        default:
                                        {
                                            if (!bool.TryParse(newValueString, out boolValue))
                                            {
                                                throw new Exception("Bool parameter value cannot be parsed");
                                            }

                                            break;
                                        }
                                    }

                                    setValueTask = _genericDeviceCommunicationService.SetBoolParameter(
                                        supportedDevice, parameter,
                                        boolValue, false);
                                    break;
                                case ParameterDataType.Binary:
                                    if (newValueString is null)
                                        throw new Exception("Binary parameter value cannot be null");
                                    long? longValue = null;

                                    // A string containing "0x" or "0b", in any case, goes to
                                    // NumberHelper. Otherwise long.TryParse is used, so "42" gives
                                    // 42 and "abc" leaves longValue null, which then throws.
                                    if (newValueString.Contains("0X", StringComparison.CurrentCultureIgnoreCase) ||
                                        newValueString.Contains("0B", StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        longValue = NumberHelper.ConvertHexOrBinaryToInteger(newValueString);
                                    }
                                    else
                                    {
                                        if (long.TryParse(newValueString, out long parsed))
                                        {
                                            longValue = parsed;
                                        }
                                    }

                                    if (!longValue.HasValue)
                                    {
                                        throw new Exception("Binary parameter value cannot be parsed");
                                    }

                                    setValueTask = _genericDeviceCommunicationService.SetBinaryParameter(
                                        supportedDevice, parameter,
                                        longValue.Value, false);
                                    break;
                                // Numeric, NonVolatile and any unlisted type throw here, which
                                // stops that device's group.
                                case ParameterDataType.Numeric:
                                case ParameterDataType.NonVolatile:
                                default:
                                    throw new IndexOutOfRangeException("ParameterDataType");
                            }

                            var result = await setValueTask
                                .ConfigureAwait(false);

                            // A status other than Success stops the remaining writes for this
                            // device only. Other device groups keep running until WhenAll collects
                            // them.
                            if (result != DeviceInteractionStatus.Success)
                            {
                                throw new Exception($"{result} result from programming");
                            }
                        }
                    }
                })).ConfigureAwait(false);
    }
}
