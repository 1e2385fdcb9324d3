/*
 * Routes device operations from the app to the one family it can actually drive, the MK64 link,
 * and holds each unit's DeviceSemaphore around every call that talks to that unit so that work on
 * it runs one call at a time. A list of family validators decides whether a device is supported
 * and which concrete device type it becomes. Connect and AuthenticateDevice then log in, copy the
 * unit's reported identity onto its DeviceModel and match it against the product catalogue.
 * Connect also subscribes to the unit's announcements, which OnAnnouncementReceived turns into an
 * alarm check and, once per login, a silence prompt whose answer can be shared across a connection
 * batch. Most other methods are thin pass-throughs that raise UnsupportedDeviceFamilyException for
 * anything that is not an MK64Device.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.DependencyInjection;
using NLog;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;
using Avalonia.Controls;
using Avalonia.Platform;
using MsBox.Avalonia;
using MsBox.Avalonia.Models;
using RenneZa.Device.App.Exceptions;
using RenneZa.Device.App.Extensions;
using RenneZa.Device.App.Messages;
using RenneZa.Device.App.Models;
using RenneZa.Device.Common;
using RenneZa.Core.App.Helpers;
using RenneZa.Core.App.Services;
using RenneZa.Device.MK64;
using EventLog = RenneZa.Device.MK64.EventLog;

namespace RenneZa.Device.App.Services
{
    /// <summary>
    /// Acts as a dispatcher with little state of its own: the announcement handlers, the batch
    /// answers to alarm prompts and one cached parameter task. Serialisation of work on a unit
    /// comes from that unit's DeviceSemaphore, not from this class.
    /// </summary>
    public class GenericDeviceCommunicationService : IGenericDeviceCommunicationService
    {
        /// <summary>
        /// Read only by IsValidDeviceFamily, which fetches the supported product families again on
        /// each call.
        /// </summary>
        private readonly IProductService _productService;

        /// <summary>
        /// Its IsDebugModeEnabled and IsReadPic flags are read on every Connect and
        /// AuthenticateDevice, so a change to them takes effect at the next login rather than on
        /// units already connected.
        /// </summary>
        private readonly IDebugService _debugService;
        /// <summary>
        /// Target of every MK64 call in this class. The constructor also casts it to
        /// IDeviceValidator so it can take part in family detection.
        /// </summary>
        private IMk64CommunicationService Mk64CommunicationService { get; }
        /// <summary>
        /// Order matters: IsDeviceSupported and GetDeviceService take the first validator whose
        /// IsDeviceFamily returns true. The MK64 service is asked first, then the RC4A, X-series
        /// and Z-series validators.
        /// </summary>
        private readonly ReadOnlyCollection<IDeviceValidator> _deviceValidators;
        /// <summary>
        /// Started once in the constructor and awaited by GetIPParameters. A finished Task hands
        /// the same result to every await, and if the fetch failed, every caller gets its exception
        /// again.
        /// </summary>
        private readonly Task<IPParameters> _mk64DeviceParameterTask;
        /// <summary>
        /// Batch answers to the silence prompt, keyed by DeviceModel.ConnectionBatchId: true means
        /// Yes to All, false means No to All, and a missing key means ask. This class only adds or
        /// overwrites entries, so an answer stays in force for that batch id for as long as the
        /// service lives.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, bool?> _alarmBatchState = new();
        /// <summary>
        /// One permit, so at most one silence dialog is open at a time. A second device's alarm
        /// check waits here and then sees any batch answer the user gave to the first one.
        /// </summary>
        private readonly SemaphoreSlim _alarmPromptSemaphore = new(1, 1);
        /// <summary>
        /// Each connected device's handler of its unit's announcements, let go at Disconnect.
        /// </summary>
        private readonly ConcurrentDictionary<DeviceModel, Action<AnnouncementStatus>> _announcementHandlers = new();

        /// <summary>
        /// The mk64CommunicationService must also implement IDeviceValidator, otherwise the cast in
        /// the validator list throws InvalidCastException and the service cannot be built.
        /// </summary>
        public GenericDeviceCommunicationService(IMk64CommunicationService mk64CommunicationService,
            IDeviceParameterService deviceParameterService,
            IProductService productService,
            IDebugService debugService,
            IRC4AValidator rc4AValidator,
            IXSeriesValidator xSeriesValidator,
            IZSeriesValidator zSeriesValidator)
        {
            _productService = productService;
            _debugService = debugService;
            Mk64CommunicationService = mk64CommunicationService;
            // Not awaited, so the parameter fetch runs while construction finishes.
            // GetIPParameters picks up its result later.
            _mk64DeviceParameterTask = deviceParameterService.GetMK64IPParameters();
            _deviceValidators = new List<IDeviceValidator>
            {
                (IDeviceValidator)mk64CommunicationService, rc4AValidator,
                xSeriesValidator, zSeriesValidator
            }.AsReadOnly();
        }

        /// <summary>
        /// Only asks the validators. A device reported as supported here can still fail in Connect,
        /// which drives nothing but MK64Device.
        /// </summary>
        public bool IsDeviceSupported(IDevice device)
        {
            return _deviceValidators.Any(x => x.IsDeviceFamily(device));
        }

        /// <summary>
        /// Shared by ConvertToSupportedDeviceFamily, which then tests the returned validator's
        /// interface to pick the concrete device type. A device that no validator claims ends here
        /// with UnsupportedDeviceFamilyException.
        /// </summary>
        private IDeviceValidator GetDeviceService(IDevice device)
        {
            var deviceValidator = _deviceValidators.FirstOrDefault(x => x.IsDeviceFamily(device));
            if (deviceValidator == null)
            {
                throw new UnsupportedDeviceFamilyException();
            }

            return deviceValidator;
        }

        /// <summary>
        /// The cases are tried top to bottom. An already converted device comes back unchanged, so
        /// calling this twice on the same model does no extra work. Discovered devices and manual
        /// entries with a known family go through the validators. A manual entry with no family
        /// always becomes an MK64 device.
        /// </summary>
        public ISupportedDevice GetSupportedDevice(IDevice device)
        {
            switch (device)
            {
                case ISupportedDevice supportedDevice:
                    return supportedDevice;
                case DiscoveredDevice discoveredDevice:
                    return ConvertToSupportedDeviceFamily(discoveredDevice);
                // An entry made by IP address has no family until the unit reports it; it is reached
                // over the MK64 link, whose log in refuses other platforms.
                case ManualDeviceEntryModel { Family: null } manualDeviceEntryModel:
                    return Mk64CommunicationService.ConvertToDevice(manualDeviceEntryModel);
                // A manual entry whose Family is set goes the same validator route as a discovered
                // device.
                case ManualDeviceEntryModel manualDeviceEntryModel:
                    return ConvertToSupportedDeviceFamily(manualDeviceEntryModel);
            }

            // Reached for null and for any IDevice type not matched above. This is a plain
            // Exception, unlike the family exceptions thrown elsewhere.
            throw new Exception("Unsupported device");
        }

        /// <summary>
        /// Copies the identity the unit reported at login onto the model and resets the per-session
        /// flags. It casts Device to ISupportedDevice, so it must run after Connect has stored the
        /// converted device. Both login paths call it while holding the device lock.
        /// </summary>
        private void MapOnLoginProperties(DeviceModel selectedDevice)
        {
            selectedDevice.MacAddress = ((ISupportedDevice)selectedDevice.Device).MACAddress;
            selectedDevice.DisplayName = ((ISupportedDevice)selectedDevice.Device).DisplayName;
            selectedDevice.FirmwareVersion = ((ISupportedDevice)selectedDevice.Device).FirmwareVersion;
            selectedDevice.FirmwareName = ((ISupportedDevice)selectedDevice.Device).FirmwareName;
            selectedDevice.MiddlewareVersion = ((ISupportedDevice)selectedDevice.Device).MiddlewareVersion;
            selectedDevice.ProductCode = ((ISupportedDevice)selectedDevice.Device).ProductCode;
            // AnnouncementStatus starts at Idle for each login. ConnectAfterReboot and the
            // lost-connection suppression set by Disconnect or a reboot are cleared, so a later
            // drop is reported again.
            selectedDevice.AnnouncementStatus = AnnouncementStatus.Idle;
            selectedDevice.ConnectAfterReboot = false;
            selectedDevice.SuppressConnectionLostNotification = false;
            ((ISupportedDevice)selectedDevice.Device).IsAlarmNotified = false;
            // Only MK64 units carry a mute status and an emergency flag. For other families the
            // model keeps whatever values it held before.
            if (selectedDevice.Device is MK64Device mk64Device)
            {
                selectedDevice.AlarmMuteStatus = mk64Device.AlarmMuteStatus;
                selectedDevice.IsEmergencyDevice = mk64Device.IsEmergencyDevice;
            }
        }

        /// <summary>
        /// Converts the model's device, then holds its lock for the login, the identity copy, the
        /// catalogue check and the announcement subscription. The returned status is also stored on
        /// the model. Any failure marks the model ConnectionFailure and rethrows.
        /// </summary>
        public async Task<DeviceStatus> Connect(DeviceModel deviceModel, bool skipAuth = false)
        {
            var supportedDevice = GetSupportedDevice(deviceModel.Device);
            // Stored before the lock is taken, so even a failed login leaves the converted device
            // on the model for later calls.
            deviceModel.Device = supportedDevice;
            try
            {
                await supportedDevice.DeviceSemaphore.WaitAsync();
                DeviceStatus status;
                if (supportedDevice is MK64Device mk64Device)
                {
                    // The debug flags are read at this moment and passed on with skipAuth. The
                    // MK64 layer decides which status comes back.
                    status = await Mk64CommunicationService
                        .Connect(mk64Device, _debugService.IsDebugModeEnabled, _debugService.IsReadPic, false, skipAuth)
                        .ConfigureAwait(false);
                }
                else
                {
                    throw new UnsupportedDeviceFamilyException();
                }

                // Identity is copied only for these two outcomes. Any other returned status leaves
                // the previous identity values on the model.
                if (status is DeviceStatus.Connected or DeviceStatus.AuthenticatedButNotAccessControlCode)
                {
                    MapOnLoginProperties(deviceModel);
                }

                // The catalogue check runs only for AuthenticatedButNotAccessControlCode. A failed
                // match downgrades the status only when debug mode is off and IsReadPic is on.
                // Example: with debug mode on and an unlisted firmware, the status stays
                // AuthenticatedButNotAccessControlCode, but ProductName is still filled in by
                // IsValidDeviceFamily.
                if (status == DeviceStatus.AuthenticatedButNotAccessControlCode &&
                    !await IsValidDeviceFamily(deviceModel))
                {
                    if (!_debugService.IsDebugModeEnabled && _debugService.IsReadPic)
                    {
                        status = DeviceStatus.AuthenticatedButInvalidDevice;
                    }
                }

                // Written for every outcome that did not throw, including failure statuses
                // returned by the MK64 layer.
                deviceModel.DeviceStatus = status;
                // A device connected again keeps its one handler.
                var onAnnouncement = _announcementHandlers.GetOrAdd(deviceModel, model => announcement => _ = OnAnnouncementReceived(model, announcement));
                // Removing before adding means a delegate already attached is not attached twice,
                // and removing a delegate that is not attached does nothing. The result is exactly
                // one subscription per model.
                supportedDevice.OnAnnouncementReceived -= onAnnouncement;
                supportedDevice.OnAnnouncementReceived += onAnnouncement;
                return status;
            }
            catch (Exception ex)
            {
                // Also covers UnsupportedDeviceFamilyException for non-MK64 families. The model is
                // marked failed before the exception goes on to the caller.
                deviceModel.DeviceStatus = DeviceStatus.ConnectionFailure;
                throw;
            }
            finally
            {
                supportedDevice.DeviceSemaphore.Release();
            }
        }

        /// <summary>
        /// Logs in to a device that is already converted; unlike Connect, there is no conversion
        /// step, so Device must already be an MK64Device. The identity is copied for any returned
        /// status, and a failed catalogue match always downgrades the status, whatever the debug
        /// flags say.
        /// </summary>
        public async Task<DeviceStatus> AuthenticateDevice(DeviceModel deviceModel)
        {
            IDevice supportedDevice = deviceModel.Device;
            if (supportedDevice is MK64Device mk64Device)
            {
                try
                {
                    await mk64Device.DeviceSemaphore.WaitAsync();
                    var deviceStatus = await Mk64CommunicationService
                        .AuthenticateDevice(mk64Device, _debugService.IsDebugModeEnabled, _debugService.IsReadPic)
                        .ConfigureAwait(false);

                    // Runs whatever status came back, unlike Connect, which copies identity only
                    // on success.
                    MapOnLoginProperties(deviceModel);
                    if (deviceStatus == DeviceStatus.AuthenticatedButNotAccessControlCode &&
                        !await IsValidDeviceFamily(deviceModel))
                    {
                        deviceStatus = DeviceStatus.AuthenticatedButInvalidDevice;
                    }

                    deviceModel.DeviceStatus = deviceStatus;
                    return deviceStatus;
                }
                finally
                {
                    mk64Device.DeviceSemaphore.Release();
                }
            }

            // Reached without taking any lock when Device is not an MK64Device.
            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Matches the identity copied at login in two steps: first a product family whose Name
        /// equals FirmwareName, then a product in that family. As a side effect it sets
        /// ProductName, either to the product's name or to a fallback built from the raw identity.
        /// </summary>
        private async Task<bool> IsValidDeviceFamily(DeviceModel device)
        {
            var productFamily = (await _productService.GetSupportedProductFamilies())
                .FirstOrDefault(x => x.Name == device.FirmwareName);
            // A product with a null ProductCode matches any unit code. The first hit in list order
            // wins, so a code-less product listed before an exact one takes precedence over it.
            var product = productFamily?.Products.GetOrEmpty().FirstOrDefault(x =>
                x.ProductCode == null || x.ProductCode == device.ProductCode);
            if (product == null)
            {
                // Example: FirmwareName "ABC" with ProductCode 12 and no match gives "ABC | 12".
                // An empty name with no code gives "Unknown". An empty name with code 12 gives " |
                // 12".
                device.ProductName = string.IsNullOrEmpty(device.FirmwareName) &&
                                     !device.ProductCode.HasValue
                    ? "Unknown"
                    : $"{device.FirmwareName} | {device.ProductCode}";
                return false;
            }

            device.ProductName = product.Name;
            return true;
        }

        /// <summary>
        /// Sets ConnectAfterReboot to false and turns on lost-connection suppression before the
        /// MK64 call, so the expected drop is not reported. It also removes the announcement
        /// handler, so later announcements no longer reach OnAnnouncementReceived. These changes
        /// remain even if the MK64 call throws. clearFlags is passed through unchanged.
        /// </summary>
        public async Task<DeviceStatus> Disconnect(DeviceModel deviceModel, bool clearFlags = true)
        {
            var device = (ISupportedDevice)deviceModel.Device;
            try
            {
                await device.DeviceSemaphore.WaitAsync();
                deviceModel.ConnectAfterReboot = false;
                deviceModel.SuppressConnectionLostNotification = true;
                // TryRemove also drops the dictionary entry, so the next Connect for this model
                // builds and attaches a new handler.
                if (_announcementHandlers.TryRemove(deviceModel, out var onAnnouncement)) device.OnAnnouncementReceived -= onAnnouncement;
                if (device is MK64Device mk64Device)
                {
                    return await Mk64CommunicationService
                        .Disconnect(mk64Device, clearFlags);
                }

                // For non-MK64 families the flags have already been changed and the handler
                // removed before this throw.
                throw new UnsupportedDeviceFamilyException();
            }
            finally
            {
                device.DeviceSemaphore?.Release();
            }
        }

        /// <summary>
        /// Same locking pattern as the other token-aware getters: wait with the token, check the
        /// token again, then read through the MK64 layer and release in finally.
        /// </summary>
        public async Task<byte[]> GetAsciiParameterAsByteArray(ISupportedDevice device, WritableParameter parameter,
            bool forceRefresh = false,
            bool excludeZero = true,
            CancellationToken ctsToken = new())
        {
            // The wait sits outside the try, so a wait cancelled by ctsToken leaves with
            // OperationCanceledException and no Release for a permit that was never granted.
            await device.DeviceSemaphore.WaitAsync(ctsToken).ConfigureAwait(false);
            try
            {
                // A cancellation that arrives after the permit was granted still stops here,
                // before any device traffic, and the finally gives the permit back.
                ctsToken.ThrowIfCancellationRequested();
                if (device is MK64Device mk64Device)
                {
                    return await Mk64CommunicationService
                        .GetAsciiParameterAsByteArray(mk64Device, parameter, forceRefresh, excludeZero)
                        .ConfigureAwait(false);
                }
            }
            finally
            {
                device.DeviceSemaphore.Release();
            }

            // Reached for non-MK64 devices after the finally has already released the lock.
            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Treats text containing '=' as a set and anything else as a get. Example: "VOL=5" becomes
        /// SetASDCommand(unit, "VOL", "5"), while "VOL" becomes GetASDCommand(unit, "VOL"). Either
        /// way the unit's reply text is returned.
        /// </summary>
        public async Task<string> SendCommand(ISupportedDevice device, string command,
            CancellationToken ctsToken = new())
        {
            await device.DeviceSemaphore.WaitAsync(ctsToken).ConfigureAwait(false);
            try
            {
                ctsToken.ThrowIfCancellationRequested();
                if (device is MK64Device mk64Device)
                {
                    if (command.Contains('='))
                    {
                        // Handle simple SetASD commands
                        var splitCommand = command.Split('=');
                        return await Mk64CommunicationService.SetASDCommand(mk64Device, splitCommand[0], splitCommand[1]);
                    }
                    else
                    {
                        // Handle GetASD commands
                        return await Mk64CommunicationService.GetASDCommand(mk64Device, command);
                    }
                }
            }
            finally
            {
                device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// takeLock false is for callers that already hold this device's DeviceSemaphore. The
        /// method then neither waits nor releases, but still honours the token.
        /// </summary>
        public async Task<string> GetAsciiParameter(ISupportedDevice device, WritableParameter parameter,
            bool forceRefresh = false,
            bool excludeZero = true,
            CancellationToken ctsToken = new(), bool takeLock = true)
        {
            // Waiting and releasing are both guarded by takeLock, so the permit count stays
            // balanced whichever value the caller passes.
            if (takeLock) await device.DeviceSemaphore.WaitAsync(ctsToken).ConfigureAwait(false);
            try
            {
                ctsToken.ThrowIfCancellationRequested();
                if (device is MK64Device mk64Device)
                {
                    return await Mk64CommunicationService
                        .GetAsciiParameter(mk64Device, parameter, forceRefresh, excludeZero)
                        .ConfigureAwait(false);
                }
            }
            finally
            {
                if (takeLock) device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Binary counterpart of GetAsciiParameter. It returns the value as a long and follows the
        /// same takeLock and token rules.
        /// </summary>
        public async Task<long> GetBinaryParameter(ISupportedDevice device, WritableParameter parameter,
            bool forceRefresh = false,
            CancellationToken ctsToken = new(), bool takeLock = true)
        {
            if (takeLock) await device.DeviceSemaphore.WaitAsync(ctsToken).ConfigureAwait(false);
            try
            {
                ctsToken.ThrowIfCancellationRequested();
                if (device is MK64Device mk64Device)
                {
                    return await Mk64CommunicationService
                        .GetBinaryParameter(mk64Device, parameter, forceRefresh)
                        .ConfigureAwait(false);
                }
            }
            finally
            {
                if (takeLock) device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Unlike the other getters, the token has no default here. It follows the same takeLock
        /// and lock-release rules.
        /// </summary>
        public async Task<bool> GetBoolParameter(ISupportedDevice device, WritableParameter parameter,
            CancellationToken ctsToken, bool takeLock = true)
        {
            if (takeLock) await device.DeviceSemaphore.WaitAsync(ctsToken).ConfigureAwait(false);
            try
            {
                ctsToken.ThrowIfCancellationRequested();
                if (device is MK64Device mk64Device)
                {
                    return await Mk64CommunicationService
                        .GetBoolParameter(mk64Device, parameter)
                        .ConfigureAwait(false);
                }
            }
            finally
            {
                if (takeLock) device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Chooses the typed getter by ParameterDataType and returns the result boxed as a string,
        /// long or bool. It takes no lock itself: takeLock and the token go straight to the chosen
        /// getter. The ASCII and binary reads use their defaults (forceRefresh false, excludeZero
        /// true).
        /// </summary>
        public async Task<object> GetParameterAsObject(ISupportedDevice device, WritableParameter writableParameter,
            CancellationToken token = new(), bool takeLock = true)
        {
            try
            {
                return writableParameter.ParameterDataType switch
                {
                    ParameterDataType.Ascii => await GetAsciiParameter(device, writableParameter,
                        takeLock: takeLock, ctsToken: token).ConfigureAwait(false),
                    ParameterDataType.Binary => await GetBinaryParameter(device, writableParameter,
                        takeLock: takeLock, ctsToken: token).ConfigureAwait(false),
                    ParameterDataType.Bool => await GetBoolParameter(device, writableParameter, token, takeLock)
                        .ConfigureAwait(false),
                    ParameterDataType.Unknown => throw new Exception(
                        $"Unknown parameter data type {writableParameter.ASDCommand ?? writableParameter.Address.ToString()}"),
                    _ => throw new ArgumentOutOfRangeException()
                };
            }
            catch (Exception x)
            {
                // Every failure, cancellation included, is written to the console and then
                // rethrown unchanged.
                Console.WriteLine(x);
                throw;
            }
        }

        /// <summary>
        /// Writes one ASCII parameter under the device lock and returns the MK64 layer's
        /// interaction status. Non-MK64 devices release the lock and then get
        /// UnsupportedDeviceFamilyException.
        /// </summary>
        public async Task<DeviceInteractionStatus> SetAsciiParameter(ISupportedDevice device,
            WritableParameter parameter, string value,
            bool immediateWrite = true)
        {
            try
            {
                await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)
                {
                    return await Mk64CommunicationService
                        .SetAsciiParameter(mk64Device, parameter, value, immediateWrite).ConfigureAwait(false);
                }
            }
            finally
            {
                device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Binary write under the device lock. The value goes to the MK64 layer as given.
        /// </summary>
        public async Task<DeviceInteractionStatus> SetBinaryParameter(ISupportedDevice device,
            WritableParameter parameter, long value,
            bool immediateWrite = true)
        {
            try
            {
                await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)
                {
                    return await Mk64CommunicationService
                        .SetBinaryParameter(mk64Device, parameter, value).ConfigureAwait(false);
                }
            }
            finally
            {
                device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Bool write under the device lock, following the same shape as the ASCII and binary
        /// setters.
        /// </summary>
        public async Task<DeviceInteractionStatus> SetBoolParameter(ISupportedDevice device,
            WritableParameter parameter, bool value,
            bool immediateWrite = true)
        {
            try
            {
                await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)
                {
                    return await Mk64CommunicationService
                        .SetBoolParameter(mk64Device, parameter, value).ConfigureAwait(false);
                }
            }
            finally
            {
                device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Reboots the unit's PIC and then clears the model's announcement state to Idle. Non-MK64
        /// devices do not throw here: they only have their announcement state cleared. If the MK64
        /// call throws, the state is left as it was.
        /// </summary>
        public async Task RebootPIC(DeviceModel deviceModel)
        {
            var device = (ISupportedDevice)deviceModel.Device;
            try
            {
                await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)
                {
                    await Mk64CommunicationService
                        .RebootPIC(mk64Device)
                        .ConfigureAwait(false);
                }

                deviceModel.AnnouncementStatus = AnnouncementStatus.Idle;
            }
            finally
            {
                device.DeviceSemaphore.Release();
            }
        }

        /// <summary>
        /// Suppression is set before the reboot so that the expected drop is not reported. The
        /// reboot message is sent only after the MK64 call returns. If that call throws, no message
        /// goes out. With sendCommand false the unit restarts on its own (after a firmware upgrade):
        /// no reboot command is sent, the link is closed and the status is Rebooting.
        /// </summary>
        public async Task<DeviceStatus> RebootDevice(DeviceModel deviceModel, bool takeLock = true, bool sendCommand = true)
        {
            var device = (ISupportedDevice)deviceModel.Device;
            try
            {
                // takeLock false lets a caller that already holds this device's lock reboot
                // without waiting on it again. The finally then leaves the lock alone.
                if (takeLock) await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                deviceModel.SuppressConnectionLostNotification = true;
                DeviceStatus deviceStatus;
                if (device is MK64Device mk64Device)
                {
                    // With sendCommand false, the link is closed without clearing flags and no
                    // reboot command is sent. The status is set straight to Rebooting.
                    if (!sendCommand) await Mk64CommunicationService
                        .Disconnect(mk64Device, false).ConfigureAwait(false);
                    deviceStatus = !sendCommand ? DeviceStatus.Rebooting : await Mk64CommunicationService
                        .RebootDevice(mk64Device).ConfigureAwait(false);
                }
                else
                {
                    throw new UnsupportedDeviceFamilyException();
                }

                // StrongReferenceMessenger.Send calls registered recipients synchronously, so with
                // takeLock true they run while this device's lock is still held.
                StrongReferenceMessenger.Default.Send(new DeviceRebootMessage(device));
                return deviceStatus;
            }
            finally
            {
                if (takeLock) device.DeviceSemaphore.Release();
            }
        }


        /// <summary>
        /// Takes no lock and makes no device call. Every MK64 unit gets the same parameters from
        /// the task started in the constructor.
        /// </summary>
        public async Task<IPParameters> GetIPParameters(ISupportedDevice device)
        {
            if (device is MK64Device)
            {
                return await _mk64DeviceParameterTask.ConfigureAwait(false);
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Reads the unit's memory-write list under the lock. skipProcessing is passed to the MK64
        /// layer unchanged.
        /// </summary>
        public async Task<List<MemoryWrite>> GetMemoryWrite(ISupportedDevice device, bool skipProcessing)
        {
            try
            {
                await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)
                {
                    return (await Mk64CommunicationService
                        .GetMemoryWriteList(mk64Device, skipProcessing));
                }
            }
            finally
            {
                device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Writes one memory entry. takeLock false suits a caller that holds the lock across a
        /// series of writes; the finally releases only when this method waited.
        /// </summary>
        public async Task<DeviceInteractionStatus> WriteMemory(ISupportedDevice device, MemoryWrite memoryWrite,
            bool takeLock = true)
        {
            try
            {
                if (takeLock) await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)
                {
                    return await Mk64CommunicationService
                        .WriteMemory(mk64Device, memoryWrite).ConfigureAwait(false);
                }
            }
            finally
            {
                if (takeLock) device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Prepares flash under the device lock and returns the MK64 layer's status.
        /// </summary>
        public async Task<DeviceInteractionStatus> InitializeFlash(ISupportedDevice device)
        {
            try
            {
                await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                DeviceInteractionStatus result;
                if (device is MK64Device mk64Device)
                {
                    result = await Mk64CommunicationService
                        .InitializeFlash(mk64Device).ConfigureAwait(false);
                }
                else
                {
                    throw new UnsupportedDeviceFamilyException();
                }

                return result;
            }
            finally
            {
                device.DeviceSemaphore.Release();
            }
        }

        /// <summary>
        /// Returns the single nonce byte the MK64 layer reads under the device lock.
        /// </summary>
        public async Task<byte> GetNonce(ISupportedDevice device)
        {
            try
            {
                await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)
                {
                    return await Mk64CommunicationService.GetNonce(mk64Device).ConfigureAwait(false);
                }
            }
            finally
            {
                device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Synchronous, takes no lock and does not use the unit itself: it returns the MK64
        /// service's three default strings as they are.
        /// </summary>
        public (string, string, string) GetDefaultCredentials(ISupportedDevice device)
        {
            if (device is MK64Device)
            {
                return Mk64CommunicationService.GetDefaultCredentials();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// The cached Username on the device object is changed only after the unit call returned
        /// without throwing, so it matches what the unit holds.
        /// </summary>
        public async Task SetUsername(ISupportedDevice device, string username)
        {
            try
            {
                await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)
                {
                    await Mk64CommunicationService
                        .SetUsername(mk64Device, username)
                        .ConfigureAwait(false);
                    mk64Device.Username = username;
                    return;
                }
            }
            finally
            {
                device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// As with SetUsername, the cached Password is updated only after the unit accepted the
        /// change.
        /// </summary>
        public async Task SetPassword(ISupportedDevice device, string password)
        {
            try
            {
                await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)
                {
                    await Mk64CommunicationService
                        .SetPassword(mk64Device, password)
                        .ConfigureAwait(false);
                    mk64Device.Password = password;
                    return;
                }
            }
            finally
            {
                device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Runs a relay test under the lock. isFirstRelay is forwarded as given;
        /// IsSecondRelaySupported reports whether the unit has a second relay.
        /// </summary>
        public async Task<RelayTestResponse> TestRelay(ISupportedDevice device, bool isFirstRelay)
        {
            try
            {
                await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)
                {
                    return await Mk64CommunicationService.TestRelay(mk64Device, isFirstRelay).ConfigureAwait(false);
                }
            }
            finally
            {
                device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Reads one relay's state under the lock. It defaults to the first relay.
        /// </summary>
        public async Task<RelayStatusResponse> ReadRelayStatus(ISupportedDevice device, bool isFirstRelay = true)
        {
            try
            {
                await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)
                {
                    return await Mk64CommunicationService.ReadRelayStatus(mk64Device, isFirstRelay);
                }
            }
            finally
            {
                device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Synchronous and lock-free: the MK64 service answers from the device object without a
        /// device call through this class.
        /// </summary>
        public bool IsSecondRelaySupported(ISupportedDevice device)
        {
            if (device is MK64Device mk64Device)
            {
                return Mk64CommunicationService.IsSecondRelaySupported(mk64Device);
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Runs the microphone and speaker test under the device lock and returns the MK64 layer's
        /// response.
        /// </summary>
        public async Task<MicrophoneTestResponse> TestMicrophoneAndSpeaker(ISupportedDevice device)
        {
            try
            {
                await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)

                {
                    return await Mk64CommunicationService.TestMicrophoneAndSpeaker(mk64Device);
                }
            }
            finally
            {
                device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Switches CTS mode. takeLock follows the same rule as the parameter getters.
        /// </summary>
        public async Task SetCTSMode(ISupportedDevice device, bool isEnabled, bool takeLock = true)
        {
            try
            {
                if (takeLock) await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)
                {
                    await Mk64CommunicationService.SetCTSMode(mk64Device, isEnabled);
                    return;
                }
            }
            finally
            {
                if (takeLock) device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Reads whether CTS mode is on, with optional locking as in SetCTSMode.
        /// </summary>
        public async Task<bool> IsCTSModeEnabled(ISupportedDevice device, bool takeLock = true)
        {
            try
            {
                if (takeLock) await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)
                {
                    return await Mk64CommunicationService.IsCTSModeEnabled(mk64Device);
                }
            }
            finally
            {
                if (takeLock) device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Address and bytes are forwarded unchanged. The bool result comes straight from the MK64
        /// layer.
        /// </summary>
        public async Task<bool> SetDeviceExternalFlash(ISupportedDevice device, uint address, byte[] value)
        {
            try
            {
                await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)

                {
                    return await Mk64CommunicationService.SetDeviceExternalFlash(mk64Device, address, value);
                }
            }
            finally
            {
                device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Clears the unit's audio flash under the device lock.
        /// </summary>
        public async Task<DeviceInteractionStatus> ClearAudioFlash(ISupportedDevice device)
        {
            try
            {
                await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)

                {
                    return await Mk64CommunicationService.ClearAudioFlash(mk64Device);
                }
            }
            finally
            {
                device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Asks the unit to play its audio under the device lock and returns its response.
        /// </summary>
        public async Task<PlayAudioResponse> PlayAudio(ISupportedDevice device)
        {
            try
            {
                await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)

                {
                    return await Mk64CommunicationService.PlayAudio(mk64Device);
                }
            }
            finally
            {
                device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Started, without being awaited, by the handler Connect attaches. It checks under the
        /// device lock whether the unit's alarm is really active, posts the resulting announcement
        /// state to the UI thread and, only after releasing the lock, may show the silence prompt.
        /// Models whose Device is not converted yet are ignored.
        /// </summary>
        public async Task OnAnnouncementReceived(DeviceModel deviceModel, AnnouncementStatus announcementStatus)
        {
                if (deviceModel.Device is not ISupportedDevice supportedDevice)
                {
                   return;
                }

                bool alarmIsActive = false;
                // Read before the lock is taken. Once an alarm is confirmed the flag is set to
                // true, so announcements checked later in the same login do not prompt again until
                // MapOnLoginProperties clears it.
                bool shouldPrompt = !supportedDevice.IsAlarmNotified;
                await supportedDevice.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    // A unit whose PIC is not authenticated gets no check and no status update;
                    // the finally still releases the lock.
                    if (supportedDevice is MK64Device mk64Device && !mk64Device.IsPicAuthenticated)
                    {
                        return;
                    }

                    // For any other connection status the check is skipped and the model's
                    // AnnouncementStatus is not touched.
                    if (deviceModel.DeviceStatus is DeviceStatus.Authenticated or DeviceStatus.AuthenticatedButNotAccessControlCode)
                    {
                        if (supportedDevice is MK64Device activeMk64Device)
                        {
                            // Up to three tries, and only a thrown exception causes a retry. If
                            // every attempt throws, the incoming announcementStatus is posted
                            // unchanged and no prompt is shown.
                            for (int i = 0; i < 3; i++)
                            {
                                try
                                {
                                    // The check receives the model's current AnnouncementStatus,
                                    // with Idle standing in for null, not the status that just
                                    // arrived.
                                    var alarmActive = await Mk64CommunicationService.IsAlarmActive(activeMk64Device, deviceModel.AnnouncementStatus ?? AnnouncementStatus.Idle);
                                    if (!alarmActive)
                                    {
                                        // An inactive alarm overrides whatever the unit announced,
                                        // so the posted state becomes Idle.
                                        announcementStatus = AnnouncementStatus.Idle;
                                        break;
                                    }
                                    // An active alarm keeps the incoming status and marks the unit
                                    // as notified. The prompt below then runs only if the flag was
                                    // clear on arrival.
                                    alarmIsActive = true;

                                    supportedDevice.IsAlarmNotified = true;
                                    break;
                                }
                                catch (Exception e)
                                {
                                    // Each failed attempt is logged against the unit. The next
                                    // attempt starts straight away, with no delay.
                                    LogManager.GetCurrentClassLogger().WriteDeviceLog(LogLevel.Error, e.Message, activeMk64Device);
                                }
                            }
                            // Posted rather than assigned, so the model changes on the UI thread.
                            // The post may run after this method has released the lock.
                            Dispatcher.UIThread.Post(() => { deviceModel.AnnouncementStatus = announcementStatus; });
                        }
                    }
                }
                finally
                {
                    supportedDevice.DeviceSemaphore.Release();
                }

                // Runs after the lock is released because muting goes through SetAlarmStatus,
                // which waits on this same DeviceSemaphore.
                if (alarmIsActive && shouldPrompt)
                {
                    await CheckAlarmSilencePrompt(deviceModel);
                }
        }

        /// <summary>
        /// Acts on the model's AlarmMuteStatus: a temporary mute needs nothing, a network failure
        /// gets a warning toast instead of a prompt, and any other value leads to the silence
        /// question, or to a stored batch answer. Every exception is logged and swallowed, because
        /// this runs at the end of a task nobody awaits.
        /// </summary>
        private async Task CheckAlarmSilencePrompt(DeviceModel deviceModel)
        {
            try
            {
                switch (deviceModel.AlarmMuteStatus)
                {
                    case AlarmMuteStatus.TemporaryMute:
                        break;
                    case AlarmMuteStatus.NetworkFailure:
                        // Resolved from the container at the moment of use. GetRequiredService
                        // throws if nothing is registered, and the catch below logs that.
                        var notificationService =
                            Ioc.Default.GetRequiredService<INotificationService>();
                        notificationService.NotifyWarning("SIP Registration or Network Failure", $"{deviceModel.DisplayName} - Unit not registered, please check SIP server settings");
                        break;
                    default:

                        bool shouldMute = false;
                        // A null batch id means the device was connected on its own. The dialog
                        // then offers only Yes and No, and no answer is stored.
                        var batchId = deviceModel.ConnectionBatchId;
                        // Held across the whole dialog, so a second device's check waits until
                        // this answer, and any batch answer it stores, is settled.
                        await _alarmPromptSemaphore.WaitAsync();
                        try
                        {
                            // Example: after Yes to All for batch B, a later device in B finds
                            // true and is muted without a dialog; after No to All it finds false
                            // and is left alone. With no stored value, or no batch id, the dialog
                            // is shown.
                            var batchResponse = batchId != null && _alarmBatchState.TryGetValue(batchId.Value, out var storedResponse) ? storedResponse : null;
                            if (batchResponse == true)
                            {
                                // User already selected Yes to All for this batch, perform mute without more UI prompts
                                shouldMute = true;
                            }
                            else if (batchResponse == false)
                            {
                                // User already selected No to All for this batch
                            }
                            else
                            {
                                // ShowAlarmSilencePrompt runs on the UI thread, and the awaited
                                // result is the clicked button's text.
                                var result = await Dispatcher.UIThread.InvokeAsync(() =>
                                    ShowAlarmSilencePrompt(deviceModel, batchId != null));
                                // "No", a null result or any other text leaves shouldMute false
                                // and stores nothing for the batch.
                                switch (result)
                                {
                                    case "Yes":
                                        shouldMute = true;
                                        break;
                                    case "Yes to All":
                                        if (batchId != null)
                                        {
                                            _alarmBatchState[batchId.Value] = true;
                                        }

                                        shouldMute = true;
                                        break;
                                    case "No to All":
                                        if (batchId != null)
                                        {
                                            _alarmBatchState[batchId.Value] = false;
                                        }

                                        break;
                                }
                            }
                        }
                        finally
                        {
                            _alarmPromptSemaphore.Release();
                        }

                        // Muting happens after the prompt semaphore is released, so the next
                        // device's dialog does not wait for this unit's mute call.
                        if (shouldMute)
                        {
                            await MuteDeviceAlarm(deviceModel);
                        }

                        break;
                }
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Error(ex, "Failed to check alarm silence prompt");
            }
        }

        /// <summary>
        /// Writes TemporaryMute to the unit first and then posts the same value to the model. If
        /// the write throws, the model is not changed and CheckAlarmSilencePrompt logs the error.
        /// </summary>
        private async Task MuteDeviceAlarm(DeviceModel deviceModel)
        {
            await SetAlarmStatus((ISupportedDevice)deviceModel.Device, AlarmMuteStatus.TemporaryMute);
            Dispatcher.UIThread.Post(() =>
            {
                deviceModel.AlarmMuteStatus = AlarmMuteStatus.TemporaryMute;
            });
        }

        /// <summary>
        /// Returns the answer as text so the caller can handle one set of strings. The plain dialog
        /// maps its buttons to "Yes" or "No", while the custom dialog returns the clicked button's
        /// Name, which matches the caller's cases. The dialog is modal over the active window, and
        /// the icon is loaded from the app resources on each call.
        /// </summary>
        private static async Task<string?> ShowAlarmSilencePrompt(DeviceModel device, bool showBatchButtons)
        {
            var icon = new WindowIcon(AssetLoader.Open(new Uri("avares://RenneZa.Core.App/Assets/v-logo.ico")));
            const string contentTitle = "SIP Registration or Network Failure";
            if (!showBatchButtons)
            {
                var message = new MessageBoxStandardParams
                {
                    ContentTitle = contentTitle,
                    ContentMessage = $"Silence current alarm on {device.DisplayName}?",
                    ButtonDefinitions = ButtonEnum.YesNo,
                    WindowIcon = icon,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                return await MessageBoxManager.GetMessageBoxStandard(message)
                    .ShowWindowDialogAsync(WindowHelper.GetActiveWindow()) == ButtonResult.Yes
                    ? "Yes"
                    : "No";
            }

            var batchMessage = new MessageBoxCustomParams
            {
                ContentTitle = contentTitle,
                ContentMessage = $"Silence current alarm on {device.DisplayName}?",
                ButtonDefinitions = new List<ButtonDefinition>
                {
                    new() { Name = "Yes" },
                    new() { Name = "No" },
                    new() { Name = "Yes to All" },
                    new() { Name = "No to All" }
                },
                WindowIcon = icon,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            return await MessageBoxManager.GetMessageBoxCustom(batchMessage)
                .ShowWindowDialogAsync(WindowHelper.GetActiveWindow());
        }

        /// <summary>
        /// Reads the unit's mute status under the device lock.
        /// </summary>
        public async Task<AlarmMuteStatus> GetAlarmStatus(ISupportedDevice device)
        {
            try
            {
                await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device activeMk64Device)
                {
                    return await Mk64CommunicationService.GetAlarmStatus(activeMk64Device);
                }
            }
            finally
            {
                device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Writes the mute status under the device lock. MuteDeviceAlarm calls it only after
        /// OnAnnouncementReceived has released that lock.
        /// </summary>
        public async Task SetAlarmStatus(ISupportedDevice device, AlarmMuteStatus alarmMuteStatus)
        {
            try
            {
                await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device activeMk64Device)
                {
                    await Mk64CommunicationService.SetAlarmStatus(activeMk64Device, alarmMuteStatus);
                    return;
                }
            }
            finally
            {
                device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// The acquired flag makes the finally release only a permit that was actually granted. A
        /// non-MK64 device yields false instead of throwing. The check uses the model's current
        /// AnnouncementStatus, with Idle standing in for null.
        /// </summary>
        public async Task<bool> IsAlarmActive(DeviceModel deviceModel)
        {
            var device = (ISupportedDevice)deviceModel.Device;
            bool acquired = false;
            try
            {
                await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                acquired = true;
                return device is MK64Device activeMk64Device &&
                       await Mk64CommunicationService.IsAlarmActive(activeMk64Device, deviceModel.AnnouncementStatus ?? AnnouncementStatus.Idle);
            }
            finally
            {
                if (acquired)
                {
                    device.DeviceSemaphore.Release();
                }
            }
        }

        /// <summary>
        /// A reboot message is sent because the middleware reset restarts the unit's networking. If
        /// the reset throws, no message is sent. As in RebootDevice, the expected drop is not reported.
        /// </summary>
        public async Task ResetIPSettings(DeviceModel deviceModel)
        {
            var device = ((ISupportedDevice)deviceModel.Device);
            try
            {
                await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                // Set before the reset so that the drop the reset causes is not reported, even if
                // the reset call throws.
                deviceModel.SuppressConnectionLostNotification = true;
                if (device is MK64Device mk64Device)
                {
                    await Mk64CommunicationService.MiddlewareReset(mk64Device).ConfigureAwait(false);
                }
                else
                {
                    throw new UnsupportedDeviceFamilyException();
                }

                // Sent while the device lock is still held, so recipients run before any other
                // call on this unit can start.
                StrongReferenceMessenger.Default.Send(new DeviceRebootMessage(device));
            }
            finally
            {
                device.DeviceSemaphore.Release();
            }
        }

        /// <summary>
        /// Clears the unit's SIP parameters under the device lock.
        /// </summary>
        public async Task ClearSipEEParameters(DeviceModel deviceModel)
        {
            var device = ((ISupportedDevice)deviceModel.Device);
            try
            {
                await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)
                {
                    await Mk64CommunicationService.ClearSipEEParameters(mk64Device).ConfigureAwait(false);
                    return;
                }
            }
            finally
            {
                device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Resets the unit's settings under the lock. Unlike ResetIPSettings, it neither suppresses
        /// the lost-connection notice nor sends a reboot message.
        /// </summary>
        public async Task ResetUnitSettings(DeviceModel deviceModel)
        {
            var device = ((ISupportedDevice)deviceModel.Device);
            try
            {
                await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)
                {
                    await Mk64CommunicationService.UnitReset(mk64Device).ConfigureAwait(false);
                    return;
                }
            }
            finally
            {
                device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Asks the unit under the device lock whether it is set to use its alternate SIP server.
        /// </summary>
        public async Task<bool> IsAlternateSipServer(DeviceModel deviceModel)
        {
            var device = ((ISupportedDevice)deviceModel.Device);

            try
            {
                await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)
                {
                    return await Mk64CommunicationService.IsAlternateSipServer(mk64Device).ConfigureAwait(false);
                }
            }
            finally
            {
                device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// After switching, the model's alternate-server flag is cleared and the device is marked
        /// as needing a reboot. Both happen only if the switch call returned without throwing.
        /// </summary>
        public async Task SwitchToMainSipServer(DeviceModel deviceModel)
        {
            var device = ((ISupportedDevice)deviceModel.Device);
            try
            {
                await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)
                {
                    await Mk64CommunicationService.SwitchToMainSipServer(mk64Device).ConfigureAwait(false);
                    deviceModel.IsAlternateServerSet = false;
                    mk64Device.IsRebootRequired = true;
                    return;
                }
            }
            finally
            {
                device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Reads under the device lock whether flash is enabled on the unit.
        /// </summary>
        public async Task<bool> IsFlashEnabled(DeviceModel deviceModel)
        {
            var device = ((ISupportedDevice)deviceModel.Device);
            try
            {
                await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)
                {
                    return await Mk64CommunicationService.IsFlashEnabled(mk64Device).ConfigureAwait(false);
                }
            }
            finally
            {
                device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Reads the unit's card number under the device lock.
        /// </summary>
        public async Task<int> GetCardNumber(DeviceModel deviceModel)
        {
            var device = ((ISupportedDevice)deviceModel.Device);
            try
            {
                await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)
                {
                    return await Mk64CommunicationService.GetCardNumber(mk64Device).ConfigureAwait(false);
                }
            }
            finally
            {
                device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Reads the unit's facility code, locked in the same way as GetCardNumber.
        /// </summary>
        public async Task<int> GetFacilityCode(DeviceModel deviceModel)
        {
            var device = ((ISupportedDevice)deviceModel.Device);
            try
            {
                await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)
                {
                    return await Mk64CommunicationService.GetFacilityCode(mk64Device).ConfigureAwait(false);
                }
            }
            finally
            {
                device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Returns the MK64 layer's NTP base-time result, read under the device lock.
        /// </summary>
        public async Task<NtpBaseTimeResult> GetNtpBaseTime(DeviceModel deviceModel)
        {
            var device = ((ISupportedDevice)deviceModel.Device);
            try
            {
                await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)
                {
                    return await Mk64CommunicationService.GetNtpBaseTime(mk64Device).ConfigureAwait(false);
                }
            }
            finally
            {
                device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Builds the concrete device from the validator GetDeviceService picked. The MK64
        /// validator is also the MK64 communication service, so it builds its own device type; the
        /// other families are wrapped in their device classes. The final throw is reached only by a
        /// validator that matches none of these interfaces.
        /// </summary>
        public ISupportedDevice ConvertToSupportedDeviceFamily(IDevice discoveredDevice)
        {
            var deviceValidator = GetDeviceService(discoveredDevice);
            if (deviceValidator is IDeviceCommunicationService<MK64Device> mk64Communication)
            {
                return mk64Communication.ConvertToDevice(discoveredDevice);
            }

            if (deviceValidator is IRC4AValidator)
            {
                return new RC4ADevice(discoveredDevice);
            }

            if (deviceValidator is IXSeriesValidator)
            {
                return new XSeriesDevice(discoveredDevice);
            }

            if (deviceValidator is IZSeriesValidator)
            {
                return new ZSeriesDevice(discoveredDevice);
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Starts BLE pairing under the device lock. timeoutSeconds is a ushort, so the value
        /// passed on is always between 0 and 65535.
        /// </summary>
        public async Task<bool> BLEStartPairing(ISupportedDevice device, ushort timeoutSeconds)
        {
            try
            {
                await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)
                {
                    return await Mk64CommunicationService.BLEStartPairing(mk64Device, timeoutSeconds);
                }
            }
            finally
            {
                device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Stops BLE pairing under the device lock and returns the MK64 layer's result.
        /// </summary>
        public async Task<bool> BLEStopPairing(ISupportedDevice device)
        {
            try
            {
                await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)
                {
                    return await Mk64CommunicationService.BLEStopPairing(mk64Device);
                }
            }
            finally
            {
                device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Returns the pairing status text exactly as the MK64 layer reports it.
        /// </summary>
        public async Task<string> BLEGetPairingStatus(ISupportedDevice device)
        {
            try
            {
                await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)
                {
                    return await Mk64CommunicationService.BLEGetPairingStatus(mk64Device);
                }
            }
            finally
            {
                device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Reads the number of bonded BLE devices under the device lock.
        /// </summary>
        public async Task<int> BLEGetBondedDevicesCount(ISupportedDevice device)
        {
            try
            {
                await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)
                {
                    return await Mk64CommunicationService.BLEGetBondedDevicesCount(mk64Device);
                }
            }
            finally
            {
                device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Returns the full list of paired remotes from one locked call.
        /// </summary>
        public async Task<List<PairedRemote>> BLEGetAllPairedRemotes(ISupportedDevice device)
        {
            try
            {
                await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)
                {
                    return await Mk64CommunicationService.BLEGetAllPairedRemotes(mk64Device);
                }
            }
            finally
            {
                device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// The index is a byte, so it can only name slots 0 to 255; the MK64 layer decides which of
        /// those are valid.
        /// </summary>
        public async Task<PairedRemote> BLEGetPairedRemoteByIndex(ISupportedDevice device, byte index)
        {
            try
            {
                await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)
                {
                    return await Mk64CommunicationService.BLEGetPairedRemoteByIndex(mk64Device, index);
                }
            }
            finally
            {
                device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Reads one remote's MAC address by slot index under the device lock.
        /// </summary>
        public async Task<string> BLEGetRemoteMacAddress(ISupportedDevice device, byte index)
        {
            try
            {
                await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)
                {
                    return await Mk64CommunicationService.BLEGetRemoteMacAddress(mk64Device, index);
                }
            }
            finally
            {
                device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// The MK64 layer's result can be null, and it is passed through as is.
        /// </summary>
        public async Task<RemoteBatteryInfo?> BLEGetRemoteBatteryInfo(ISupportedDevice device, byte index)
        {
            try
            {
                await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)
                {
                    return await Mk64CommunicationService.BLEGetRemoteBatteryInfo(mk64Device, index);
                }
            }
            finally
            {
                device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Reads when a remote was last used; a null result is passed through as is.
        /// </summary>
        public async Task<RemoteLastUsedInfo?> BLEGetRemoteLastUsed(ISupportedDevice device, byte index)
        {
            try
            {
                await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)
                {
                    return await Mk64CommunicationService.BLEGetRemoteLastUsed(mk64Device, index);
                }
            }
            finally
            {
                device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Unpairing a remote is carried out by removing its BLE bond at that index.
        /// </summary>
        public async Task<bool> BLEUnpairRemote(ISupportedDevice device, byte index)
        {
            try
            {
                await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)
                {
                    return await Mk64CommunicationService.BLERemoveBond(mk64Device, index);
                }
            }
            finally
            {
                device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }
        
        /// <summary>
        /// Synchronous and lock-free: the entry count comes from the MK64 service without going
        /// through the device lock.
        /// </summary>
        public uint GetTotalEventLogEntries(ISupportedDevice device)
        {
            if (device is MK64Device mk64Device)
            {
                return Mk64CommunicationService.GetTotalEventLogEntries(mk64Device);
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Block count, answered like the entry count without taking the lock.
        /// </summary>
        public uint GetTotalEventLogBlocks(ISupportedDevice device)
        {
            if (device is MK64Device mk64Device)
            {
                return Mk64CommunicationService.GetTotalEventLogBlocks(mk64Device);
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Reads one event-log block by index. The wait comes before the try with the token, so a
        /// cancelled wait releases nothing. takeLock false lets a caller that holds the lock read
        /// many blocks in a row.
        /// </summary>
        public async Task<byte[]> GetEventLogBlock(ISupportedDevice device, uint blockIndex, 
            CancellationToken cancellationToken = default, bool takeLock = true)
        {
            if (takeLock) await device.DeviceSemaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (device is MK64Device mk64Device)
                {
                    return await Mk64CommunicationService.GetEventLogBlock(mk64Device, blockIndex).ConfigureAwait(false);
                }
            }
            finally
            {
                if (takeLock) device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// A pure conversion of blocks already read: no lock is taken. The MK64 service receives
        /// the blocks first and the device second, together with the two tenant-name arrays.
        /// </summary>
        public List<EventLog> ConvertFlashBlocksToEventLogEntries(ISupportedDevice device, List<byte[]> blocks, 
            string[] entryCodeTenantNames, string[] phoneNumberTenantNames)
        {
            if (device is MK64Device mk64Device)
            {
                return Mk64CommunicationService.ConvertFlashBlocksToEventLogEntries(blocks, mk64Device, entryCodeTenantNames, phoneNumberTenantNames);
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Reads the event log's read position. takeLock false lets a reader that already holds the
        /// lock query it between block reads.
        /// </summary>
        public async Task<int> GetEventLogReadPosition(ISupportedDevice device, bool takeLock = true)
        {
            try
            {
                if (takeLock) await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)
                {
                    return await Mk64CommunicationService.GetEventLogReadPosition(mk64Device).ConfigureAwait(false);
                }
            }
            finally
            {
                if (takeLock) device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Moves the event log's read position on the unit, following the same takeLock rule.
        /// </summary>
        public async Task SetEventLogReadPosition(ISupportedDevice device, int position, bool takeLock = true)
        {
            try
            {
                if (takeLock) await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)
                {
                    await Mk64CommunicationService.SetEventLogReadPosition(mk64Device, position).ConfigureAwait(false);
                    return;
                }
            }
            finally
            {
                if (takeLock) device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Reads the end position of the event log on the unit, optionally under the lock.
        /// </summary>
        public async Task<int> GetEventLogEndPosition(ISupportedDevice device, bool takeLock = true)
        {
            try
            {
                if (takeLock) await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)
                {
                    return await Mk64CommunicationService.GetEventLogEndPosition(mk64Device).ConfigureAwait(false);
                }
            }
            finally
            {
                if (takeLock) device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Reads the unit's setting for logging dial-pad errors, following the same optional-lock
        /// pattern.
        /// </summary>
        public async Task<bool> GetLogDialPadErrors(ISupportedDevice device, bool takeLock = true)
        {
            try
            {
                if (takeLock) await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)
                {
                    return await Mk64CommunicationService.GetLogDialPadErrors(mk64Device).ConfigureAwait(false);
                }
            }
            finally
            {
                if (takeLock) device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Writes the dial-pad error logging setting to the unit.
        /// </summary>
        public async Task SetLogDialPadErrors(ISupportedDevice device, bool value, bool takeLock = true)
        {
            try
            {
                if (takeLock) await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)
                {
                    await Mk64CommunicationService.SetLogDialPadErrors(mk64Device, value).ConfigureAwait(false);
                    return;
                }
            }
            finally
            {
                if (takeLock) device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Reads whether live logging display is switched on for the unit.
        /// </summary>
        public async Task<bool> GetDisplayLiveLogging(ISupportedDevice device, bool takeLock = true)
        {
            try
            {
                if (takeLock) await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)
                {
                    return await Mk64CommunicationService.GetDisplayLiveLogging(mk64Device).ConfigureAwait(false);
                }
            }
            finally
            {
                if (takeLock) device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }

        /// <summary>
        /// Switches live logging display on or off, locking only when takeLock is true.
        /// </summary>
        public async Task SetDisplayLiveLogging(ISupportedDevice device, bool value, bool takeLock = true)
        {
            try
            {
                if (takeLock) await device.DeviceSemaphore.WaitAsync().ConfigureAwait(false);
                if (device is MK64Device mk64Device)
                {
                    await Mk64CommunicationService.SetDisplayLiveLogging(mk64Device, value).ConfigureAwait(false);
                    return;
                }
            }
            finally
            {
                if (takeLock) device.DeviceSemaphore.Release();
            }

            throw new UnsupportedDeviceFamilyException();
        }
    }
}
