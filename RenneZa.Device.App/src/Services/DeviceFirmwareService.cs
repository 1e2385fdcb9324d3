/*
 * Finds, fetches and flashes firmware for MK64 devices in two kinds: unit firmware, which is
 * checked and versioned here when it comes from a local file, and IP firmware, which the unit can
 * also pull from an upgrade server itself. Available firmware is listed from an online query
 * cached in OnlineFirmwareIndex and from files found by the base service. Needed images are read
 * from disk, or downloaded and written back, under one semaphore shared with the online load. Each
 * upgrade builds one ProgressTaskStream per device, an ordered chain of begin, per-segment upload,
 * end and reboot-tracking tasks, and merges the streams into one aggregate progress session.
 * Flashing streams hold the device semaphore from the end of their build until their last task or
 * their error handler releases it.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using RenneZa.Core.App.Models;
using RenneZa.Core.App.Services;
using RenneZa.Device.App.Exceptions;
using RenneZa.Device.App.Extensions;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Singleton;
using RenneZa.Device.Common;
using RenneZa.Device.MK64;

namespace RenneZa.Device.App.Services;

public class DeviceFirmwareService : AppDataService, IDeviceFirmwareService
{
    private readonly IMK64FirmwareUpgradeService _firmwareUpgradeService;
    private readonly IGenericDeviceCommunicationService _deviceCommunicationService;
    private const string FileIndexName = "index.json";

    /// <summary>
    /// Null until LoadOnlineFirmwares first succeeds; once set, GetOnlineFirmwareIndex never
    /// queries again, and the two fetch methods only search it and never load it.
    /// </summary>
    public FirmwareIndex? OnlineFirmwareIndex { get; private set; }

    /// <summary>
    /// Admits one holder at a time across the online load and both fetch methods. Devices upgraded
    /// in parallel that need the same image therefore wait in turn: the first downloads and writes
    /// the file, and the rest find it on disk.
    /// </summary>
    private readonly SemaphoreSlim _loadSemaphore = new(1, 1);

    public DeviceFirmwareService(IMK64FirmwareUpgradeService firmwareUpgradeService, IGenericDeviceCommunicationService deviceCommunicationService)
    {
        _firmwareUpgradeService = firmwareUpgradeService;
        _deviceCommunicationService = deviceCommunicationService;
    }

    /// <summary>
    /// Replaces the whole index only on success; if the query throws, the old index stays and the
    /// exception reaches the caller after the semaphore is released.
    /// </summary>
    public async Task LoadOnlineFirmwares()
    {
        try
        {
            await _loadSemaphore.WaitAsync();
            var firmwares = await FirmwareQuery.QueryFirmwareVersionsOnline();
            // Every R is removed from a version, so an online R1.2.3 becomes 1.2.3, the same form
            // ExtractIpFirmwareVersion returns and the form the fetch methods compare with
            // NewVersion.
            OnlineFirmwareIndex = new FirmwareIndex
            {
                Type = FirmwareIndexType.Online,
                FirmwareInformations = firmwares.Select(firmware => new FirmwareUpgradeInformation
                {
                    Name = firmware.FirmwareName,
                    Version = firmware.FirmwareVersion?.Replace("R", ""),
                    Type = firmware.FirmwareType,
                    FileName = firmware.FirmwareFile
                }).ToObservableCollection<FirmwareUpgradeInformation>()
            };
        }
        finally
        {
            _loadSemaphore.Release(1);
        }
    }

    /// <summary>
    /// Loads only while nothing is cached; a failed load becomes a warning instead of an exception,
    /// and the result is then whatever index was held before, which is null if no load ever
    /// succeeded.
    /// </summary>
    public async Task<FirmwareIndex?> GetOnlineFirmwareIndex()
    {
        try
        {
            if (OnlineFirmwareIndex == null) await LoadOnlineFirmwares();
        }
        catch (Exception)
        {
            NotificationService.NotifyWarning("Load error", "Failed to load online firmwares...");
        }
        return OnlineFirmwareIndex;
    }
    
    public async Task<FirmwareIndex> GetOfflineFirmwareIndex()
    {
        var localFiles = await DiscoverFilesAsync();
        var firmwareInformations = new List<FirmwareUpgradeInformation>();
        
        foreach (var filename in localFiles)
        {
            // Only the last path part is split on hyphens: PIC-E16IP-1.2 gives three parts, name
            // E16IP and version 1.2. A name or version with its own hyphen gives more parts, and
            // the file is skipped. FetchFirmware names its cached downloads with this same
            // PIC-name-version pattern.
            var fileInformation = filename.Split(Path.DirectorySeparatorChar).Last().Split("-");

            if (fileInformation.Length == 3 && fileInformation[0] == "PIC")
                firmwareInformations.Add(new FirmwareUpgradeInformation()
                {
                    FileName = filename,
                    Version = fileInformation[2],
                    Name = fileInformation[1],
                    Type = FirmwareType.PIC
                });

            // A two-part "MK64-version" file is listed as the MK64 (IP image) entry with the fixed name MK64.
            if (fileInformation.Length == 2 && fileInformation[0] == "MK64")
                firmwareInformations.Add(new FirmwareUpgradeInformation()
                {
                    FileName = filename,
                    Version = fileInformation[1],
                    Name = "MK64",
                    Type = FirmwareType.MK64
                });
        }

        return new FirmwareIndex()
        {
            FirmwareInformations = firmwareInformations.ToObservableCollection(),
            Type = FirmwareIndexType.Local
        };
    }

    /// <summary>
    /// The first element can be null when the online load failed and none succeeded before; the
    /// offline index is always second.
    /// </summary>
    public async Task<List<FirmwareIndex>> GetAllFirmwareIndexes()
    {
        return
        [
            await GetOnlineFirmwareIndex(),
            await GetOfflineFirmwareIndex()
        ];
    }

    /// <summary>
    /// Returns the bytes of PIC-name-version from disk when present; otherwise it downloads the
    /// matching entry and writes it under that name first, so the next call for the same name and
    /// version is a disk read.
    /// </summary>
    private async Task<byte[]> FetchFirmware(DeviceFirmwareUpgradeModel firmwareUpgradeModel)
    {
        var fileName = $"PIC-{firmwareUpgradeModel.DeviceModel.FirmwareName}-{firmwareUpgradeModel.FirmwareUpgradeModel.NewVersion}";
        var firmwarePath = GetFilePath(fileName);

        try
        {
            await _loadSemaphore.WaitAsync();

            // The existence check is inside the lock, so a device that waited behind another's
            // download finds the file just written and does not download it again.
            if (File.Exists(firmwarePath))
            {
                return await File.ReadAllBytesAsync(firmwarePath);
            }
            
            // Local and online entries are merged, and the entry of the requested version is
            // downloaded; a local one would be the file read above. If no entry matches, First
            // throws. If the online index was never loaded, only local entries are searched.
            var fileBytes = await FirmwareQuery.GetFileAsync((await GetOfflineFirmwareIndex()).FirmwareInformations
                .Concat(OnlineFirmwareIndex?.FirmwareInformations.GetOrEmpty() ?? [])
                .Where(x => x.Version == firmwareUpgradeModel.FirmwareUpgradeModel.NewVersion).Where(x => x.Name == firmwareUpgradeModel.DeviceModel.FirmwareName).First().FileName);

            await File.WriteAllBytesAsync(firmwarePath, fileBytes);

            return fileBytes;
        }
        finally
        {
            _loadSemaphore.Release(1);
        }
    }
    
    private async Task<byte[]> FetchMiddleware(DeviceFirmwareUpgradeModel firmwareUpgradeModel)
    {
        // Cached under the IP firmware model's FirmwareType and version, not the PIC pattern; the
        // offline scan lists such a file only when its name splits into exactly MK64 and a
        // version.
        var fileName = $"{firmwareUpgradeModel.MiddlewareUpgradeModel.FirmwareType}-{firmwareUpgradeModel.MiddlewareUpgradeModel.NewVersion}";
        var firmwarePath = GetFilePath(fileName);
        
        try
        {
            await _loadSemaphore.WaitAsync();

            if (File.Exists(firmwarePath))
            {
                return await File.ReadAllBytesAsync(firmwarePath);
            }
            
            // Any MK64 (IP image) entry of the requested version qualifies, whatever the device.
            // First throws if none exists.
            var fileBytes = await FirmwareQuery.GetFileAsync((await GetOfflineFirmwareIndex()).FirmwareInformations
                .Concat(OnlineFirmwareIndex?.FirmwareInformations.GetOrEmpty() ?? [])
                .Where(x => x.Version == firmwareUpgradeModel.MiddlewareUpgradeModel.NewVersion).Where(x => x.Type == FirmwareType.MK64).First().FileName);

            await File.WriteAllBytesAsync(firmwarePath, fileBytes);

            return fileBytes;
        }
        finally
        {
            _loadSemaphore.Release(1);
        }
    }

    /// <summary>
    /// The local-file branch checks the file against the selected devices and stamps its version on
    /// them. Other sources leave each device's NewVersion as it is, and FetchFirmware finds the
    /// image by that version.
    /// </summary>
    public async Task<AggregateProgressBarModel> UpgradeDevicesFirmware(List<DeviceFirmwareUpgradeModel> devices, bool reconnectAfterReboot,
        UnitFirmwareSource source, string? localFilePath = null)
    {
        byte[]? customFirmware = null;
        if (source == UnitFirmwareSource.LocalFile)
        {
            if (string.IsNullOrEmpty(localFilePath))
                throw new Exception("No firmware file selected");

            // Verify all devices have the same firmware name
            var firmwareNames = devices
                .GroupBy(x => x.DeviceModel.FirmwareName)
                .Select(x => x.Key)
                .ToList();

            if (firmwareNames.Count > 1)
                throw new Exception("Select only devices with the same firmware name when uploading custom firmware.");

            // With an empty device list the grouping is empty, and First throws here.
            var firmwareName = firmwareNames.First();

            await using var fs = File.OpenRead(localFilePath);
            // The buffer is sized to the stream and filled one byte at a time; if the stream ends
            // early, the remaining bytes stay zero.
            customFirmware = new byte[fs.Length];

            for (var i = 0; i < customFirmware.Length; i++)
            {
                var byteRead = fs.ReadByte();
                if (byteRead == -1)
                    break; // Handle end of stream

                customFirmware[i] = (byte)byteRead;
            }
            
            var customFirmwareValue = System.Text.Encoding.ASCII.GetString(customFirmware!);

            // The whole file is decoded as ASCII and must contain this text somewhere, or it is
            // rejected before any name check.
            if (!customFirmwareValue.Contains(":103FA000"))
                throw new Exception("The file format is incorrect, contact Northwind Technical Support");

            if (customFirmwareValue.Length < 5)
            {
                if (!customFirmwareValue.StartsWith(':')) 
                    throw new Exception("Product Type Mismatch (NP), please use correct firmware only");
            }
            else
            {
                // The first five characters are taken as the product name and compared with the
                // name shared by all the devices.
                var customFirmwareName = customFirmwareValue.Substring(0, 5);

                if (customFirmwareName != firmwareName)
                {
                    // A mismatch passes in two ways. If either name is outside the pair
                    // E16IP/E16PG, the file passes only when it starts with a colon. If both names
                    // are in the pair, for example E16IP devices and a file headed E16PG, every
                    // device needs a ProductCode that is set and at most 1; a null or a 2 on any
                    // device throws.
                    if ((customFirmwareName != "E16IP" && customFirmwareName != "E16PG") 
                        || (firmwareName != "E16IP" && firmwareName != "E16PG"))
                    {
                        if (!customFirmwareName.StartsWith(':'))
                            throw new Exception("Product Type Mismatch, please use correct firmware only");
                    }
                    else if (!devices.All(x => x.DeviceModel.ProductCode is not null and <= 1))
                    {
                        throw new Exception(
                            "The device does not support this firmware, SR-IP and PB-3-IP do not support Multicast Receive (PG firmware) contact Northwind Technical Support");
                    }
                }
            }

            var newFirmwareVersion = ExtractUnitFirmwareVersion(customFirmware);

            foreach (var device in devices)
            {
                device.FirmwareUpgradeModel.IsCurrentlyUpgrading = true;
                device.FirmwareUpgradeModel.NewVersion = newFirmwareVersion;
            }
        }

        // The streams are built concurrently. Each build fetches the image when no custom bytes
        // are given and ends by waiting on the device semaphore, so a device locked elsewhere
        // holds up this whole call.
        var tasks = devices
            .Select(x => UpgradeDeviceFirmwareTaskStream(x, reconnectAfterReboot, customFirmware))
            .ToList();

        try
        {
            await Task.WhenAll(tasks);
        }
        catch
        {
            // The streams never run, so the devices whose locks were acquired let them go here.
            devices.Where((_, i) => tasks[i].IsCompletedSuccessfully).ToList().ForEach(ReleaseLockIfTaken);
            throw;
        }

        // Reaching here means every build completed successfully, so reading Result does not
        // block.
        var progressSessions = tasks.Select(x => x.Result).ToList();
        
        var messagePrefix = "Upgrading " +
                            (devices.Count > 1 ? $"{devices.Count} " : string.Empty) +
                            "Unit Firmware" +
                            (devices.Count > 1 ? "s" : string.Empty);

        // For current 1 of total 3, the message ends in 33.33%, rounded to two places with
        // midpoints going away from zero; with two devices the prefix reads Upgrading 2 Unit
        // Firmwares.
        return CreateAggregateProgressSession(progressSessions, messageUpdateFormat: (tuple) =>
        {
            var (current, total) = tuple;
            var progress = (decimal)current * 100.0m / total;
            return $"{messagePrefix} {Math.Round(progress, 2, MidpointRounding.AwayFromZero)}%";
        });
    }

    private async Task<ProgressTaskStream> UpgradeDeviceFirmwareTaskStream(
        DeviceFirmwareUpgradeModel deviceModel,
        bool reconnectAfterReboot,
        byte[]? customFirmware)
    {
        // Any failing task shows the error and frees the device lock, so a failed stream does not
        // keep the device locked.
        var stream = new ProgressTaskStream
        {
            OnError = (error) =>
            {
                NotificationService.NotifyError("Unit Firmware Upgrade Error",
                    $"Device {deviceModel.DeviceModel.DisplayName} upgrade error: {error}");
                ReleaseLockIfTaken(deviceModel);
            },
            Context = deviceModel
        };

        // A non-MK64 device throws before the fetch and before the lock is taken, so it leaves no
        // lock to release.
        if (deviceModel.DeviceModel.Device is not MK64Device mk64Device)
            throw new UnsupportedDeviceFamilyException();

        var firmwareBytes = customFirmware ?? await FetchFirmware(deviceModel);
        var firmwareSegments = _firmwareUpgradeService.ProcessFirmwareSegments(firmwareBytes);

        var progressTasks = new List<ProgressTask>();
            
        // A device already in bootloader status skips the begin step and goes straight to
        // uploading segments.
        if (deviceModel.DeviceModel.DeviceStatus != DeviceStatus.Bootloader)
        {
            progressTasks.Add(GetStartUpgradeTask(mk64Device));
        }
        
        progressTasks.AddRange(firmwareSegments.Select(firmwareSegment => GetFirmwareUploadTask(mk64Device, firmwareSegment)));

        progressTasks.Add(GetBootloaderTask(mk64Device));
        progressTasks.Add(GetFinalizeBootloaderTask(deviceModel));
        
        stream.Tasks.AddRange(progressTasks);
        
        // The lock is taken last, after the image is fetched and the tasks are built, so a failed
        // fetch leaves the device unlocked. From here on the lock belongs to the stream.
        await ((ISupportedDevice)deviceModel.DeviceModel.Device).DeviceSemaphore.WaitAsync();

        return stream;

        ProgressTask GetStartUpgradeTask(MK64Device device)
        {
            return new ProgressTask(() => StartUpgrade(device), "Starting Unit Firmware Upgrade");
        }
        
        async Task StartUpgrade(MK64Device device)
        {
            if (!await _firmwareUpgradeService.BeginFirmwareUpgrade(device))
                throw new Exception("Failed to start unit firmware upgrade");
        }

        ProgressTask GetFirmwareUploadTask(MK64Device device, FirmwareSegment firmwareSegment)
        {
            return new ProgressTask(() => _firmwareUpgradeService.UploadFirmwareSegment(device, firmwareSegment))
            {
                Retries = 5
            };
        }
        
        ProgressTask GetBootloaderTask(MK64Device device)
        {
            return new ProgressTask(() => _firmwareUpgradeService.EndFirmwareUpgrade(device));
        }

        ProgressTask GetFinalizeBootloaderTask(DeviceFirmwareUpgradeModel deviceModel)
        {
            return new ProgressTask(async () =>
            {
                deviceModel.DeviceModel.ConnectAfterReboot = reconnectAfterReboot;
                // takeLock is false because this stream already holds the device semaphore. The
                // returned status replaces the device's status, and the lock is freed only after
                // that.
                deviceModel.DeviceModel.DeviceStatus = await _deviceCommunicationService.RebootDevice(deviceModel.DeviceModel, takeLock: false, sendCommand: false);
                ReleaseLockIfTaken(deviceModel);
            });
        }
    }

    /// <summary>
    /// Releases only when the count is zero, so it never releases a semaphore whose count is above
    /// zero, and calling it on a free device does nothing.
    /// </summary>
    private void ReleaseLockIfTaken(DeviceFirmwareUpgradeModel deviceModel)
    {
        var device = (ISupportedDevice)deviceModel.DeviceModel.Device;
        if (device.DeviceSemaphore.CurrentCount == 0)
            device.DeviceSemaphore.Release();
    }

    /// <summary>
    /// Both server sources return at once with remote-trigger streams and take no device lock.
    /// LocalFile loads the image here. Any other source fetches each device's image by the
    /// NewVersion already on its IP firmware model.
    /// </summary>
    public async Task<AggregateProgressBarModel> UpgradeDevicesMiddleware(List<DeviceFirmwareUpgradeModel> devices,
        bool reconnectAfterReboot, IpFirmwareSource source, string? localFilePath = null,
        string? customServerUrl = null, int customServerPort = 80)
    {
        if (source is IpFirmwareSource.ZenvizoUpgradeServer or IpFirmwareSource.CustomUpgradeServer)
        {
            // The built-in server source overrides whatever host and port the caller passed.
            if (source == IpFirmwareSource.ZenvizoUpgradeServer)
            {
                customServerUrl = "upgrades.example";
                customServerPort = 55599;
            }

            // A custom server must have a host name; its port defaults to 80.
            if (string.IsNullOrEmpty(customServerUrl))
                throw new ArgumentException("Host name cannot be empty", nameof(customServerUrl));

            var remoteTriggerTasks = devices
                .Select(x => TriggerRemoteUpgradeTaskStream(x, reconnectAfterReboot, customServerUrl, customServerPort))
                .ToList();

            var remoteMessagePrefix = "Triggering remote upgrade on " +
                                     (devices.Count > 1 ? $"{devices.Count} " : string.Empty) +
                                     "device" +
                                     (devices.Count > 1 ? "s" : string.Empty);

            return CreateAggregateProgressSession(remoteTriggerTasks, messageUpdateFormat: (tuple) =>
            {
                var (current, total) = tuple;
                var progress = (decimal)current * 100.0m / total;
                return $"{remoteMessagePrefix} {Math.Round(progress, 2, MidpointRounding.AwayFromZero)}%";
            });
        }

        // Local / custom file flow: load bytes and upload to device
        byte[]? customMiddleware = null;

        if (source == IpFirmwareSource.LocalFile)
        {
            if (string.IsNullOrEmpty(localFilePath))
                throw new Exception("No IP firmware file selected");

            var (fileBytes, fileName) = await LoadMiddlewareFromFile(localFilePath);
            customMiddleware = fileBytes;

            // The version comes from a file name, which for an .MBARX archive is the name of the
            // .bin entry inside it.
            var newVersion = ExtractIpFirmwareVersion(fileName);
            foreach (var device in devices)
            {
                device.MiddlewareUpgradeModel.IsCurrentlyUpgrading = true;
                device.MiddlewareUpgradeModel.NewVersion = newVersion;
            }
        }

        var uploadTasks = devices
            .Select(x => UpgradeDeviceMiddlewareTaskStream(x, reconnectAfterReboot, customMiddleware))
            .ToList();

        try
        {
            await Task.WhenAll(uploadTasks);
        }
        catch
        {
            // As in the unit firmware flow, only devices whose streams finished building hold a
            // lock to give back.
            devices.Where((_, i) => uploadTasks[i].IsCompletedSuccessfully).ToList().ForEach(ReleaseLockIfTaken);
            throw;
        }

        var uploadProgressSessions = uploadTasks.Select(x => x.Result).ToList();

        var uploadMessagePrefix = "Upgrading " +
                                 (devices.Count > 1 ? $"{devices.Count} " : string.Empty) +
                                 "IP Firmware" +
                                 (devices.Count > 1 ? "s" : string.Empty);

        return CreateAggregateProgressSession(uploadProgressSessions, messageUpdateFormat: (tuple) =>
        {
            var (current, total) = tuple;
            var progress = (decimal)current * 100.0m / total;
            return $"{uploadMessagePrefix} {Math.Round(progress, 2, MidpointRounding.AwayFromZero)}%";
        });
    }

    /// <summary>
    /// Built synchronously and without the device semaphore, unlike the flashing streams, so its
    /// error handler has no lock to release.
    /// </summary>
    private ProgressTaskStream TriggerRemoteUpgradeTaskStream(DeviceFirmwareUpgradeModel deviceModel, bool reconnectAfterReboot,
        string serverUrl, int port)
    {
        var stream = new ProgressTaskStream
        {
            OnError = error =>
            {
                NotificationService.NotifyError("Remote Upgrade Error",
                    $"Device {deviceModel.DeviceModel.DisplayName}: {error}");
            },
            Context = deviceModel
        };

        if (deviceModel.DeviceModel.Device is not MK64Device mk64Device)
            throw new UnsupportedDeviceFamilyException();

        // Both flags are set while the stream is built, before any of its tasks runs.
        deviceModel.DeviceModel.SuppressConnectionLostNotification = true;
        deviceModel.DeviceModel.RemoteReboot = true;

        stream.Tasks.Add(new ProgressTask(() => _firmwareUpgradeService.TriggerRemoteFirmwareUpgrade(mk64Device, serverUrl, port)));

        // When no reconnect is asked, ConnectAfterReboot keeps its earlier value and is not
        // cleared.
        if (reconnectAfterReboot)
            deviceModel.DeviceModel.ConnectAfterReboot = true;

        // The unit restarts on its own once it has its image: the link is closed and the restart is
        // watched as any reboot, so the page reconnects the unit (or marks it) when it answers again.
        stream.Tasks.Add(new ProgressTask(async () => deviceModel.DeviceModel.DeviceStatus = await _deviceCommunicationService
            .RebootDevice(deviceModel.DeviceModel, sendCommand: false).ConfigureAwait(false)));

        return stream;
    }

    private async Task<ProgressTaskStream> UpgradeDeviceMiddlewareTaskStream(
        DeviceFirmwareUpgradeModel deviceModel,
        bool reconnectAfterReboot,
        byte[]? customMiddleware)
    {
        var stream = new ProgressTaskStream
        {
            OnError = (error) =>
            {
                NotificationService.NotifyError("Bootloader Error",
                    $"Device {deviceModel.DeviceModel.DisplayName} bootloader: {error}");
                ReleaseLockIfTaken(deviceModel);
            },
            Context = deviceModel
        };

        if (deviceModel.DeviceModel.Device is not MK64Device mk64Device)
            throw new UnsupportedDeviceFamilyException();

        // The image is fetched before the lock is taken; FetchMiddleware looks it up by version
        // among MK64 entries.
        var ipFirmwareBytes = customMiddleware ?? await FetchMiddleware(deviceModel).ConfigureAwait(false);
        var firmwareSegments = _firmwareUpgradeService.ProcessMiddlewareSegments(ipFirmwareBytes);
        
        // Unlike the unit firmware flow, the begin step is always included, whatever the device
        // status.
        var progressTasks = new List<ProgressTask> { GetStartUpgradeTask(mk64Device) };
        progressTasks.AddRange(firmwareSegments.Select(firmwareSegment => GetFirmwareUploadTask(mk64Device, firmwareSegment)));

        // A fixed two-second pause separates the last segment upload from the end command.
        progressTasks.Add(new ProgressTask(() => Task.Delay(2000)));
        
        progressTasks.Add(GetEndMiddlewareUpgradeTask(mk64Device));
        progressTasks.Add(GetFinalizeBootloaderTask(deviceModel));
        
        stream.Tasks.AddRange(progressTasks);
        
        await ((ISupportedDevice)deviceModel.DeviceModel.Device).DeviceSemaphore.WaitAsync();

        return stream;

        ProgressTask GetStartUpgradeTask(MK64Device device)
        {
            return new ProgressTask(() => StartUpgrade(device), "Starting IP Firmware Upgrade");
        }
        
        async Task StartUpgrade(MK64Device device)
        {
            // The flag is set before the begin call and again from the callback that
            // BeginMiddlewareUpgrade receives, together with the full segment list.
            deviceModel.DeviceModel.SuppressConnectionLostNotification = true;

            if (!await _firmwareUpgradeService.BeginMiddlewareUpgrade(device, firmwareSegments, () =>
            {
                deviceModel.DeviceModel.SuppressConnectionLostNotification = true;
            }).ConfigureAwait(false))
                throw new Exception("Failed to start firmware upgrade");
        }

        ProgressTask GetFirmwareUploadTask(MK64Device device, FirmwareSegment firmwareSegment)
        {
            return new ProgressTask(() => UploadFirmwareSegment(firmwareSegment))
            {
                Retries = 5
            };
        }

        // Uses the mk64Device of the outer method; the segment is the only input that varies.
        async Task UploadFirmwareSegment(FirmwareSegment firmwareSegment)
        {
            await _firmwareUpgradeService.UploadMiddlewareSegment(mk64Device, firmwareSegment).ConfigureAwait(false);
        }

        ProgressTask GetEndMiddlewareUpgradeTask(MK64Device device)
        {
            // reboot is false, so the link stays open; the finalize task below closes it and
            // records the reboot status.
            return new ProgressTask(() => _firmwareUpgradeService.EndMiddlewareUpgrade(device, reboot: false), 
                "Ending IP firmware upgrade");
        }

        ProgressTask GetFinalizeBootloaderTask(DeviceFirmwareUpgradeModel deviceModel)
        {
            // Same finalize as the unit firmware flow: the reboot is tracked without taking the
            // lock this stream holds, and the lock is freed afterwards.
            return new ProgressTask(async () =>
            {
                deviceModel.DeviceModel.ConnectAfterReboot = reconnectAfterReboot;
                deviceModel.DeviceModel.DeviceStatus = await _deviceCommunicationService.RebootDevice(deviceModel.DeviceModel, takeLock: false, sendCommand: false).ConfigureAwait(false);
                ReleaseLockIfTaken(deviceModel);
            });
        }
    }

    /// <summary>
    /// The streams are built synchronously and take no device lock; with several devices the prefix
    /// reads Exiting bootloader modes.
    /// </summary>
    public AggregateProgressBarModel ExitDevicesBootloaderMode(List<DeviceFirmwareUpgradeModel> devices)
    {
        var progressSessions = devices
            .Select(ExitDevicesBootloaderTaskStream)
            .ToList();

        var messagePrefix = $"Exiting bootloader mode{(devices.Count > 1 ? "s" : string.Empty)}";

        return CreateAggregateProgressSession(progressSessions, messageUpdateFormat: (tuple) =>
        {
            var (current, total) = tuple;
            var progress = (decimal)current * 100.0m / total;
            return $"{messagePrefix} {Math.Round(progress, 2, MidpointRounding.AwayFromZero)}%";
        });
    }

    private ProgressTaskStream ExitDevicesBootloaderTaskStream(DeviceFirmwareUpgradeModel deviceModel)
    {
        var stream = new ProgressTaskStream
        {
            OnError = (error) =>
            {
                NotificationService.NotifyError("Exit Bootloader Error",
                    $"Device {deviceModel.DeviceModel.DisplayName} bootloader: {error}");
            },
            Context = deviceModel
        };

        if (deviceModel.DeviceModel.Device is not MK64Device mk64Device)
            throw new UnsupportedDeviceFamilyException();
        
        // The order is: end upgrade, a two-second wait, a disconnect with flags cleared, then
        // NotConnected set directly instead of a status taken from a reboot.
        stream.Tasks.Add(new ProgressTask(() => _firmwareUpgradeService.EndFirmwareUpgrade(mk64Device)));
        
        stream.Tasks.Add(new ProgressTask(() => Task.Delay(2000)));
        
        stream.Tasks.Add(new ProgressTask(() => _deviceCommunicationService.Disconnect(deviceModel.DeviceModel, clearFlags: true)));
        
        stream.Tasks.Add(new ProgressTask(() =>
        {
            deviceModel.DeviceModel.DeviceStatus = DeviceStatus.NotConnected;
            return Task.CompletedTask;
        }));
        
        return stream;
    }

    /// <summary>
    /// A path ending in .MBARX, in any letter case, is opened as a zip archive, and the first entry
    /// whose name contains .bin is used. Any other path is read whole and keeps its own file name.
    /// </summary>
    private async Task<(byte[] bytes, string fileName)> LoadMiddlewareFromFile(string filePath)
    {
        var fileName = Path.GetFileName(filePath);

        if (filePath.EndsWith(".MBARX", StringComparison.OrdinalIgnoreCase))
        {
            await using var fileStream = File.OpenRead(filePath);
            using var archive = new ZipArchive(fileStream);

            // Contains is case-sensitive and matches .bin anywhere in the entry name, not only at
            // its end.
            var binEntry = archive.Entries.FirstOrDefault(x => x.Name.Contains(".bin"));
            if (binEntry == null)
                throw new FileNotFoundException("Failed to unzip .MBARX file - no .bin file found inside");

            var binFileName = binEntry.Name;
            var bytes = await binEntry.Open().ConvertStreamToByteArray();
            return (bytes, binFileName);
        }

        var fileBytes = await File.ReadAllBytesAsync(filePath);
        return (fileBytes, fileName);
    }

    private static string ExtractIpFirmwareVersion(string? fileName)
    {
        if (string.IsNullOrEmpty(fileName))
            return "Unknown";

        // Takes the digits between -R and the next hyphen, so Unit-R1.2.3-build.bin gives 1.2.3; a
        // name without that pattern gives Unknown.
        var match = Regex.Match(fileName, @"-R(\d+\.\d+\.\d+)-");
        if (match.Success)
            return match.Groups[1].Value;

        return "Unknown";
    }

    private static string ExtractUnitFirmwareVersion(byte[] firmwareBytes)
    {
        if (firmwareBytes.Length == 0)
            return "Unknown";

        // Only the first line is examined, and Trim removes a trailing carriage return.
        var line = System.Text.Encoding.ASCII.GetString(firmwareBytes)
            .Split('\n')
            .FirstOrDefault()?.Trim();

        // A first line that starts with a colon has no header and gives Unknown. A first line such
        // as E16IP V2.15 gives V2.15, keeping the V, unlike the IP version, which drops its R.
        if (string.IsNullOrEmpty(line) || line.StartsWith(':'))
            return "Unknown";

        var match = Regex.Match(line, @"V\d+\.\d+");
        if (match.Success)
            return match.Value;

        return "Unknown";
    }

    /// <summary>
    /// Directory name for the inherited AppDataService, whose GetFilePath locates the images that
    /// both fetch methods cache.
    /// </summary>
    public override string DirectoryPath => "Firmwares";
}
