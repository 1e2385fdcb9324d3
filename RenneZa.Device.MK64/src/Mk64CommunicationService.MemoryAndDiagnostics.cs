using System.Collections;
using System.Data;
using RenneZa.Device.Common;
using NLog;

namespace RenneZa.Device.MK64;

public partial class Mk64CommunicationService : IMk64CommunicationService
{
    /// <summary>
    /// Retrieves an app specific parameter stored in a memory location from the PIC
    /// </summary>
    /// <param name="device">The target device</param>
    /// <param name="parameter">Parameter to read from PIC</param>
    /// <param name="stopOnStringEnd">Return only when whitespace or 0xff is found in the return buffer</param>
    /// <param name="retry">Whether to retry failed communications until success</param>
    /// <returns>Byte array for given parameter</returns>
    /// <exception cref="InvalidDataException">Parameter is missing key values that are specific to memory type</exception>
    /// <exception cref="ArgumentOutOfRangeException">Parameter uses a memory type that is not handled</exception>
    public async Task<byte[]> GetDevicePICParameter(MK64Device device, WritableParameter parameter, bool stopOnStringEnd = false, bool retry = true)
    {
        byte eeByte;
        int i;

        switch (parameter.MemoryDataType)
        {
            case MemoryDataType.EE :
                if(parameter.Address == null) throw new InvalidDataException("EE Parameter is missing memory address");
                if (parameter.MemoryBlockSize == null) throw new InvalidDataException("EE Parameter is missing memory block size");
                //EE data is read in blocks of bytes
                var returnBuffer = new byte[parameter.MemoryBlockSize.Value];
                for (i = 0; i < parameter.MemoryBlockSize; i++)
                {
                    // Only the low 8 bits of the address are sent, so an address of 250 plus an
                    // offset of 10 reaches byte 4 rather than byte 260.
                    eeByte = await GetDeviceInternalEE(device, (byte)(parameter.Address.Value + i)).ConfigureAwait(false);
                    // A zero byte ends the read at any offset, but 0xff ends it only at offset 0
                    // and only when stopOnStringEnd is set. Bytes after the stop stay zero, so the
                    // buffer is always MemoryBlockSize long.
                    if ((stopOnStringEnd && i == 0 && eeByte == 0xff) || eeByte == 0x00) break;
                    returnBuffer[i] = eeByte;
                }
                return returnBuffer;
            case MemoryDataType.EEFlag:
                if(parameter.Address == null) throw new InvalidDataException("EE Parameter is missing memory address");
                //Flags data is read as a single byte that is masked by the caller
                var flagBuffer = new byte[1];
                // The whole EE byte is returned; masking is left to the caller.
                flagBuffer[0] = await GetDeviceInternalEE(device, (byte)parameter.Address.Value).ConfigureAwait(false);
                return flagBuffer;
            case MemoryDataType.RAM:
                if(parameter.Address == null) throw new InvalidDataException("EE Parameter is missing memory address");
                //RAM data is read as a single byte
                var ramBuffer = new byte[1];
                ramBuffer[0] = await GetDeviceRAM(device, parameter.Address.Value, retry).ConfigureAwait(false);
                return ramBuffer;
            case MemoryDataType.FlashRAM:
                if(parameter.Address == null) throw new InvalidDataException("EE Parameter is missing memory address");
                if (parameter.MemoryBlockSize == null) throw new InvalidDataException("EE Parameter is missing memory block size");
                // MemoryBlockSize must be set, but a full 64-byte buffer is returned regardless of
                // its value.
                return await GetDeviceExternalFlash(device, parameter.Address.Value).ConfigureAwait(false);
            case MemoryDataType.Unknown:
                throw new InvalidDataException("Unknown memory type for parameter");
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Sets an app specific parameter into device memory
    /// </summary>
    /// <param name="device">The target device</param>
    /// <param name="parameter">Parameter to write</param>
    /// <param name="value">Value to write for parameter</param>
    /// <param name="retry">Whether to retry failed communications until success</param>
    /// <returns>Bool for operation success or failure</returns>
    /// <exception cref="InvalidDataException">Parameter is missing key values that are specific to memory type</exception>
    /// <exception cref="ArgumentOutOfRangeException">Parameter uses a memory type that is not handled</exception>
    public async Task<bool> SetDevicePICParameter(MK64Device device, WritableParameter parameter, byte[] value, bool retry = true)
    {
        var returnVal = true;
        int i;

        switch (parameter.MemoryDataType)
        {
            case MemoryDataType.EE:
                if(parameter.Address == null) throw new InvalidDataException("EE Parameter is missing memory address");
                if (parameter.MemoryBlockSize == null) throw new InvalidDataException("EE Parameter is missing memory block size");
                //EE data must be written as a single byte per call. PIC may not require this...
                for (i = 0; i < parameter.MemoryBlockSize; i++)
                {
                    // A value shorter than the block is padded with zeros. Bytes of a longer value
                    // past MemoryBlockSize are never written.
                    var newVal = i >= value.Length ? (byte)0x00 : value[i];
                    // Non-short-circuit & so every byte in the block is still written after an
                    // earlier write reports false.
                    returnVal = returnVal & await SetDeviceInternalEE(device, (byte)(parameter.Address.Value + i), newVal).ConfigureAwait(false);
                }
                return returnVal;
            case MemoryDataType.EEFlag:
                if (parameter.Address == null) throw new InvalidDataException("EE Flag Parameter is missing memory address");
                if (parameter.BitMask == null) throw new InvalidDataException("EE Flag parameter is missing bitmask");
                var flagBuffer = new byte[1];
                //Flags data must read current internal EE, mask it and then write
                flagBuffer[0] = await GetDeviceInternalEE(device, (byte)parameter.Address.Value).ConfigureAwait(false);
                // Any non-zero first byte sets the bit and zero clears it. An empty value array
                // throws here.
                if (value[0] != 0)
                    flagBuffer[0] |= (byte)parameter.BitMask.Value;
                else
                    flagBuffer[0] &= (byte)~(parameter.BitMask);
                return await SetDeviceInternalEE(device, (byte)parameter.Address.Value, flagBuffer[0]).ConfigureAwait(false);
            case MemoryDataType.RAM:
                if (parameter.Address == null) throw new InvalidDataException("EE Parameter is missing memory address");
                return await SetDeviceRAM(device, (ushort)parameter.Address.Value, value[0], retry).ConfigureAwait(false);
            case MemoryDataType.FlashRAM:
                if (parameter.Address == null) throw new InvalidDataException("EE Parameter is missing memory address");
                if (parameter.MemoryBlockSize == null) throw new InvalidDataException("EE Parameter is missing memory block size");
                // 64 bytes is also the size of the buffer that external flash reads return.
                if (parameter.MemoryBlockSize > 64) throw new InvalidDataException("Memory block size is too large for transfer");
                return await SetDeviceExternalFlash(device, parameter.Address.Value, value).ConfigureAwait(false);
            case MemoryDataType.Unknown:
                throw new InvalidDataException("Unknown memory type for parameter");
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    public Task<List<MemoryWrite>> GetMemoryWriteList(MK64Device device, bool skipProcessing = true) =>
        GetWriteableParameters(device, skipProcessing);

    private bool IsASDParameterChanged(MK64Device device, string command, string value)
    {
        // A command never read counts as changed.
        return !device.ASDReadParameterCache.ContainsKey(command) || device.ASDReadParameterCache[command] != value;
    }

    private byte? GetNextPicValue(MK64Device device, uint address, MemoryDataType memoryDataType)
    {
        var formatString = device.GetCacheFormatString(address, memoryDataType);
        // A pending written value takes precedence over the last value read from the device.
        if (device.PICParameterCache.TryGetValue(formatString, out var cachedParameterValue))
            return cachedParameterValue;
        if (device.PICReadParameterCache.TryGetValue(formatString, out var cachedReadParameterValue))
            return cachedReadParameterValue;
        return null;
    }

    private string GetNextASDValue(MK64Device device, string command)
    {
        if (device.ASDParameterCache.TryGetValue(command, out var cachedParameterValue))
            return cachedParameterValue;
        if (device.ASDReadParameterCache.TryGetValue(command, out var cachedReadParameterValue))
            return cachedReadParameterValue;
        // Empty string, not null, when neither cache holds the command.
        return string.Empty;
    }
    
    public async Task<DeviceInteractionStatus> WriteMemory(MK64Device device, MemoryWrite memory)
    {
        if (device == null)
        {
            throw new ArgumentNullException("Device is null");
        }

        if (memory == null)
        {
            throw new ArgumentException("Parameter is null");
        }
        
        if (memory is ASDMemoryWrite asdMemoryWrite)
        {
            if (asdMemoryWrite.ASDCommand == null)
            {
                throw new ArgumentException("ASD command is null");
            }

            if (asdMemoryWrite.ValueString == null)
            {
                throw new ArgumentException("Value is null");
            }
            
            var asdResponseString = await SetASDCommand(device, asdMemoryWrite.ASDCommand, asdMemoryWrite.ValueString).ConfigureAwait(false);
            // Error replies start with "ER[". On failure the caches and EnvironmentRequiresSave
            // are left untouched.
            if (asdResponseString.StartsWith("ER["))
            {
                return DeviceInteractionStatus.Failed;
            }
            
            device.EnvironmentRequiresSave = true;
            // Any cached copy is dropped before the written value is stored, so the cache reflects
            // what was just sent.
            device.RemoveCachedASDParameter(asdMemoryWrite.ASDCommand);
            device.SetCachedASDParameter(asdMemoryWrite.ASDCommand, asdMemoryWrite.ValueString);
        }
        else if (memory is PICMemoryWrite picMemoryWrite)
        {
            if (picMemoryWrite.Address == null)
            {
                throw new ArgumentException("Address is null");
            }

            if (picMemoryWrite.Value == null)
            {
                throw new ArgumentException("Value is null");
            }
            
            if (memory.MemoryDataType is MemoryDataType.EE or MemoryDataType.EEFlag)
            {
                // Only the first byte is written for internal EE (an EEFlag value is the whole
                // byte), and the address is truncated to 8 bits.
                if (!await SetDeviceInternalEE(device, (byte)picMemoryWrite.Address, picMemoryWrite.Value[0]).ConfigureAwait(false))
                {
                    return DeviceInteractionStatus.Failed;
                }
            }
            else if (memory.MemoryDataType == MemoryDataType.FlashRAM)
            {
                if (!await SetDeviceExternalFlash(device, (uint)picMemoryWrite.Address, picMemoryWrite.Value).ConfigureAwait(false))
                {
                    return DeviceInteractionStatus.Failed;
                }
            }
            else if (memory.MemoryDataType == MemoryDataType.RAM)
            {
                if (!await SetDeviceRAM(device, (ushort)picMemoryWrite.Address, picMemoryWrite.Value[0]).ConfigureAwait(false))
                {
                    return DeviceInteractionStatus.Failed;
                }
            }

            // The cache is updated one entry per value byte at consecutive addresses.
            uint i = 0;
            foreach (var value in picMemoryWrite.Value ?? Array.Empty<byte>())
            {
                device.RemoveCachedPICParameter(picMemoryWrite.Address.Value + i, memory.MemoryDataType);
                device.SetCachedPICByte(picMemoryWrite.Address.Value + i, memory.MemoryDataType, value);
                i += 1;
            }
        }
        else
        {
            throw new ArgumentException("Parameter is missing address or ASD command");
        }

        return DeviceInteractionStatus.Success;
    }

    /// <summary>
    /// Read general purpose RAM from the PIC
    /// </summary>
    /// <param name="device">The target device</param>
    /// <param name="address">Memory address within the PIC</param>
    /// <param name="retry">Whether to retry failed communications until success</param>
    /// <returns>Byte array containing RAM read from address</returns>
    /// <exception cref="DataException">Communications failed to return expected results with retry limit elapsed</exception>
    public async Task<byte> GetDeviceRAM(MK64Device device, uint address, bool retry = true)
    {
        var returnBuffer = new byte[64];

        // Get first two bytes (16bit of data) for the Ram read command
        var addressFirstTwoBytes = BitConverter.GetBytes(address)
            .Take(2)
            .ToArray();

        // Throws when fewer than two bytes come back; at least the response code and one data byte
        // are expected.
        var returnedBytes = await PicCommand(device, (byte)PICCommands.RAMRead, addressFirstTwoBytes, FlashTimeoutMs, 
            true, PayloadResponse.RamData, retry).ConfigureAwait(false);
        if(returnedBytes == null || returnedBytes.Length < 2) 
            throw new DataException("Failed to get result from PIC read command");
        
        //Find the first byte with the expected serial prefix
        var firstIndex = 0;
        // If no RamData code is found, firstIndex stays 0 and copying starts at the first returned
        // byte.
        for (var i = 0; i < returnedBytes.Length; i++)
            if (returnedBytes[i] == (byte)PayloadResponse.RamData)
            {
                firstIndex = i + 1;                                
                break;
            }

        // Missing bytes are zero-filled, but only the first byte is returned to the caller.
        for (var i = 0; i < returnBuffer.Length; i++)
            if (firstIndex + i >= returnedBytes.Length) returnBuffer[i] = 0;
            else returnBuffer[i] = returnedBytes[firstIndex + i];
        return returnBuffer[0];
    }

    /// <summary>
    /// Write general purpose RAM from the PIC
    /// </summary>
    /// <param name="device">The target device</param>
    /// <param name="address">Memory address within the PIC</param>
    /// <param name="value">Byte to write at the given memory address</param>
    /// <param name="retry">Whether to retry failed communications until success</param>
    /// <returns>True-successful false-failure</returns>
    public async Task<bool> SetDeviceRAM(MK64Device device, ushort address, byte value, bool retry = true)
    {
        var buffer = new byte[3];
        BitConverter.GetBytes(address)
            .Take(2)
            .ToArray()
            .CopyTo(buffer, 0);
        buffer[2] = value;
        await PicCommand(device, (byte)PICCommands.RAMWrite, buffer, 
            expectedResponse: PayloadResponse.Ok, retry: retry).ConfigureAwait(false);
        // The PicCommand result is not inspected, so true is returned whenever PicCommand returns.
        return true;
    }

    /// <summary>
    /// Read internal PIC EEPROM
    /// </summary>
    /// <param name="device">The target device</param>
    /// <param name="address">Memory address within the PIC</param>
    /// <param name="longTimeout">Device change state takes longer than normal commands to respond (e.g. change language)</param>
    /// <param name="retry">Whether to retry failed communications until success</param>
    /// <returns>Byte for given memory address</returns>
    /// <exception cref="DataException">Communications failed to return expected results with retry limit elapsed</exception>
    public async Task<byte> GetDeviceInternalEE(MK64Device device, byte address, bool longTimeout = false, bool retry = true)
    {
        int? timeout = longTimeout ? LongTimeoutMs : null;
        
        var returnedPic = await PicCommand(device, (byte)PICCommands.IntEEDataRead, [address], timeout,
                true, PayloadResponse.IntEEData, retry)
            .ConfigureAwait(false);
        if (returnedPic == null || returnedPic.Length < 2) throw new DataException("Failed to get result from PIC read command");
        // Index 0 holds the response code and index 1 holds the EE byte.
        return returnedPic[1];
    }

    /// <summary>
    /// Write internal PIC EEPROM.
    /// </summary>
    /// <param name="device">The target device</param>
    /// <param name="address">Memory address within the PIC</param>
    /// <param name="value">Byte value for given memory address</param>
    /// <returns>True success, False Failure</returns>
    /// <exception cref="DataException">Communications failed to return expected results with retry limit elapsed</exception>
    public async Task<bool> SetDeviceInternalEE(MK64Device device, byte address, byte value)
    {
        var response = await PicCommand(device, (byte)PICCommands.IntEEDataWrite, [address, value], 
                expectedResponse: PayloadResponse.Ok)
            .ConfigureAwait(false);
        // A write acknowledgement is exactly one byte. Any other length throws rather than
        // returning false.
        if (response == null || response.Length != 1) throw new DataException("Failed to get result from PIC write");
        return true;
    }

    /// <summary>
    /// Get byte array from external flash (e.g. audio)
    /// </summary>
    /// <param name="device">The target device</param>
    /// <param name="address">Memory address within the PIC</param>
    /// <param name="retry">Whether to retry failed communications until success</param>
    /// <returns>Byte array at given memory address</returns>
    /// <exception cref="DataException">Communications failed to return expected results with retry limit elapsed</exception>
    public async Task<byte[]> GetDeviceExternalFlash(MK64Device device, uint address, bool retry = true)
    {
        var returnBuffer = new byte[64];

        // Get first three bytes (24bit of data) for the external flash read command
        var addressFirstThreeBytes = BitConverter.GetBytes(address)
            .Take(3)
            .ToArray();
        
        var returnedBytes = await PicCommand(device, (byte)PICCommands.ExtFlashDataRead, addressFirstThreeBytes, 
            FlashTimeoutMs, true, PayloadResponse.ExtEEData, retry).ConfigureAwait(false);
        if(returnedBytes == null || returnedBytes.Length < 2) throw new DataException("Failed to get result from PIC read command");
        
        //Find the first byte with the expected prefix
        var firstIndex = 0;
        for (var i = 0; i < returnedBytes.Length; i++)
            if (returnedBytes[i] == (byte)PayloadResponse.ExtEEData)
            {
                firstIndex = i + 1;                                
                break;
            }

        for (var i = 0; i < returnBuffer.Length; i++)
            if (firstIndex + i >= returnedBytes.Length) returnBuffer[i] = 0;
            else returnBuffer[i] = returnedBytes[firstIndex + i];
        return returnBuffer;
    }

    private async Task<DeviceInteractionStatus> ClearFlash(MK64Device device, byte firstParam, byte secondParam)
    {
        try
        {
            // The payload is 64 bytes alternating 153 at even positions and 102 at odd positions.
            var intResponse = await PicCommand(device, (byte)PICCommands.FlashInit,
                Enumerable.Range(0, 64).Select(i => i % 2 != 0 ? (byte)102 : (byte)153).ToArray(),
                FlashTimeoutMs, true, PayloadResponse.Ok, true).ConfigureAwait(false);

            // Success needs the first reply byte to be Ok. An empty reply falls through to the
            // error path.
            if (intResponse.Length > 0 && intResponse[0] == (byte)PayloadResponse.Ok)
            {
                return DeviceInteractionStatus.Success;
            }

            // Thrown only to reach the shared log path. Callers receive Error, not an exception.
            throw new Exception($"Initialize flash error: response {string.Join(",", intResponse)}");
        }
        catch (Exception ex)
        {
            Logger.WriteDeviceLog(LogLevel.Error, "Failed to initialize memory " + ex.Message, device);
            return DeviceInteractionStatus.Failed;
        }
        
    }

    /// <summary>
    /// Erase external flash memory chip.
    /// </summary>
    /// <returns>True-success else failure</returns>
    public async Task<DeviceInteractionStatus> InitializeFlash(MK64Device device)
    {
        try
        {
            var intResponse = await PicCommand(device, (byte)PICCommands.FlashInit,
                Enumerable.Range(0, 64).Select(i => i % 2 != 0 ? (byte)102 : (byte)153).ToArray(),
                FlashTimeoutMs, true, PayloadResponse.Ok, true).ConfigureAwait(false);

            // Success needs the first reply byte to be Ok. An empty or other reply is logged and
            // reported as Error.
            if (intResponse.Length > 0 && intResponse[0] == (byte)PayloadResponse.Ok)
            {
                return DeviceInteractionStatus.Success;
            }

            throw new Exception($"Initialize flash error: response {string.Join(",", intResponse)}");
        }
        catch (Exception ex)
        {
            Logger.WriteDeviceLog(LogLevel.Error, "Failed to initialize memory " + ex.Message, device);
            return DeviceInteractionStatus.Failed;
        }
    }

    public async Task<DeviceInteractionStatus> ClearAudioFlash(MK64Device device)
    {
        try
        {
            var intResponse = await PicCommand(device, (byte)PICCommands.ExtFlashEraseMsg,
                Enumerable.Range(0, 64).Select(i => i % 2 != 0 ? (byte)204 : (byte)51).ToArray(),
                FlashTimeoutMs, true, PayloadResponse.Ok, true).ConfigureAwait(false);

            if (intResponse.Length > 0 && intResponse[0] == (byte)PayloadResponse.Ok)
            {
                return DeviceInteractionStatus.Success;
            }

            throw new Exception($"Clear audio flash error: response {string.Join(",", intResponse)}");
        }
        catch (Exception ex)
        {
            Logger.WriteDeviceLog(LogLevel.Error, "Failed to clear audio flash " + ex.Message, device);
            return DeviceInteractionStatus.Failed;
        }
    }

    /// <summary>
    /// Retrieves the default credentials
    /// </summary>
    /// <returns>Returns a tuple of username, password, and pin</returns>
    public (string username, string password, string securityCode) GetDefaultCredentials()
    {
        return ("user", "password", "845464");
    }

    /// <summary>
    /// Get nonce from PIC controller
    /// </summary>
    /// <param name="device">The target device</param>
    /// <returns>Byte value for nonce</returns>
    public async Task<byte> GetNonce(MK64Device device)
    {
        try
        {
            var intResponse = await PicCommand(device, (byte)PICCommands.NonceRequest, Array.Empty<byte>(),
                expectedResponse: PayloadResponse.IntEEData).ConfigureAwait(false);

            // At least two bytes are needed: the IntEEData code followed by the nonce.
            if (intResponse.Length > 1 && intResponse[0] == (byte)PayloadResponse.IntEEData)
            {
                return intResponse[1];
            }

            throw new Exception("Invalid response from nonce request");
        }
        catch (Exception ex)
        {
            Logger.WriteDeviceLog(LogLevel.Error, "Failed to retrieve Nonce " + ex.Message, device);
            // Unlike the flash operations, a nonce failure is logged and rethrown rather than
            // turned into a status.
            throw;
        }
    }

    public async Task<RelayTestResponse> TestRelay(MK64Device device, bool isFirstRelay)
    {
        // Only K17IP firmware has a second relay.
        if (!isFirstRelay && !IsSecondRelaySupported(device)) return RelayTestResponse.NotSupported;
        
        byte index;
        
        // EE address 37 is the relay on single-relay boards, 39 the first relay on K17IP, and 58
        // the second relay.
        switch (isFirstRelay)
        {
            case true when !IsSecondRelaySupported(device):
                index = 37;
                break;
            case true when IsSecondRelaySupported(device):
                index = 39;
                break;
            default:
                index = 58;
                break;
        }
        
        var isExternal = false;
        // The external-relay setting is the last parameter of the first group that contains an
        // internal EE parameter at address 320. With no such group, the relay is treated as
        // internal.
        var externalCheck = device.Parameters?.FirstOrDefault(p => p.Parameters.Any(param => param is { MemoryDataType: MemoryDataType.EE, Address: 320 }))?.Parameters.LastOrDefault();
        if (externalCheck != null)
        {
            isExternal = await GetBoolParameter(device, externalCheck, forceRefresh: false).ConfigureAwait(false);
        }
        
        using var cts = new CancellationTokenSource();
        // This 10 second limit starts before the external retries, so their time counts against
        // the polling below.
        cts.CancelAfter(TimeSpan.FromSeconds(10));
        var cancellationToken = cts.Token;
        var isExternalFound = false;

        // Up to three attempts, each rewriting Running. An internal relay stops after the first
        // write.
        for (var i = 0; i < 3; i++)
        {
            if (i > 0)
                Logger.WriteDeviceLog(LogLevel.Debug, $"Retrying external relay command {i}", device);
            await SetDeviceInternalEE(device, index, RelayTestResponse.Running.ToByte()).ConfigureAwait(false);
            if (!isExternal) break;
            using var externalCommandCts = new CancellationTokenSource();
            // Each attempt waits up to 3.2 s for an external relay message.
            externalCommandCts.CancelAfter(3200);
            var externalCommandToken = externalCommandCts.Token;
            while (true)
            {
                try
                {
                    var getMessage = await device.DeviceSocket.GetMessageAsync(externalCommandToken)
                        .ConfigureAwait(false);
                    // The message type is byte 7. Shorter messages and other types are skipped and
                    // the wait continues.
                    if (getMessage.Bytes.Length > 7 &&
                        getMessage.Bytes[7] == (byte)PayloadResponse.ExtRelayCommand)
                    {
                        isExternalFound = true;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteDeviceLog(LogLevel.Debug,
                        "Failed to get external relay command " + ex.Message, device);
                    break;
                }
            }

            if (isExternalFound) break;
        }
        
        if (isExternal && !isExternalFound)
            throw new Exception("External relay failed to activate.");
        
        byte intResponse;
        do
        {
            // Once the 10 second limit passes, the delay throws instead of returning a result.
            await Task.Delay(RetryTime, cancellationToken).ConfigureAwait(false);
            intResponse = await GetDeviceInternalEE(device, index).ConfigureAwait(false);
        } while (intResponse == RelayTestResponse.Running.ToByte());

        if (intResponse == RelayTestResponse.Activated.ToByte())
        {
            return RelayTestResponse.Activated;
        }

        if (intResponse == RelayTestResponse.Disabled.ToByte())
        {
            return RelayTestResponse.Disabled;
        }

        // Any byte other than Running, Activated or Disabled is reported as Failed.
        return RelayTestResponse.Failed;
    }

    /// <summary>
    /// Read relay state
    /// </summary>
    /// <param name="device">The target device</param>
    /// <param name="isFirstRelay">Check status on first relay</param>
    /// <returns>RelayStatusResponse enum value</returns>
    public async Task<RelayStatusResponse> ReadRelayStatus(MK64Device device, bool isFirstRelay = true)
    {
        // Retrieve bit mask relay status from the PIC and check the relevant bit based on given relay

        var address = device.FirmwareName == "4TBIN" ? 271 : 272; //4TB vs K17
        var relayStatus = await GetDeviceRAM(device, (uint)address).ConfigureAwait(false);
        // 4TBIN reports its relay on bit 0x10 whichever relay is asked for. Others use 0x02 for
        // the first relay and 0x01 for the second.
        var bitMask = device.FirmwareName == "4TBIN" ? 0x10 : isFirstRelay ? 0x02 : 0x01;
        
        return (relayStatus & bitMask) > 0 ? RelayStatusResponse.Activated : RelayStatusResponse.Relaxed;
    }
    
    public bool IsSecondRelaySupported(MK64Device device) => device.FirmwareName == "K17IP";

    /// <summary>
    /// Test microphone and speaker
    /// </summary>
    /// <param name="device">The target device</param>
    /// <returns>MicrophoneTest response enum value</returns>
    public async Task<MicrophoneTestResponse> TestMicrophoneAndSpeaker(MK64Device device)
    {
        MicrophoneTestResponse state;
        using var cts = new CancellationTokenSource();
        cts.CancelAfter(TimeSpan.FromSeconds(10));
        var cancellationToken = cts.Token;
        var isK17OrKiosk = device.FirmwareName is "K17IP" or "KIOSK";
        // K17IP and KIOSK keep the test state at EE 0x26, other firmware at 0x23.
        var address = (byte)(isK17OrKiosk ? 0x26 : 0x23);

        // Writing Running starts the test. The board replaces it with the result.
        await SetDeviceInternalEE(device, address, MicrophoneTestResponse.Running.ToByte()).ConfigureAwait(false);

        while ((state = (MicrophoneTestResponse)await GetDeviceInternalEE(device, address).ConfigureAwait(false)) ==
               MicrophoneTestResponse.Running)
        {
            // Polling is bounded by the 10 second token. Once it elapses, the delay throws instead
            // of returning a state.
            await Task.Delay(RetryTime, cancellationToken).ConfigureAwait(false);
        }

        if (state == MicrophoneTestResponse.Passed) return MicrophoneTestResponse.Passed;

        // Any result other than Passed or Failed is reported as Error.
        return state == MicrophoneTestResponse.Failed
            ? MicrophoneTestResponse.Failed
            : MicrophoneTestResponse.Error;
    }

    /// <summary>
    /// Write PIC command to play audio test
    /// </summary>
    /// <param name="device">The target device</param>
    /// <returns>PlayAudioResponse enum value</returns>
    public async Task<PlayAudioResponse> PlayAudio(MK64Device device)
    {
        PlayAudioResponse state;
        using var cts = new CancellationTokenSource();
        // Audio playback is allowed 60 seconds before the polling delay throws.
        cts.CancelAfter(TimeSpan.FromSeconds(60));
        var cancellationToken = cts.Token;

        await SetDeviceInternalEE(device, 40, PlayAudioResponse.Running.ToByte()).ConfigureAwait(false);

        while ((state = (PlayAudioResponse)await GetDeviceInternalEE(device, 40).ConfigureAwait(false)) ==
               PlayAudioResponse.Running)
        {
            await Task.Delay(RetryTime, cancellationToken).ConfigureAwait(false);
        }

        // Any defined state other than Running is returned as is. Bytes outside the enum map to
        // Error.
        return Enum.IsDefined(typeof(PlayAudioResponse), state)
            ? state
            : PlayAudioResponse.Error;
    }
}
