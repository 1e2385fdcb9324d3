/*
 * Defines how callers drive one device family T: connect, optionally with TLS or skipping
 * authentication, then authenticate, read and write parameters, write memory, update firmware,
 * reboot and disconnect. Through IDeviceValidator an implementation also says whether an IDevice
 * belongs to its family, and ConvertToDevice turns such a device into T for the other methods.
 * Lifecycle calls return DeviceStatus, while writes return DeviceInteractionStatus.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RenneZa.Device.Common
{
    public interface IDeviceCommunicationService<T> : IDeviceValidator where T : ISupportedDevice
    {
        Task<DeviceStatus> Connect(T device, bool isDebugging, bool isReadPic, bool tlsMode = false, bool skipAuth = false);
        Task<DeviceStatus> Disconnect(T device, bool clearFlags = true);
        Task<DeviceStatus> AuthenticateDevice(T device, bool isDebugging, bool isReadPic);
        Task<DeviceStatus> RebootDevice(T device);
        /// <summary>
        /// Parameters come in typed get/set pairs, bool, ASCII string (also as raw bytes) and
        /// binary as long, each keyed by a WritableParameter.
        /// </summary>
        Task<bool> GetBoolParameter(T device, WritableParameter parameter, bool forceRefresh = false);
        Task<DeviceInteractionStatus> SetBoolParameter(T device, WritableParameter parameter, bool value, bool immediateWrite = true);
        Task<string> GetAsciiParameter(T device, WritableParameter parameter, bool forceRefresh = false, bool excludeZero = true);
        Task<byte[]> GetAsciiParameterAsByteArray(T device, WritableParameter parameter, bool forceRefresh = false, bool excludeZero = true);
        Task<DeviceInteractionStatus> SetAsciiParameter(T device, WritableParameter parameter, string value, bool immediateWrite = true);
        Task<long> GetBinaryParameter(T device, WritableParameter parameter, bool forceRefresh = false);
        Task<DeviceInteractionStatus> SetBinaryParameter(T device, WritableParameter parameter, long value, bool immediateWrite = true);
        Task UpdateFirmware(T device, string firmwareVersion);
        Task<List<MemoryWrite>> GetMemoryWriteList(T device, bool skipProcessing = true);
        Task<DeviceInteractionStatus> WriteMemory(T device, MemoryWrite memory);
        
        T ConvertToDevice(IDevice device);
        Task RebootPIC(T device);
        Task<DeviceInteractionStatus> InitializeFlash(T device);

        (string username, string password, string securityCode) GetDefaultCredentials();
        /// <summary>
        /// Username and password are set one at a time, while GetDefaultCredentials returns both
        /// plus a security code as one tuple.
        /// </summary>
        Task SetUsername(T device, string username);
        Task SetPassword(T device, string password);
    }
}
