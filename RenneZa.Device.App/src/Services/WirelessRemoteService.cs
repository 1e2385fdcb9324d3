/*
 * Turns the BLE requests of the generic device communication service into WirelessRemoteResult
 * values, covering pairing control and the paired-remote list. Each method awaits exactly one BLE
 * call on the injected service and, if it returns normally, wraps the value in a result with
 * Success true. A BLEMismatchResponseException becomes a result with Success false and the
 * exception message, plus RequiresReboot when the response is nFwExRadioNotEnabled. Lookups that
 * can come back empty turn that into Success false with a fixed message. Exceptions of any other
 * type are not caught and propagate to the caller.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RenneZa.Core.App.Services;
using RenneZa.Device.App.ViewModels;
using RenneZa.Device.Common;
using RenneZa.Device.MK64;

namespace RenneZa.Device.App.Services;

public class WirelessRemoteService : BaseService, IWirelessRemoteService
{
    /// <summary>
    /// Assigned once in the constructor; every method routes its single request through it.
    /// </summary>
    private IGenericDeviceCommunicationService _genericDeviceCommunicationService;
    public WirelessRemoteService(IGenericDeviceCommunicationService genericDeviceCommunicationService) : base()
    {
        _genericDeviceCommunicationService = genericDeviceCommunicationService;
    }

    #region Master pairing functions
    /// <summary>
    /// Starts pairing with a remote.
    /// </summary>
    public async Task<WirelessRemoteResult<bool>> StartPairing(
        ISupportedDevice device,
        ushort timeoutSeconds)
    {
        try
        {
            // timeoutSeconds is handed on unchanged, so any ushort value, including zero, reaches
            // the BLE call as given.
            var success = await _genericDeviceCommunicationService.BLEStartPairing(device, timeoutSeconds);
            // Success only records that no mismatch was thrown; Data holds the call's own boolean,
            // so a result can be Success true with Data false.
            return new WirelessRemoteResult<bool> { Success = true, Data = success };
        }
        catch (BLEMismatchResponseException ex)
        {
            var ret = new WirelessRemoteResult<bool> { Success = false };
            // Only the radio-not-enabled response sets RequiresReboot; any other mismatched
            // response leaves it false and reports just the message. The same mapping is repeated
            // in every catch block below.
            if (ex.Response == BLEGenericResponse.nFwExRadioNotEnabled)
            {
                ret.RequiresReboot = true;
            }
            ret.ErrorMessage = ex.Message;
            return ret;
        }
    }

    /// <summary>
    /// Stops pairing with a remote.
    /// </summary>
    public async Task<WirelessRemoteResult<bool>> StopPairing(ISupportedDevice device)
    {
        try
        {
            // As with StartPairing, Data carries the boolean returned by the stop request,
            // independent of Success.
            var success = await _genericDeviceCommunicationService.BLEStopPairing(device);
            return new WirelessRemoteResult<bool> { Success = true, Data = success };
        }
        catch (BLEMismatchResponseException ex)
        {
            var ret = new WirelessRemoteResult<bool> { Success = false };
            if (ex.Response == BLEGenericResponse.nFwExRadioNotEnabled)
            {
                ret.RequiresReboot = true;
            }
            ret.ErrorMessage = ex.Message;
            return ret;
        }
    }

    /// <summary>
    /// Gets the current pairing status.
    /// </summary>
    public async Task<WirelessRemoteResult<string>> GetPairingStatus(ISupportedDevice device)
    {
        try
        {
            // The status string is passed through unparsed and unchecked, so even a null or empty
            // status is reported with Success true.
            var status = await _genericDeviceCommunicationService.BLEGetPairingStatus(device);
            return new WirelessRemoteResult<string> { Success = true, Data = status };
        }
        catch (BLEMismatchResponseException ex)
        {
            var ret = new WirelessRemoteResult<string> { Success = false };
            if (ex.Response == BLEGenericResponse.nFwExRadioNotEnabled)
            {
                ret.RequiresReboot = true;
            }
            ret.ErrorMessage = ex.Message;
            return ret;
        }
    }
    #endregion

    #region Paired remote management
    /// <summary>
    /// Gets the count of bonded devices.
    /// </summary>
    public async Task<WirelessRemoteResult<int>> GetBondedDevicesCount(ISupportedDevice device)
    {
        try
        {
            // On a mismatch Data keeps the int default of 0, so a count of 0 is only meaningful
            // when Success is true.
            var count = await _genericDeviceCommunicationService.BLEGetBondedDevicesCount(device);
            return new WirelessRemoteResult<int> { Success = true, Data = count };
        }
        catch (BLEMismatchResponseException ex)
        {
            var ret = new WirelessRemoteResult<int> { Success = false };
            if (ex.Response == BLEGenericResponse.nFwExRadioNotEnabled)
            {
                ret.RequiresReboot = true;
            }
            ret.ErrorMessage = ex.Message;
            return ret;
        }
    }

    /// <summary>
    /// Gets all paired remotes.
    /// </summary>
    public async Task<WirelessRemoteResult<List<PairedRemote>>> GetAllPairedRemotes(ISupportedDevice device)
    {
        try
        {
            // The list is wrapped as returned; after a mismatch Data is left null rather than an
            // empty list, so test Success before iterating.
            var remotes = await _genericDeviceCommunicationService.BLEGetAllPairedRemotes(device);
            return new WirelessRemoteResult<List<PairedRemote>> { Success = true, Data = remotes };
        }
        catch (BLEMismatchResponseException ex)
        {
            var ret = new WirelessRemoteResult<List<PairedRemote>> { Success = false };
            if (ex.Response == BLEGenericResponse.nFwExRadioNotEnabled)
            {
                ret.RequiresReboot = true;
            }
            ret.ErrorMessage = ex.Message;
            return ret;
        }
    }

    /// <summary>
    /// Gets remote by index.
    /// </summary>
    public async Task<WirelessRemoteResult<PairedRemote>> GetRemoteByIndex(ISupportedDevice device, byte index)
    {
        try
        {
            // index is a byte, so any value from 0 to 255 can be sent; no range check happens
            // before the BLE call.
            var remote = await _genericDeviceCommunicationService.BLEGetPairedRemoteByIndex(device, index);
            // A null remote gives Success false with a fixed message and RequiresReboot false,
            // which separates a null answer from a mismatch, whose message comes from the
            // exception.
            if (remote != null)
            {
                return new WirelessRemoteResult<PairedRemote> { Success = true, Data = remote };
            }
            return new WirelessRemoteResult<PairedRemote> { Success = false, ErrorMessage = "No remote found at index" };
        }
        catch (BLEMismatchResponseException ex)
        {
            var ret = new WirelessRemoteResult<PairedRemote> { Success = false };
            if (ex.Response == BLEGenericResponse.nFwExRadioNotEnabled)
            {
                ret.RequiresReboot = true;
            }
            ret.ErrorMessage = ex.Message;
            return ret;
        }
    }

    /// <summary>
    /// Gets remote MAC address by index.
    /// </summary>
    public async Task<WirelessRemoteResult<string>> GetRemoteMacAddress(ISupportedDevice device, byte index)
    {
        try
        {
            // Unlike GetRemoteByIndex there is no null check on the result, so a null address
            // still comes back with Success true.
            var macAddress = await _genericDeviceCommunicationService.BLEGetRemoteMacAddress(device, index);
            return new WirelessRemoteResult<string> { Success = true, Data = macAddress };
        }
        catch (BLEMismatchResponseException ex)
        {
            var ret = new WirelessRemoteResult<string> { Success = false };
            if (ex.Response == BLEGenericResponse.nFwExRadioNotEnabled)
            {
                ret.RequiresReboot = true;
            }
            ret.ErrorMessage = ex.Message;
            return ret;
        }
    }

    /// <summary>
    /// Gets remote battery information by index.
    /// </summary>
    public async Task<WirelessRemoteResult<RemoteBatteryInfo>> GetRemoteBatteryInfo(ISupportedDevice device, byte index)
    {
        try
        {
            var batteryInfo = await _genericDeviceCommunicationService.BLEGetRemoteBatteryInfo(device, index);
            // The BLE call yields a nullable struct; when it has no value the result is Success
            // false with a fixed message and Data stays the default RemoteBatteryInfo.
            if (batteryInfo.HasValue)
            {
                return new WirelessRemoteResult<RemoteBatteryInfo> { Success = true, Data = batteryInfo.Value };
            }
            return new WirelessRemoteResult<RemoteBatteryInfo> { Success = false, ErrorMessage = "No battery info returned" };
        }
        catch (BLEMismatchResponseException ex)
        {
            var ret = new WirelessRemoteResult<RemoteBatteryInfo> { Success = false };
            if (ex.Response == BLEGenericResponse.nFwExRadioNotEnabled)
            {
                ret.RequiresReboot = true;
            }
            ret.ErrorMessage = ex.Message;
            return ret;
        }
    }

    /// <summary>
    /// Gets remote last used information by index.
    /// </summary>
    public async Task<WirelessRemoteResult<RemoteLastUsedInfo>> GetRemoteLastUsed(ISupportedDevice device, byte index)
    {
        try
        {
            var lastUsed = await _genericDeviceCommunicationService.BLEGetRemoteLastUsed(device, index);
            // Same unwrapping as the battery lookup, with its own message when no value is
            // returned, so callers can tell which query came back empty.
            if (lastUsed.HasValue)
            {
                return new WirelessRemoteResult<RemoteLastUsedInfo> { Success = true, Data = lastUsed.Value };
            }
            return new WirelessRemoteResult<RemoteLastUsedInfo> { Success = false, ErrorMessage = "No last used info returned" };
        }
        catch (BLEMismatchResponseException ex)
        {
            var ret = new WirelessRemoteResult<RemoteLastUsedInfo> { Success = false };
            if (ex.Response == BLEGenericResponse.nFwExRadioNotEnabled)
            {
                ret.RequiresReboot = true;
            }
            ret.ErrorMessage = ex.Message;
            return ret;
        }
    }

    /// <summary>
    /// Unpairs a remote by index.
    /// </summary>
    public async Task<WirelessRemoteResult<bool>> UnpairRemote(ISupportedDevice device, byte index)
    {
        try
        {
            // Data is the boolean returned by the unpair request; Success true with Data false
            // means the exchange completed but that call returned false.
            var success = await _genericDeviceCommunicationService.BLEUnpairRemote(device, index);
            return new WirelessRemoteResult<bool> { Success = true, Data = success };
        }
        catch (BLEMismatchResponseException ex)
        {
            var ret = new WirelessRemoteResult<bool> { Success = false };
            // A radio-not-enabled response here sets RequiresReboot exactly as in the pairing
            // methods.
            if (ex.Response == BLEGenericResponse.nFwExRadioNotEnabled)
            {
                ret.RequiresReboot = true;
            }
            ret.ErrorMessage = ex.Message;
            return ret;
        }
    }
    #endregion
}
