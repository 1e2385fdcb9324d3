using RenneZa.Core.App.Services;
using RenneZa.Device.App.ViewModels;
using RenneZa.Device.Common;

namespace RenneZa.Device.App.Services;

/// <summary>
///     Service for managing wireless remote (BLE) pairing and paired remotes.
/// </summary>
public interface IWirelessRemoteService : IBaseService
{
    /// <summary>
    ///     Start BLE pairing mode on the device.
    /// </summary>
    /// <param name="device">The supported device to communicate with.</param>
    /// <param name="timeoutSeconds">Pairing timeout in seconds (0 = default).</param>
    /// <returns>True if pairing mode was started successfully.</returns>
    Task<WirelessRemoteResult<bool>> StartPairing(ISupportedDevice device, ushort timeoutSeconds);

    /// <summary>
    ///     Stop BLE pairing mode on the device.
    /// </summary>
    /// <param name="device">The supported device to communicate with.</param>
    /// <returns>True if pairing mode was stopped successfully.</returns>
    Task<WirelessRemoteResult<bool>> StopPairing(ISupportedDevice device);

    /// <summary>
    ///     Get the current BLE pairing status.
    /// </summary>
    /// <param name="device">The supported device to communicate with.</param>
    /// <returns>The pairing status string from the device.</returns>
    Task<WirelessRemoteResult<string>> GetPairingStatus(ISupportedDevice device);

    /// <summary>
    ///     Get the count of bonded wireless remotes.
    /// </summary>
    /// <param name="device">The supported device to communicate with.</param>
    /// <returns>The number of paired remotes.</returns>
    Task<WirelessRemoteResult<int>> GetBondedDevicesCount(ISupportedDevice device);

    /// <summary>
    ///     Get all paired wireless remotes.
    /// </summary>
    /// <param name="device">The supported device to communicate with.</param>
    /// <returns>List of paired remotes.</returns>
    Task<WirelessRemoteResult<List<PairedRemote>>> GetAllPairedRemotes(ISupportedDevice device);

    /// <summary>
    ///     Get a specific paired remote by index.
    /// </summary>
    /// <param name="device">The supported device to communicate with.</param>
    /// <param name="index">The index of the remote.</param>
    /// <returns>The paired remote with its MAC address and supply voltage.</returns>
    Task<WirelessRemoteResult<PairedRemote>> GetRemoteByIndex(ISupportedDevice device, byte index);

    /// <summary>
    ///     Get the MAC address of a paired remote by index.
    /// </summary>
    /// <param name="device">The supported device to communicate with.</param>
    /// <param name="index">The index of the remote.</param>
    /// <returns>The MAC address string (e.g., "AA:BB:CC:DD:EE:FF").</returns>
    Task<WirelessRemoteResult<string>> GetRemoteMacAddress(ISupportedDevice device, byte index);

    /// <summary>
    ///     Get battery info of a paired wireless remote by index.
    /// </summary>
    /// <param name="device">The supported device to communicate with.</param>
    /// <param name="index">The index of the remote.</param>
    /// <returns>Remote battery info containing voltage and percentage.</returns>
    Task<WirelessRemoteResult<RemoteBatteryInfo>> GetRemoteBatteryInfo(ISupportedDevice device, byte index);

    /// <summary>
    ///     Get last used info of a paired wireless remote by index.
    /// </summary>
    /// <param name="device">The supported device to communicate with.</param>
    /// <param name="index">The index of the remote.</param>
    /// <returns>Remote last used info containing hours, minutes, seconds.</returns>
    Task<WirelessRemoteResult<RemoteLastUsedInfo>> GetRemoteLastUsed(ISupportedDevice device, byte index);

    /// <summary>
    ///     Unpair a wireless remote by index.
    /// </summary>
    /// <param name="device">The supported device to communicate with.</param>
    /// <param name="index">0-based index of the bonded device to unpair.</param>
    /// <returns>Success result indicating whether the unpair operation succeeded.</returns>
    Task<WirelessRemoteResult<bool>> UnpairRemote(ISupportedDevice device, byte index);
}
