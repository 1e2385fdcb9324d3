/*
 * Reads and writes MK64 device parameters over two channels: ASCII ASD commands sent on the device
 * socket, and raw PIC memory bytes addressed by address and memory type. Getters use the device's
 * cache (ASD strings keyed by command, PIC bytes keyed by address and MemoryDataType) unless
 * forceRefresh is set, and fill it after a device read. Setters update the cache first and only
 * contact the device when immediateWrite is true, so deferred writes leave the new values cached.
 * PIC reads and writes go through GetDevicePICParameter and SetDevicePICParameter, and ASD writes
 * go through SetASDCommand. Setters whose RebootRequired is null or true mark the device as
 * needing a reboot.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using NLog;
using RenneZa.Device.Common;

namespace RenneZa.Device.MK64;

public partial class Mk64CommunicationService : IMk64CommunicationService
{
    /// <summary>
    /// Pushes an empty string in all SIP EE parameters
    /// </summary>
    public async Task ClearSipEEParameters(MK64Device device)
    {
        // The four SIP EE parameters to blank, each looked up by its fully qualified name.
        var parameters = new string[] 
            {"SIP.EE.Server", 
                "SIP.EE.Alternate.Server", 
                "SIP.EE.Proxy", 
                "SIP.EE.Alternate.Proxy"
            };

        foreach (var parameterId in parameters)
        {
            // If device.Parameters is null, or no entry has this name, p is null and the name is
            // skipped.
            var p = device.Parameters?.FirstOrDefault(x => x.FullyQualifiedName == parameterId);
            // Only the first entry of the found parameter's Parameters list is written; an entry
            // with an empty list is skipped.
            if (p?.Parameters is { Count: > 0 })
            {
                // An empty value zero-fills the whole block in the PIC cache, or sends an empty
                // ASD value. The returned status is not checked, so the loop moves on to the next
                // name either way.
                await SetAsciiParameter(device, p.Parameters.First(), string.Empty).ConfigureAwait(false);
            }
        }

    }

    /// <summary>
    /// Gets asd parameter value
    /// </summary>
    public async Task<string> GetASDCommand(MK64Device device, string command)
    {
        try
        {

            // The command is sent first, and ProcessAsdResponse then reads the reply for that same
            // command, so these two awaits must keep this order.
            await device.DeviceSocket.SocketAsciiCommandAsync(command).ConfigureAwait(false);
            var value = await ProcessAsdResponse(device, command).ConfigureAwait(false);
            Logger.WriteDeviceLog(LogLevel.Debug, $"ASD Get: {command}={value}", device);
            return value;
        }
        catch (Exception asdError)
        {
            Logger.Error(asdError, "Failed to Get ASD value");
            // A bare throw rethrows the original exception with its stack trace after logging it.
            throw;
        }


    }

    /// <summary>
    /// Builds the frame "ND[E ", length field, space, payload, "]\n" and returns the byte that
    /// makes the frame's byte sum a multiple of 256.
    /// </summary>
    public static byte GetPicCommandChecksum(byte[] command)
    {
        // The length field is command.Length + 1, formatted by GetHexAsciiString.
        var byteStringLength = EmbeddedDataFormatter.GetHexAsciiString(command.Length + 1);
        // The sizes are the payload, the five-byte prefix, the two-byte postfix, the length field,
        // and one byte for the 0x20 separator written below. Every byte is filled, so none adds a
        // stray zero to the sum.
        var cmd = new byte [command.Length + "ND[E ".Length + "]\n".Length + byteStringLength.Length + 1];
        int sum = 0;
        var offset = 0;
            
        // First set the command
        var prefixBytes = System.Text.Encoding.ASCII.GetBytes("ND[E ");
        prefixBytes.CopyTo(cmd, 0);
        offset += prefixBytes.Length;

        byteStringLength.CopyTo(cmd, offset);
        offset += byteStringLength.Length;

        cmd[offset++] = 0x20;

        command.CopyTo(cmd, offset);
        offset += command.Length;

        var postfixBytes = System.Text.Encoding.ASCII.GetBytes("]\n");
        postfixBytes.CopyTo(cmd, offset);

        // Then calculate the checksum
        foreach (var b in cmd)
        {
            // The sum is an int, and the result is reduced modulo 256 below.
            sum = sum + b;
        }

        // Example: a byte sum of 0x1234 gives 0x34 modulo 256, and 256 - 0x34 = 0xCC. If the sum
        // modulo 256 is 0, the result is 256, which the byte cast turns into 0.
        return (byte)(256-(sum % 256));
    }

    public async Task<bool> GetBoolParameter(MK64Device device, WritableParameter parameter, bool forceRefresh = false)
    {

        // ASD parameters never reach the address and bitmask checks below; those fields are
        // required only on the PIC path.
        if (parameter.ASDCommand != null)
        {
            var value = string.Empty;
            if (device.IsASDParameterCached(parameter.ASDCommand) && !forceRefresh)
            {
                value = device.GetCachedASDParameter(parameter.ASDCommand);
            }
            else
            {
                value = await GetASDCommand(device, parameter.ASDCommand).ConfigureAwait(false);
                device.SetCachedASDParameter(parameter.ASDCommand, value);
            }

            // The value is true if any character is '1', so "1", "01" and "10" give true, while
            // "0" and an empty string give false.
            return value.Contains('1');
        }

        if (!parameter.Address.HasValue)
        {
            throw new InvalidDataException("Parameter is missing memory address");
        }

        if (!parameter.BitMask.HasValue)
        {
            throw new InvalidDataException("Parameter is missing BitMask");
        }

        byte bufferValue = 0;

        // Only a cached byte at the parameter's address and memory type skips the device read, and
        // forceRefresh always skips the cache.
        if (device.IsPICByteCached(parameter.Address.Value, parameter.MemoryDataType) && !forceRefresh)
        {
            bufferValue = device.GetCachedPICByte(parameter.Address.Value, parameter.MemoryDataType);
        }
        else
        {
            // Cached under the parameter's own memory type, where the lookup above finds it.
            var memoryType = parameter.MemoryDataType;
            // This mutates the caller's parameter object, so its MemoryBlockSize stays 1 after the
            // call and a single byte is read.
            parameter.MemoryBlockSize = 1;
            bufferValue = (await GetDevicePICParameter(device, parameter).ConfigureAwait(false))[0];
            device.SetCachedPICByte(parameter.Address.Value, memoryType, bufferValue);
                
        }

        // True if any masked bit is set. Example: byte 0x05 with mask 0x04 gives 0x04, which is
        // true; with mask 0x02 it gives 0, which is false.
        var rv = (bufferValue & (byte)parameter.BitMask.Value) >= 1;
                
        Logger.WriteDeviceLog(LogLevel.Debug, $"PIC Get: {parameter.Address}[{parameter.FlagBitMask}]={rv}", device);

        return rv;
    }

    public async Task<DeviceInteractionStatus> SetBoolParameter(MK64Device device, WritableParameter parameter, bool value, bool immediateWrite = true)
    {
        // Public entry point that always uses the default retry of true.
        return await SetBoolParameterInternal(device, parameter, value, immediateWrite).ConfigureAwait(false);
    }

    public async Task<DeviceInteractionStatus> SetBoolParameterInternal(MK64Device device, WritableParameter parameter, bool value, bool immediateWrite = true, bool retry = true)
    {
        // A null RebootRequired counts as requiring a reboot.
        if (parameter.RebootRequired ?? true)
            device.IsRebootRequired = true;

        if (parameter.ASDCommand != null)
        {
            try
            {
                var strValue = value ? "1" : "0";

                // The cache is updated before the write, so it holds the new value even if the
                // write fails or throws.
                device.UpdateCachedASDParameter(parameter.ASDCommand, strValue);

                if (immediateWrite)
                {
                    // SetAsciiParameter returns Failed when the device reply starts with "ER[",
                    // and sets EnvironmentRequiresSave on success.
                    return await SetAsciiParameter(device, parameter, strValue).ConfigureAwait(false);
                }

                return DeviceInteractionStatus.Success;

            }
            catch (Exception)
            {
                // Any exception, including socket errors, is replaced by a DataException that does
                // not carry the original exception.
                throw new DataException("Failed to set ASD command");
            }

        }

        if (!parameter.Address.HasValue)
        {
            throw new InvalidDataException("Parameter is missing memory address");
        }

        if (!parameter.BitMask.HasValue)
        {
            throw new InvalidDataException("Parameter is missing BitMask");
        }

            
        byte byteValue;
        // This tests immediateWrite, not forceRefresh. An immediate write always reads the byte
        // from the device so the unmasked bits match the device. A deferred write reuses a cached
        // byte, or reads the device if the byte is not cached.
        if (device.IsPICByteCached(parameter.Address.Value, parameter.MemoryDataType) && !immediateWrite)
        {
            byteValue = device.GetCachedPICByte(parameter.Address.Value, parameter.MemoryDataType);
        }
        else
        {
            // The retry flag is passed through to the device read.
            byteValue = (await GetDevicePICParameter(device, parameter, false, retry).ConfigureAwait(false))[0];
        }

        if (value)
        {
            // Setting ORs the mask in and keeps every other bit of the byte.
            byteValue = (byte)(byteValue | parameter.BitMask.Value);
        }
        else
        {
            // Clearing ANDs with the inverted mask. Example: byte 0x05 with mask 0x04 and value
            // false gives 0x01.
            byteValue = (byte)(byteValue & ~parameter.BitMask.Value);
        }

        device.UpdateCachedPICParameter(parameter.Address.Value, parameter.MemoryDataType, byteValue);

        if (immediateWrite)
        {
            // Any memory type containing "EE" is reduced to "EE" on the caller's parameter before
            // the write.
            if (parameter.MemoryType?.Contains("EE") ?? false)
            {
                parameter.MemoryType = "EE";
            }
                
            // Only the single modified byte is written.
            parameter.MemoryBlockSize = 1;

            var setSuccess = await SetDevicePICParameter(device, parameter, new[] { byteValue }, retry).ConfigureAwait(false);
            Logger.WriteDeviceLog(LogLevel.Debug, $"PIC Set {parameter.Address}={byteValue}", device);
            if (!setSuccess)
            {
                return DeviceInteractionStatus.Failed;
            }

        }

        return DeviceInteractionStatus.Success;
    }

    public async Task<string> GetAsciiParameter(MK64Device device, WritableParameter parameter, bool forceRefresh = false, bool excludeZero = true)
    {
        // Returns the cached ASD string unless forceRefresh is set; otherwise it queries the
        // device and caches the reply.
        async Task<string> GetCachedASDValue(string command)
        {
            if (device.IsASDParameterCached(command) && !forceRefresh)
            {
                return device.GetCachedASDParameter(command);
            }

            var asdValue = await GetASDCommand(device, command).ConfigureAwait(false);
            device.SetCachedASDParameter(command, asdValue);
            return asdValue;
        }

        if (parameter.ASDCommand != null)
        {
            switch (parameter.ASDCommand)
            {
                // For UR, when both EE server parameters exist, an ASD value equal to the EE
                // backup server returns the EE main server instead. Otherwise the ASD value is
                // returned.
                case "UR":
                {
                    if (device.Parameters.FirstOrDefault(p=>p.FullyQualifiedName == "SIP.EE.Server") is FirmwareParameter mainSipServer &&
                        device.Parameters.FirstOrDefault(p => p.FullyQualifiedName == "SIP.EE.Alternate.Server") is FirmwareParameter backupSipServer)
                    {
                        // The EE values are read by calling this method again, with the same
                        // forceRefresh and excludeZero.
                        var eeBackupSip = await GetAsciiParameter(device, backupSipServer.Parameters.First(), forceRefresh, excludeZero).ConfigureAwait(false);
                        var asdSipValue = await GetCachedASDValue(parameter.ASDCommand).ConfigureAwait(false);
                        // Example: if ASD reports the same string as the EE backup server, the EE
                        // main server string is returned. Unlike UX, there is no empty check, so
                        // two empty strings also match.
                        if (eeBackupSip == asdSipValue)
                        {
                            return await GetAsciiParameter(device, mainSipServer.Parameters.First(), forceRefresh, excludeZero).ConfigureAwait(false);
                        }
                        else
                        {
                            return asdSipValue;
                        }
                    }
                    
                    return await GetCachedASDValue(parameter.ASDCommand).ConfigureAwait(false);
                }
                // UX compares against the proxy pair when both proxy parameters exist, and
                // otherwise against the server pair. An empty ASD value never counts as a match.
                case "UX":
                {
                    var asdSipValue = await GetCachedASDValue(parameter.ASDCommand).ConfigureAwait(false);
                    if (device.Parameters.FirstOrDefault(p => p.FullyQualifiedName == "SIP.EE.Proxy") is FirmwareParameter mainSipProxy &&
                        device.Parameters.FirstOrDefault(p => p.FullyQualifiedName == "SIP.EE.Alternate.Proxy") is FirmwareParameter backupSipProxy)
                    {
                        var eeBackupSip = await GetAsciiParameter(device, backupSipProxy.Parameters.First(), forceRefresh, excludeZero).ConfigureAwait(false);
                        if (!string.IsNullOrEmpty(asdSipValue) && asdSipValue == eeBackupSip)
                        {
                            return await GetAsciiParameter(device, mainSipProxy.Parameters.First(), forceRefresh, excludeZero).ConfigureAwait(false);
                        }

                        return asdSipValue;
                    }

                    if (device.Parameters.FirstOrDefault(p => p.FullyQualifiedName == "SIP.EE.Server") is FirmwareParameter mainSipServer &&
                        device.Parameters.FirstOrDefault(p => p.FullyQualifiedName == "SIP.EE.Alternate.Server") is FirmwareParameter backupSipServer)
                    {
                        var eeBackupSip = await GetAsciiParameter(device, backupSipServer.Parameters.First(), forceRefresh, excludeZero).ConfigureAwait(false);
                        if (!string.IsNullOrEmpty(asdSipValue) && asdSipValue == eeBackupSip)
                        {
                            return await GetAsciiParameter(device, mainSipServer.Parameters.First(), forceRefresh, excludeZero).ConfigureAwait(false);
                        }
                    }
                    // The ASD value is returned when the server pair is missing or does not match.
                    return asdSipValue;
                }
                default:
                    return await GetCachedASDValue(parameter.ASDCommand).ConfigureAwait(false);
            }
        }

        // PIC path: an empty byte result becomes an empty string rather than going through
        // decoding.
        var value = await GetAsciiParameterAsByteArray(device, parameter, forceRefresh, excludeZero).ConfigureAwait(false);
        return value.Length == 0 ? string.Empty : Encoding.ASCII.GetString(value);
    }

    public async Task<byte[]> GetAsciiParameterAsByteArray(MK64Device device, WritableParameter parameter, bool forceRefresh = false, bool excludeZero = true)
    {
        if (!parameter.Address.HasValue)
        {
            throw new InvalidDataException("EE Parameter is missing memory address");
        }

        if (!parameter.MemoryBlockSize.HasValue)
        {
            throw new InvalidDataException("EE Parameter is missing memory block size");
        }

        byte[] buffer;
        // Only the first byte is checked here. The loop below copies consecutive cached bytes and
        // stops at the first uncached one, leaving the rest 0. Example: block size 8 with bytes
        // 0–2 cached returns those three bytes followed by five zeros.
        if (device.IsPICByteCached(parameter.Address.Value, parameter.MemoryDataType) && !forceRefresh)
        {
            buffer = new byte[parameter.MemoryBlockSize.Value];

            for (uint i = 0; i < buffer.Length; i++)
            {
                if (!device.IsPICByteCached(parameter.Address.Value + i, parameter.MemoryDataType))
                {
                    break;
                }

                buffer[i] = device.GetCachedPICByte(parameter.Address.Value + i, parameter.MemoryDataType);
            }
        }
        else
        {
            // excludeZero is passed to the device read only for EE memory; for other memory types
            // false is passed.
            buffer = await GetDevicePICParameter(device, parameter, excludeZero && (parameter.MemoryDataType == MemoryDataType.EE)).ConfigureAwait(false);

            for (uint i = 0; i < buffer.Length; i++)
            {
                // Every returned byte is cached at consecutive addresses from the parameter's
                // address.
                device.SetCachedPICByte(parameter.Address.Value + i, parameter.MemoryDataType, buffer[i]);
            }
        }

        var returnBuffer = buffer;
        if (parameter is { ParameterDataType: ParameterDataType.Ascii })
        {
            if (parameter.MemoryBlockSize is > 1)
            {
                // With excludeZero set, the buffer is cut at the first 0x00, and a leading 0xFF
                // gives an empty result. Example: {0x41,0x42,0x00,0x43} gives {0x41,0x42}, and
                // {0xFF,0x41} gives {}. Without excludeZero the whole buffer is kept.
                returnBuffer = buffer.TakeWhile((x, i) => !excludeZero || (x != 0x00 && (i != 0 || x != 0xFF))).ToArray();
            }
        }

        return returnBuffer;
    }

    public async Task<DeviceInteractionStatus> SetAsciiParameter(MK64Device device, WritableParameter parameter, string value, bool immediateWrite = true)
    {
        if (parameter.RebootRequired ?? true)
            device.IsRebootRequired = true;

        byte[] buffer;

        if (parameter.ASDCommand != null)
        {
            // The ASD cache is updated even when immediateWrite is false or the device later
            // rejects the value.
            device.UpdateCachedASDParameter(parameter.ASDCommand, value);
            if (immediateWrite)
            {
                    
                var response = await SetASDCommand(device, parameter.ASDCommand, value).ConfigureAwait(false);
                // A reply starting with "ER[" is treated as a rejection, and the new value stays
                // in the cache.
                if (response.StartsWith("ER["))
                {
                    Logger.WriteDeviceLog(LogLevel.Warn, $"Failed to set value of {parameter.ASDCommand} to {value}", device);
                    return DeviceInteractionStatus.Failed;
                }

                // Set only after a successful immediate ASD write.
                device.EnvironmentRequiresSave = true;
            }

        }
        else
        {
            if (!parameter.Address.HasValue)
            {
                throw new InvalidDataException("EE Parameter is missing memory address");
            }

            if (!parameter.MemoryBlockSize.HasValue)
            {
                throw new InvalidDataException("EE Parameter is missing memory block size");
            }

            // Encoding.ASCII turns characters outside ASCII into '?'.
            buffer = Encoding.ASCII.GetBytes(value);

            var memoryType = parameter.MemoryDataType;

            // The cache covers exactly the block: shorter strings are padded with 0x00 and longer
            // ones are cut. Example: block size 6 with "abc" caches 'a','b','c',0,0,0.
            for (uint i = 0; i < parameter.MemoryBlockSize.Value; i++)
            {
                var byteValue = i >= buffer.Length ? (byte)0x00 : buffer[i];
                device.UpdateCachedPICParameter((parameter.Address.Value + i), memoryType, byteValue);
            }

            if (immediateWrite)
            {
                // The device receives the encoded bytes as they are, not the block-padded copy
                // held in the cache.
                var setSuccess = await SetDevicePICParameter(device, parameter, buffer).ConfigureAwait(false);
                if (!setSuccess)
                {
                    return DeviceInteractionStatus.Failed;
                }
            }
        }

        return DeviceInteractionStatus.Success;
    }

    /// <summary>
    /// Writes raw bytes using the same cache-then-write steps as the PIC branch of
    /// SetAsciiParameter, without touching the reboot flag.
    /// </summary>
    public async Task<DeviceInteractionStatus> SetByteArrayParameter(MK64Device device, WritableParameter parameter, byte[] buffer, bool immediateWrite = true)
    {
        if (!parameter.Address.HasValue)
        {
            throw new InvalidDataException("EE Parameter is missing memory address");
        }

        if (!parameter.MemoryBlockSize.HasValue)
        {
            throw new InvalidDataException("EE Parameter is missing memory block size");
        }

        var memoryType = parameter.MemoryDataType;

        // The cache is padded with 0x00 or cut to MemoryBlockSize, just as for ASCII strings.
        for (uint i = 0; i < parameter.MemoryBlockSize.Value; i++)
        {
            var byteValue = i >= buffer.Length ? (byte)0x00 : buffer[i];
            device.UpdateCachedPICParameter((parameter.Address.Value + i), memoryType, byteValue);
        }

        if (immediateWrite)
        {
            var setSuccess = await SetDevicePICParameter(device, parameter, buffer).ConfigureAwait(false);
            if (!setSuccess)
            {
                return DeviceInteractionStatus.Failed;
            }
        }

        return DeviceInteractionStatus.Success;
    }

    public async Task<long> GetBinaryParameter(MK64Device device, WritableParameter parameter, bool forceRefresh = false)
    {
        if (parameter.ASDCommand != null)
        {
            var hexValue = string.Empty;
            if (!forceRefresh && device.IsASDParameterCached(parameter.ASDCommand))
            {
                hexValue = device.GetCachedASDParameter(parameter.ASDCommand);
            }
            else
            {
                // GetAsciiParameter applies the UR/UX substitutions, so the parsed text may come
                // from an EE parameter.
                hexValue = await GetAsciiParameter(device, parameter, forceRefresh).ConfigureAwait(false);
                device.SetCachedASDParameter(parameter.ASDCommand, hexValue);

            }

            // Parsed as base-16 unsigned 32-bit, for example "1F" gives 31.
            return Convert.ToUInt32(hexValue, 16);
        }

        if (!parameter.Address.HasValue)
        {
            throw new InvalidDataException("EE Parameter is missing memory address");
        }

        if (!parameter.MemoryBlockSize.HasValue)
        {
            throw new InvalidDataException("EE Parameter is missing memory block size");
        }

        byte[] buffer;
        // A miss on the first byte reads the whole block from the device and caches every byte.
        if (forceRefresh || !device.IsPICByteCached(parameter.Address.Value, parameter.MemoryDataType))
        {
            buffer = await GetDevicePICParameter(device, parameter).ConfigureAwait(false);
            for (uint i = 0; i < buffer.Length; i++)
            {
                device.SetCachedPICByte(parameter.Address.Value + i, parameter.MemoryDataType, buffer[i]);
            }

            // A shorter buffer is zero-padded to four bytes so that ToUInt32 can read it.
            if (buffer.Length != 4)
            {
                var temp = new byte[4];
                buffer.CopyTo(temp, 0);
                buffer = temp;
            }

            // BitConverter uses the machine's byte order. Example: {0x34,0x12} becomes
            // {0x34,0x12,0,0}, which is 0x1234 on little-endian.
            var rv = BitConverter.ToUInt32(buffer);
            if (parameter.BitMask != null)
            {
                // The mask keeps only the bits that belong to this parameter.
                rv &= parameter.BitMask.Value;
            }
                
            Logger.WriteDeviceLog(LogLevel.Debug, $"PIC Get: {parameter.Address}[+{parameter.MemoryBlockSize}]={rv}", device);

            return rv;
        }
        else
        {
            // Cached path: each byte is taken from the cache, or fetched alone when missing, into
            // a four-byte buffer.
            var returnBuffer = new byte[4];
            for (uint i = 0; i < parameter.MemoryBlockSize.Value; i++)
            {
                if (device.IsPICByteCached(parameter.Address.Value + i, parameter.MemoryDataType))
                {
                    returnBuffer[i] = device.GetCachedPICByte(parameter.Address.Value + i, parameter.MemoryDataType);
                }
                else
                {
                    // The one-byte request copies the parameter's settings at address + i with a
                    // block size of 1, so only the missing byte is read.
                    var parameterRequestSingle = new WritableParameter(
                        parameter.DefaultValue, parameter.Address.Value + i, 1,
                        null, parameter.MemoryType,
                        null, parameter.DataType, parameter.RebootRequired, parameter.Priority, parameter.IsHidden);

                    buffer = await GetDevicePICParameter(device, parameterRequestSingle).ConfigureAwait(false);
                    device.SetCachedPICByte(parameter.Address.Value + i, parameter.MemoryDataType, buffer[0]);
                    returnBuffer[i] = buffer[0];
                }

            }


            var rv = BitConverter.ToUInt32(returnBuffer);
            if (parameter.BitMask != null)
            {
                rv &= parameter.BitMask.Value;
            }

            Logger.WriteDeviceLog(LogLevel.Debug, $"PIC Get: {parameter.Address}[+{parameter.MemoryBlockSize}]={rv}", device);

            return rv;

        }
    }

    public async Task<DeviceInteractionStatus> SetBinaryParameter(MK64Device device, WritableParameter parameter, long value, bool immediateWrite = true)
    {
        if (parameter.RebootRequired ?? true)
            device.IsRebootRequired = true;

        if (parameter.ASDCommand != null)
        {
            // ASD values are written as uppercase hex without a prefix, for example 255 gives
            // "FF".
            var hexValue = value.ToString("X");
            device.UpdateCachedASDParameter(parameter.ASDCommand, hexValue);

            if (immediateWrite)
            {
                return await SetAsciiParameter(device, parameter, hexValue, immediateWrite).ConfigureAwait(false);
            }

            return DeviceInteractionStatus.Success;
        }

        if (!parameter.Address.HasValue)
        {
            throw new InvalidDataException("EE Parameter is missing memory address");
        }

        if (!parameter.MemoryBlockSize.HasValue)
        {
            throw new InvalidDataException("EE Parameter is missing memory block size");
        }

        var buffer = new byte[parameter.MemoryBlockSize.Value];
        // GetBytes on a long yields eight bytes in machine order; block bytes past the eighth are
        // set to 0x00.
        var valueBuffer = BitConverter.GetBytes(value);

        byte[] flagBitMask = null;
        if (parameter.BitMask != null)
        {
            flagBitMask = BitConverter.GetBytes(parameter.BitMask.Value);
        }


        for (uint i = 0; i < parameter.MemoryBlockSize.Value; i++)
        {
            var parameterAddress = parameter.Address.Value + i;

            if (i < valueBuffer.Length)
            {
                buffer[i] = valueBuffer[i];
            }
            else
            {
                buffer[i] = 0x00;
            }

            // Merging happens only when the byte is cached and a mask exists: cached bits outside
            // the mask are kept and value bits inside it are taken. Example: cached 0xF0, mask
            // 0x0F and value byte 0x03 give 0xF3. Without a cached byte, the whole value byte is
            // used.
            if (device.IsPICByteCached(parameterAddress, parameter.MemoryDataType) && (flagBitMask != null))
            {
                var bufferValue = device.GetCachedPICByte(parameterAddress, parameter.MemoryDataType);
                buffer[i] = (byte)(bufferValue & ~flagBitMask[i]);
                buffer[i] = (byte)((valueBuffer[i] & flagBitMask[i]) | buffer[i]);
            }

            // The cache is updated byte by byte, before that byte's device write.
            device.UpdateCachedPICParameter(parameterAddress, parameter.MemoryDataType, buffer[i]);

            if (immediateWrite)
            {
                var parameterRequestSingle = new WritableParameter(
                    parameter.DefaultValue, parameterAddress, 1,
                    null, parameter.MemoryType,
                    null, parameter.DataType, parameter.RebootRequired, parameter.Priority, parameter.IsHidden);

                // Each byte is written in its own one-byte request, and the first failure returns
                // Failed. Earlier bytes stay written, and later bytes are neither cached nor
                // written.
                if (!await SetDevicePICParameter(device, parameterRequestSingle, new[] { buffer[i] }).ConfigureAwait(false))
                {
                    return DeviceInteractionStatus.Failed;
                }
            }




        }

        return DeviceInteractionStatus.Success;

    }
    
}
